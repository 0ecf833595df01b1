using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Office.Interop.Word;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Login.APIResponseProperties;
using Ralmevik.Core.RestAPIMapper;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.Text;
using Ralmevik.Core.Utils;
using Ralmevik.Stubs.Office;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>
    /// Job 9, the context menu in Word, through ContextMenuFunctions: the finding at the right-click, the menu's
    /// suggestions, the replace its item makes, and ignore. The Ribbon, which joins them (and builds the rest of the
    /// menu), can't load here.
    /// </summary>
    public class ReplaceSuggestionTests : WordHostTest
    {
        /// <summary>The suggestion button Ribbon.GetStyleGuardMenuItems passes, with its delimiter (U+7D02).</summary>
        internal const string SuggestionButton = @"<button id=""SGButtonSuggestion{0}"" tag=""{1}{2}{3}"" label=""{4}"" onAction=""OnContextMenuClick"" />";
        internal const char Delimiter = '\u7D02';

        /// <summary>A finding the scan mapped from the server's reply, underlined and held for the document.</summary>
        ReConstructedApiResponse Flagged(InMemoryDocument document)
        {
            var reply = new StatusHttpResponse.F { s = "utilize", l = 7, c = "use\u7D02employ", t = 2, o = 3, b = "80", n = "Usage",
                i = "<p>Write \"use\", not \"utilize\".</p>", occurrences = new[] { new StatusHttpResponse.Occurrence { p = 3, e = 1, l = 7 } } };
            var finding = ReConstructedApiMapper.MappingReConstructedAPI(appManager, reply, reply.occurrences[0],
                document.Paragraphs, document.Range(), 0, CancellationToken.None);
            WordUnderlineGuard.Apply(finding.WordRange, WdUnderline.wdUnderlineThick, WordHost.Red);
            Hold(document, finding);
            return finding;
        }

        /// <summary>
        /// A right-click at the caret: the finding there is looked up and its text selected, as Ribbon.SelectRangeInParagraph
        /// does; then the menu is built for it.
        /// </summary>
        static XElement[] RightClick(ContextMenuFunctions menu, InMemoryDocument document, int caret)
        {
            var selection = document.ActiveWindow.Selection;
            selection.SetRange(caret, caret);
            var finding = ContextMenuFunctions.responseItem = menu.FindUnderlinedWord(selection);
            document.Range(finding.WordRange.Start, finding.WordRange.End).Select();
            string xml = menu.ShowSuggestionsInContextMenu(new StringBuilder(), SuggestionButton, Delimiter).ToString();
            return XElement.Parse("<menu>" + xml + "</menu>").Elements().ToArray();
        }

        /// <summary>What Ribbon.OnStyleGuardMenuClick does with the suggestion button clicked.</summary>
        static void Click(ContextMenuFunctions menu, XElement button)
        {
            ContextMenuFunctions.replacementText = ((string)button.Attribute("tag")).Split(Delimiter)[1];
            menu.isReplaced = false;
            menu.ReplaceText();
        }

        [Fact]
        public void TheMenuOnAFlaggedWordOffersItsSuggestionsAndTheOneChosenReplacesIt()
        {
            var document = Open("We utilize it.\r");
            var finding = Flagged(document);
            var menu = new ContextMenuFunctions();

            var items = RightClick(menu, document, 5);
            Assert.Same(finding, ContextMenuFunctions.responseItem);
            Assert.Equal(new[] { "use", "employ", "Write \"use\", not \"utilize\"." }, items.Select(b => (string)b.Attribute("label")));

            Click(menu, items[0]);

            Assert.Equal("We use it.\r", document.Text);
            Assert.Empty(WordHost.Marked(document, WordHost.Red));
            Assert.Equal(6, document.ActiveWindow.Selection.Start);
            Assert.Equal(new[] { "StyleGuard replace" }, ((InMemoryUndoRecord)document.Application.UndoRecord).Records);
        }

        [Fact]
        public void AReplaceOnAFindingTheUserHasSinceEditedLeavesTheDocumentAlone()
        {
            var document = Open("We utilize it.\r");
            Flagged(document);
            var menu = new ContextMenuFunctions();
            var items = RightClick(menu, document, 5);

            var selection = document.ActiveWindow.Selection;
            selection.SetRange(5, 5);
            selection.TypeText("x");
            Click(menu, items[0]);

            Assert.Equal("We utxilize it.\r", document.Text);
            Assert.False(menu.isReplaced);
        }

        [Fact]
        public void AnIgnoredFindingLosesItsUnderlineAndIsKeptOutOfLaterResults()
        {
            var document = Open("We utilize it.\r");
            var finding = Flagged(document);
            document.ActiveWindow.Selection.SetRange(5, 5);

            // What Ribbon.OnStyleGuardMenuClick does with the menu's Ignore.
            new ContextMenuFunctions().IgnoreWords("Ignore");

            Assert.Empty(WordHost.Marked(document, WordHost.Red));
            // The ignored list that the scan's results are filtered with (ProofingRestAPI.cs:1711).
            Assert.Equal(new[] { finding }, HandleMultipleInstances.GetGlobalIgnoredWordsFromDictionary());
        }

        sealed class Link : Hyperlink
        {
            public Range Range { get; set; }
            public string TextToDisplay { get; set; }
        }

        [Fact]
        public void AWordReplacedInsideALinksTextKeepsTheTextBeforeIt()
        {
            var document = Open("Teh cat sat.\r");
            // RalmevikWordRange.ReplaceText's step for a span inside a link: its display text is rewritten.
            foreach (var mode in new[] { ApplicationMode.STYLEGUARD, ApplicationMode.RALMEVIK })
            {
                appManager.ApplicationMode = mode;
                var link = new Link { Range = document.Range(0, 7), TextToDisplay = "Teh cat" };
                new RalmevikWordRange('-', document.Range()).ReplaceHyperLinkText(link, document.Range(4, 7), 3, "dog");
                Assert.Equal("Teh dog", link.TextToDisplay);
            }
        }
    }
}
