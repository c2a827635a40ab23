namespace ObneTix.Licensing;

/// <summary>
/// Reply from the AI proxy: HTTP status, response body, and month-to-date
/// usage vs the monthly quota.
/// </summary>
public sealed class ProxyReply
{
    /// <summary>
    /// HTTP status from the proxy. Check it before treating Body as a successful reply.
    /// </summary>
    public int Status { get; set; }

    /// <summary>Response body.</summary>
    public string Body { get; set; } = string.Empty;

    public double UsdUsed { get; set; }

    /// <summary>
    /// Null when no quota was reported.
    /// </summary>
    public double? MonthlyUsdQuota { get; set; }
}
