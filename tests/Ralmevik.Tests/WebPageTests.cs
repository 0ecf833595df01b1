/*
 * Signs out, then in, and checks that each manager route yields a server URL that loads; then runs
 * the update check twice to see the notice appear for an older version and clear for an equal one.
 */
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Login;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>The manager pages the ribbon opens, and the version notice.</summary>
    [Collection("Server")]
    public class WebPageTests
    {
        readonly ServerFixture fixture;

        public WebPageTests(ServerFixture fixture) { this.fixture = fixture; }

        [Fact]
        public async Task EachManagerButtonOpensASignedInPage()
        {
            AddIn.Start(ApplicationMode.STYLEGUARD_DEV);
            // Clearing UserId leaves the add-in signed out for the first request.
            PelrilorSettingsUtils.UserId = null;
            // Refused when signed out: no page to open, rather than the server's error text.
            Assert.Equal("", await LoginService.GetAutoLogonURL("license"));
            await AddIn.SignInAsync("ada@example.com", "secret", rememberMe: false);

            // The routes of Ribbon.BuildURLandRedirect: entries, dictionaries, statistics, licence.
            using (var browser = new HttpClient())
            {
                foreach (string route in new[] { "entriesList", "guides", "dashboard", "license" })
                {
                    string url = await LoginService.GetAutoLogonURL(route);
                    // The URL must lie under the test server's base address, not some other host.
                    Assert.StartsWith(fixture.Server.BaseAddress, url);
                    // The route is the assertion message, so a failure names the page.
                    Assert.True((await browser.GetAsync(url)).IsSuccessStatusCode, route);
                }
            }
        }

        [Fact]
        public async Task ANewerVersionIsNoticed()
        {
            var appManager = AddIn.Start(ApplicationMode.STYLEGUARD_DEV);
            object notification = Internals.New("RestAPIProofing.NotificationAPI", appManager);
            // NotificationResponse is static, so GetValue(null) reads it without an instance.
            FieldInfo response = Internals.Type("RestAPIProofing.NotificationAPI").GetField("NotificationResponse");

            await Internals.Call<Task>(notification, "CheckForUpdatedVersionAsync");
            Assert.Equal("StyleGuard 2.0.0", Internals.Get(response.GetValue(null), "Title"));

            // Raising the running version to 2.0.0, matching the offered release, should make the
            // second check leave no notice.
            ApplicationManager.version = new System.Version(2, 0, 0);
            await Internals.Call<Task>(notification, "CheckForUpdatedVersionAsync");
            Assert.Null(response.GetValue(null));
        }
    }
}
