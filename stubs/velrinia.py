#!/usr/bin/env python3
"""Velrinia service stand-in for MposExport (not the real service).

Serves, on localhost, the endpoints that VelriniaApi calls: sign-in and renewal, the account's
company memberships, and under api/import/mpos/ the preflight, the resumable chunked upload, the
manifest check of the uploaded ZIP, and an import job that runs in the background and keeps the
imported rows per company in memory. Accounts and companies come from velrinia-accounts.json.

    python3 stubs/velrinia.py [--port 5088] [--token-lifetime 3600] [--chunk-size 1048576] [--table-delay 0]

--table-delay slows each imported table down (seconds) so that a person can watch and cancel.
It prints "ready" once it listens, and each request it answers on standard error.
"""
import argparse
import datetime
import io
import json
import os
import re
import secrets
import socket
import threading
import time
import uuid
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
IMPORT = "/api/import/mpos/"
# The sample database's tables behind each master section of the import.
SECTION_TABLES = {
    "Profile": ["TCompany"], "DocNames": ["TDocName"], "Tax": ["TTax"], "PaymentTypes": ["TPayType"],
    "Discounts": ["TDiscount"], "Tables": ["TTable"], "Kitchens": ["TKitchen"], "Staff": ["TStaff"],
    "Members": ["TMember"], "CustSpr": ["TCustSpr"], "Items": ["TItem", "TCategory"],
}
# The sales-history tables and the date that a from-date filters on.
SALES_TABLES = {"TTrnHdr": "TrnDate", "TTrnDtl": "TrnDate", "TTrnPay": "TrnDate", "TPointHis": "TrnDate",
                "TStkHdr": "DocDate", "TPurHdr": "DocDate", "TEInvoice": "SubmitDate"}


class ApiError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


