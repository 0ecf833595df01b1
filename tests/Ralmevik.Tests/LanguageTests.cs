/*
 * Checks that, in RALMEVIK mode, the loaded language strings resolve by key. The mode's own text
 * takes the place of the generic one, an unknown key gives null, and button text keeps its "&"
 * accelerator.
 */
using Ralmevik.Core.Enums;
using Ralmevik.Core.Manager;
using Xunit;

namespace Ralmevik.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void RibbonLabelsComeFromTheEmbeddedTextsAndAMissingKeyIsNull()
        {
            var appManager = ApplicationManager.GetInstance();
            appManager.ApplicationMode = ApplicationMode.RALMEVIK;
            // Loaded after the mode is set.
            appManager.InitLangaugeStrings();

            Assert.Equal("Full Scan", appManager.GetLanguageStringValue("clientDialog.fullScan"));
            // The mode's own attribute replaces the generic text.
            Assert.Equal("Enable TS4WE", appManager.GetLanguageStringValue("clientDialog.enable"));
            Assert.Null(appManager.GetLanguageStringValue("clientDialog.noSuchKey"));
            Assert.Equal("&Cancel", appManager.GetButtonLanguageStringValue("connectFailedDialog.cancel"));
        }
    }
}
