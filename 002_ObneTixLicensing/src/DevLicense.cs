/*
 * Implements ILicenseProvider with fixed answers and no I/O. Current builds a new Active state of
 * type "dev" with no expiry, and activation returns that same state. Support-key redemption
 * reports success, while the network-style calls return null, false or a fixed marker. Only the
 * product id is kept, so calls need no particular order.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTix.Licensing;

/// <summary>
/// Development / unlicensed stand-in: always reports Active for any product.
/// </summary>
public sealed class DevLicense : ILicenseProvider
{
    public DevLicense(string productId) => ProductId = productId;

    public string ProductId { get; }

    /// <summary>
    /// Handlers are discarded, so StateChanged never fires for subscribers attached here.
    /// </summary>
    public event EventHandler? StateChanged {
        add { }
        remove { }
    }

    /// <summary>
    /// Each read allocates a new LicenseState, so a caller mutating its copy does not change later
    /// reads.
    /// </summary>
    public LicenseState Current => new()
    {
        Status = LicenseStatus.Active,
        ProductId = ProductId,
        LicenseType = "dev",
        ExpiresAt = null
    };

    public void BeginRevalidate() { }

    public Task<LicenseState> ActivateAsync(string activationKey, CancellationToken ct = default)
        => Task.FromResult(Current);

    /// <summary>
    /// A null expectedAction falls back to "disable-tilt-proof"; otherwise it is echoed, e.g. "x"
    /// gives (true, "x", null).
    /// </summary>
    public Task<(bool ok, string action, string? error)> RedeemSupportKeyAsync(string key, string expectedAction, CancellationToken ct = default)
        => Task.FromResult((true, expectedAction ?? "disable-tilt-proof", (string?)null));

    public Task<FeedToken?> GetFeedTokenAsync(CancellationToken ct = default) => Task.FromResult<FeedToken?>(null);

    public Task<UsageReport?> ReportUsageAsync(long inputTokens, long outputTokens, double usdCost, int calls = 1, CancellationToken ct = default)
        => Task.FromResult<UsageReport?>(null);

    public Task<string?> GetManagedKeyAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);

    public Task<ProxyReply?> SenseiProxyAsync(string messagesJson, CancellationToken ct = default)
        => Task.FromResult<ProxyReply?>(null);

    public Task<bool> SendAlertEmailAsync(string subject, string body, CancellationToken ct = default) => Task.FromResult(false);

    /// <summary>
    /// Returns the "DEV-LOCAL" marker without uploading; zip and note are ignored.
    /// </summary>
    public Task<string?> UploadSupportBundleAsync(byte[] zip, string? note = null, CancellationToken ct = default)
        => Task.FromResult<string?>("DEV-LOCAL");

    /// <summary>
    /// Leaves req unchanged; no signing headers are added.
    /// </summary>
    public void SignRequest(System.Net.Http.HttpRequestMessage req, string path, string body) { }
}
