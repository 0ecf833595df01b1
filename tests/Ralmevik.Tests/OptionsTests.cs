using Ralmevik.Core.Entities;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.Utils;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>
    /// The options dialog's save (OptionsForm/Options.xaml.cs): the WPF dialog and the options file's writer name the
    /// ribbon, so the rule it applies before saving is what runs here.
    /// </summary>
    public class OptionsTests
    {
        [Fact]
        public void ExtendedProofingIsSavedOffForAProfileThatIsNotEnglish()
        {
            var options = new UserOptions("101", true, true, true, true, true, false, extendedProofing: true);
            string profileLangCode = ProofingRestAPI.ProfileLangCode;
            try
            {
                ProofingRestAPI.ProfileLangCode = "nb-NO";
                Assert.True(Internals.Call<bool>(typeof(PelrilorSettingsUtils), "EnforceExtendedProofingOnSave", options));
                Assert.False(options.ExtendedProofing);

                options.ExtendedProofing = true;
                ProofingRestAPI.ProfileLangCode = "en-GB";
                Assert.False(Internals.Call<bool>(typeof(PelrilorSettingsUtils), "EnforceExtendedProofingOnSave", options));
                Assert.True(options.ExtendedProofing);
            }
            finally
            {
                ProofingRestAPI.ProfileLangCode = profileLangCode;
            }
        }
    }
}
