using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Utils;
using Xunit;
using AnalyseTextResponse = Ralmevik.Core.Login.APIResponseProperties.AnalyseTextHttpResponse.AnalyseTextResponse;

namespace Ralmevik.Tests
{
    [Collection("Server")]
    public class LicenceTests
    {
        [Fact]
        public async Task AnEndedLicenceStopsThatProfileAndItsNoticeShowsOnAFirstRejectionOrAManualScanOneAtATime()
        {
            AddIn.Start(ApplicationMode.STYLEGUARD_DEV);
            await AddIn.SignInAsync("bob@example.com", "hunter2", rememberMe: false);
            string server = PelrilorSettingsUtils.GetDefaultServerAddress();
            // Bob's profile 200 ended in 2020; his 201 runs.
            int ended = JsonConvert.DeserializeObject<AnalyseTextResponse>(await AddIn.SendTextServiceAsync("200", "Teh end.")).result;
            int running = JsonConvert.DeserializeObject<AnalyseTextResponse>(await AddIn.SendTextServiceAsync("201", "Teh end.")).result;
            OfficeLicenseState.Clear();
            int notices = 0;
            Func<Task> notice = () => { notices++; return Task.CompletedTask; };

            // ProofingRestAPI.ReadTextServiceResponseAsync's step on each reply (ProofingRestAPI.cs:427), with a count for
            // the expired-licence pane, which can't load (OfficeLicensePane.Show names Ribbon).
            Assert.False(await OfficeLicenseState.HandleResultAsync(server, "201", running, false, notice));
            Assert.True(await OfficeLicenseState.HandleResultAsync(server, "200", ended, false, notice));
            Assert.True(await OfficeLicenseState.HandleResultAsync(server, "200", ended, false, notice));
            Assert.Equal(1, notices);
            Assert.True(await OfficeLicenseState.HandleResultAsync(server, "200", ended, true, notice));
            Assert.Equal(2, notices);
            // RunTextServiceRestAPI asks this before each automatic request.
            Assert.True(OfficeLicenseState.IsRejected(server, "200"));
            Assert.False(OfficeLicenseState.IsRejected(server, "201"));

            // While a notice shows, another profile's first rejection is not kept, so its next request asks again.
            var showing = new TaskCompletionSource<bool>();
            Task first = OfficeLicenseState.HandleResultAsync(server, "q", ended, false, () => showing.Task);
            Assert.True(await OfficeLicenseState.HandleResultAsync(server, "r", ended, false, notice));
            Assert.False(OfficeLicenseState.IsRejected(server, "r"));
            showing.SetResult(true);
            await first;

            // A notice that fails leaves the profile to be asked again.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                OfficeLicenseState.HandleResultAsync(server, "t", ended, false, () => throw new InvalidOperationException()));
            Assert.False(OfficeLicenseState.IsRejected(server, "t"));

            OfficeLicenseState.Allow(server, "200");
            Assert.False(OfficeLicenseState.IsRejected(server, "200"));
            Assert.Equal(2, notices);
        }
    }
}
