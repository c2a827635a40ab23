using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using ObneTix.Licensing;

namespace ObneTix.Wpf.Support
{
    /// <summary>Zips this machine's NinjaTrader logs, where the add-ons' messages land, and sends
    /// them to ObneTix support.</summary>
    public static class SupportBundle
    {
        public static async Task SendAsync(ILicenseProvider license, string productName, Window? owner)
        {
            var reference = await UploadLogsAsync(license, productName);
            var message = reference != null
                ? "Your logs were sent to support. Your reference is " + reference + " - quote it when you write to us."
                : "The upload did not go through. Check your internet connection and try again.";
            if (owner != null) MessageBox.Show(owner, message, productName + " - support");
            else MessageBox.Show(message, productName + " - support");
        }

        /// <summary>Uploads a zip of Documents\NinjaTrader 8\log and \trace, noted with the product
        /// name; the platform's reference, or null when the upload did not land.</summary>
        internal static async Task<string?> UploadLogsAsync(ILicenseProvider license, string productName)
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NinjaTrader 8");
            using var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            {
                foreach (var folder in new[] { "log", "trace" })
                {
                    var dir = Path.Combine(root, folder);
                    if (!Directory.Exists(dir)) continue;
                    foreach (var file in Directory.GetFiles(dir))
                    {
                        // NinjaTrader keeps today's log open for writing, so it is read shared.
                        try
                        {
                            using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            using var entry = zip.CreateEntry(folder + "/" + Path.GetFileName(file)).Open();
                            source.CopyTo(entry);
                        }
                        catch { }
                    }
                }
            }
            return await license.UploadSupportBundleAsync(buffer.ToArray(), productName);
        }
    }
}
