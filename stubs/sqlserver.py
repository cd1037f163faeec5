#!/usr/bin/env python3
"""SQL Server stand-in for MposExport (not a real SQL Server).

Speaks the part of TDS that the tool's SqlClient uses on this machine: PRELOGIN without TLS,
LOGIN7 checked against one configured user, SQL batches and RPC sp_executesql, answered with
COLMETADATA/ROW/DONE tokens or an ERROR token. The statements run as they are sent against
SQLite databases built at start from the scripts in stubs/databases/ (one database a file,
named after it). The catalog views the tool reads (sys.databases, sys.tables, sys.partitions)
are filled at connect time from those databases. It also answers the SQL Server Browser
request on UDP 1434, so that an instance name such as (local)\\MSSQLMPOS reaches it.

    python3 stubs/sqlserver.py [--port 14330] [--user sa] [--password PW] [--instance MSSQLMPOS]

The password defaults to MPOS_LOCAL_SQL_PASSWORD. It prints "ready" once it listens.
"""
import argparse
import datetime
import os
import socket
import socketserver
import sqlite3
import struct
import tempfile
import threading

HERE = os.path.dirname(os.path.abspath(__file__))
SYSTEM_DATABASES = ["master", "tempdb", "model", "msdb"]
SERVER_NAME = "localhost"
# SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case-insensitive flags, sort ID 52.
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
EPOCH = datetime.datetime(1900, 1, 1)
ROW_TOKEN, DONE, DONEPROC, DONEINPROC = 0xD1, 0xFD, 0xFE, 0xFF
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20

sqlite3.register_converter("DATETIME", lambda b: datetime.datetime.fromisoformat(b.decode()))
sqlite3.register_adapter(datetime.datetime, lambda d: d.isoformat(" "))


def build_databases(folder):
    databases = {}
    scripts = os.path.join(HERE, "databases")
    for file in sorted(os.listdir(scripts)):
        if not file.endswith(".sql"):
            continue
        name = file[:-4]
        path = os.path.join(folder, name + ".db")
        con = sqlite3.connect(path)
        with open(os.path.join(scripts, file), encoding="utf-8") as f:
            con.executescript(f.read())
        con.commit()
        con.close()
        databases[name] = path
    return databases


def open_database(path, names):
    """A connection to one database, with the sys schema filled from it."""
    con = sqlite3.connect(path or ":memory:", detect_types=sqlite3.PARSE_DECLTYPES, check_same_thread=False)
    con.execute("ATTACH ':memory:' AS sys")
    con.execute("CREATE TABLE sys.databases (name TEXT, database_id INT)")
    con.executemany("INSERT INTO sys.databases VALUES (?, ?)", [(n, i + 1) for i, n in enumerate(SYSTEM_DATABASES + names)])
    con.execute("CREATE TABLE sys.tables (name TEXT, object_id INT, is_ms_shipped INT)")
    con.execute("CREATE TABLE sys.partitions (object_id INT, index_id INT, rows INT)")
    tables = [r[0] for r in con.execute("SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'")]
    for object_id, table in enumerate(tables, 1000):
        count = con.execute('SELECT COUNT(*) FROM main."%s"' % table.replace('"', '""')).fetchone()[0]
        con.execute("INSERT INTO sys.tables VALUES (?, ?, 0)", (table, object_id))
        con.execute("INSERT INTO sys.partitions VALUES (?, 0, ?)", (object_id, count))
    return con


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b"\xE3" + struct.pack("<H", len(body)) + body


def error(number, klass, message, state=1):
    body = struct.pack("<iBB", number, state, klass) + us_varchar(message) + b_varchar(SERVER_NAME) + b_varchar("") + struct.pack("<i", 1)
    return b"\xAA" + struct.pack("<H", len(body)) + body


def done(token, status, count=0, command=0xC1):
    return struct.pack("<BHHQ", token, status, command, count)


def to_datetime(days, ticks):
    return EPOCH + datetime.timedelta(days=days, seconds=ticks / 300.0)


def read_value(data, pos):
    """One TYPE_INFO and value of an RPC parameter; returns (value, next position)."""
    kind = data[pos]
    pos += 1
    if kind == 0xE7:  # NVARCHAR: the statement, the declarations and text values
        maxlen = struct.unpack_from("<H", data, pos)[0]
        pos += 2 + 5
        if maxlen == 0xFFFF:  # NVARCHAR(MAX), sent as PLP: total length, then chunks until a zero-length one
            total = struct.unpack_from("<Q", data, pos)[0]
            pos += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, pos
            raw = b""
            while True:
                size = struct.unpack_from("<I", data, pos)[0]
                pos += 4
                if size == 0:
                    return raw.decode("utf-16-le"), pos
                raw += data[pos:pos + size]
                pos += size
        size = struct.unpack_from("<H", data, pos)[0]
        pos += 2
        if size == 0xFFFF:
            return None, pos
        return data[pos:pos + size].decode("utf-16-le"), pos + size
    if kind == 0x6F:  # DATETIMN
        size = data[pos + 1]
        pos += 2
        if size == 0:
            return None, pos
        return to_datetime(*struct.unpack_from("<iI", data, pos)), pos + size
    raise ValueError("Parameter type 0x%02X is not supported by the stand-in." % kind)


