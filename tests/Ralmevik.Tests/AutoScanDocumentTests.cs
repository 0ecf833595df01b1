using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using Ralmevik.Core.Login.APIParameterProperties;
using Ralmevik.Core.Login.APIResponseProperties;
using Ralmevik.Core.Utils;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>Job 4, auto scan while typing: the paragraphs sent, and the underlines kept to the findings.</summary>
    public class AutoScanDocumentTests : WordHostTest
    {
        /// <summary>
        /// What ProofingRestAPI.RunPendingWordParagraphs asks the paragraph state for on a timer tick in Word (that
        /// method names the Ribbon, which can't load here): the paragraphs' text, the caret's paragraph, and that
        /// paragraph's text up to the word being typed.
        /// </summary>
        List<WordParagraphProofingState.Request> Pending(Document document, WordParagraphProofingState state, bool extended = false)
        {
            var paragraphs = document.Paragraphs.Cast<Paragraph>().Select(p => p.Range.Text.TrimEnd('\r', '\n', '\a')).ToList();
            var selection = WordEditorSelection.FromDocument(document);
            int current = appManager.GetParagraphNumberFromSelection(selection.Range);
            string currentText = WordParagraphProofingState.GetCompletedText(paragraphs[current - 1],
                selection.Start - document.Paragraphs[current].Range.Start);
            return state.GetPending(paragraphs, current, extended, currentText);
        }

        [Fact]
        public void OnlyTheParagraphBeingEditedIsSentAgainWithoutTheWordBeingTyped()
        {
            var document = Open("Teh cat sat.\rA seperate line.\rThird one.\r");
            var selection = document.ActiveWindow.Selection;
            selection.SetRange(40, 40);
            var state = new WordParagraphProofingState();
            var first = Pending(document, state);
            Assert.Equal(new[] { 1, 2, 3 }, first.Select(r => r.ParagraphNumber).OrderBy(n => n));
            first.ForEach(state.MarkCompleted);

            // The user goes back to the end of the first paragraph and types a word.
            selection.SetRange(12, 12);
            selection.TypeText(" Then");
            var batch = Assert.Single(WordProofingBatch.Plan(Pending(document, state)));

            var request = WordHost.TextServiceRequest(document.Content.Text, "100", "42", document.FullName,
                batch.Select(r => new AnalyseApiTextInputParams { Id = r.ParagraphNumber, Text = r.Text }).ToList());
            Assert.Equal(new[] { "1:Teh cat sat. " }, WordHost.Texts(request));
            Assert.Equal("100", (string)request["service"]["dictionaryId"]);
            Assert.Equal("42", (string)request["system"]["userId"]);
            Assert.Equal("OnlyTheParagraphBeingEditedIsSentAgainWithoutTheWordBeingTyped", (string)request["system"]["documentName"]);
        }

        [Fact]
        public void RemovingAParagraphSendsTheParagraphsFromTheEditOnwardAgain()
        {
            // The first two paragraphs hold the same text, so only the renumbering tells the state they moved.
            var document = Open("Teh cat sat.\rTeh cat sat.\rThe end.\r");
            var selection = document.ActiveWindow.Selection;
            selection.SetRange(20, 20);
            var state = new WordParagraphProofingState();
            Pending(document, state).ForEach(state.MarkCompleted);

            selection.SetRange(0, 13);
            selection.Text = "";

            Assert.Equal(new[] { "1:Teh cat sat.", "2:The end." },
                Pending(document, state).Select(r => r.ParagraphNumber + ":" + r.Text).OrderBy(t => t));
        }

        [Fact]
        public void WithExtendedProofingTheTypedParagraphGetsTheQuickServiceAndTheDeepOneOnceLeft()
        {
            var document = Open("Teh cat sat.\rA seperate line.\r");
            var selection = document.ActiveWindow.Selection;
            selection.SetRange(29, 29);
            var state = new WordParagraphProofingState();

            var first = Pending(document, state, extended: true);
            // One request a service: the batch is sent with its first request's service id.
            var batches = WordProofingBatch.Plan(first).ToList();
            Assert.Equal(new[] { "1:15", "2:1" }, batches.Select(b => string.Join(",", b.Select(r => r.ParagraphNumber + ":" + r.ServiceId))).OrderBy(s => s));
            first.ForEach(state.MarkCompleted);

            selection.SetRange(0, 0);
            var second = Assert.Single(Pending(document, state, extended: true));
            Assert.Equal(2, second.ParagraphNumber);
            Assert.Equal("15", second.ServiceId);
        }

        [Fact]
        public void AParagraphProofedAgainLosesTheUnderlinesTheReplyNoLongerHas()
        {
            var document = Open("Teh cat sat.\rWe utilize a very unique seperate line.\r");
            var utilize = Flag(document, 16, 23, paragraph: 2);
            Flag(document, 26, 37, paragraph: 2);
            Flag(document, 38, 46, paragraph: 2);
            var teh = Flag(document, 0, 3);
            var findings = HandleMultipleInstances.GetGlobalApiResponseFromDictionary(document.FullName);

            // The reply for paragraph 2 (the user's dictionary now holds "seperate") flags "unique" instead of "very unique".
            var reply = JsonConvert.DeserializeObject<StatusHttpResponse.F[]>(@"[
                {""s"":""utilize"",""l"":7,""t"":2,""occurrences"":[{""p"":3,""e"":2,""l"":7}]},
                {""s"":""unique"",""l"":6,""t"":2,""occurrences"":[{""p"":18,""e"":2,""l"":6}]}]");
            Internals.Call<object>(appManager, "RemoveUnderlinesFromCurrentPara", findings, reply, 2, CancellationToken.None);

            Assert.Equal(new[] { utilize, teh }, findings);
            // "very unique" leaves the list but keeps its underline where the new "unique" is to be marked.
            Assert.Equal(new[] { "0-3", "16-23", "26-37" }, WordHost.Marked(document, WordHost.Red));
        }

        [Fact]
        public void ABatchHoldsAtMost64ParagraphsOr32768Characters()
        {
            var requests = Enumerable.Range(1, 65).Select(n => new WordParagraphProofingState.Request { ParagraphNumber = n, ServiceId = "1", Text = "Teh cat." })
                .Concat(new[]
                {
                    new WordParagraphProofingState.Request { ParagraphNumber = 66, ServiceId = "1", Text = new string('a', 32760) },
                    new WordParagraphProofingState.Request { ParagraphNumber = 67, ServiceId = "1", Text = new string('b', 40000) },
                });

            Assert.Equal(new[] { 64, 2, 1 }, WordProofingBatch.Plan(requests).Select(b => b.Count));
        }

        [Fact]
        public void TextTypedAfterAFindingLosesTheUnderlineItTookFromIt()
        {
            var document = Open("Teh cat sat.\r");
            var finding = Flag(document, 0, 3);

            var selection = document.ActiveWindow.Selection;
            selection.SetRange(3, 3);
            selection.TypeText("x");
            Assert.Equal(new[] { "0-4" }, WordHost.Marked(document, WordHost.Red));

            appManager.RepairWordUnderlineBoundaries(document);

            Assert.Equal(new[] { "0-3" }, WordHost.Marked(document, WordHost.Red));
            Assert.Equal(3, finding.EndOfRange);
        }
    }
}