class Service:
    def __init__(self, options):
        self.options = options
        with open(options.accounts, encoding="utf-8") as f:
            data = json.load(f)
        self.accounts = data["accounts"]
        self.companies = {c["tenantId"]: c for c in data["companies"]}
        self.tokens = {}
        self.uploads = {}
        self.jobs = {}
        self.imported = {}
        self.lock = threading.Lock()

    def issue(self, user_id):
        token = secrets.token_hex(32)
        expires = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(seconds=self.options.token_lifetime)
        self.tokens[token] = (user_id, expires)
        return {"accessToken": token, "userId": user_id, "expiresUtc": expires.strftime("%Y-%m-%dT%H:%M:%SZ")}

    def login(self, body):
        identifier = str(body.get("identifier") or "").strip().lower()
        for account in self.accounts:
            if identifier in [i.lower() for i in account["identifiers"]] and body.get("password") == account["password"]:
                return self.issue(account["userId"])
        raise ApiError(401, "Invalid credentials.")

    def refresh(self, body):
        known = self.tokens.pop(body.get("accessToken"), None)
        if known is None:
            raise ApiError(401, "Unknown session.")
        return self.issue(known[0])

    def user(self, headers):
        auth = headers.get("Authorization") or ""
        known = self.tokens.get(auth[7:]) if auth.startswith("Bearer ") else None
        if known is None or known[1] <= datetime.datetime.now(datetime.timezone.utc):
            raise ApiError(401, "Session expired.")
        return next(a for a in self.accounts if a["userId"] == known[0])

    def tenants(self, account):
        return [{"tenantId": m["tenantId"], "tenantCompanyName": self.companies[m["tenantId"]]["name"], "isPending": m["isPending"]}
                for m in account["memberships"]]

    def tenant(self, account, headers):
        tenant = (headers.get("X-Tenant-Id") or "").lower()
        if not any(m["tenantId"] == tenant and m["admin"] and not m["isPending"] for m in account["memberships"]):
            raise ApiError(403, "Tenant-admin access is required.")
        return tenant

    def running_job(self, tenant):
        return next((j for j, job in self.jobs.items() if job["tenant"] == tenant and job["running"]), None)

    def upload(self, tenant, upload_id):
        upload = self.uploads.get(upload_id)
        if upload is None or upload["tenant"] != tenant:
            raise ApiError(404, "Unknown upload.")
        return upload

    @staticmethod
    def upload_state(upload_id, upload):
        return {"uploadId": upload_id, "size": upload["size"], "chunkSize": upload["chunkSize"], "totalChunks": upload["totalChunks"],
                "receivedChunks": sorted(upload["chunks"]), "completed": upload["completed"]}

    def route(self, method, path, headers, body, raw):
        if method == "POST" and path == "/api/auth/login":
            return self.login(body)
        if method == "POST" and path == "/api/auth/refresh":
            return self.refresh(body)
        account = self.user(headers)
        if method == "GET" and path == "/api/tenants":
            return self.tenants(account)
        if not path.startswith(IMPORT):
            raise ApiError(404, "Not found.")
        tenant = self.tenant(account, headers)
        parts = path[len(IMPORT):].split("/")
        with self.lock:
            if method == "GET" and parts == ["preflight"]:
                return {"jobId": self.running_job(tenant), "periodLocked": self.companies[tenant]["periodLocked"]}
            if method == "GET" and parts == ["current"]:
                return {"jobId": self.running_job(tenant)}
            if method == "POST" and parts == ["upload", "init"]:
                size = int(body.get("size") or 0)
                if size <= 0:
                    raise ApiError(400, "The upload size must be positive.")
                upload_id = uuid.uuid4().hex
                chunk = self.options.chunk_size
                self.uploads[upload_id] = {"tenant": tenant, "size": size, "chunkSize": chunk, "totalChunks": (size + chunk - 1) // chunk,
                                           "chunks": {}, "completed": False, "manifest": None}
                return self.upload_state(upload_id, self.uploads[upload_id])
            if parts[0] == "upload" and len(parts) >= 2:
                upload = self.upload(tenant, parts[1])
                if method == "GET" and len(parts) == 2:
                    return self.upload_state(parts[1], upload)
                if method == "DELETE" and len(parts) == 2:
                    del self.uploads[parts[1]]
                    return {}
                if method == "PUT" and len(parts) == 3:
                    index = int(parts[2])
                    if not 0 <= index < upload["totalChunks"] or upload["completed"]:
                        raise ApiError(400, "That chunk is not expected.")
                    expected = min(upload["chunkSize"], upload["size"] - index * upload["chunkSize"])
                    if len(raw) != expected:
                        raise ApiError(400, "Chunk %d must be %d bytes." % (index, expected))
                    upload["chunks"][index] = raw
                    return {}
                if method == "POST" and parts[2:] == ["complete"]:
                    if len(upload["chunks"]) != upload["totalChunks"]:
                        raise ApiError(400, "The upload is missing chunks.")
                    upload["data"] = b"".join(upload["chunks"][i] for i in range(upload["totalChunks"]))
                    if len(upload["data"]) != upload["size"]:
                        raise ApiError(400, "The upload size does not match.")
                    upload["completed"] = True
                    upload["manifest"] = read_manifest(upload["data"])
                    return upload["manifest"]
                if method == "POST" and parts[2:] == ["inspect"]:
                    if not upload["completed"]:
                        raise ApiError(409, "The upload is not complete.")
                    return upload["manifest"]
            if method == "POST" and parts == ["start"]:
                upload_id = str(body.get("uploadId") or "")
                upload = self.uploads.get(upload_id)
                if self.running_job(tenant):
                    raise ApiError(409, "An import is already running for this company.")
                if upload is None or upload["tenant"] != tenant or not upload["completed"] or not upload["manifest"]["ok"]:
                    raise ApiError(409, "The upload is not complete.")
                job = {"tenant": tenant, "running": True, "percent": 0, "stage": "Queued", "success": None, "message": None,
                       "log": [], "cancel": False}
                self.jobs[upload_id] = job
                threading.Thread(target=self.run_job, args=(job, upload["data"], body), daemon=True).start()
                return {"jobId": upload_id}
            if len(parts) == 2 and parts[1] in self.jobs and self.jobs[parts[1]]["tenant"] == tenant:
                job = self.jobs[parts[1]]
                if method == "GET" and parts[0] == "status":
                    return {"jobId": parts[1], "running": job["running"], "percent": job["percent"], "stage": job["stage"],
                            "success": job["success"], "message": job["message"], "log": list(job["log"])}
                if method == "POST" and parts[0] == "cancel":
                    job["cancel"] = job["running"]
                    return {"cancelled": job["running"]}
        raise ApiError(404, "Not found.")

    def run_job(self, job, data, request):
        archive = zipfile.ZipFile(io.BytesIO(data))
        present = {n[len("tables/"):-len(".jsonl")]: n for n in archive.namelist() if n.startswith("tables/")}
        sections = request.get("masterSections") or {}
        work = []
        if request.get("importMaster"):
            work += [(t, None) for s, tables in SECTION_TABLES.items() if sections.get(s) for t in tables if t in present]
        if request.get("importSales"):
            work += [(t, SALES_TABLES[t]) for t in SALES_TABLES if t in present]
        sales_from = request.get("salesFrom")
        if request.get("importMaster") and sections.get("Tables"):
            job["log"].append("Table layout scaled for %s x %s." % (request.get("tableResWidth"), request.get("tableResHeight")))
        if sales_from:
            job["log"].append("Sales history from %s." % sales_from)
        store = self.imported.setdefault(job["tenant"], {})
        total = 0
        for number, (table, date) in enumerate(work):
            if job["cancel"]:
                job.update(running=False, success=False, stage="Cancelled", message="Import cancelled before %s." % table)
                return
            job["stage"] = "Importing %s (%d of %d)" % (table, number + 1, len(work))
            time.sleep(self.options.table_delay)
            rows = [json.loads(line) for line in archive.read(present[table]).decode("utf-8").splitlines() if line]
            if date and sales_from:
                rows = [r for r in rows if (r.get(date) or "")[:10] >= sales_from]
            store[table] = rows
            total += len(rows)
            job["log"].append("%s: %d row(s) imported." % (table, len(rows)))
            job["percent"] = (number + 1) * 100 // len(work)
        job.update(running=False, success=True, percent=100, stage="Completed",
                   message="Import completed: %d table(s), %d row(s)." % (len(work), total))


