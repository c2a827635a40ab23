using System;

namespace ObneTix.Licensing;

/// <summary>
/// Short-lived marketplace pack feed read token.
/// </summary>
public sealed class FeedToken
{
    /// <summary>e.g. https://&lt;acct&gt;.blob.core.windows.net/feed?</summary>
    public string ContainerUrl { get; set; } = string.Empty;

    /// <summary>SAS query string.</summary>
    public string SasToken { get; set; } = string.Empty;

    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>Convenience: full URL with SAS appended.</summary>
    public string BaseUrl => ContainerUrl + SasToken;

    /// <summary>
    /// Reports true 30 minutes before real expiry. For example, a token expiring at 12:00 UTC
    /// counts as expiring from 11:30, which leaves time to fetch a new one.
    /// </summary>
    public bool IsExpiring => DateTimeOffset.UtcNow >= ExpiresAt.AddMinutes(-30);
}