def column_kind(values):
    kinds = {type(v) for v in values if v is not None}
    return kinds.pop() if len(kinds) == 1 else str


def column_metadata(kind):
    if kind is int:
        return b"\x26\x08"
    if kind is float:
        return b"\x6D\x08"
    if kind is datetime.datetime:
        return b"\x6F\x08"
    if kind is bytes:
        return b"\xA5" + struct.pack("<H", 8000)
    return b"\xE7" + struct.pack("<H", 8000) + COLLATION


def column_value(kind, value):
    if kind in (int, float, datetime.datetime):
        if value is None:
            return b"\x00"
        if kind is int:
            return b"\x08" + struct.pack("<q", value)
        if kind is float:
            return b"\x08" + struct.pack("<d", value)
        midnight = datetime.datetime(value.year, value.month, value.day)
        ticks = round((value - midnight).total_seconds() * 300)
        return b"\x08" + struct.pack("<iI", (midnight - EPOCH).days, ticks)
    if value is None:
        return b"\xFF\xFF"
    raw = value if kind is bytes else str(value).encode("utf-16-le")
    return struct.pack("<H", len(raw)) + raw


def result_set(cursor, rows):
    names = [d[0] for d in cursor.description]
    kinds = [column_kind([r[i] for r in rows]) for i in range(len(names))]
    out = bytearray(b"\x81" + struct.pack("<H", len(names)))
    for name, kind in zip(names, kinds):
        out += struct.pack("<IH", 0, 0x0001) + column_metadata(kind) + b_varchar(name)
    for row in rows:
        out.append(ROW_TOKEN)
        for kind, value in zip(kinds, row):
            out += column_value(kind, value)
    return bytes(out)


