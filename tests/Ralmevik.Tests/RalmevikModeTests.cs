/*
 * Tests of the add-in in RALMEVIK mode: how the stored server list sets the menu's base URL, how
 * the active server moves when one is removed or re-read, what finishing a session clears, the
 * Visual Basic style substring helper, and the language code sent with the menu request. Most
 * tests begin with AddIn.Start and then work on the returned manager or on
 * RalmevikServerAddressUtils' static state and its address file. That state is shared by every
 * test in the "Server" collection. The test that rewrites the file puts it back and clears the
 * cache again in a finally.
 */
using System.IO;
using System.Reflection;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;
using Ralmevik.Core.Utils.Extensions;
using Ralmevik.Stubs.Office;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>
    /// Every class in the "Server" collection shares one ServerFixture, and xUnit runs a
    /// collection's tests one at a time, so the static address state is never touched by two tests
    /// at once.
    /// </summary>
    [Collection("Server")]
    public class RalmevikModeTests
    {
        readonly ServerFixture fixture;

        /// <summary>
        /// xUnit passes in the collection's single ServerFixture instance.
        /// </summary>
        public RalmevikModeTests(ServerFixture fixture) { this.fixture = fixture; }

        [Fact]
        public void TheServerChosenInTheConnectionDialogServesTheMenu()
        {
            var appManager = AddIn.Start(ApplicationMode.RALMEVIK);

            // ConnectionDialog's OK, once the server answered its connection test; the menu's base URL follows it.
            RalmevikServerAddressUtils.AddOrUpdateServerAddress("http://localhost:9002", false);
            // The address without a path is expected to be the fixture server's base address, so
            // the newly added entry became the active one.
            Assert.Equal(fixture.Server.BaseAddress, appManager.GetRalmevikBaseURL());
            RalmevikServerAddressUtils.AddOrUpdateServerAddress("Ralmevik.example.org:8443", false);
            // A host given in mixed case and without a scheme comes back lower-cased, under https,
            // with its port kept and a fixed client path appended.
            Assert.Equal("https://ralmevik.example.org:8443/tansaclient/", appManager.GetRalmevikBaseURL());

            // The dialog's list: one server active and first, in the form its Remove takes.
            var servers = RalmevikServerAddressUtils.GetAllServerAddresses();
            // Assert.Single with a predicate fails on zero matches as well as on two, so this
            // proves exactly one entry is active.
            Assert.Single(servers, s => s.Attribute("isActive").Value == "true");
            string listed = RalmevikServerAddressUtils.GetServerURLFromElement(servers[0]);
            // The listed form is the full shell-info URL for Word, not the stored host:port, and
            // it is the string RemoveServerAddress expects.
            Assert.Equal("https://ralmevik.example.org:8443/eUtility/Document/InvokeShellInfo.xml?app=Word", listed);

            // Removing the active server makes another one active, in the file the next start reads.
            RalmevikServerAddressUtils.RemoveServerAddress(listed);
            servers = RalmevikServerAddressUtils.GetAllServerAddresses();
            // Entries store only the lower-cased host:port with no scheme, so the removed server
            // is looked up in that form.
            Assert.DoesNotContain(servers, s => s.Attribute("serverAddress").Value == "ralmevik.example.org:8443");
            Assert.Single(servers, s => s.Attribute("isActive").Value == "true");
        }

        [Fact]
        public void AnActiveDefaultServerStoredUnderHttpStaysActiveWhenTheStartStoresItUnderHttps()
        {
            AddIn.Start(ApplicationMode.RALMEVIK);
            // Internals.Call reaches the private static method by name, so the file's content can
            // be saved and written back afterwards.
            string file = Internals.Call<string>(typeof(RalmevikServerAddressUtils), "GetServerAddressesFilePath");
            string saved = File.ReadAllText(file);
            // The start (RalmevikServerAddressUtils.Init) reads the list anew once nothing is cached.
            void Restart()
            {
                // The cached active element must be cleared first; otherwise Init keeps the
                // element from the earlier start and never reads the rewritten file.
                typeof(RalmevikServerAddressUtils).GetField("activeServerXMLElement", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                Internals.Call<object>(typeof(RalmevikServerAddressUtils), "Init");
            }
            try
            {
                File.WriteAllText(file, @"<ralmevikServers><ralmevikServer serverAddress=""saas.ralmevik.example"" urlProtocol=""http"" isActive=""true"" />
                    <ralmevikServer serverAddress=""other.example"" urlProtocol=""https"" isActive=""false"" /></ralmevikServers>");
                Restart();

                var active = Assert.Single(RalmevikServerAddressUtils.GetAllServerAddresses(), s => s.Attribute("isActive").Value == "true");
                // After the re-read, the same host is still the only active entry, but it is now
                // stored under https.
                Assert.Equal("saas.ralmevik.example https", active.Attribute("serverAddress").Value + " " + active.Attribute("urlProtocol").Value);
                Assert.StartsWith("https://saas.ralmevik.example", RalmevikServerAddressUtils.GetActiveServerAddress());
            }
            finally
            {
                // The saved list is written back and re-read even when an assertion fails, so
                // later tests see the earlier servers and cache.
                File.WriteAllText(file, saved);
                Restart();
            }
        }

        [Fact]
        public void FinishingACheckWithNoOutlookWindowOpenForgetsThePassageItMarked()
        {
            var appManager = AddIn.Start(ApplicationMode.RALMEVIK);
            // What SelectText keeps of a passage it marked in an Outlook item's field.
            FieldInfo marked = typeof(ApplicationManager).GetField("customSelectionStart", BindingFlags.NonPublic | BindingFlags.Instance);
            // Any non-null start stands for a marked passage; no Outlook window exists here.
            marked.SetValue(appManager, 3);

            appManager.RalmevikFinishSession();
            Assert.Null(marked.GetValue(appManager));
        }

        [Fact]
        public void TheHyphenationWalkReadsPastTheEndOfTheReplacementAsVisualBasicsMidDoes()
        {
            // RalmevikWordRange.InsertHyphenationPoints looks one character past a hyphen, also past the last one.
            Assert.Equal("", "a-".StrMidVb6Func(3, 1));
            // Start is 1-based: "a-" has two characters, so a start of 3 is one past the end and
            // gives an empty string without throwing. For "hello", a start of 4 with length 5 is
            // clipped to "lo".
            Assert.Equal("lo", "hello".StrMidVb6Func(4, 5));
        }

        [Fact]
        public void TheMenuIsAskedForInWordsLanguage()
        {
            var appManager = AddIn.Start(ApplicationMode.RALMEVIK);
            object host = appManager.ThisAddInApplication;
            // The in-memory Word reports UI language 1044, which the assertion expects to become
            // "nb-NO".
            appManager.ThisAddInApplication = new InMemoryWordApplication(new InMemoryDocument("Teh cat.\r"), uiLanguage: 1044);
            try
            {
                // The langCode of the menu request (RalmevikServiceManager.LoadMenuFromServer, which can't load here).
                Assert.Equal("nb-NO", appManager.GetLangaugeCode());
            }
            finally
            {
                // The original host goes back even when the assertion fails.
                appManager.ThisAddInApplication = host;
            }
        }
    }
}
