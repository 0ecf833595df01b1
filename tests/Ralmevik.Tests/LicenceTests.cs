using System;
using System.Threading.Tasks;
using Ralmevik.Core.Utils;
using Xunit;

namespace Ralmevik.Tests
{
    public class LicenceTests
    {
        [Fact]
        public async Task TheExpiredNoticeShowsOnAFirstRejectionOrAManualScanOneAtATime()
        {
            OfficeLicenseState.Clear();
            int notices = 0;
            Func<Task> notice = () => { notices++; return Task.CompletedTask; };

            Assert.False(await OfficeLicenseState.HandleResultAsync("s", "p", 0, false, notice));
            Assert.False(OfficeLicenseState.IsRejected("s", "p"));

            Assert.True(await OfficeLicenseState.HandleResultAsync("s", "p", 3, false, notice));
            Assert.True(await OfficeLicenseState.HandleResultAsync("s", "p", 3, false, notice));
            Assert.Equal(1, notices);
            Assert.True(await OfficeLicenseState.HandleResultAsync("s", "p", 3, true, notice));
            Assert.Equal(2, notices);
            Assert.True(OfficeLicenseState.IsRejected("s", "p"));

            // While a notice shows, another profile's first rejection is not kept, so its next request asks again.
            var showing = new TaskCompletionSource<bool>();
            Task first = OfficeLicenseState.HandleResultAsync("s", "q", 3, false, () => showing.Task);
            Assert.True(await OfficeLicenseState.HandleResultAsync("s", "r", 3, false, notice));
            Assert.False(OfficeLicenseState.IsRejected("s", "r"));
            showing.SetResult(true);
            await first;

            // A notice that fails leaves the profile to be asked again.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                OfficeLicenseState.HandleResultAsync("s", "t", 3, false, () => throw new InvalidOperationException()));
            Assert.False(OfficeLicenseState.IsRejected("s", "t"));

            OfficeLicenseState.Allow("s", "p");
            Assert.False(OfficeLicenseState.IsRejected("s", "p"));
            Assert.Equal(2, notices);
        }
    }
}
