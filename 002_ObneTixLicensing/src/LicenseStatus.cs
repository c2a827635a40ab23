namespace ObneTix.Licensing;

public enum LicenseStatus
{
    Unlicensed,
    Active,
    /// <summary>The platform's name for an active license: the same value as Active.</summary>
    Entitled = Active,
    Expired,
    Revoked,
    Unactivated,
    MachineMismatch,
    NotFound,
    ValidationRequired,
    AcceptanceRequired
}
