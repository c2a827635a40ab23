namespace ObneTix.Licensing;

/// <summary>
/// What reporting an AI usage event returns — month-to-date $ used vs the quota.
/// </summary>
public sealed class UsageReport
{
    public double UsdUsed { get; set; }

    /// <summary>
    /// Null when no quota was reported.
    /// </summary>
    public double? MonthlyUsdQuota { get; set; }

    public double? PercentUsed { get; set; }
}
