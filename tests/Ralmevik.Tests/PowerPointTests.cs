using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.Utils;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>
    /// PowerPoint: the paragraphs sent for a full and an auto scan, the findings mapped back to the shapes' text, clear,
    /// and replace from the context menu. The Ribbon, ProofingRestAPI's runs and BatchUnderlineByParagraph, which join
    /// these steps, name the Ribbon and can't load here.
    /// </summary>
    public class PowerPointTests : PowerPointHostTest
    {
        /// <summary>The text-service request body TextServiceAPIMapper builds, with the paragraph RunTextServiceRestAPI_PPT gives it (-1: all).</summary>
        static List<string> Request(string text, int paragraph) =>
            WordHost.Texts(WordHost.TextServiceRequest(text, "100", "42", "Deck", paraNum: paragraph));

        [Fact]
        public void AFullScanSendsEveryParagraphInReadingOrderAndMapsEachFindingToItsShape()
        {
            var presentation = Open();
            var first = presentation.AddSlide();
            var body = first.AddTextBox("We utilize it.", top: 200);
            first.AddPicture(top: 0);
            var title = first.AddTextBox("Teh title\r \rA seperate line", top: 20);
            var second = presentation.AddSlide().AddTextBox("Teh end.", top: 20);

            // Numbered across the slides, each slide's shapes top to bottom; a blank paragraph keeps its number.
            Assert.Equal(new[] { "1:Teh title\r", "2:", "3:A seperate line", "4:We utilize it.", "5:Teh end." },
                Request(pptManager.GetPPTextContent(), -1));

            // p is the offset in the text whose id is e; the last one is no longer where the server found it.
            var findings = Map(@"[
                {""s"":""Teh"",""l"":3,""c"":""The"",""t"":2,""occurrences"":[{""p"":0,""e"":1,""l"":3},{""p"":0,""e"":5,""l"":3}]},
                {""s"":""seperate"",""l"":8,""c"":""separate"",""t"":2,""occurrences"":[{""p"":2,""e"":3,""l"":8}]},
                {""s"":""utilize"",""l"":7,""c"":""use"",""t"":2,""occurrences"":[{""p"":3,""e"":4,""l"":7}]},
                {""s"":""lien"",""l"":4,""c"":""line"",""t"":2,""occurrences"":[{""p"":11,""e"":3,""l"":4}]}]");

            Assert.Null(findings.Last());
            Assert.Equal(new[] { $"1/{title.Id} at 1: Teh", $"2/{second.Id} at 1: Teh", $"1/{title.Id} at 15: seperate", $"1/{body.Id} at 4: utilize" },
                findings.Take(4).Select(f => $"{f.SlideIndex}/{f.ShapeId} at {f.PPRange.Start}: {f.PPRange.Text}"));
            Assert.Same(title, pptManager.GetShapeFromTextRange(findings[0].PPRange));
            Assert.Same(second, pptManager.GetShapeFromTextRange(findings[1].PPRange));
        }

        [Fact]
        public void AutoScanSendsOnlyTheParagraphBeingTypedWithoutTheWordBeingTyped()
        {
            var presentation = Open();
            var slide = presentation.AddSlide();
            var body = slide.AddTextBox("We utilize it.\rA seperate lin", top: 100);
            slide.AddTextBox("Teh title", top: 20);
            var api = new ProofingRestAPI(appManager);
            var state = new PowerPointParagraphProofingState();
            // What RunPendingPowerPointParagraphs asks the state for on a timer tick (that method names the Ribbon).
            List<PowerPointParagraphProofingState.Request> Pending() => Internals.Call<List<PowerPointParagraphProofingState.Request>>(
                api, "GetPowerPointPending", presentation, pptManager.GetAllParagraphs(), state);

            body.TextFrame2.TextRange.get_Characters(body.Text.Length + 1, 0).Select();
            var first = Pending();
            Assert.Equal(new[] { "1:Teh title", "2:We utilize it.", "3:A seperate lin" }, first.Select(r => r.Work.ParagraphNumber + ":" + r.Work.Text));
            first.ForEach(state.MarkCompleted);

            // The user types on at the end of the body's second paragraph.
            body.TextFrame2.TextRange.InsertAfter("e");
            body.TextFrame2.TextRange.get_Characters(body.Text.Length + 1, 0).Select();
            var typed = Assert.Single(Pending());

            Assert.Equal(new[] { "3:A seperate " }, Request(typed.Work.Text, typed.Work.ParagraphNumber));
        }

        [Fact]
        public async Task ClearRemovesOnlyTheProofingUnderlinesAndForgetsTheFindings()
        {
            var presentation = Open();
            var slide = presentation.AddSlide();
            var title = slide.AddTextBox("Teh title", top: 20);
            var body = slide.AddTextBox("We utilize a seperate line, teh end.", top: 100);
            Flag(presentation, @"{""s"":""Teh"",""l"":3,""t"":2,""occurrences"":[{""p"":0,""e"":1,""l"":3}]}", PowerPointHost.Red);
            Flag(presentation, @"{""s"":""utilize"",""l"":7,""t"":5,""occurrences"":[{""p"":3,""e"":2,""l"":7}]}", PowerPointHost.Amber);
            // Findings the user has since underlined in their own way: a single red line, a heavy blue one.
            var seperate = Flag(presentation, @"{""s"":""seperate"",""l"":8,""t"":2,""occurrences"":[{""p"":13,""e"":2,""l"":8}]}", PowerPointHost.Red);
            PowerPointHost.Underline(seperate.PPRange, PowerPointHost.Red, MsoTextUnderlineType.msoUnderlineSingleLine);
            var teh = Flag(presentation, @"{""s"":""teh"",""l"":3,""t"":2,""occurrences"":[{""p"":28,""e"":2,""l"":3}]}", PowerPointHost.Red);
            PowerPointHost.Underline(teh.PPRange, PowerPointHost.Rgb(0, 0, 255));

            await appManager.RemoveAllUnderlinesFromCurrentDoc();

            Assert.Empty(PowerPointHost.Marked(title, PowerPointHost.Red).Concat(PowerPointHost.Marked(body, PowerPointHost.Amber)));
            Assert.Equal(new[] { "seperate" }, PowerPointHost.Marked(body, PowerPointHost.Red, MsoTextUnderlineType.msoUnderlineSingleLine));
            Assert.Equal(new[] { "teh" }, PowerPointHost.Marked(body, PowerPointHost.Rgb(0, 0, 255)));
            Assert.Empty(HandleMultipleInstances.GetGlobalApiResponseFromDictionary(presentation.FullName));
        }

        [Fact]
        public void TheMenuOnAFlaggedWordOffersItsSuggestionsAndTheOneChosenReplacesIt()
        {
            var presentation = Open();
            var slide = presentation.AddSlide();
            var title = slide.AddTextBox("We utilize titles", top: 20);
            var body = slide.AddTextBox("Teh cat.\rWe utilize a seperate line.", top: 100);
            var utilize = Flag(presentation, @"{""s"":""utilize"",""l"":7,""c"":""use\u7D02employ"",""t"":2,""o"":3,
                ""i"":""<p>Write \""use\"", not \""utilize\"".</p>"",""occurrences"":[{""p"":3,""e"":3,""l"":7}]}", PowerPointHost.Red);
            Flag(presentation, @"{""s"":""seperate"",""l"":8,""c"":""separate"",""t"":2,""occurrences"":[{""p"":13,""e"":3,""l"":8}]}", PowerPointHost.Red);
            var menu = new ContextMenuFunctions();

            // On the right-click the Ribbon's menu check selects the finding at the click.
            utilize.PPRange.Select();
            string xml = menu.ShowSuggestionsInContextMenu(new StringBuilder(), ReplaceSuggestionTests.SuggestionButton, ReplaceSuggestionTests.Delimiter).ToString();
            var items = XElement.Parse("<menu>" + xml + "</menu>").Elements().ToArray();
            Assert.Same(utilize, ContextMenuFunctions.responseItem);
            Assert.Equal(new[] { "use", "employ", "Write \"use\", not \"utilize\"." }, items.Select(b => (string)b.Attribute("label")));

            // What Ribbon.OnStyleGuardMenuClick does with the second suggestion.
            ContextMenuFunctions.replacementText = ((string)items[1].Attribute("tag")).Split(ReplaceSuggestionTests.Delimiter)[1];
            menu.isReplaced = false;
            menu.ReplaceText_PPT(collapseToEnd: true);

            Assert.Equal("Teh cat.\rWe employ a seperate line.", body.Text);
            Assert.Equal("We utilize titles", title.Text);
            Assert.Equal(new[] { "seperate" }, PowerPointHost.Marked(body, PowerPointHost.Red));
            var caret = presentation.Application.ActiveWindow.Selection.TextRange2;
            Assert.Equal(new[] { 19, 0 }, new[] { caret.Start, caret.Length });
        }
    

        [Fact]
        public void AnIgnoredFindingOnASlideLosesItsUnderlineAndIsKeptOutOfLaterResults()
        {
            var presentation = Open();
            var body = presentation.AddSlide().AddTextBox("We utilize it.", top: 20);
            var utilize = Flag(presentation, @"{""s"":""utilize"",""l"":7,""c"":""use"",""t"":2,""occurrences"":[{""p"":3,""e"":1,""l"":7}]}", PowerPointHost.Red);
            utilize.PPRange.Select();

            // What Ribbon.OnStyleGuardMenuClick does with the menu's Ignore.
            new ContextMenuFunctions().IgnoreWords("Ignore");

            Assert.Empty(PowerPointHost.Marked(body, PowerPointHost.Red));
            // The ignored list that the scan's results are filtered with (ProofingRestAPI.cs:2135).
            Assert.Equal(new[] { utilize }, HandleMultipleInstances.GetGlobalIgnoredWordsFromDictionary());
        }

        [Fact]
        public void AShapeOnAnotherSlideWithTheSameIdIsNotTheOneAtTheCaret()
        {
            var presentation = Open();
            presentation.AddSlide().AddTextBox("Teh cat sat on the mat.", top: 20);
            var second = presentation.AddSlide().AddTextBox("The cat.\rA dog.", top: 20);
            Flag(presentation, @"{""s"":""Teh"",""l"":3,""c"":""The"",""t"":2,""occurrences"":[{""p"":0,""e"":1,""l"":3}]}", PowerPointHost.Red);

            // Each slide numbers its shapes from 2, so only the slide tells the two boxes apart.
            second.TextFrame2.TextRange.get_Characters(2, 0).Select();
            var selection = presentation.Application.ActiveWindow.Selection;
            Assert.Equal(2, pptManager.GetGlobalParagraphIndexFromSelection_PPT(selection));
            Assert.Same(second, pptManager.GetCurrentShapeFromSelection(selection));
            ContextMenuFunctions.responseItem = null;
            new ContextMenuFunctions().ShowSuggestionsInContextMenu(new StringBuilder(), ReplaceSuggestionTests.SuggestionButton, ReplaceSuggestionTests.Delimiter);
            Assert.Null(ContextMenuFunctions.responseItem);

            // The caret in the second box's second paragraph, at an offset that the first box's one paragraph covers too.
            second.TextFrame2.TextRange.get_Characters(11, 0).Select();
            Assert.Equal(2, pptManager.GetParagraphNumberFromSelection_PPT(presentation.Application.ActiveWindow.Selection.TextRange2));
        }
    }
}
