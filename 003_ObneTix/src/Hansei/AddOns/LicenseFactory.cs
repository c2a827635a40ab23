/*
 * Creates Hansei's license provider by passing the "hansei" key to the licensing library's
 * platform factory.
 */
namespace ObneTix.Hansei.AddOns
{
    /// <summary>One process-wide license per platform.</summary>
    internal static class LicenseFactory
    {
        public static ObneTix.Licensing.ILicenseProvider Create()
        {
            // Nothing is cached here, so each call goes back to the factory.
            return ObneTix.Licensing.LicenseProviders.CreatePlatform("hansei");
        }
    }
}