def read_manifest(data):
    """The manifest that the export wrote, checked against the table entries of the ZIP."""
    try:
        archive = zipfile.ZipFile(io.BytesIO(data))
        manifest = json.loads(archive.read("manifest.json").decode("utf-8"))
        for table in manifest["tables"]:
            lines = [line for line in archive.read("tables/%s.jsonl" % table["table"]).decode("utf-8").splitlines() if line]
            if len(lines) != table["rows"]:
                return {"ok": False, "message": "Table %s holds %d rows, the manifest says %d." % (table["table"], len(lines), table["rows"])}
    except (zipfile.BadZipFile, KeyError, ValueError, TypeError) as e:
        return {"ok": False, "message": "The archive cannot be read (%s)." % e}
    fields = ("database", "sqlVersion", "createdAt", "includeSales", "salesFrom", "tables")
    return dict({"ok": True, "message": None}, **{f: manifest.get(f) for f in fields})


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def handle_any(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = re.sub(r"/+", "/", self.path.split("?")[0])
        try:
            body = json.loads(raw.decode("utf-8")) if raw and "json" in (self.headers.get("Content-Type") or "") else {}
            status, reply = 200, self.server.service.route(self.command, path, self.headers, body, raw)
        except ApiError as e:
            status, reply = e.status, {"message": str(e)}
        except (ValueError, KeyError) as e:
            status, reply = 400, {"message": "Bad request: %s" % e}
        out = json.dumps(reply).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    do_GET = do_POST = do_PUT = do_DELETE = handle_any


class Server6(ThreadingHTTPServer):
    address_family = socket.AF_INET6


def main():
    parser = argparse.ArgumentParser(description="Velrinia service stand-in for MposExport.")
    parser.add_argument("--port", type=int, default=5088)
    parser.add_argument("--token-lifetime", type=float, default=3600)
    parser.add_argument("--chunk-size", type=int, default=1048576)
    parser.add_argument("--table-delay", type=float, default=0)
    parser.add_argument("--accounts", default=os.path.join(HERE, "velrinia-accounts.json"))
    options = parser.parse_args()
    service = Service(options)
    servers = [ThreadingHTTPServer(("127.0.0.1", options.port), Handler)]
    # localhost may resolve to ::1 first; listen there too where the machine has it.
    try:
        servers.append(Server6(("::1", options.port), Handler))
    except OSError:
        pass
    for server in servers:
        server.service = service
        server.daemon_threads = True
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print("ready: Velrinia stand-in on http://localhost:%d" % options.port, flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()
