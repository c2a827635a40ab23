using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ObneTix.Licensing;
using Xunit;

namespace ObneTix.Tests
{
    public class PlatformLicenseTests
    {
        /// <summary>Answers as a license server that refuses every key.</summary>
        private sealed class RefusingServer : HttpMessageHandler
        {
            public int Calls;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                Calls++;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadRequest)
                { Content = new StringContent("{\"error\":\"key_invalid\"}") });
            }
        }

        [Fact]
        public async Task FreshInstallIsUnlicensedAndARefusedKeyLeavesItSo()
        {
            TestHost.Reset();
            var server = new RefusingServer();
            var lic = new PlatformLicense("hansei", "fp", Path.Combine(TestHost.Nt8, "lic"), new HttpClient(server));
            Assert.Equal(LicenseStatus.Unlicensed, lic.Current.Status);

            await lic.ActivateAsync("  ");
            Assert.Equal(0, server.Calls);

            var state = await lic.ActivateAsync("WRONG-KEY");
            Assert.Equal(1, server.Calls);
            Assert.Contains("activation key wasn't found", state.ActivationError);
            Assert.Equal(LicenseStatus.Unlicensed, lic.Current.Status);
            Assert.False(lic.Current.IsUsable);
        }
    }
}
