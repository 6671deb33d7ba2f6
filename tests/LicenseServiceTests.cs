using System.Linq;
using System.Net;
using DRM_X5Client;
using Xunit;

namespace MediaPackager.Tests
{
    public class LicenseServiceTests : IClassFixture<LicenseServiceFixture>
    {
        readonly LicenseServiceFixture _service;

        public LicenseServiceTests(LicenseServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void SignInGivesTheAccountIdAndZeroForAWrongCode()
        {
            // The guard puts settings.xml back afterwards; saving and reloading the config checks
            // that the endpoint survives the round trip before the service is built from the
            // loaded values.
            using (new SettingsFileGuard())
            {
                new AppConfig { ServiceEndpoint = _service.Endpoint }.Save();
                AppConfig cfg = AppConfig.Load();
                var svc = new DrmXService(cfg.LastServer, cfg.ServiceEndpoint);

                Assert.Equal(1001, svc.WebServiceLogin("Admin@Example.com", LicenseServiceFixture.AuthCode));
                Assert.Equal(0, svc.WebServiceLogin(LicenseServiceFixture.Email, "wrong"));
            }
        }

        [Fact]
        public void SignInToAnUnreachableServiceThrowsANetworkError()
        {
            // Nothing is expected to listen on loopback port 1, so the call must fail at the
            // connection.
            var svc = new DrmXService(ServerKind.China, "http://127.0.0.1:1/");
            Assert.Throws<WebException>(() => svc.WebServiceLogin(LicenseServiceFixture.Email, LicenseServiceFixture.AuthCode));
        }

        [Fact]
        public void ProfilesComeBackParsedInTheServiceOrder()
        {
            var profiles = _service.NewService().ListLicenseProfiles(LicenseServiceFixture.Email, LicenseServiceFixture.AuthCode, -1);

            Assert.Equal(new[] { "11", "12", "13" }, profiles.Select(p => p.ProfileId));
            Assert.Equal(new[] { "Rental 48 hours", "Purchase", "Preview only" }, profiles.Select(p => p.ProfileName));
        }

        [Fact]
        public void EncryptedParamIsFetchedThenCachedAndRefusedForAnotherAccountsProfile()
        {
            var svc = _service.NewService();

            var first = svc.GetPackagerEncryptedParams(LicenseServiceFixture.Email, LicenseServiceFixture.AuthCode, "12");
            Assert.True(first.Success);
            Assert.NotEqual("", first.ProfileEncryptedParam);

            // The test requires a repeat request for the same profile on the same service object
            // to be answered with the message cached and the same value.
            var second = svc.GetPackagerEncryptedParams(LicenseServiceFixture.Email, LicenseServiceFixture.AuthCode, "12");
            Assert.Equal("cached", second.Message);
            Assert.Equal(first.ProfileEncryptedParam, second.ProfileEncryptedParam);

            var foreign = svc.GetPackagerEncryptedParams(LicenseServiceFixture.Email, LicenseServiceFixture.AuthCode, "21");
            Assert.False(foreign.Success);
            Assert.Contains("does not belong to this account", foreign.Message);
        }

        [Fact]
        public void ProfileListRules()
        {
            // Split at ;; this gives blank entries, an entry with an empty id, a name containing
            // || and an id without a name; the expected result keeps only entries with an id,
            // trims them, splits each at its first || and gives an empty name when none follows.
            var profiles = DrmXService.ParseProfileList(" ;; 12||Basic ;;||NoId;;5||A||B;;7;; ");

            Assert.Equal(new[] { "12", "5", "7" }, profiles.Select(p => p.ProfileId));
            Assert.Equal(new[] { "Basic", "A||B", "" }, profiles.Select(p => p.ProfileName));
            Assert.Empty(DrmXService.ParseProfileList("  "));
        }
    }
}
