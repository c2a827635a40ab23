/*
 * Declares one product's license provider: its current state with a change event, activation and
 * revalidation. It also covers calls for feed tokens, usage reports, a managed key, a proxied
 * Sensei call, alert email, support bundles and request signing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObneTix.Licensing;

/// <summary>One product's license: its state, activation and the platform's support plane.</summary>
public interface ILicenseProvider
{
    string ProductId { get; }

    event EventHandler? StateChanged;

    LicenseState Current { get; }

    /// <summary>
    /// Revalidation returns nothing, so unlike ActivateAsync it hands no state back to the caller.
    /// </summary>
    void BeginRevalidate();

    Task<LicenseState> ActivateAsync(string activationKey, CancellationToken ct = default);

    Task<(bool ok, string action, string? error)> RedeemSupportKeyAsync(string key, string expectedAction, CancellationToken ct = default);

    Task<FeedToken?> GetFeedTokenAsync(CancellationToken ct = default);

    Task<UsageReport?> ReportUsageAsync(long inputTokens, long outputTokens, double usdCost, int calls = 1, CancellationToken ct = default);

    Task<string?> GetManagedKeyAsync(CancellationToken ct = default);

    Task<ProxyReply?> SenseiProxyAsync(string messagesJson, CancellationToken ct = default);

    Task<bool> SendAlertEmailAsync(string subject, string body, CancellationToken ct = default);

    Task<string?> UploadSupportBundleAsync(byte[] zip, string? note = null, CancellationToken ct = default);

    void SignRequest(System.Net.Http.HttpRequestMessage req, string path, string body);
}
