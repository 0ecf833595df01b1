using Microsoft.Office.Interop.Word;
using Ralmevik.Core.Utils;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>
    /// Job 13, Outlook: findings the user edits are dropped as they type (ExplorerWrapper's selection-change handler
    /// calls InvalidateChangedWordFindings), and the proofing underlines are stripped when the mail is sent (its Send
    /// handler calls RemoveStyleGuardUnderlinesFromOutlookDocument). The mail's editor is a Word document; with no
    /// Outlook stand-in objects here, Word is the host and the document's name is its key.
    /// </summary>
    public class OutlookDocumentTests : WordHostTest
    {
        [Fact]
        public void AnEditedFindingLosesItsUnderlineAndTheRestAreStrippedOnSend()
        {
            var document = Open("Teh cat and teh dog.\r");
            var edited = Flag(document, 0, 3);
            var kept = Flag(document, 12, 15);

            var selection = document.ActiveWindow.Selection;
            selection.SetRange(1, 1);
            selection.TypeText("x");

            Assert.Equal(new[] { edited }, appManager.InvalidateChangedWordFindings(document, document.FullName));
            Assert.Equal(new[] { kept }, HandleMultipleInstances.GetGlobalApiResponseFromDictionary(document.FullName));
            Assert.Equal(new[] { "13-16" }, WordHost.Marked(document, WordHost.Red));

            Assert.Equal(1, appManager.RemoveStyleGuardUnderlinesFromOutlookDocument(document));
            Assert.Empty(WordHost.Marked(document, WordHost.Red));
            Assert.Empty(HandleMultipleInstances.GetGlobalApiResponseFromDictionary(document.FullName));
        }

        [Fact]
        public void AFindingThatTypingJoinsToAWordIsDroppedWithTheUnderlineTheTypingTook()
        {
            var document = Open("Teh cat.\r");
            var finding = Flag(document, 4, 7);

            // Typed right after the finding: its text is unchanged, but it is now part of "cats", underlined to the end.
            var selection = document.ActiveWindow.Selection;
            selection.SetRange(7, 7);
            selection.TypeText("s");
            Assert.Equal("cat", finding.WordRange.Text);

            Assert.Equal(new[] { finding }, appManager.InvalidateChangedWordFindings(document, document.FullName));
            Assert.Empty(WordHost.Marked(document, WordHost.Red));
        }
    }
}
