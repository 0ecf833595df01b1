using System.Collections.Generic;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Enums;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.Utils;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>
    /// The options dialog's save (OptionsForm/Options.xaml.cs): the WPF dialog and the options file's writer name the
    /// ribbon, so the rules it applies before saving, and the underlines it takes off and puts back, are what runs here.
    /// </summary>
    public class OptionsTests : WordHostTest
    {
        [Fact]
        public void ExtendedProofingIsSavedOffForAProfileThatIsNotEnglish()
        {
            appManager.ApplicationMode = ApplicationMode.STYLEGUARD; // the mode of a started add-in (AddInStart.CreateRibbon); Dispose puts it back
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

        [Fact]
        public void ACategoryUncheckedAndCheckedAgainIsUnderlinedAgain()
        {
            var document = Open("Teh cat sat.\rWe utilize it.\r");
            var category = new List<ReConstructedApiResponse> { Flag(document, 16, 23, paragraph: 2) };

            // Options.ApplyUserOptionsToDocument with the category's box cleared, then checked.
            appManager.RemoveIgnoredUnderlinesFromCurrentDoc(category);
            Assert.Empty(WordHost.Marked(document, WordHost.Red));
            Internals.Call<object>(appManager, "AddUnderlinesToCurrentDoc", category);

            Assert.Equal(new[] { "16-23" }, WordHost.Marked(document, WordHost.Red));
        }
    }
}
