using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MposExport
{
    /// <summary>
    /// Failure reported by the service or by SendAsync, with the HTTP status kept so callers can
    /// decide whether to retry or sign in again.
    /// </summary>
    sealed class ApiError : Exception
    {
        public int Status { get; }

        /// <summary>
        /// Timeouts (408), throttling (429) and server errors count as transient. SendAsync also
        /// maps its own timeouts to 408 and connection failures to 503, so both are retried as
        /// well.
        /// </summary>
        public bool Transient
        {
            get { return Status == 408 || Status == 429 || Status >= 500; }
        }

        public ApiError(int status, string message) : base(message)
        {
            Status = status;
        }
    }

    sealed class Account
    {
        public string AccessToken { get; set; }
        public Guid UserId { get; set; }
        /// <summary>
        /// Kept as text and parsed in AcceptAccount. A value without an offset is read as UTC.
        /// </summary>
        public string ExpiresUtc { get; set; }
    }

    sealed class Company
    {
        public Guid TenantId { get; set; }
        public string TenantCompanyName { get; set; }
        public bool IsPending { get; set; }

        public override string ToString()
        {
            return (string.IsNullOrWhiteSpace(TenantCompanyName) ? "(Unnamed company)" : TenantCompanyName) + " (" + TenantId.ToString("D") + ")";
        }
    }

    class JobRef
    {
        public string JobId { get; set; }
    }

    sealed class Preflight : JobRef
    {
        public bool PeriodLocked { get; set; }
    }

    sealed class JobStatus : JobRef
    {
        public bool Running { get; set; }
        public int Percent { get; set; }
        public string Stage { get; set; }
        public bool? Success { get; set; }
        public string Message { get; set; }
        public string[] Log { get; set; }
    }

    sealed class UploadState
    {
        public string UploadId { get; set; }
        public long Size { get; set; }
        public int ChunkSize { get; set; }
        public int TotalChunks { get; set; }
        public int[] ReceivedChunks { get; set; }
        public bool Completed { get; set; }
    }

    sealed class Manifest
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string Database { get; set; }
        public string SqlVersion { get; set; }
        public string CreatedAt { get; set; }
        public bool IncludeSales { get; set; }
        public string SalesFrom { get; set; }
        public ManifestTable[] Tables { get; set; }
    }

    sealed class ManifestTable
    {
        public string Table { get; set; }
        public long Rows { get; set; }
    }

    sealed class CancellationReply
    {
        public bool Cancelled { get; set; }
    }

    /// <summary>
    /// Every section defaults to true, so a new instance means "import everything". The property
    /// names are sent as-is in the start request body.
    /// </summary>
    sealed class MasterSections
    {
        public bool Profile { get; set; } = true;
        public bool DocNames { get; set; } = true;
        public bool Tax { get; set; } = true;
        public bool PaymentTypes { get; set; } = true;
        public bool Discounts { get; set; } = true;
        public bool Tables { get; set; } = true;
        public bool Kitchens { get; set; } = true;
        public bool Staff { get; set; } = true;
        public bool Members { get; set; } = true;
        public bool CustSpr { get; set; } = true;
        public bool Items { get; set; } = true;

        public bool Any() { return Profile || DocNames || Tax || PaymentTypes || Discounts || Tables || Kitchens || Staff || Members || CustSpr || Items; }
        public bool IsAll() { return Profile && DocNames && Tax && PaymentTypes && Discounts && Tables && Kitchens && Staff && Members && CustSpr && Items; }

        public static MasterSections All() { return new MasterSections(); }
        public static MasterSections None()
        {
            return new MasterSections { Profile = false, DocNames = false, Tax = false, PaymentTypes = false, Discounts = false, Tables = false, Kitchens = false, Staff = false, Members = false, CustSpr = false, Items = false };
        }

        /// <summary>
        /// Labels come out in a fixed order, whatever order the flags were set in.
        /// </summary>
        public string[] SelectedLabels()
        {
            List<string> s = new List<string>();
            if (Profile) s.Add("Company, Branch & POS Settings");
            if (DocNames) s.Add("Text Dictionary");
            if (Tax) s.Add("Tax Codes");
            if (PaymentTypes) s.Add("Payment Types");
            if (Discounts) s.Add("Discount Options");
            if (Tables) s.Add("Tables & Layout");
            if (Kitchens) s.Add("Kitchens & Printers");
            if (Staff) s.Add("Staff (non-login)");
            if (Members) s.Add("Members");
            if (CustSpr) s.Add("Customers & Suppliers");
            if (Items) s.Add("Items, Categories, UOM, BOM & Options");
            return s.ToArray();
        }
    }

    sealed class VelriniaApi : IDisposable
    {
        const string Import = "api/import/mpos/";
        readonly HttpClient _http;
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        Account _account;
        DateTimeOffset _expires;

        public Guid UserId { get { return _account == null ? Guid.Empty : _account.UserId; } }
        public string Origin { get; }
        public bool IsLocalHttp { get; }

        /// <summary>
        /// The origin comes from the "MposServiceOrigin" assembly metadata. Single throws if that
        /// key is missing or appears twice. User info, any path other than "/", and fragments are
        /// rejected, so only scheme, host and port are left.
        /// </summary>
        public VelriniaApi()
        {
            Uri u;
            if (!Uri.TryCreate(typeof(VelriniaApi).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(x => x.Key == "MposServiceOrigin").Value,
                UriKind.Absolute, out u) || u.UserInfo.Length != 0 || u.PathAndQuery != "/" || u.Fragment.Length != 0)
            { throw new InvalidOperationException("The executable must be built for an approved HTTPS service origin."); }
            Origin = u.GetLeftPart(UriPartial.Authority);
#if DEBUG
            // Plain http is for a Debug build talking to a server on this machine only.
            IsLocalHttp = u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;
#endif
            if (u.Scheme != Uri.UriSchemeHttps && !IsLocalHttp)
                throw new InvalidOperationException("The executable must be built for an approved HTTPS service origin.");
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Redirects are not followed, so a 3xx response becomes an ApiError. Cookies are off,
            // so the bearer header is the only credential. The client timeout is infinite because
            // each request sets its own limit in SendAsync.
            _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = !IsLocalHttp }) {
                BaseAddress = u,
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
                MaxResponseContentBufferSize = 8 * 1024 * 1024
            };
        }

        public void SignOut() { _account = null; }
        public void Dispose() { _http.Dispose(); }

        public async Task SignInAsync(string identifier, string password, CancellationToken ct)
        {
            Account account = await SendAsync<Account>(HttpMethod.Post, "api/auth/login", null,
                () => Json(new { identifier, password }), ct, authenticated: false, replay: true);
            AcceptAccount(account);
        }

        void AcceptAccount(Account account)
        {
            // A response without a token, user ID or parseable expiry is rejected, and the current
            // session stays as it was.
            if (account == null || string.IsNullOrEmpty(account.AccessToken) || account.UserId == Guid.Empty ||
                !DateTimeOffset.TryParse(account.ExpiresUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _expires))
            { throw new InvalidOperationException("The service returned an invalid sign-in response."); }
            _account = account;
        }

        public Task<Company[]> CompaniesAsync(CancellationToken ct) { return GetAsync<Company[]>("api/tenants", null, ct); }
        public Task<Preflight> PreflightAsync(Guid tenant, CancellationToken ct) { return GetAsync<Preflight>(Import + "preflight", tenant, ct); }
        public Task<JobRef> CurrentAsync(Guid tenant, CancellationToken ct) { return GetAsync<JobRef>(Import + "current", tenant, ct); }
        public Task<JobStatus> StatusAsync(Guid tenant, string job, CancellationToken ct) { return GetAsync<JobStatus>(Import + "status/" + Id(job), tenant, ct); }
        public Task<CancellationReply> CancelAsync(Guid tenant, string job, CancellationToken ct) { return PostAsync<CancellationReply>(Import + "cancel/" + Id(job), tenant, null, ct); }
        public Task<UploadState> InitAsync(Guid tenant, long size, CancellationToken ct)
        { return PostAsync<UploadState>(Import + "upload/init", tenant, new { fileName = "mpos-export.zip", size, desktop = true }, ct); }
        public Task<UploadState> UploadAsync(Guid tenant, string upload, CancellationToken ct) { return GetAsync<UploadState>(UploadPath(upload), tenant, ct); }
        public Task DeleteAsync(Guid tenant, string upload, CancellationToken ct) { return SendAsync<object>(HttpMethod.Delete, UploadPath(upload), tenant, null, ct, replay: true); }
        public Task<Manifest> CompleteAsync(Guid tenant, string upload, CancellationToken ct)
        { return PostAsync<Manifest>(UploadPath(upload) + "/complete", tenant, null, ct, TimeSpan.FromMinutes(30)); }
        public Task<Manifest> InspectAsync(Guid tenant, string upload, CancellationToken ct) { return PostAsync<Manifest>(UploadPath(upload) + "/inspect", tenant, null, ct); }

        public Task<JobRef> StartAsync(Guid tenant, string uploadId, bool importMaster, MasterSections masterSections,
            bool importSales, string salesFrom, int? tableResWidth, int? tableResHeight, CancellationToken ct)
        {
            return SendAsync<JobRef>(HttpMethod.Post, Import + "start", tenant,
                () => Json(new
                {
                    uploadId,
                    importMaster,
                    masterSections,
                    importSales,
                    salesFrom,
                    tableResWidth,
                    tableResHeight,
                    desktop = true
                }), ct, replay: false);
        }

        public Task PutChunkAsync(Guid tenant, string upload, int index, byte[] buffer, int count, CancellationToken ct)
        {
            return SendAsync<object>(HttpMethod.Put, UploadPath(upload) + "/" + index.ToString(CultureInfo.InvariantCulture), tenant,
                () => new ByteArrayContent(buffer, 0, count) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } },
                ct, timeout: TimeSpan.FromMinutes(5));
        }

        static string UploadPath(string upload) { return Import + "upload/" + Id(upload); }

        /// <summary>
        /// Accepts only the 32-hex-digit "N" form of a non-empty GUID and returns it normalized.
        /// That keeps IDs from the service safe to paste into URL paths and comparable as strings.
        /// </summary>
        internal static string Id(string value)
        {
            Guid g;
            if (!Guid.TryParseExact(value, "N", out g) || g == Guid.Empty)
                throw new InvalidOperationException("The service returned an invalid upload or job ID.");
            return g.ToString("N");
        }

        HttpContent Json(object value) { return new StringContent(_json.Serialize(value), Encoding.UTF8, "application/json"); }
        Task<T> GetAsync<T>(string path, Guid? tenant, CancellationToken ct)
        { return SendAsync<T>(HttpMethod.Get, path, tenant, null, ct); }
        Task<T> PostAsync<T>(string path, Guid tenant, object body, CancellationToken ct, TimeSpan? timeout = null)
        { return SendAsync<T>(HttpMethod.Post, path, tenant, body == null ? (Func<HttpContent>)null : () => Json(body), ct, timeout: timeout); }

        /// <summary>
        /// A renewal must return the same user ID. A null reply also fails that check. If refresh
        /// is refused with 400, 401 or 403, the session is dropped and reported as 401. Other
        /// errors pass through and the session is kept.
        /// </summary>
        async Task RenewAsync(CancellationToken ct)
        {
            Account previous = _account;
            try
            {
                Account replacement = await SendAsync<Account>(HttpMethod.Post, "api/auth/refresh", null,
                    () => Json(new { accessToken = previous.AccessToken }), ct, authenticated: false, replay: true);
                if (!Nullable.Equals(replacement?.UserId, previous.UserId))
                    throw new InvalidOperationException("The renewed session is for a different account.");
                AcceptAccount(replacement);
            }
            catch (ApiError e) when (e.Status == 400 || e.Status == 401 || e.Status == 403)
            {
                SignOut();
                throw new ApiError(401, "Session expired. Sign in again with the same account to resume.");
            }
        }

        /// <summary>
        /// Content is a factory because a fresh HttpContent has to be built for the replay after
        /// renewal. When replay is false, a 401 is never retried.
        /// </summary>
        async Task<T> SendAsync<T>(HttpMethod method, string path, Guid? tenant, Func<HttpContent> content, CancellationToken ct,
            bool authenticated = true, bool replay = true, TimeSpan? timeout = null)
        {
            if (authenticated)
            {
                if (_account == null) throw new ApiError(401, "Sign in again to continue.");
                // Renews up to one minute before expiry, so a token does not run out while a
                // request is in flight.
                if (DateTimeOffset.UtcNow.AddMinutes(1) >= _expires) await RenewAsync(ct);
            }

            for (int attempt = 0; ; attempt++)
            {
                using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(ct))
                using (HttpRequestMessage req = new HttpRequestMessage(method, path))
                {
                    // Each attempt gets its own limit, 60 seconds by default. The caller's token
                    // is linked in, so the caller can still cancel.
                    limit.CancelAfter(timeout ?? TimeSpan.FromSeconds(60));
                    if (authenticated) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _account.AccessToken);
                    if (tenant.HasValue) req.Headers.Add("X-Tenant-Id", tenant.Value.ToString("D"));
                    if (content != null) req.Content = content();

                    try
                    {
                        using (HttpResponseMessage response = await _http.SendAsync(req, limit.Token))
                        {
                            int status = (int)response.StatusCode;
                            // Only the first attempt renews and replays after a 401. A second 401
                            // falls through to the sign-out below.
                            if (status == 401 && authenticated && replay && attempt == 0)
                            {
                                await RenewAsync(ct);
                                continue;
                            }
                            if (status == 401 && authenticated) SignOut();
                            if (!response.IsSuccessStatusCode)
                            {
                                string message = status == 401 ? (authenticated ? "Session expired. Sign in again."
                                        : "Sign-in rejected. Check your verified email or phone and password.")
                                    : status == 403 ? "Tenant-admin access is required for this company."
                                    : status == 404 && path == "api/auth/login" ? "The Velrinia sign-in endpoint was not found at " + Origin + ". Check the API host and port."
                                    : "Velrinia returned HTTP " + status.ToString(CultureInfo.InvariantCulture) + ".";
                                // For 400 and 409 on import endpoints, a JSON body's Message
                                // replaces the generic text. If that body has no message, the
                                // generic text stays.
                                if (status == 400 || status == 409)
                                {
                                    if (path.StartsWith(Import, StringComparison.Ordinal) &&
                                        response.Content.Headers.ContentType != null && response.Content.Headers.ContentType.MediaType == "application/json")
                                    {
                                        ApiMessage detail = _json.Deserialize<ApiMessage>(await response.Content.ReadAsStringAsync());
                                        message = detail == null ? message : detail.Message ?? message;
                                    }
                                }
                                throw new ApiError(status, message);
                            }
                            // Callers that pass object ignore the response body.
                            if (typeof(T) == typeof(object)) return default(T);
                            T result = _json.Deserialize<T>(await response.Content.ReadAsStringAsync());
                            if (result == null) throw new InvalidOperationException("Velrinia returned an empty response.");
                            return result;
                        }
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new ApiError(408, "The Velrinia request timed out.");
                    }
                    catch (HttpRequestException)
                    {
                        throw new ApiError(503, IsLocalHttp
                            ? "Could not reach the local Debug server. Check that Velrinia is serving HTTP at " + Origin + "."
                            : "Could not connect securely to Velrinia. Check the network, system clock and Windows TLS support.");
                    }
                }
            }
        }

        sealed class ApiMessage { public string Message { get; set; } }
    }

    static class ArchiveUpload
    {
        /// <summary>
        /// Uploads the retained ZIP in resumable chunks. It reuses the server-side upload saved in
        /// work when one exists, and returns the manifest from completion or inspection.
        /// </summary>
        public static async Task<Manifest> RunAsync(VelriniaApi api, RecoveryStore store, RecoveryState work,
            Action<int, int> progress, CancellationToken ct)
        {
            FileInfo archive = new FileInfo(store.ZipPath(work.ZipId));
            using (FileStream file = new FileStream(archive.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
            {
                // Resuming is only valid against the exact file that was first uploaded, so both
                // size and last-write time must match what was recorded.
                if (file.Length != work.ZipSize || archive.LastWriteTimeUtc.Ticks != work.ZipLastWriteTicks)
                    throw new InvalidOperationException("The retained ZIP changed. Discard this export and export again.");

                UploadState upload = null;
                if (work.UploadId != null)
                {
                    try { upload = await api.UploadAsync(work.TenantId, work.UploadId, ct); }
                    catch (ApiError e) when (e.Status == 404) { }
                }
                if (upload == null)
                {
                    upload = await api.InitAsync(work.TenantId, file.Length, ct);
                    // The ID is saved before any chunk is sent, so an interrupted run can resume
                    // the same upload.
                    work.UploadId = VelriniaApi.Id(upload.UploadId); store.Save(work);
                }
                // Chunk size is capped at 16 MiB because the buffer is allocated at that size. The
                // chunk count must match a ceiling division. For example, 10485760 bytes in
                // 4194304-byte chunks gives 1 + 10485759 / 4194304 = 3.
                if (VelriniaApi.Id(upload.UploadId) != work.UploadId || upload.Size != file.Length ||
                    upload.ChunkSize <= 0 || upload.ChunkSize > 16777216 || upload.TotalChunks <= 0 ||
                    upload.TotalChunks != 1 + (file.Length - 1) / upload.ChunkSize)
                    throw new InvalidOperationException("The service returned incompatible upload metadata.");
                // The server already holds the whole file, so inspect it instead of completing it
                // again.
                if (upload.Completed) return await api.InspectAsync(work.TenantId, work.UploadId, ct);

                HashSet<int> received = new HashSet<int>(upload.ReceivedChunks ?? Array.Empty<int>());
                byte[] buffer = new byte[upload.ChunkSize];
                progress(0, upload.TotalChunks);
                for (int i = 0; i < upload.TotalChunks; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Chunks the server already has are skipped but still counted toward progress.
                    if (!received.Contains(i))
                    {
                        file.Position = (long)i * upload.ChunkSize;
                        // The last chunk can be short. In the example above, chunk 2 starts at
                        // 8388608 and needs 2097152 bytes.
                        int needed = (int)Math.Min(upload.ChunkSize, file.Length - file.Position);
                        int offset = 0;
                        // ReadAsync may return fewer bytes than requested, so the loop reads until
                        // the chunk is full.
                        while (offset < needed)
                        {
                            int read = await file.ReadAsync(buffer, offset, needed - offset, ct);
                            if (read == 0) throw new EndOfStreamException("The local ZIP ended during upload.");
                            offset += read;
                        }
                        // offset is reused as the retry counter. That allows three attempts in
                        // total, waiting 1 s and then 2 s. Non-transient errors are not retried.
                        offset = 0;
                        while (true)
                        {
                            try { await api.PutChunkAsync(work.TenantId, work.UploadId, i, buffer, needed, ct); break; }
                            catch (ApiError e) when (e.Transient && offset < 2)
                            { await Task.Delay(TimeSpan.FromSeconds(1 << offset), ct); }
                            offset++;
                        }
                    }
                    progress(i + 1, upload.TotalChunks);
                }
                // Completion gets 30 minutes because the server processes the whole archive before
                // it replies.
                return await api.CompleteAsync(work.TenantId, work.UploadId, ct);
            }
        }
    }
}
