using Ralmevik.Core.Enums;
using Ralmevik.Core.Utils;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>What the start takes from the proofing server: its address, the language strings.</summary>
    [Collection("Server")]
    public class StartupServerTests : AddInStartTests
    {
        readonly ServerFixture fixture;

        public StartupServerTests(ServerFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void TheStyleGuardModeAddressesTheProofingServer()
        {
            var appManager = AddIn.Start(ApplicationMode.STYLEGUARD);

            Assert.Equal(fixture.Server.BaseAddress, PelrilorSettingsUtils.GetDefaultServerAddress());
            // The base URL of RalmevikServiceManager's menu request.
            Assert.Equal(fixture.Server.BaseAddress, appManager.GetRalmevikBaseURL());
        }

        [Fact]
        public void StyleGuardLanguageStringsAreDownloadedInOfficesLanguage()
        {
            var addIn = Start(uiLanguage: 1044); // Norwegian (Bokmål)

            // What the language lacks comes in English.
            Assert.Equal(new[] { "Logg inn", "StyleGuard Pro", null },
                addIn.LanguageStrings("loginDialog.title", "general.longSystemName", "loginDialog.noSuchKey"));
        }
    }
}
