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

            await lic.ActivateAsync("  ");
            Assert.Empty(server.Requests);

            var state = await lic.ActivateAsync("WRONG-KEY");
            Assert.Single(server.Requests);
            Assert.Contains("activation key wasn't found", state.ActivationError);
            Assert.Equal(LicenseStatus.Unlicensed, lic.Current.Status);
            Assert.False(lic.Current.IsUsable);
        }
    }
}
