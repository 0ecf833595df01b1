/*
 * Turns one API suggestion (an F plus its Occurrence) into a ReConstructedApiResponse tied to a
 * live Office range, with one entry point for Word and Outlook and one for PowerPoint. Both copy
 * the suggestion's fields into a new response, with n taken from ResolveSourceName, and then
 * locate the text. Outlook goes through WordTextOffsetMapper. Other Word hosts go through
 * RalmevikWordRange text objects or a plain document range, then re-search for the s text when the
 * mapped range reads differently, and bookmark the result. PowerPoint resolves a paragraph and
 * asks ApplicationManagerPpt for the range. Outlook and PowerPoint findings whose text cannot be
 * placed come back null, while other Word findings are returned even without a range.
 */
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Login.APIResponseProperties;
using static Ralmevik.Core.Login.APIResponseProperties.StatusHttpResponse;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Properties;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Text;
using Ralmevik.Core.Utils;
using WDocument = Microsoft.Office.Interop.Word.Document;
using WApp = Microsoft.Office.Interop.Word.Application;
using WParagraph = Microsoft.Office.Interop.Word.Paragraph;
using WParagraphs = Microsoft.Office.Interop.Word.Paragraphs;
using WRange = Microsoft.Office.Interop.Word.Range;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Ralmevik.Core.RestAPIMapper
{
    /// <summary>
    /// Stateless helper: every member is static, and the only shared field is the logger.
    /// </summary>
    public class ReConstructedApiMapper
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ReConstructedApiMapper));

        /// <summary>
        /// Keeps item.n whenever it is non-blank or the o value is not
        /// EngineSuggestionSource.WebService. Only a web-service item with a blank n reaches the
        /// switch on the saved dictionary option.
        /// </summary>
        private static string ResolveSourceName(F item)
        {
            if (!string.IsNullOrWhiteSpace(item?.n) || item?.o != (int)EngineSuggestionSource.WebService)
            {
                return item?.n;
            }

            // A null options object or dictionary value falls to the default case, which returns
            // the blank n unchanged.
            switch (Utils.PelrilorSettingsUtils.SavedUserOptions?.Dictionary)
            {
                case "10039037":
                    return "AP";
                case "10039038":
                    return "CP";
                default:
                    return item.n;
            }
        }

        /// <summary>
        /// Cancellation is checked once at entry and is not checked again. The
        /// OperationCanceledException catch covers only throws from calls made inside the method.
        /// Other exceptions raised outside the inner try, including in the Outlook branch, reach
        /// the caller.
        /// </summary>
        public static ReConstructedApiResponse MappingReConstructedAPI(ApplicationManager appManager, F item,
           Occurrence element, WParagraphs cachedParagraphs, WRange docRange, int paraStart, CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested)
                    return null;

                var document = appManager.GetDocument(null);

                if (document == null)
                    return null;

                var finding = new ReConstructedApiResponse
                {
                    textId = 0,
                    b = item.b,
                    n = ResolveSourceName(item),
                    i = item.i,
                    o = item.o,
                    c = item.c,
                    l = item.l,
                    s = item.s,
                    t = item.t,
                    oi = item.oi,
                    u = item.u,
                    oe = item.oe,
                    ct = item.ct,
                    imageUrl = item.imageUrl,
                    iconFilename = item.iconFilename,
                    occurance = new Occurance
                    {
                        e = element.e,
                        p = element.p
                    }
                };

                logger.Debug($"Mapped Word finding; textId={finding.textId}; infoPresent={!string.IsNullOrWhiteSpace(finding.i)}; infoChars={finding.i?.Length ?? 0}.");

                var textObjects = appManager.textObjects;
                // Absolute positions are paraStart plus the occurrence offset, with the end l
                // characters later. For example, paraStart 100, p 5 and l 4 give start 105 and end
                // 109.
                var start = paraStart + element.p;
                var end = start + item.l;

                // Outlook findings are mapped inside one cached paragraph, and the method returns
                // before the text-object and correction logic below.
                if (appManager.IsOutlookApplication)
                {
                    // Word collections are 1-based, so an e value of 0 or one past Count would
                    // throw on the indexer. It is rejected here instead.
                    if (element.e <= 0 || element.e > cachedParagraphs.Count)
                    {
                        return null;
                    }

                    // A null result drops the finding rather than keeping a guessed range.
                    finding.WordRange = WordTextOffsetMapper.TryMap(
                        cachedParagraphs[element.e].Range, element.p, item.l, item.s);

                    if (finding.WordRange == null)
                    {
                        logger.Debug("Skipped Outlook finding because its visible-text offset no longer maps exactly.");
                        return null;
                    }

                    // Both occurance.p and rangeStart are overwritten with absolute positions from
                    // the mapped range, replacing the paragraph-relative offset copied from the
                    // element.
                    finding.rangeStart = finding.occurance.p = finding.WordRange.Start;
                    finding.rangeEnd = finding.EndOfRange = finding.WordRange.End;

                    // Bookmarks.Add takes its range by ref as an object, hence the boxed local.
                    object bookmarkTarget = finding.WordRange;
                    document.Bookmarks.Add(
                        "SG257c66_7c19_45ab" + element.e + finding.WordRange.Start,
                        ref bookmarkTarget);

                    return finding;
                }

                // Failures from here on are logged and swallowed, so the finding is still
                // returned, possibly with a null WordRange.
                try
                {
                    if (textObjects != null && textObjects.Count > 0)
                    {
                        // Only RalmevikWordRange entries with a non-empty BloatedChars are asked.
                        // The first one that yields a range wins. rangeStart and rangeEnd are set
                        // on every pass, even when GetRange returns null.
                        foreach (var tr in textObjects.OfType<RalmevikWordRange>())
                        {
                            if (tr.BloatedChars.Count == 0)
                                continue;

                            // Each text object is handed the caller's docRange before GetRange is
                            // called on it.
                            tr.WdRange = docRange;
                            finding.WordRange =
                                tr.GetRange(start, end, paraStart) as WRange;
                            finding.rangeStart = start;
                            finding.rangeEnd = end;
                            if (finding.WordRange != null)
                                break;
                        }
                    }

                    // Fallback when no text object produced a range: a plain document range over
                    // the same start and end.
                    if (finding.WordRange == null)
                    {
                        try
                        {
                            object rangeStart = start;
                            object rangeEnd = end;
                            finding.WordRange = document.Range(ref rangeStart, ref rangeEnd);
                            finding.rangeStart = start;
                            finding.rangeEnd = end;
                        }
                        catch (COMException ex)
                        {
                            logger.Warn($"Failed to create WordRange for start={start}, end={end}", ex);
                            finding.WordRange = null;
                        }
                    }

                    // The correction step searches for the s text and uses the uncorrected
                    // absolute start as the point to stay close to.
                    if (finding.WordRange != null)
                    {
                        finding.WordRange = CorrectMappedRangeIfNeeded(
                            document,
                            finding.WordRange,
                            item.s,
                            element.e,
                            paraStart + element.p);

                        // Persist actual visible-document coordinates.
                        finding.occurance.p = finding.WordRange.Start;
                        finding.EndOfRange = finding.WordRange.End;

                        // The name joins the e value and the final range start. A second finding
                        // with the same paragraph and start reuses the name, and Word then moves
                        // the existing bookmark.
                        var bookmarkName = "SG257c66_7c19_45ab" + element.e + finding.WordRange.Start;
                        object bookmarkRange = finding.WordRange;
                        document.Bookmarks.Add(bookmarkName, ref bookmarkRange);
                    }
                }
                catch (COMException cex)
                {
                    logger.Error("MappingReConstructedAPI COMException", cex);
                }
                catch (Exception ex)
                {
                    logger.Error("Error while mapping the API data occurred.", ex);
                }

                // Reached on success and after any swallowed error, so callers must check
                // WordRange before using it.
                return finding;
            }
            catch (OperationCanceledException opEx)
            {
                Console.WriteLine(opEx.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the mapped range when it already reads as the expected text. Otherwise it tries
        /// the nearest match in paragraph e, then the nearest match anywhere in the document, and
        /// falls back to the original range. Any exception also yields the original range.
        /// </summary>
        private static WRange CorrectMappedRangeIfNeeded(
            WDocument document,
            WRange mappedRange,
            string expectedText,
            int paragraphId,
            int expectedStart)
        {
            try
            {
                // An empty expected text gives nothing to compare or search for, so no correction
                // is tried.
                if (document == null || mappedRange == null || string.IsNullOrEmpty(expectedText))
                {
                    return mappedRange;
                }

                var actualText = mappedRange.Text;
                if (IsExpectedText(actualText, expectedText))
                {
                    return mappedRange;
                }

                var correctedRange = FindClosestTextRangeInParagraph(
                    document,
                    paragraphId,
                    expectedText,
                    expectedStart);

                if (correctedRange == null)
                {
                    correctedRange = FindClosestTextRangeInDocument(
                        document,
                        expectedText,
                        expectedStart);
                }

                return correctedRange ?? mappedRange;
            }
            catch (Exception ex)
            {
                logger.Warn(
                    $"Failed to correct mapped Word range for paragraph={paragraphId}, sourceChars={expectedText?.Length ?? 0}",
                    ex);

                return mappedRange;
            }
        }

        /// <summary>
        /// Finds every case-insensitive occurrence of each search candidate in paragraph e and
        /// keeps the one whose absolute start is closest to expectedStart. Returns null for an
        /// out-of-range paragraph, empty text, or no match.
        /// </summary>
        private static WRange FindClosestTextRangeInParagraph(
            WDocument document,
            int paragraphId,
            string expectedText,
            int expectedStart)
        {
            if (paragraphId <= 0 || paragraphId > document.Paragraphs.Count)
            {
                return null;
            }

            var paragraphRange = document.Paragraphs[paragraphId].Range;
            // Paragraph indexes in the text are relative, so paragraphRange.Start is added to
            // compare against absolute positions.
            var paragraphText = paragraphRange.Text ?? string.Empty;

            if (paragraphText.Length == 0)
            {
                return null;
            }

            var localIndex = -1;
            var localDistance = int.MaxValue;

            // Candidates are tried in order with a strict less-than test, so on equal distance the
            // match found first, from the unnormalised text, is kept.
            foreach (var candidate in GetSearchTextCandidates(expectedText))
            {
                var candidateSearchStart = 0;

                while (candidateSearchStart < paragraphText.Length)
                {
                    var foundIndex = paragraphText.IndexOf(
                        candidate,
                        candidateSearchStart,
                        StringComparison.OrdinalIgnoreCase);

                    if (foundIndex < 0)
                    {
                        break;
                    }

                    var foundStart = paragraphRange.Start + foundIndex;
                    // For example, with a paragraph Start of 200 and expectedStart 215, matches at
                    // index 3 and 18 give distances 12 and 3, and index 18 is chosen.
                    var distance = Math.Abs(foundStart - expectedStart);

                    if (distance < localDistance)
                    {
                        localIndex = foundIndex;
                        localDistance = distance;
                    }

                    // Searching resumes past the whole match, so overlapping occurrences are not
                    // considered. Max(1, ...) guarantees progress.
                    candidateSearchStart = foundIndex + Math.Max(1, candidate.Length);
                }
            }

            if (localIndex < 0)
            {
                return null;
            }

            var foundRangeStart = paragraphRange.Start + localIndex;
            // The end uses the expected text's length. This is correct for either candidate,
            // because the normalised one only swaps single characters and keeps the same length.
            var foundRangeEnd = paragraphRange.Start + localIndex + expectedText.Length;

            object start = foundRangeStart;
            object end = foundRangeEnd;

            return document.Range(ref start, ref end);
        }

        /// <summary>
        /// Same closest-match search as the paragraph version, run over the whole document's
        /// content text. Positions are offset by Content.Start to make them absolute.
        /// </summary>
        private static WRange FindClosestTextRangeInDocument(
            WDocument document,
            string expectedText,
            int expectedStart)
        {
            var full = document.Content?.Text ?? string.Empty;
            if (full.Length == 0)
            {
                return null;
            }

            var docOffset = document.Content.Start;

            var foundIndex = -1;
            var bestDist = int.MaxValue;

            foreach (var candidate in GetSearchTextCandidates(expectedText))
            {
                var searchFrom = 0;
                while (searchFrom < full.Length)
                {
                    var idx = full.IndexOf(candidate, searchFrom, StringComparison.OrdinalIgnoreCase);
                    if (idx < 0)
                    {
                        break;
                    }

                    var absolute = docOffset + idx;
                    var dist = Math.Abs(absolute - expectedStart);
                    if (dist < bestDist)
                    {
                        foundIndex = idx;
                        bestDist = dist;
                    }

                    searchFrom = idx + Math.Max(1, candidate.Length);
                }
            }

            if (foundIndex < 0)
            {
                return null;
            }

            var foundRangeStart = docOffset + foundIndex;
            var foundRangeEnd = foundRangeStart + expectedText.Length;

            object start = foundRangeStart;
            object end = foundRangeEnd;

            return document.Range(ref start, ref end);
        }

        /// <summary>
        /// Yields nothing for empty input, so neither search loop runs and both searches return
        /// null.
        /// </summary>
        private static IEnumerable<string> GetSearchTextCandidates(string expectedText)
        {
            if (string.IsNullOrEmpty(expectedText))
            {
                yield break;
            }

            yield return expectedText;

            // Word may display Ralmevik hyphen substitutes differently from the API text.
            // Generate a normalized candidate to find the visible range.
            var normalized = expectedText
                .Replace(CharacterUtils.GetHyphenSubstitute(), '-')
                .Replace(CharacterUtils.GetHyphenChar(), '-');

            // The normalised form is yielded only when a substitution actually changed something,
            // which avoids searching the same string twice.
            if (!normalized.Equals(expectedText, StringComparison.Ordinal))
            {
                yield return normalized;
            }
        }

        /// <summary>
        /// A null range text never matches. Otherwise both sides are normalised and compared
        /// ordinally, ignoring case.
        /// </summary>
        private static bool IsExpectedText(string actualText, string expectedText)
        {
            if (actualText == null)
            {
                return false;
            }

            var normalizedActual = NormalizeForComparison(actualText);
            var normalizedExpected = NormalizeForComparison(expectedText);

            return normalizedActual.Equals(normalizedExpected, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeForComparison(string text)
        {
            // Normalise hyphen markers and strip paragraph and cell marks.
            return (text ?? string.Empty)
                .Replace(CharacterUtils.GetHyphenSubstitute(), '-')
                .Replace(CharacterUtils.GetHyphenChar(), '-')
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Replace(Convert.ToChar(7).ToString(), string.Empty)
                .Trim();
        }

        /// <summary>
        /// Requires the editor object to be a PowerPoint Presentation. Findings whose resolved
        /// range text differs from s, after trimming, return null. When no paragraph can be found,
        /// or a COM or other error occurs, the finding is returned without a range.
        /// </summary>
        public static ReConstructedApiResponse MappingReConstructedAPI_PPT(ApplicationManager appManager, ApplicationManagerPpt appManagerPpt, F item,
          Occurrence element, List<PptParagraphInfo> pastedParagraphs = null)
        {
            if (!(appManager.GetEditorObject(null) is PowerPoint.Presentation))
                return null;

            Settings.Default.userGuid = Guid.NewGuid().ToString();

            // The occurance is built by a JSON round trip of element, giving a separate object.
            // The later writes to occurance.e and occurance.p therefore leave the caller's element
            // untouched.
            var finding = new ReConstructedApiResponse
            {
                textId = 0,
                b = item.b,
                n = ResolveSourceName(item),
                i = item.i,
                o = item.o,
                c = item.c,
                l = item.l,
                s = item.s,
                t = item.t,
                oi = item.oi,
                u = item.u,
                oe = item.oe,
                ct = item.ct,
                imageUrl = item.imageUrl,
                iconFilename = item.iconFilename,
                occurance = JsonConvert.DeserializeObject<Occurance>(JsonConvert.SerializeObject(element))
            };

            try
            {
                // Use pasted-paragraph info to find the PowerPoint paragraph
                var para = pastedParagraphs?.FirstOrDefault(x => x.GlobalParagraphIndex == element.e)
                           ?? appManagerPpt.GetParagraphByGlobalIndex(element.e);
                // With no matching paragraph the finding is returned without PPRange, slide or
                // shape data, and it skips the stale-text check below.
                if (para == null) return finding;

                // Normalise the server-global index to the selected PowerPoint block.
                finding.occurance.e = para.GlobalParagraphIndex;

                // Ensure text objects are loaded
                if (appManager.textObjects == null || appManager.textObjects.Count == 0 || appManager.textObjects[0] == null)
                    appManager.GetTexts(null);

                // The loop body runs at most once. It refreshes texts when the first
                // RalmevikWordRange has no BloatedChars, then requests the range using
                // paragraph-relative offsets p to p plus l.
                if (appManager.textObjects.Count > 0)
                {
                    foreach (var textObject in appManager.textObjects)
                    {
                        var wordRange = textObject as RalmevikWordRange;
                        // Only the first entry is looked at. The loop either stops on a
                        // non-RalmevikWordRange entry or breaks after one pass.
                        if (wordRange == null) break;

                        if (wordRange.BloatedChars.Count == 0)
                            appManager.GetTexts(null);

                        finding.SlideIndex = para.SlideIndex;
                        finding.ShapeId = para.ShapeIndex;
                        finding.ParagraphIndexInShape = para.ParagraphIndexInShape;
                        finding.PPRange = appManagerPpt.GetNewRange(para, element.p, element.p + item.l);
                        break;
                    }

                    // Offsets and location are recorded in this branch only when a range was
                    // produced. The else branch below records them unconditionally.
                    if (finding.PPRange != null)
                    {
                        finding.occurance.p = element.p;
                        finding.EndOfRange = element.p + item.l;
                        finding.SlideIndex = para.SlideIndex;
                        finding.ShapeId = para.ShapeIndex;
                        finding.ParagraphIndexInShape = para.ParagraphIndexInShape;
                    }
                }
                else
                {
                    finding.occurance.p = element.p;
                    finding.EndOfRange = element.p + item.l;

                    finding.PPRange = appManagerPpt.GetNewRange(para, element.p, element.p + item.l);

                    finding.SlideIndex = para.SlideIndex;
                    finding.ShapeId = para.ShapeIndex;
                    finding.ParagraphIndexInShape = para.ParagraphIndexInShape;
                }

                // Skip the finding when the resolved range no longer holds the expected text.
                var resolvedRangeText = finding.PPRange?.Text;
                // A null s is treated as empty, so the comparison below is never made against
                // null.
                var expectedText = item.s ?? string.Empty;

                var rangeSanityLog =
                    "UNDERLINE -> " +
                    $"Element.e={element.e}, " +
                    $"Paragraph={para.GlobalParagraphIndex}, " +
                    $"Slide={para.SlideIndex}, " +
                    $"Shape={para.ShapeIndex}, " +
                    $"ParaInShape={para.ParagraphIndexInShape}, " +
                    $"Offset={element.p}, " +
                    $"Length={item.l}, " +
                    $"PPRangeStart={finding.PPRange?.Start}, " +
                    $"Text='{resolvedRangeText}'";

                logger.Debug(rangeSanityLog);

                var expectedTrimmed = expectedText.Trim();
                var resolvedTrimmed = resolvedRangeText?.Trim();

                // Unlike the Word path, this comparison is case-sensitive and does not normalise
                // hyphen substitutes. Only surrounding whitespace is trimmed. An empty or missing
                // range text also counts as a mismatch.
                bool rangeMismatch =
                    string.IsNullOrEmpty(resolvedRangeText) ||
                    !string.Equals(resolvedTrimmed, expectedTrimmed, StringComparison.Ordinal);

                if (rangeMismatch)
                {
                    logger.Debug(
                        $"Skipping stale PPT finding: expected '{expectedText}', range resolved to '{resolvedRangeText}'.");

                    return null;
                }
            }
            catch (COMException cex)
            {
                // A COM failure is logged with the method name and the partially built finding is
                // still returned.
                logger.Error($"{MethodBase.GetCurrentMethod()?.DeclaringType?.Name}.{MethodBase.GetCurrentMethod()?.Name}()", cex);
                finding.WordRange = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"Error while mapping the api data occured. " + ex.Message);
            }

            // Reached after a successful match or a swallowed error, so PPRange may be null here.
            return finding;
        }

    }
}
