using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObneTix.Licensing
{
    /// <summary>
    /// Talks to the ObneTix license platform. Two independent jobs:
    ///   • License plane — /activate once, then /validate in the background
    ///     every ~6h. A network blip never causes a false shutdown: the add-on
    ///     keeps running on the cached proof until it is more than 24h old.
    ///   • Support plane — /feed-token for the customer's BYO-storage
    ///     BarFeed container; /usage-report for per-call metering;
    ///     /sensei-key and /sensei-chat for the hosted AI Coach; support
    ///     bundles, support keys and alert e-mails.
    /// The cached license.json is DPAPI-protected at rest (per-machine +
    /// per-product entropy) and license-plane requests are app-signed.
    /// </summary>
    public sealed class PlatformLicense : ILicenseProvider
    {
        private static readonly System.Text.Json.JsonSerializerOptions Json =
            new System.Text.Json.JsonSerializerOptions
            {
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };

        // SenseiProxyAsync uses this so a long LLM completion is not cut off at the
        // default 100s and surfaces as "request timed out".
        private static readonly System.Net.Http.HttpClient ProxyHttp =
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(4) };

        // One live PlatformLicense per product id, so a sibling cache write can
        // reload another product's instance in the same process.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, PlatformLicense> Live
            = new System.Collections.Concurrent.ConcurrentDictionary<string, PlatformLicense>(StringComparer.Ordinal);

        public event System.EventHandler StateChanged;

        static readonly TimeSpan RevalidateInterval = TimeSpan.FromHours(6);
        static readonly TimeSpan MaxValidationAge = TimeSpan.FromHours(24);
        static readonly TimeSpan AgreementGraceWindow = TimeSpan.FromDays(14);

        /// <summary>
        /// This is the on-disk shape of license.json. Renaming a property changes the camelCase
        /// JSON name, and older files then lose that field on load.
        /// </summary>
        sealed class Cache
        {
            public string LicenseId { get; set; }
            public string CustomerId { get; set; }
            public string Status { get; set; } = "unlicensed";
            public string LicenseType { get; set; }
            public DateTimeOffset? ExpiresAt { get; set; }
            public string Mode { get; set; } // managed | byo (support platform)
            public double? MonthlyUsdQuota { get; set; } // managed-AI monthly USD quota
            public DateTimeOffset? LastValidatedUtc { get; set; }
            /// <summary>When the API said the customer must re-accept a changed
            /// entitlement agreement. Grace clock starts here.</summary>
            public DateTimeOffset? AgreementStaleSinceUtc { get; set; }
            public string AcceptUrl { get; set; }
            // Per-license signing key the server returned at activation.
            // Signs every app-signed request.
            public string SignKey { get; set; }
            public string SignKeyId { get; set; }
        }

        sealed class ActivateReq
        {
            public string ActivationKey { get; set; }
            public string MachineFingerprint { get; set; }
            public string MachineLabel { get; set; }
            /// <summary>ObneTix entitlement product id.</summary>
            public string ProductId { get; set; }
        }
        sealed class ActivateResp
        {
            public string LicenseId { get; set; }
            public string CustomerId { get; set; }
            public string Status { get; set; }
            public string LicenseType { get; set; }
            public DateTimeOffset? ExpiresAt { get; set; }
            public string Mode { get; set; }
            public double? MonthlyUsdQuota { get; set; }
            public string Error { get; set; }
            public string AcceptUrl { get; set; }
            // Per-license signing key + id.
            public string SignKey { get; set; }
            public string SignKeyId { get; set; }
            // Sibling products this customer also holds. Each one's license.json seat is
            // written beside this product's seat, under <productId>/.
            public System.Collections.Generic.List<SiblingLic> Siblings { get; set; }
        }

        sealed class SiblingLic
        {
            public string LicenseId { get; set; }
            public string CustomerId { get; set; }
            public string ProductId { get; set; }
            public string Status { get; set; }
            public string LicenseType { get; set; }
            public DateTimeOffset? ExpiresAt { get; set; }
            public string Mode { get; set; }
            public double? MonthlyUsdQuota { get; set; }
        }
        sealed class FeedTokenReq
        {
            public string CustomerId { get; set; }
            public string LicenseId { get; set; }
            public string ProductId { get; set; }
            public string Fingerprint { get; set; }
        }
        sealed class FeedTokenResp
        {
            public string ContainerUrl { get; set; }
            public string SasToken { get; set; }
            public DateTimeOffset? ExpiresAt { get; set; }
        }
        sealed class SupportResp
        {
            public bool Ok { get; set; }
            public string Reference { get; set; }
        }
        // Support key redeem. No token.
        sealed class SupportRedeemReq
        {
            public string Key { get; set; }
            public string MachineFingerprint { get; set; }
            public string LicenseId { get; set; }
            public string ExpectedAction { get; set; }
        }
        sealed class SupportRedeemResp
        {
            public bool Ok { get; set; }
            public string Action { get; set; }
            public string Error { get; set; }
        }
        sealed class ValidateReq
        {
            public string CustomerId { get; set; }
            public string LicenseId { get; set; }
            /// <summary>ObneTix entitlement product id.</summary>
            public string ProductId { get; set; }
            public string Fingerprint { get; set; }
        }
        sealed class ValidateResp
        {
            public string Status { get; set; }
            public string LicenseType { get; set; }
            public DateTimeOffset? ExpiresAt { get; set; }
            public string Mode { get; set; }              // managed | byo
            public double? MonthlyUsdQuota { get; set; }  // present for managed-AI
            // Server-declared entitlement agreement state.
            public string AgreementVersion { get; set; }
            public bool AgreementAccepted { get; set; }
            public string AcceptUrl { get; set; }
        }
        sealed class UsageReportReq
        {
            public string CustomerId { get; set; }
            public string LicenseId { get; set; }
            public string Fingerprint { get; set; }
            public long InputTokens { get; set; }
            public long OutputTokens { get; set; }
            public double UsdCost { get; set; }
            public int Calls { get; set; }
        }
        sealed class UsageReportResp
        {
            public string Period { get; set; }
            public double UsdUsed { get; set; }
            public double? MonthlyUsdQuota { get; set; }
            public double? PercentUsed { get; set; }
        }
        sealed class SenseiKeyResp
        {
            public string ApiKey { get; set; }
            public double? MonthlyUsdQuota { get; set; }
        }
        sealed class NotifyEmailReq
        {
            public string Subject { get; set; }
            public string Body { get; set; }
        }

        private readonly HttpClient _http;
        private readonly string _apiBase;
        private readonly string _machineFp;
        private readonly string _machineLabel;
        private readonly string _cachePath;
        private readonly byte[] _cacheEntropy;
        private readonly string _signKeyBase64;   // fallback per-license key (deployment pack)
        private readonly string _keyId;           // deployment-pack key id
        private Cache _cache;
        private readonly object _gate = new object();
        private LicenseState _current;
        private System.Threading.Timer _revalTimer;

        public string ProductId { get; }

        public PlatformLicense(string productId, string machineFingerprint,
                               string cacheDir, HttpClient http,
                               string apiBaseUrl = null, string machineLabel = "",
                               string signKeyBase64 = "", string keyId = "")
        {
            ProductId = productId;
            _machineFp = machineFingerprint;
            _http = http;
            // The trailing slash is trimmed so the paths, which all start with "/", don't double
            // it.
            _apiBase = (apiBaseUrl ?? "https://api.license-platform.example").TrimEnd('/');
            _machineLabel = machineLabel ?? "";
            _signKeyBase64 = signKeyBase64 ?? "";
            _keyId = keyId ?? "";
            // The constructor does disk I/O and may throw if cacheDir can't be created.
            System.IO.Directory.CreateDirectory(cacheDir);
            _cachePath = System.IO.Path.Combine(cacheDir, "license.json");
            _cacheEntropy = ComputeCacheEntropy(ProductId, _machineFp);
            _cache = LoadCache();
            _current = ComputeState(_cache);
            // Register for cross-product cache reloads (see WriteSiblingCaches).
            Live[ProductId] = this;
        }

        /// <summary>
        /// This is recomputed on each read, so expiry, the 24h age and the agreement grace take
        /// effect without any Save. _current is written but never read.
        /// </summary>
        public LicenseState Current { get { lock (_gate) return ComputeState(_cache); } }

        /// <summary>
        /// Revalidates once right away, then every ~6h in the background.
        /// Never waits on the network.
        /// </summary>
        public void BeginRevalidate()
        {
            // The immediate run is not awaited. Its exceptions are absorbed inside
            // RevalidateAsync, so this call returns at once.
            _ = RevalidateAsync();   // fire-and-forget
            lock (_gate)
            {
                // Calling this again starts another immediate revalidation but never a second
                // timer.
                if (_revalTimer == null)
                    _revalTimer = new System.Threading.Timer(_ =>
                    { try { _ = RevalidateAsync(); } catch { } },
                        null, RevalidateInterval, RevalidateInterval); // background
            }
        }

        /// <summary>One-time activation. Caches a successful answer; offline
        /// (no response) returns the current state unchanged — never blocks.</summary>
        public async Task<LicenseState> ActivateAsync(string activationKey, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // Blank keys never reach the network. The key is trimmed before sending.
            if (string.IsNullOrWhiteSpace(activationKey)) return Current;
            var body = System.Text.Json.JsonSerializer.Serialize(new ActivateReq
            {
                ActivationKey = activationKey.Trim(),
                MachineFingerprint = _machineFp,
                MachineLabel = _machineLabel,
                ProductId = ProductId
            }, Json);
            try
            {
                using (var res = await Post("/activate", body, ct).ConfigureAwait(false))
                {
                    if (!res.IsSuccessStatusCode)
                    {
                        // Agreement gate: the server has gated this install
                        // behind a changed entitlement agreement — surface the
                        // accept URL instead of the generic error.
                        var raw = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        string err = "";
                        // Any body that isn't JSON, or has no error field, gives "" and the
                        // generic message.
                        try { err = System.Text.Json.JsonSerializer.Deserialize<ActivateResp>(raw, Json)?.Error ?? ""; }
                        catch { }
                        // The accept URL is returned but not cached. This state lasts only for
                        // this call's result, and Current still reflects the old cache.
                        if (err == "acceptance_required")
                        {
                            string acceptUrl = null;
                            try { acceptUrl = System.Text.Json.JsonSerializer.Deserialize<ActivateResp>(raw, Json)?.AcceptUrl; }
                            catch { }
                            return new LicenseState
                            {
                                Status = LicenseStatus.AcceptanceRequired,
                                ProductId = ProductId,
                                AcceptUrl = acceptUrl
                            };
                        }
                        // Explicit refusal — show the reason, so the customer knows
                        // (wrong key, revoked, product mismatch, move limit).
                        var prev = Current;
                        // The cached status is kept, and only the message is added. A refused key
                        // does not revoke an existing seat, though Mode, quota and AcceptUrl are
                        // not copied over.
                        return new LicenseState
                        {
                            Status = prev.Status, ProductId = prev.ProductId,
                            LicenseType = prev.LicenseType, ExpiresAt = prev.ExpiresAt,
                            ActivationError = MapActivationError(err),
                        };
                    }
                    var reply = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var r = System.Text.Json.JsonSerializer.Deserialize<ActivateResp>(reply, Json);
                    // A success reply without a license id is ignored and does not overwrite the
                    // cache.
                    if (r == null || string.IsNullOrEmpty(r.LicenseId)) return Current;
                    // Activation starts a fresh cache, so any agreement stale-since from earlier
                    // validations is cleared.
                    Save(new Cache
                    {
                        LicenseId = r.LicenseId,
                        CustomerId = r.CustomerId,
                        Status = r.Status ?? "active",
                        LicenseType = r.LicenseType,
                        ExpiresAt = r.ExpiresAt,
                        Mode = r.Mode,
                        MonthlyUsdQuota = r.MonthlyUsdQuota,
                        LastValidatedUtc = DateTimeOffset.UtcNow,
                        // Per-license signing key + id — signs every license-plane request.
                        SignKey = r.SignKey,
                        SignKeyId = r.SignKeyId,
                    });
                    // Write each sibling product's license.json into its own
                    // seat so switching products never needs a second activation. Siblings
                    // ride in the same reply — no second round trip, no separate endpoint.
                    var sibs = r.Siblings;
                    // Siblings share this activation's signing key and are stamped as validated
                    // now. Each sibling's own 24h window starts here.
                    if (sibs != null && sibs.Count > 0)
                        WriteSiblingCaches(r.Siblings, r.SignKey, r.SignKeyId);
                    return Current;
                }
            }
            catch { return Current; } // offline: activation deferred, app keeps running
        }

        /// <summary>Fetches a scoped, short-lived read-only token for the
        /// customer's bring-your-own-storage BarFeed container. Null when the
        /// license isn't entitled or the platform can't be reached.</summary>
        public async Task<FeedToken> GetFeedTokenAsync(System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            Cache c; lock (_gate) c = _cache;
            if (string.IsNullOrEmpty(c.LicenseId) || string.IsNullOrEmpty(c.CustomerId)) return null;
            var body = System.Text.Json.JsonSerializer.Serialize(new FeedTokenReq
            {
                CustomerId = c.CustomerId, LicenseId = c.LicenseId, ProductId = ProductId, Fingerprint = _machineFp
            }, Json);
            try
            {
                using (var res = await Post("/feed-token", body, ct).ConfigureAwait(false))
                {
                    if (!res.IsSuccessStatusCode) return null;
                    var r = System.Text.Json.JsonSerializer.Deserialize<FeedTokenResp>(
                        await res.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
                    if (r == null || string.IsNullOrEmpty(r.ContainerUrl)) return null;
                    return new FeedToken { ContainerUrl = r.ContainerUrl, SasToken = r.SasToken ?? string.Empty,
                                           ExpiresAt = r.ExpiresAt ?? DateTimeOffset.UtcNow.AddHours(1) };
                }
            }
            catch { return null; }
        }

        /// <summary>Uploads a support bundle zip to the ObneTix platform, tagged
        /// with customer, license, product and machine headers (and an optional note).
        /// Fails silently on network error.</summary>
        /// <returns>The platform's incident reference number, or null if the upload
        /// didn't land.</returns>
        public async Task<string> UploadSupportBundleAsync(byte[] zip, string note = null, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // An empty or null zip returns null without any request.
            if (zip == null || zip.Length == 0) return null;
            Cache c; lock (_gate) c = _cache;
            try
            {
                // This request is not signed. The headers use "" when not activated, so uploads
                // work before activation.
                using (var req = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/support-bundle"))
                {
                    req.Content = new ByteArrayContent(zip);
                    req.Content.Headers.TryAddWithoutValidation("Content-Type", "application/zip");
                    req.Headers.TryAddWithoutValidation("X-Ts-Customer", c.CustomerId ?? "");
                    req.Headers.TryAddWithoutValidation("X-Ts-License", c.LicenseId ?? "");
                    req.Headers.TryAddWithoutValidation("X-Ts-Product", ProductId);
                    req.Headers.TryAddWithoutValidation("X-Ts-Machine", _machineLabel);
                    if (!string.IsNullOrWhiteSpace(note)) req.Headers.TryAddWithoutValidation("X-Ts-Note", note);
                    using (var res = await _http.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        if (!res.IsSuccessStatusCode) return null;
                        var json = System.Text.Json.JsonSerializer.Deserialize<SupportResp>(
                            await res.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
                        return json?.Reference;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>Reports managed-AI token usage and cost for metering. Null when
        /// the license isn't activated or the platform can't be reached.</summary>
        public async Task<UsageReport> ReportUsageAsync(long inputTokens, long outputTokens, double usdCost, int calls = 1, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            Cache c; lock (_gate) c = _cache;
            if (string.IsNullOrEmpty(c.LicenseId) || string.IsNullOrEmpty(c.CustomerId)) return null;
            var body = System.Text.Json.JsonSerializer.Serialize(new UsageReportReq
            {
                CustomerId = c.CustomerId, LicenseId = c.LicenseId, Fingerprint = _machineFp,
                InputTokens = inputTokens, OutputTokens = outputTokens, UsdCost = usdCost, Calls = calls
            }, Json);
            try
            {
                using (var res = await Post("/usage-report", body, ct).ConfigureAwait(false))
                {
                    if (!res.IsSuccessStatusCode) return null;
                    var r = System.Text.Json.JsonSerializer.Deserialize<UsageReportResp>(
                        await res.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
                    if (r == null) return null;
                    return new UsageReport { UsdUsed = r.UsdUsed, MonthlyUsdQuota = r.MonthlyUsdQuota, PercentUsed = r.PercentUsed };
                }
            }
            catch { return null; }
        }

        /// <summary>Fetches the managed Sensei API key for this license. Null when
        /// the license isn't activated, no key is issued or the platform can't be reached.</summary>
        public async Task<string> GetManagedKeyAsync(System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            Cache c; lock (_gate) c = _cache;
            if (string.IsNullOrEmpty(c.LicenseId) || string.IsNullOrEmpty(c.CustomerId)) return null;
            // Reuses the feed-token request shape, since the fields match.
            var body = System.Text.Json.JsonSerializer.Serialize(new FeedTokenReq
            {
                CustomerId = c.CustomerId, LicenseId = c.LicenseId, ProductId = ProductId, Fingerprint = _machineFp
            }, Json);
            try
            {
                using (var res = await Post("/sensei-key", body, ct).ConfigureAwait(false))
                {
                    if (!res.IsSuccessStatusCode) return null;
                    var r = System.Text.Json.JsonSerializer.Deserialize<SenseiKeyResp>(
                        await res.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
                    // An empty key is reported as null, the same as no key being issued.
                    return string.IsNullOrEmpty(r?.ApiKey) ? null : r.ApiKey;
                }
            }
            catch { return null; }
        }

        /// <summary>Sends a chat request to the hosted Sensei AI Coach through the
        /// platform (license headers, app-signed). Null when the license isn't
        /// activated or the platform can't be reached; otherwise the raw status and
        /// body plus the usage figures from the response headers.</summary>
        public async Task<ProxyReply> SenseiProxyAsync(string messagesJson, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            Cache c; lock (_gate) c = _cache;
            if (string.IsNullOrEmpty(c.LicenseId) || string.IsNullOrEmpty(c.CustomerId)) return null;
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/sensei-chat"))
                {
                    // messagesJson goes out verbatim and is the exact body hashed by Sign.
                    // Re-encoding it after signing would break the signature.
                    req.Content = new StringContent(messagesJson, System.Text.Encoding.UTF8, "application/json");
                    req.Headers.TryAddWithoutValidation("X-Ts-Customer", c.CustomerId);
                    req.Headers.TryAddWithoutValidation("X-Ts-License", c.LicenseId);
                    if (!string.IsNullOrEmpty(_machineFp)) req.Headers.TryAddWithoutValidation("X-Ts-Fingerprint", _machineFp);
                    Sign(req, "/sensei-chat", messagesJson);
                    // This uses the 4-minute client instead of the injected one.
                    using (var res = await ProxyHttp.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                        double used = 0;
                        double? quota = null;
                        System.Collections.Generic.IEnumerable<string> vals;
                        // A missing or unparsable usage header leaves used at 0. A missing quota
                        // header leaves quota null.
                        if (res.Headers.TryGetValues("X-Sensei-Usd-Used", out vals))
                            double.TryParse(System.Linq.Enumerable.FirstOrDefault(vals), System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture, out used);
                        double q;
                        if (res.Headers.TryGetValues("X-Sensei-Monthly-Quota", out vals) &&
                            double.TryParse(System.Linq.Enumerable.FirstOrDefault(vals), System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture, out q))
                            quota = q;
                        // A non-success status is still returned with its body, not as null. Null
                        // means only not activated or a transport failure.
                        return new ProxyReply { Status = (int)res.StatusCode, Body = text, UsdUsed = used, MonthlyUsdQuota = quota };
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>Asks the platform to e-mail an alert to the license's customer.
        /// False when the license isn't activated, the request is refused or the
        /// platform can't be reached.</summary>
        public async Task<bool> SendAlertEmailAsync(string subject, string body, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            Cache c; lock (_gate) c = _cache;
            if (string.IsNullOrEmpty(c.LicenseId) || string.IsNullOrEmpty(c.CustomerId)) return false;
            var payload = System.Text.Json.JsonSerializer.Serialize(new NotifyEmailReq { Subject = subject, Body = body }, Json);
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/notify-email"))
                {
                    req.Content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                    req.Headers.TryAddWithoutValidation("X-Ts-Customer", c.CustomerId);
                    req.Headers.TryAddWithoutValidation("X-Ts-License", c.LicenseId);
                    if (!string.IsNullOrEmpty(_machineFp)) req.Headers.TryAddWithoutValidation("X-Ts-Fingerprint", _machineFp);
                    Sign(req, "/notify-email", payload);
                    using (var res = await _http.SendAsync(req, ct).ConfigureAwait(false))
                        return res.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        /// <summary>Asks the platform's redeem endpoint to validate a support key.
        /// Forwards the license id (to match the key's single-use binding) and the
        /// action the customer clicked (so type-locked keys are refused, not burned).
        /// One network call, no token. Returns (ok, action, error) — ok=false on any
        /// reason (invalid_key/already_used/expired/wrong_action) or when the
        /// license plane is unreachable.</summary>
        public async Task<(bool ok, string action, string error)> RedeemSupportKeyAsync(string key, string expectedAction, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            Cache c; lock (_gate) c = _cache;
            var body = System.Text.Json.JsonSerializer.Serialize(new SupportRedeemReq
            {
                Key = key, MachineFingerprint = _machineFp, LicenseId = c.LicenseId, ExpectedAction = expectedAction
            }, Json);
            try
            {
                // Redeem is sent unsigned and works with no license id. The id is then simply
                // serialised as null.
                using (var req = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/support/redeem"))
                {
                    req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                    using (var res = await _http.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        var json = System.Text.Json.JsonSerializer.Deserialize<SupportRedeemResp>(
                            await res.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
                        // A non-success response whose body still parses returns the server's own
                        // ok, action and error.
                        if (json == null) return (false, null, "unreachable");
                        return (json.Ok, json.Action, json.Error);
                    }
                }
            }
            catch { return (false, null, "unreachable"); }
        }

        /// <summary>Translates the API's refusal code into text a panel can show.</summary>
        private static string MapActivationError(string code)
        {
            switch (code)
            {
                case "key_invalid":      return "Activation failed - that activation key wasn't found. Copy it exactly from your Dojo account.";
                case "key_revoked":      return "Activation failed - this license was revoked. Contact support if you believe this is an error.";
                case "product_mismatch": return "Activation failed - that key is for a different product.";
                case "rebind_limit":     return "Activation failed - you've reached the machine-move limit for this license this year.";
                case "bad_request":      return "Activation failed - please enter a valid activation key.";
                default:                 return "Activation failed - please check the key and try again.";
            }
        }

        private async Task RevalidateAsync()
        {
            // The cache is snapshotted under the lock and then used outside it. A concurrent Save
            // during the request can be overwritten by this write, since this write is built from
            // the older snapshot.
            Cache c; lock (_gate) c = _cache;
            // An instance that was never activated makes no network call here.
            if (string.IsNullOrEmpty(c.LicenseId) || string.IsNullOrEmpty(c.CustomerId)) return;
            var body = System.Text.Json.JsonSerializer.Serialize(new ValidateReq
            {
                CustomerId = c.CustomerId, LicenseId = c.LicenseId, ProductId = ProductId, Fingerprint = _machineFp
            }, Json);
            try
            {
                // No cancellation token is passed. Timer-driven runs have no caller to cancel
                // them, so only the HttpClient timeout bounds them.
                using (var res = await Post("/validate", body, System.Threading.CancellationToken.None).ConfigureAwait(false))
                {
                    // A refusal from the server is treated like a network blip. The cache is not
                    // downgraded, and ComputeState's 24h age limit is what eventually fails
                    // closed.
                    if (!res.IsSuccessStatusCode) return; // blip: keep current state
                    var r = System.Text.Json.JsonSerializer.Deserialize<ValidateResp>(
                        await res.Content.ReadAsStringAsync().ConfigureAwait(false), Json);
                    // A reply with no status leaves the cache, including LastValidatedUtc,
                    // untouched. The 24h age keeps running.
                    if (r == null || string.IsNullOrEmpty(r.Status)) return;
                    // Server-declared agreement state: an unaccepted agreement starts
                    // a 14-day grace before acceptance is required.
                    DateTimeOffset? staleSince = c.AgreementStaleSinceUtc;
                    string acceptUrl = c.AcceptUrl;
                    // When the server sends no AgreementVersion, the cached stale-since and accept
                    // URL carry over unchanged.
                    if (!string.IsNullOrEmpty(r.AgreementVersion))
                    {
                        if (r.AgreementAccepted)
                        {
                            staleSince = null;   // accepted current version → clean
                            acceptUrl = null;
                        }
                        else
                        {
                            // First mismatch starts the grace; repeats keep the original.
                            var since = staleSince ?? DateTimeOffset.UtcNow;
                            staleSince = since;
                            acceptUrl = r.AcceptUrl;
                        }
                    }
                    // Fields the server leaves null keep their cached values. So /validate can
                    // change values but never clear ExpiresAt, Mode or the quota.
                    Save(new Cache
                    {
                        LicenseId = c.LicenseId,
                        CustomerId = c.CustomerId,
                        Status = r.Status ?? c.Status,
                        LicenseType = r.LicenseType ?? c.LicenseType,
                        ExpiresAt = r.ExpiresAt ?? c.ExpiresAt,
                        Mode = r.Mode ?? c.Mode,
                        MonthlyUsdQuota = r.MonthlyUsdQuota ?? c.MonthlyUsdQuota,
                        LastValidatedUtc = DateTimeOffset.UtcNow,
                        AgreementStaleSinceUtc = staleSince,
                        AcceptUrl = acceptUrl,
                        // Preserve the per-license signing key — /validate carries none.
                        SignKey = c.SignKey,
                        SignKeyId = c.SignKeyId,
                    });
                }
            }
            catch { } // offline: keep cached state
        }

        private async Task<HttpResponseMessage> Post(string path, string body, System.Threading.CancellationToken ct)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, _apiBase + path);
            // The same body string is passed to Sign. The server must hash the bytes as sent,
            // UTF-8 encoded.
            req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            Sign(req, path, body);
            return await _http.SendAsync(req, ct).ConfigureAwait(false);
        }

        /// <summary>Signs an arbitrary request with the per-license key. path is the
        /// request path without the base URL (query string included); body is the
        /// request body ("" for none).</summary>
        public void SignRequest(HttpRequestMessage req, string path, string body)
        {
            Sign(req, path, body);
        }

        /// <summary>Signs a request with the per-license key. Skipped when no key
        /// is available.</summary>
        private void Sign(HttpRequestMessage req, string path, string body)
        {
            string keyB64, keyId;
            // The key returned at activation wins over the constructor's deployment-pack key. The
            // key id is chosen separately, so a cached key with an empty cached id would be sent
            // with the pack's id.
            lock (_gate) { keyB64 = string.IsNullOrEmpty(_cache.SignKey) ? _signKeyBase64 : _cache.SignKey;
                           keyId  = string.IsNullOrEmpty(_cache.SignKeyId) ? _keyId : _cache.SignKeyId; }
            // With no key at all the request goes out unsigned and carries no timestamp or
            // signature headers.
            if (keyB64.Length == 0) return;
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Canonical string is "POST\n" + path + "\n" + unix seconds + "\n" + lowercase hex
            // SHA-256 of the UTF-8 body. Because the method is fixed to POST, signing any other
            // verb with SignRequest still signs it as POST. The path must match exactly what the
            // server sees, query string included.
            string canonical = "POST\n" + path + "\n" + ts + "\n" + Sha256Hex(body);
            string sig;
            // A key that isn't valid base64 makes FromBase64String throw. The callers catch that
            // and report it as unreachable or null.
            using (var h = new System.Security.Cryptography.HMACSHA256(System.Convert.FromBase64String(keyB64)))
                sig = ToHex(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(canonical)));
            req.Headers.Add("X-Ts-Timestamp", ts.ToString());
            req.Headers.Add("X-Ts-Signature", sig);
            if (keyId.Length > 0) req.Headers.Add("X-Ts-KeyId", keyId);
        }
        private void Save(Cache c)
        {
            // The in-memory state switches before the disk write. A failed write still leaves this
            // process on the new cache, but a restart reloads the old file.
            lock (_gate) { _cache = c; _current = ComputeState(c); }
            try
            {
                // ObneTix's license cache is DPAPI-protected (per-machine
                // entropy) — a same-user file edit can't forge an entitlement.
                var plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(c, Json);
                // Protected with this product's and machine's entropy. LoadCache must use the same
                // entropy, or the file reads back as an empty cache.
                System.IO.File.WriteAllBytes(_cachePath, DpapiProtector.Protect(plain, _cacheEntropy));
            }
            catch { }
            // The optional self-updater tool finds the active seat via installed.json;
            // keep its CustomerId in step.
            try { WriteUpdaterCustomerId(c.CustomerId); } catch { }
            // The event is raised on whichever thread called Save, which can be a timer or
            // thread-pool thread. It is raised outside the lock.
            if (StateChanged != null) StateChanged(this, System.EventArgs.Empty);
        }

        /// <summary>Best-effort: record our customer id in the local application
        /// data's ObneTix/installed.json so the updater tool can find it.
        /// Read-modify-write, so any other fields in the file are preserved verbatim.
        /// No-op if the file is absent or already correct.</summary>
        private static void WriteUpdaterCustomerId(string customerId)
        {
            if (string.IsNullOrEmpty(customerId)) return;
            string path = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "ObneTix", "installed.json");
            // This never creates installed.json. It only updates a file the updater already
            // placed.
            if (!System.IO.File.Exists(path)) return;
            try
            {
                var node = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(path)) as System.Text.Json.Nodes.JsonObject;
                if (node == null) return;
                // Skipping an unchanged value avoids rewriting the file on every 6h Save.
                if (node["customerId"]?.GetValue<string>() == customerId) return; // idempotent
                node["customerId"] = customerId;
                System.IO.File.WriteAllText(path, node.ToJsonString());
            }
            catch { }
        }

        /// <summary>Re-reads the seat's license.json from disk into this instance.
        /// Called when another product's activation wrote this product's
        /// license.json (see WriteSiblingCaches and the Live map).</summary>
        private void ReloadFromDisk()
        {
            // LoadCache does file I/O while holding _gate, so Current and Sign wait on the disk
            // during a reload.
            lock (_gate) { _cache = LoadCache(); _current = ComputeState(_cache); }
            if (StateChanged != null) StateChanged(this, System.EventArgs.Empty);
        }

        private Cache LoadCache()
        {
            try
            {
                if (System.IO.File.Exists(_cachePath))
                {
                    var blob = DpapiProtector.Unprotect(System.IO.File.ReadAllBytes(_cachePath), _cacheEntropy);
                    // The file is overwritten whole by Save. Partial updates are never merged.
                    if (blob != null)   // null = tampered or unmanaged file → treat as empty
                        return System.Text.Json.JsonSerializer.Deserialize<Cache>(blob, Json) ?? new Cache();
                }
            }
            catch { }
            // Any read, decrypt or parse failure yields an empty Cache, which means Unlicensed.
            return new Cache();
        }

        /// <summary>Per-product, per-machine DPAPI entropy (not a secret — just
        /// stops trivial ciphertext swapping): a cache copied between machines
        /// or between ObneTix products fails to decrypt.</summary>
        static byte[] ComputeCacheEntropy(string productId, string machineFp)
        {
            using (var s = System.Security.Cryptography.SHA256.Create())
                return s.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    "ObneTix-License-Cache-v1|" + productId + "|" + machineFp));
        }

        /// <summary>Writes each sibling product's seat cache beside this product's
        /// seat, so the other product starts licensed without needing its own
        /// activation. No network of its own.</summary>
        private void WriteSiblingCaches(System.Collections.Generic.List<SiblingLic> siblings,
                                        string signKey, string signKeyId)
        {
            // Each product has its own seat under one shared root — the parent of
            // this product's seat directory.
            string teeRoot;
            // This assumes the cache path is <root>/<thisProduct>/license.json, so two
            // GetDirectoryName calls give the shared root.
            try { teeRoot = System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(_cachePath)); }
            catch { teeRoot = null; }
            if (string.IsNullOrEmpty(teeRoot)) return;
            string rootPrefix;
            try
            {
                rootPrefix = System.IO.Path.GetFullPath(teeRoot);
                // The trailing separator makes the prefix check reject sibling folders that merely
                // start with the root's name.
                if (!rootPrefix.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    rootPrefix += System.IO.Path.DirectorySeparatorChar;
            }
            catch { return; }

            foreach (var s in siblings)
            {
                // Siblings lacking a product or license id are skipped. A failure on one sibling
                // does not stop the rest.
                if (string.IsNullOrEmpty(s.ProductId) || string.IsNullOrEmpty(s.LicenseId)) continue;
                try
                {
                    var sib = new Cache
                    {
                        LicenseId = s.LicenseId,
                        CustomerId = s.CustomerId,
                        Status = string.IsNullOrEmpty(s.Status) ? "active" : s.Status,
                        LicenseType = s.LicenseType,
                        ExpiresAt = s.ExpiresAt,
                        Mode = s.Mode,
                        MonthlyUsdQuota = s.MonthlyUsdQuota,
                        LastValidatedUtc = DateTimeOffset.UtcNow,
                        // Every sibling shares this customer's signing key.
                        SignKey = signKey,
                        SignKeyId = signKeyId,
                    };
                    // Same disk format as this product's own license.json (see Save),
                    // just a different product-scoped location.
                    string siblingDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(teeRoot, s.ProductId));
                    // A ProductId containing ".." or a rooted path resolves outside the shared
                    // root and is skipped.
                    if (!siblingDir.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    System.IO.Directory.CreateDirectory(siblingDir);
                    var plain = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(sib, Json);
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(siblingDir, "license.json"),
                                                 DpapiProtector.Protect(plain, ComputeCacheEntropy(s.ProductId, _machineFp)));
                    // Wake that product's own instance, if it runs in this same process,
                    // so it picks up the fresh seat right away.
                    PlatformLicense sibInstance;
                    // Only one instance per product id is registered. A later constructor for the
                    // same product replaces the earlier one, and instances are never removed.
                    if (Live.TryGetValue(s.ProductId, out sibInstance))
                        sibInstance.ReloadFromDisk();
                }
                catch { /* best-effort — the sibling's own activation can still run normally */ }
            }
        }

        /// <summary>Maps server entitlement to runtime state.</summary>
        private LicenseState ComputeState(Cache c)
        {
            var s = new LicenseState
            {
                ProductId = ProductId,
                LicenseType = c.LicenseType,
                ExpiresAt = c.ExpiresAt,
                Mode = c.Mode,
                MonthlyUsdQuota = c.MonthlyUsdQuota
            };
            // With no LicenseId the state is Unlicensed whatever Status says. This is the state of
            // a fresh install and of an unreadable cache.
            if (string.IsNullOrEmpty(c.LicenseId)) { s.Status = LicenseStatus.Unlicensed; return s; }
            // An expiry equal to now already counts as past. A null ExpiresAt never expires.
            bool past = c.ExpiresAt.HasValue && c.ExpiresAt.Value <= DateTimeOffset.UtcNow;
            switch (c.Status)
            {
                // Only "active" can become Entitled. Any status string not listed here, including
                // a null one, maps to Unlicensed.
                case "active": s.Status = past ? LicenseStatus.Expired : LicenseStatus.Entitled; break;
                case "expired": s.Status = LicenseStatus.Expired; break;
                case "revoked": s.Status = LicenseStatus.Revoked; break;
                case "unactivated": s.Status = LicenseStatus.Unactivated; break;
                case "machine_mismatch": s.Status = LicenseStatus.MachineMismatch; break;
                case "not_found": s.Status = LicenseStatus.NotFound; break;
                default: s.Status = LicenseStatus.Unlicensed; break;
            }
            // Offline grace: keep running on the cached proof even past
            // the ~6h revalidate until it's more than 24h old — a network
            // blip never kills a working session.
            // Nothing verified at all yet, or 24h with no contact →
            // validation required (fail closed).
            if (s.Status == LicenseStatus.Entitled)
            {
                // A null LastValidatedUtc counts as stale. So Entitled is only reachable after a
                // successful activate or validate has stamped the cache. Example: last validated
                // at 09:00 on one day, still Entitled at 08:59 the next day, ValidationRequired
                // from just after 09:00.
                bool stale = c.LastValidatedUtc == null ||
                             (DateTimeOffset.UtcNow - c.LastValidatedUtc.Value) > MaxValidationAge;
                if (stale) s.Status = LicenseStatus.ValidationRequired;
            }
            // Entitlement-agreement enforcement: stale agreement → acceptance
            // required once the 14-day grace has passed, shown meanwhile.
            if (s.Status == LicenseStatus.Entitled && c.AgreementStaleSinceUtc.HasValue)
            {
                var since = c.AgreementStaleSinceUtc.Value;
                s.AcceptUrl = c.AcceptUrl;
                // Example: stale since the 1st at 10:00 gives a hard stop on the 15th at 10:00.
                // Before that the state stays Entitled with AgreementGraceUntil set. At or after
                // it, the state becomes AcceptanceRequired.
                var hardStopAt = since + AgreementGraceWindow;
                if (DateTimeOffset.UtcNow >= hardStopAt)
                    s.Status = LicenseStatus.AcceptanceRequired;
                else
                    s.AgreementGraceUntil = hardStopAt;
            }
            return s;
        }
        private static string Sha256Hex(string s)
        { using (var sha = System.Security.Cryptography.SHA256.Create()) return ToHex(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))); }
        private static string ToHex(byte[] b)
        { var sb = new System.Text.StringBuilder(b.Length*2); foreach (var x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }
    }
}
