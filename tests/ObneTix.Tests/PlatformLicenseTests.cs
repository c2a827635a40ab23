/*
 * Checks the platform license client against two servers: TestHost's fake handler, which refuses
 * every key and records each request, and a real loopback HttpListener reached by setting
 * OBNETIX_API_BASE. The first test shows that a blank key sends nothing, and that a refused key
 * leaves the install unlicensed and unusable while it reports why. The second test shows that the
 * platform provider from LicenseProviders posts a support bundle to /support-bundle under the
 * overridden base and returns the reference from the answer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ObneTix.Licensing;
using Xunit;

namespace ObneTix.Tests
{
    public class PlatformLicenseTests
    {
        [Fact]
        public async Task FreshInstallIsUnlicensedAndARefusedKeyLeavesItSo()
        {
            TestHost.Reset();
            var server = TestHost.Server.Refusing();
            var lic = TestHost.Unlicensed(server);
            Assert.Equal(LicenseStatus.Unlicensed, lic.Current.Status);

            // A whitespace-only key is turned away before any request is made, so the server's
            // request list stays empty.
            await lic.ActivateAsync("  ");
            Assert.Empty(server.Requests);

            var state = await lic.ActivateAsync("WRONG-KEY");
            Assert.Single(server.Requests);
            Assert.Contains("activation key wasn't found", state.ActivationError);
            Assert.Equal(LicenseStatus.Unlicensed, lic.Current.Status);
            Assert.False(lic.Current.IsUsable);
        }

        [Fact]
        public async Task TheApiBaseSettingPointsThePlatformProviderAtAnotherServer()
        {
            TestHost.Reset();
            // Binding to port 0 lets the OS choose a free port, and the listener is stopped at
            // once so that HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // Serves one request in the background and returns the path it was asked for, which is
            // checked once the upload has finished.
            var served = Task.Run(async () =>
            {
                var ctx = await server.GetContextAsync();
                var answer = Encoding.UTF8.GetBytes("{\"ok\":true,\"reference\":\"SB-LOCAL\"}");
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
                return ctx.Request.Url.AbsolutePath;
            });
            // The variable is set before the provider is created, and the finally block clears it
            // and stops the listener so later tests see the default base.
            Environment.SetEnvironmentVariable("OBNETIX_API_BASE", $"http://127.0.0.1:{port}");
            try
            {
                var license = LicenseProviders.CreatePlatform("hansei");
                Assert.Equal("SB-LOCAL", await license.UploadSupportBundleAsync(new byte[] { 1, 2, 3 }));
                Assert.Equal("/support-bundle", await served);
            }
            finally
            {
                Environment.SetEnvironmentVariable("OBNETIX_API_BASE", null);
                server.Stop();
            }
        }
    }
}