class Session(socketserver.BaseRequestHandler):
    def handle(self):
        self.packet_size = 4096
        self.db = None
        while True:
            kind, data = self.receive()
            if kind is None:
                break
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                if not self.login(data):
                    break
            elif kind == 0x01:
                headers = struct.unpack_from("<I", data, 0)[0]
                self.send(self.execute(data[headers:].decode("utf-16-le"), {}, DONE))
            elif kind == 0x03:
                self.send(self.rpc(data))
            elif kind == 0x06:
                self.send(done(DONE, DONE_ATTN, command=0))
        if self.db is not None:
            self.db.close()

    def receive(self):
        payload = b""
        while True:
            header = self.read(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            body = self.read(length - 8)
            if body is None:
                return None, None
            payload += body
            if status & 0x01:
                return kind, payload

    def read(self, size):
        data = b""
        while len(data) < size:
            part = self.request.recv(size - len(data))
            if not part:
                return None
            data += part
        return data

    def send(self, payload):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        out = bytearray()
        for number, chunk in enumerate(chunks, 1):
            last = number == len(chunks)
            out += struct.pack(">BBHHBB", 0x04, 0x01 if last else 0x00, len(chunk) + 8, 0, number & 0xFF, 0) + chunk
        self.request.sendall(bytes(out))

    def prelogin(self):
        options = [(0x00, struct.pack(">BBHH", 10, 50, 1600, 0)),  # version
                   (0x01, b"\x02"),  # encryption not supported: the client goes on without TLS
                   (0x02, b"\x00"),  # instance name matches
                   (0x04, b"\x00")]  # no MARS
        offset = 5 * len(options) + 1
        head, body = bytearray(), bytearray()
        for token, value in options:
            head += struct.pack(">BHH", token, offset + len(body), len(value))
            body += value
        return bytes(head) + b"\xFF" + bytes(body)

    def login(self, data):
        config = self.server.config

        def field(pos):
            offset, count = struct.unpack_from("<HH", data, pos)
            return data[offset:offset + 2 * count]

        user = field(40).decode("utf-16-le")
        # LOGIN7 sends each password byte with its nibbles swapped and XORed with 0xA5.
        password = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode("utf-16-le")
        database = field(68).decode("utf-16-le") or "master"
        if user != config.user or password != config.password:
            self.send(error(18456, 14, "Login failed for user '%s'." % user) + done(DONE, DONE_ERROR, command=0))
            return False
        match = next((n for n in SYSTEM_DATABASES + list(config.databases) if n.lower() == database.lower()), None)
        if match is None:
            self.send(error(4060, 11, 'Cannot open database "%s" requested by the login. The login failed.' % database)
                      + done(DONE, DONE_ERROR, command=0))
            return False
        self.db = open_database(config.databases.get(match), list(config.databases))
        requested = struct.unpack_from("<I", data, 8)[0]
        packet_size = str(requested if 512 <= requested <= 32767 else 4096)
        ack = b"\x01" + bytes([0x73, 0x0B, 0x00, 0x03]) + b_varchar("SQL Server stand-in") + bytes([10, 50, 0x06, 0x40])
        self.send(envchange(1, b_varchar(match), b_varchar("master"))
                  + envchange(7, bytes([len(COLLATION)]) + COLLATION, b"\x00")
                  + envchange(4, b_varchar(packet_size), b_varchar("4096"))
                  + b"\xAD" + struct.pack("<H", len(ack)) + ack
                  + done(DONE, 0, command=0))
        self.packet_size = int(packet_size)
        return True

    def rpc(self, data):
        pos = struct.unpack_from("<I", data, 0)[0]
        length = struct.unpack_from("<H", data, pos)[0]
        pos += 2
        if length == 0xFFFF:
            procedure = {10: "sp_executesql"}.get(struct.unpack_from("<H", data, pos)[0])
            pos += 2
        else:
            procedure = data[pos:pos + 2 * length].decode("utf-16-le")
            pos += 2 * length
        pos += 2  # option flags
        values = []
        try:
            while pos < len(data):
                size = data[pos]
                name = data[pos + 1:pos + 1 + 2 * size].decode("utf-16-le")
                pos += 1 + 2 * size + 1  # name, then status flags
                value, pos = read_value(data, pos)
                values.append((name, value))
        except ValueError as e:
            return error(8016, 16, str(e)) + done(DONEPROC, DONE_ERROR, command=0xE0)
        if procedure is None or procedure.lower() != "sp_executesql" or not values:
            return error(2812, 16, "Could not find stored procedure '%s'." % procedure) + done(DONEPROC, DONE_ERROR, command=0xE0)
        # The statement, the parameter declarations, then the values by name.
        params = {name.lstrip("@"): value for name, value in values[2:]}
        return self.execute(values[0][1], params, DONEINPROC)

    def execute(self, sql, params, done_token):
        try:
            cursor = self.db.execute(sql, params)
            rows = cursor.fetchall() if cursor.description else None
        except (sqlite3.Error, ValueError) as e:
            message = str(e)
            number = 208 if message.startswith("no such table") else 207 if message.startswith("no such column") else 102
            final = DONEPROC if done_token == DONEINPROC else DONE
            return error(number, 16, message) + done(final, DONE_ERROR)
        count = len(rows) if rows is not None else max(cursor.rowcount, 0)
        out = result_set(cursor, rows) if rows is not None else b""
        if done_token == DONEINPROC:
            return out + done(DONEINPROC, DONE_COUNT | DONE_MORE, count) + b"\x79" + struct.pack("<i", 0) + done(DONEPROC, 0, command=0xE0)
        return out + done(DONE, DONE_COUNT, count)


class Browser(socketserver.BaseRequestHandler):
    """SQL Server Browser: 0x04 + instance name is answered with the instance's TCP port."""

    def handle(self):
        data, sock = self.request
        config = self.server.config
        if data[:1] != b"\x04" or data[1:].rstrip(b"\x00").decode("ascii", "replace").lower() != config.instance.lower():
            return
        text = "ServerName;%s;InstanceName;%s;IsClustered;No;Version;10.50.1600.1;tcp;%d;;" % (
            socket.gethostname(), config.instance, config.port)
        sock.sendto(b"\x05" + struct.pack("<H", len(text)) + text.encode("ascii"), self.client_address)


class TcpServer(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


class TcpServer6(TcpServer):
    address_family = socket.AF_INET6


class UdpServer(socketserver.UDPServer):
    allow_reuse_address = True


class UdpServer6(UdpServer):
    address_family = socket.AF_INET6


def main():
    parser = argparse.ArgumentParser(description="SQL Server stand-in for MposExport.")
    parser.add_argument("--port", type=int, default=14330)
    parser.add_argument("--browser-port", type=int, default=1434)
    parser.add_argument("--instance", default="MSSQLMPOS")
    parser.add_argument("--user", default="sa")
    parser.add_argument("--password", default=os.environ.get("MPOS_LOCAL_SQL_PASSWORD", ""))
    config = parser.parse_args()
    folder = tempfile.mkdtemp(prefix="mpos-sql-")
    config.databases = build_databases(folder)
    servers = [TcpServer(("127.0.0.1", config.port), Session), UdpServer(("127.0.0.1", config.browser_port), Browser)]
    # localhost may resolve to ::1 first; listen there too where the machine has it.
    for kind, address in ((TcpServer6, config.port), (UdpServer6, config.browser_port)):
        try:
            servers.append(kind(("::1", address), Session if kind is TcpServer6 else Browser))
        except OSError:
            pass
    for server in servers:
        server.config = config
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print("ready: SQL Server stand-in on localhost,%d (instance %s), databases: %s"
          % (config.port, config.instance, ", ".join(config.databases)), flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()
