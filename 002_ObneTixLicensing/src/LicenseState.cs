using System;

namespace ObneTix.Licensing;

/// <summary>Snapshot of subscription state.</summary>
public sealed class LicenseState
{
    /// <summary>
    /// Defaults to Unlicensed, so a state built without setting Status is never usable.
    /// </summary>
    public LicenseStatus Status { get; set; } = LicenseStatus.Unlicensed;

    public string ProductId { get; set; } = string.Empty;

    public string? LicenseType { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    public string? Mode { get; set; }

    public double? MonthlyUsdQuota { get; set; }

    /// <summary>
    /// URL where the customer accepts the current agreement.
    /// </summary>
    public string? AcceptUrl { get; set; }

    /// <summary>
    /// Agreement grace deadline.
    /// </summary>
    public DateTimeOffset? AgreementGraceUntil { get; set; }

    /// <summary>
    /// Error code from a failed activation, if any.
    /// </summary>
    public string? ActivationError { get; set; }

    /// <summary>True when features should be live (Active state only).</summary>
    public bool IsUsable => Status == LicenseStatus.Active;

    /// <summary>
    /// The non-usable default state, carrying only the product id.
    /// </summary>
    public static LicenseState Unlicensed(string productId) => new() { Status = LicenseStatus.Unlicensed, ProductId = productId };
}
