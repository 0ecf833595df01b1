using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using Ralmevik.Core.Login.APIResponseProperties;
using Ralmevik.Core.RestAPIMapper;
using Ralmevik.Core.Utils;
using Xunit;

namespace Ralmevik.Tests
{
    /// <summary>Job 5, full scan: the whole text sent, and the status findings mapped back to the document and underlined.</summary>
    public class FullScanDocumentTests : WordHostTest
    {
        /// <summary>The status reply's findings, mapped as ProofingRestAPI does for each occurrence (from its paragraph's start).</summary>
        Range[] Map(Document document, string status)
        {
            var response = JsonConvert.DeserializeObject<StatusHttpResponse.StatusResponse>(status);
            return response.f.SelectMany(f => f.occurrences.Select(o => ReConstructedApiMapper.MappingReConstructedAPI(appManager, f, o,
                document.Paragraphs, document.Range(), document.Paragraphs[o.e].Range.Start, CancellationToken.None).WordRange)).ToArray();
        }

        [Fact]
        public void EveryParagraphIsSentAndEachFindingIsUnderlinedWhereTheServerFoundIt()
        {
            var document = Open("Teh cat sat.\rWe utilize a seperate line.\r");

            // The full scan's text, which ProofingRestAPI.RunTextServiceRestAPI sends only when it is not blank.
            string texts = appManager.GetTexts(null).ToString();
            Assert.Equal("&text=Teh+cat+sat.%0dWe+utilize+a+seperate+line.%0d", texts);
            var request = WordHost.TextServiceRequest(texts.Replace("+", " ").Replace("&text=", ""), "100", "42", document.FullName);
            Assert.Equal(new[] { "1:Teh cat sat.\r", "2:We utilize a seperate line.\r" }, WordHost.Texts(request));

            // Shaped as the server's status reply: p is the offset in the text whose id is e.
            var ranges = Map(document, @"{""result"":1,""percentageDone"":100,""f"":[
                {""s"":""Teh"",""l"":3,""c"":""The"",""t"":2,""o"":1,""b"":"""",""n"":""Spelling"",""occurrences"":[{""p"":0,""e"":1,""l"":3}]},
                {""s"":""utilize"",""l"":7,""c"":""use\u7D02employ"",""t"":2,""o"":3,""b"":""80"",""n"":""Usage"",""occurrences"":[{""p"":3,""e"":2,""l"":7}]},
                {""s"":""seperate"",""l"":8,""c"":""separate"",""t"":2,""o"":1,""b"":"""",""n"":""Spelling"",""occurrences"":[{""p"":13,""e"":2,""l"":8}]}]}");
            foreach (var range in ranges)
                WordUnderlineGuard.Apply(range, WdUnderline.wdUnderlineThick, WordHost.Red);

            Assert.Equal(new[] { "Teh", "utilize", "seperate" }, ranges.Select(r => r.Text));
            Assert.Equal(new[] { "0-3", "16-23", "26-34" }, WordHost.Marked(document, WordHost.Red));
        }

        [Fact]
        public void AFindingWhoseOffsetDriftedIsMovedToTheNearestPlaceItsTextIsInItsParagraph()
        {
            // Where the text sent differs from the document's (the request sends "%22" as a quote), the server's offsets
            // after it are off by the difference.
            var document = Open("See a%22b: a seperate word, a seperate line.\r");
            string sent = (string)WordHost.TextServiceRequest(document.Content.Text, "100", "42", document.FullName)["service"]["texts"][0]["text"];
            // The paragraph being typed (auto scan) is sent the same way.
            Assert.Equal(sent.TrimEnd('\r'), (string)WordHost.TextServiceRequest(appManager.GetCurrentParagraphText(1), "100", "42",
                document.FullName, paraNum: 1)["service"]["texts"][0]["text"]);
            int second = sent.IndexOf("seperate", sent.IndexOf("seperate") + 1);

            var range = Map(document, @"{""result"":1,""f"":[{""s"":""seperate"",""l"":8,""c"":""separate"",""t"":2,""o"":1,
                ""occurrences"":[{""p"":" + second + @",""e"":1,""l"":8}]}]}").Single();

            Assert.Equal(document.Text.LastIndexOf("seperate"), range.Start);
            Assert.Equal("seperate", range.Text);
        }

        [Fact]
        public void AnOffsetInTheCheckedTextMapsPastTheCharactersTheCheckLeavesOut()
        {
            // A table's end-of-cell mark (character 7) is left out of the checked text but takes a document position.
            var document = Open("Cell one\r\aTeh cell\r");
            var paragraph = document.Paragraphs[2].Range;

            Range mapped = WordTextOffsetMapper.TryMap(paragraph, 0, 3, "Teh");
            Assert.Equal(10, mapped.Start);
            Assert.Equal("Teh", mapped.Text);
            // Text that is no longer at the offset maps to nothing, so the finding is dropped.
            Assert.Null(WordTextOffsetMapper.TryMap(paragraph, 1, 3, "Teh"));
        }
    }
}
