using System;
using System.IO;
using System.Net.Http;
using ObneTix.MachineId;

namespace ObneTix.Licensing;

/// <summary>Factory for platform-bound license providers.</summary>
public static class LicenseProviders
{
    /// <summary>
    /// One client is shared by every provider this factory creates. The 20-second timeout bounds
    /// each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Windows platform license stored under
    /// Documents\NinjaTrader 8\ObneTix\prod\{productId}
    /// </summary>
    public static ILicenseProvider CreatePlatform(string productId)
    {
        string machineId;
        try
        {
            // If the Windows source fails, the fingerprint is built from the machine name instead,
            // so creation does not fail here. The resulting id may differ from one computed
            // earlier on the same machine.
            machineId = MachineFingerprint.Compute(new WindowsMachineIdSource());
        }
        catch
        {
            machineId = MachineFingerprint.Compute($"UNKNOWN-{Environment.MachineName}", "UNKNOWN", "v1");
        }

        string dataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "NinjaTrader 8", "ObneTix", "prod", productId);

        // OBNETIX_API_BASE points the provider at another platform (such as the local stand-in);
        // unset or empty means the built-in address.
        var apiBase = Environment.GetEnvironmentVariable("OBNETIX_API_BASE");
        if (string.IsNullOrEmpty(apiBase)) apiBase = null;
        var lic = new PlatformLicense(productId, machineId, dataRoot, Http, apiBase, Environment.MachineName, "", "");
        // Revalidation is started before returning, so the state begins refreshing at once.
        lic.BeginRevalidate();
        return lic;
    }
}
