/*
 * Checks that clearing proofing from a Word document takes off only thick underlines in the four
 * proofing colours. The document's held findings are forgotten, and the clear is recorded as a
 * single undo entry. The user's single red underline and thick blue underline stay. The document
 * is opened through WordHostTest. One finding is held with Flag, and the ranges are underlined
 * directly with the helper below. After the clear, each colour is read back with WordHost.Marked.
 */
using Microsoft.Office.Interop.Word;
using Ralmevik.Core.Utils;
using Ralmevik.Stubs.Office;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>Job 6, clear underlines (Ribbon.RunRemoveUnderline goes on to ApplicationManager.RemoveAllUnderlinesFromCurrentDoc).</summary>
    public class ClearUnderlinesTests : WordHostTest
    {
        [Fact]
        public async System.Threading.Tasks.Task ClearRemovesOnlyTheFourProofingUnderlinesAndForgetsTheFindings()
        {
            // Offsets in the three paragraphs: "teh" 12-15 and "dog" 16-19 in the first; "user's"
            // 25-31 and "own" 32-35 in the second (which starts at 21); "seperate" 50-58, "line"
            // 59-63 and the last "teh" 72-75 in the third (which starts at 48).
            var document = Open("Teh cat and teh dog.\rThe user's own words stay.\rA seperate line ends in teh\r");
            // A held finding, and marks of each of the four colours.
            Flag(document, 0, 3);
            Underline(document, 12, 15, WdUnderline.wdUnderlineThick, WordHost.Red);
            Underline(document, 16, 19, WdUnderline.wdUnderlineThick, WordHost.Amber);
            Underline(document, 50, 58, WdUnderline.wdUnderlineThick, WordHost.Purple);
            Underline(document, 59, 63, WdUnderline.wdUnderlineThick, WordHost.Green);
            Underline(document, 72, 75, WdUnderline.wdUnderlineThick, WordHost.Red);
            // The user's own: a single red underline, and a thick one in another colour.
            Underline(document, 25, 31, WdUnderline.wdUnderlineSingle, WordHost.Red);
            // The style is thick but the colour is not one of the four, so only the colour tells
            // it apart from a proofing mark.
            Underline(document, 32, 35, WdUnderline.wdUnderlineThick, WordHost.Rgb(0, 0, 255));

            await appManager.RemoveAllUnderlinesFromCurrentDoc();

            foreach (var color in new[] { WordHost.Red, WordHost.Amber, WordHost.Purple, WordHost.Green })
                Assert.Empty(WordHost.Marked(document, color));
            // The same red colour in the single style must survive, so the clear matches on style
            // as well as colour.
            Assert.Equal(WdUnderline.wdUnderlineSingle, document.Range(25, 31).Font.Underline);
            Assert.Equal(new[] { "32-35" }, WordHost.Marked(document, WordHost.Rgb(0, 0, 255)));
            Assert.Empty(HandleMultipleInstances.GetGlobalApiResponseFromDictionary(document.FullName));
            // Exactly one undo record means the whole clear can be undone as one step.
            Assert.Equal(new[] { "StyleGuard clear proofing" }, ((InMemoryUndoRecord)document.Application.UndoRecord).Records);
        }

        /// <summary>
        /// Sets both the style and the colour, because the clear and Marked tell proofing marks
        /// from the user's by both.
        /// </summary>
        static void Underline(InMemoryDocument document, int start, int end, WdUnderline underline, WdColor color)
        {
            var font = document.Range(start, end).Font;
            font.Underline = underline;
            font.UnderlineColor = color;
        }
    }
}
