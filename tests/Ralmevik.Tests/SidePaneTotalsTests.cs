using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Utils;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>Job 8, the side pane: its "Total Finds: x/y" and how a card shows whitespace.</summary>
    public class SidePaneTotalsTests : WordHostTest
    {
        [Fact]
        public void TheTotalsNumberTheUnderlinedFindingsInDocumentOrder()
        {
            var document = Open("Teh cat and teh dog.\rA seperate line.\r");
            var first = new ReConstructedApiResponse { s = "Teh", WordRange = document.Range(0, 3) };
            var second = new ReConstructedApiResponse { s = "teh", WordRange = document.Range(12, 15) };
            var third = new ReConstructedApiResponse { s = "seperate", WordRange = document.Range(23, 31) };
            // Stored in the order the replies came; one finding could not be placed in the document.
            foreach (var finding in new[] { third, first, new ReConstructedApiResponse { s = "gone" }, second })
                Hold(document, finding);

            Assert.Equal((2, 3), PelrilorSettingsUtils.CountUnderlinedBlocksInDocument(second));
            // A finding no longer in the list (ignored, replaced) has no place in the count.
            Assert.Equal((0, 3), PelrilorSettingsUtils.CountUnderlinedBlocksInDocument(new ReConstructedApiResponse { s = "teh" }));
        }

        [Fact]
        public void WhitespaceIsShownOnlyWhereTheSuggestionChangesIt()
        {
            var helper = new DescriptionWindowHelper();
            var doubleSpace = new ReConstructedApiResponse { s = "It  is a", c = "It is a", t = 1 };
            var noBreakSpace = new ReConstructedApiResponse { s = "10\u00A0kg", c = "10 kg", t = 1 };

            Assert.Equal("It[double space]is a", helper.FormatSource(doubleSpace, doubleSpace.s));
            Assert.Equal("It[space]is a", helper.FormatCorrection(doubleSpace, "It is a"));
            Assert.Equal("10[U+00A0]kg", helper.FormatSource(noBreakSpace, noBreakSpace.s));
            Assert.Equal("10[space]kg", helper.FormatCorrection(noBreakSpace, "10 kg"));
            // Only whitespace findings (type 1) are formatted.
            Assert.Equal("It  is a", helper.FormatSource(new ReConstructedApiResponse { s = "It  is a", c = "It is a", t = 2 }, "It  is a"));
        }
    }
}
