/*
 * Runs scans against a live server. The add-in is started in STYLEGUARD_DEV mode and signed in.
 * Text is sent to the text service, and the reply's session id is used to poll the status call for
 * findings. The dictionary test posts a word through the authenticated sender and checks that a
 * fresh scan no longer flags it. The xUnit "Server" collection keeps these tests from running in
 * parallel with others in it.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Login;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.Utils;
using Xunit;
using AnalyseTextResponse = Ralmevik.Core.Login.APIResponseProperties.AnalyseTextHttpResponse.AnalyseTextResponse;

namespace Ralmevik.Tests
{
    /// <summary>The text service and status calls of a scan, and add to dictionary.</summary>
    [Collection("Server")]
    public class ProofingTests
    {
        /// <summary>
        /// The session id ties the status poll to the text just sent.
        /// </summary>
        static string SessionOf(string reply) => JsonConvert.DeserializeObject<AnalyseTextResponse>(reply).sessionId;

        [Fact]
        public async Task AFullScansTextIsSentAndItsFindingsPolled()
        {
            AddIn.Start(ApplicationMode.STYLEGUARD_DEV);
            await AddIn.SignInAsync("ada@example.com", "secret", rememberMe: false);

            // The two texts are numbered 1 and 2; a finding's e names the text and its p the
            // offset within it.
            string reply = await AddIn.SendTextServiceAsync("100", "Teh cat sat.", "We recieve it.");
            var status = await AddIn.RunStatusAsync(SessionOf(reply), "en-US");

            Assert.Equal(1, status.result);
            var teh = status.f.Single(f => f.s == "Teh");
            Assert.Equal("The", teh.c);
            // "Teh" starts text 1, so p=0 and e=1. In text 2, "We " is 3 characters, so "recieve"
            // is at p=3.
            Assert.Equal((0, 1), (teh.occurrences[0].p, teh.occurrences[0].e));
            var recieve = status.f.Single(f => f.s == "recieve");
            Assert.Equal((3, 2), (recieve.occurrences[0].p, recieve.occurrences[0].e));
        }

        [Fact]
        public async Task AWordAddedToTheDictionaryIsNoLongerFlagged()
        {
            var appManager = AddIn.Start(ApplicationMode.STYLEGUARD_DEV);
            await AddIn.SignInAsync("ada@example.com", "secret", rememberMe: false);
            // The profile language is set on ProofingRestAPI before the first scan.
            ProofingRestAPI.ProfileLangCode = "en-US";
            var before = await AddIn.RunStatusAsync(SessionOf(await AddIn.SendTextServiceAsync("100", "Ralmevik works.")), "en-US");
            Assert.Contains(before.f, f => f.s == "Ralmevik");

            // ContextMenuFunctions.AddToDictionary (ContextMenuFunctions.cs:1047-1061), which can't load (it names Ribbon).
            var request = new HttpRequestMessage(HttpMethod.Post, PelrilorSettingsUtils.GetDefaultServerAddress() + "api/suggestEntry/100"
                + ApiParametersMapper.MappingAddTiDictionaryAPIParams(appManager, (object)appManager.GetApplication()))
            {
                // The JSON body comes from the PowerPoint mapper for the item. The query string
                // comes from MappingAddTiDictionaryAPIParams with the application object.
                Content = new StringContent(ApiParametersMapper.MappingAddToDictionary_ToBeAddedItem_PPT("Ralmevik"), Encoding.UTF8, "application/json")
            };
            // Both the client and the response are disposed once the status code has been checked.
            using (var client = new HttpClient())
            using (var response = await OfficeAuthSession.SendProtectedAsync(request, client))
                Assert.True(response.IsSuccessStatusCode);

            // A new send and a new session, so the findings reflect the dictionary after the add.
            var after = await AddIn.RunStatusAsync(SessionOf(await AddIn.SendTextServiceAsync("100", "Ralmevik works.")), "en-US");
            Assert.DoesNotContain(after.f, f => f.s == "Ralmevik");
        }
    }
}
