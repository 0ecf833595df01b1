/*
 * Draws coloured thick underlines in Word or Outlook text for proofing findings, clears them from
 * paragraph marks, and checks whether ranges or documents already carry those underlines.
 * BatchUnderlineByParagraph takes findings that have a Word range and groups them by their
 * occurance.e value. Inside one undo scope it picks a colour for each finding and applies it. It
 * then selects the first finding, may refresh the task pane, and resets the Ribbon scan flags that
 * the other Ribbon code shares. RepairWordUnderlineBoundaries and InvalidateChangedWordFindings
 * read the same per-document finding list that HandleMultipleInstances keeps. Repair rewrites each
 * finding's EndOfRange, and invalidation removes changed findings from that list.
 */
using log4net;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Ralmevik.Core.Entities;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.SharedOfficeAppServices;
using Ralmevik.Core.Utils;
using Word = Microsoft.Office.Interop.Word;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        /// <summary>
        /// Underlines one batch of findings. The whole batch runs in one undo entry, with screen
        /// updating off in Word, and it ends by selecting the first finding and updating the
        /// description window's count.
        /// </summary>
        public void BatchUnderlineByParagraph(
        List<ReConstructedApiResponse> items,
        CancellationToken token)
        {
            // Findings without a WordRange are dropped here, so every later WordRange.Start and
            // Apply call works on a non-null range.
            var groupedByParagraph = items
                .Where(i => i.WordRange != null)
                .GroupBy(i => i.occurance.e);

            dynamic application = GetApplication();
            // Disposing the undo scope closes the undo entry on every exit, including the early
            // returns on cancellation.
            using (new WordUndoScope(GetDocument(), "StyleGuard proofing"))
            {

                // Outside Word, previousState stays false and ScreenUpdating is never read or
                // written.
                bool previousState = false;
                if (IsWordApplication)
                {
                    // Gets the initial screen updating state
                    previousState = application.ScreenUpdating;

                    // Turns off the screen updating state to do the underline which might faster
                    application.ScreenUpdating = false;
                }

                // Checks the scan's own cancellation source rather than the token parameter;
                // a cancelled batch restores ScreenUpdating and resets the scan flags, and
                // selects no finding.
                bool EndIfCancelled()
                {
                    if (!Ribbon._fullScanCancellationTokenSource.IsCancellationRequested)
                        return false;
                    if (IsWordApplication)
                        application.ScreenUpdating = previousState;
                    Ribbon.IsPartialScan = false;
                    Ribbon.IsFullScan = false;
                    return true;
                }

                // Grouping only sets the unit of error handling. An exception escaping one
                // paragraph's group is logged, and the next group still runs.
                foreach (var group in groupedByParagraph)
                {
                    if (EndIfCancelled())
                        return;

                    try
                    {
                        // Within a paragraph, findings are underlined from left to right in
                        // document order.
                        foreach (var item in group.OrderBy(i => i.WordRange.Start))
                        {
                            if (EndIfCancelled())
                                return;

                            Word.Range rng = item.WordRange;

                            if (rng != null)
                            {
                                try
                                {
                                    WdUnderline wdUnderline;
                                    WdColor wdUnderlineColor;

                                    // Every branch uses a thick underline; only the colour
                                    // differs. Red (239, 0, 24) is the fallback for any type that
                                    // has no case of its own.
                                    switch (item.t)
                                    {
                                        // Type 2 is purple when the suggestion came from the web
                                        // service and red for any other source.
                                        case 2:
                                            if (item.o == (int)EngineSuggestionSource.WebService)
                                            {
                                                wdUnderline = WdUnderline.wdUnderlineThick;
                                                wdUnderlineColor = (WdColor)RGB(128, 0, 128);
                                            }
                                            else
                                            {
                                                wdUnderline = WdUnderline.wdUnderlineThick;
                                                wdUnderlineColor = (WdColor)RGB(239, 0, 24);
                                            }
                                            break;

                                        // Unknown-type findings get orange.
                                        case (int)EngineSuggestionType.Unknown:
                                            wdUnderline = WdUnderline.wdUnderlineThick;
                                            wdUnderlineColor = (WdColor)RGB(244, 162, 41);
                                            break;

                                        case (int)EngineSuggestionType.Protection:
                                            // For protection findings, an empty b or "0" gives
                                            // red. A b ending in "80" or "85", such as "80" or
                                            // "185", gives green, and any other value gives red.
                                            if (string.IsNullOrEmpty(item.b) || item.b == "0")
                                            {
                                                wdUnderline = WdUnderline.wdUnderlineThick;
                                                wdUnderlineColor = (WdColor)RGB(239, 0, 24);
                                            }
                                            else if (item.b.EndsWith("80")
                                                  || item.b.EndsWith("85"))
                                            {
                                                wdUnderline = WdUnderline.wdUnderlineThick;
                                                wdUnderlineColor = (WdColor)RGB(0, 128, 0);
                                            }
                                            else
                                            {
                                                wdUnderline = WdUnderline.wdUnderlineThick;
                                                wdUnderlineColor = (WdColor)RGB(239, 0, 24);
                                            }
                                            break;

                                        default:
                                            wdUnderline = WdUnderline.wdUnderlineThick;
                                            wdUnderlineColor = (WdColor)RGB(239, 0, 24);
                                            break;
                                    }

                                    // After the finding is underlined, the character after it is
                                    // checked. If it is a paragraph mark, its underline is removed
                                    // so the colour ends with the finding's text.
                                    WordUnderlineGuard.Apply(rng, wdUnderline, wdUnderlineColor);
                                    ClearStyleGuardUnderlineFromFollowingParagraphMark(rng);

                                }
                                catch (OperationCanceledException tex)
                                {
                                    // The break leaves only this paragraph's loop; the next group
                                    // is still processed.
                                    logger.Warn("Underline canceled for range: " + (rng?.Text), tex);
                                    break;
                                }
                                catch (COMException comEx)
                                {
                                    // A COM failure on one range is logged and skipped, and the
                                    // remaining findings in the paragraph continue.
                                    logger.Warn("COM error while underlining range: " + (rng?.Text), comEx);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"Error processing paragraph {group.Key}", ex);
                    }
                }
                // The earliest finding by start position, chosen across all paragraphs, is used
                // for selection and the task pane; it is null when no finding had a range.
                var firstFinding = items.Where(i => i.WordRange != null).OrderBy(i => i.WordRange.Start).FirstOrDefault(); // Get first from the list.
                // A full scan always selects the first finding, but a partial scan selects it only
                // outside Outlook.
                if (Ribbon.IsFullScan || (Ribbon.IsPartialScan && !IsOutlookApplication))
                {
                    Ribbon.IsFullScan = false;
                    // Select the first finding.
                    firstFinding?.WordRange?.Select();
                }

                if (IsWordApplication)
                {
                    // ScreenUpdating on
                    application.ScreenUpdating = previousState;

                    // The task pane is refreshed with the first finding only while the description
                    // panel is not visible.
                    if (!Ralmevik.Core.SharedOfficeAppServices.WordService.DescPanelVisibility())
                    {
                        // Open the task pane only if Layout state is off
                        RibbonEventManager.RaiseRefreshCustomTaskPaneEvent(firstFinding);
                    }
                }
                else // For Outlook
                {
                    if (!Ralmevik.Core.SharedOfficeAppServices.OutlookService.DescPanelVisibility())
                    {
                        // Open the task pane only if Layout state is off
                        RibbonEventManager.RaiseRefreshCustomTaskPaneEvent(firstFinding);
                    }
                }

                // Both scan flags are cleared after every batch that is not cancelled, so the next
                // batch starts with neither set.
                DescriptionWindow.GetActiveInstance().UpdateFindCount(ContextMenuFunctions.responseItem);
                // Reset this partial scan flag.
                Ribbon.IsPartialScan = false;
                Ribbon.IsFullScan = false;
            }
        }
        /// <summary>
        /// Looks only at the single character just after the finding. The underline is cleared only
        /// when that character is a paragraph mark ("\r"), and any other character is left
        /// unchanged.
        /// </summary>
        private static void ClearStyleGuardUnderlineFromFollowingParagraphMark(Microsoft.Office.Interop.Word.Range findingRange)
        {
            try
            {
                if (findingRange == null)
                    return;

                // Duplicate gives a separate range, so moving lastCharRange does not change the
                // finding's own range.
                Microsoft.Office.Interop.Word.Range lastCharRange = findingRange.Duplicate;
                lastCharRange.SetRange(findingRange.End, findingRange.End + 1);

                if (lastCharRange.Text == "\r")
                    lastCharRange.Font.Underline = WdUnderline.wdUnderlineNone;
            }
            catch (COMException)
            {
                // End of document is expected for trailing findings.
            }
        }

        /// <summary>
        /// Passes every finding that has a range to WordUnderlineGuard.Repair, together with its s
        /// value and the current selection. Without a documentKey it reads the default finding list
        /// instead of a keyed one.
        /// </summary>
        public void RepairWordUnderlineBoundaries(Microsoft.Office.Interop.Word.Document document, string documentKey = null)
        {
            // Hosts other than Word and Outlook, and a null document, return with nothing changed.
            if ((!IsWordApplication && !IsOutlookApplication) || document == null)
            {
                return;
            }

            var findings = (documentKey == null
                ? HandleMultipleInstances.GetGlobalApiResponseFromDictionary()
                : HandleMultipleInstances.GetGlobalApiResponseFromDictionary(documentKey))
                .Where(item => item?.WordRange != null)
                .ToList();
            var selection = WordEditorSelection.FromDocument(document, IsOutlookApplication);

            WordUnderlineGuard.Repair(
                document,
                selection,
                findings.Select(item => Tuple.Create(item.WordRange, item.s)));

            // After the repair, each finding's EndOfRange is set again from its range's current
            // end, so later checks compare against the position as it now stands.
            foreach (var item in findings)
            {
                item.EndOfRange = item.WordRange.End;
            }
        }

        /// <summary>
        /// Finds the findings whose text has changed, removes them from the list stored for
        /// documentKey, and returns them. Findings without a range are never invalidated.
        /// </summary>
        public List<ReConstructedApiResponse> InvalidateChangedWordFindings(Microsoft.Office.Interop.Word.Document document, string documentKey)
        {
            List<ReConstructedApiResponse> existing = HandleMultipleInstances.GetGlobalApiResponseFromDictionary(documentKey);
            List<ReConstructedApiResponse> findingsWithWordRanges = existing
                .Where(item => item?.WordRange != null)
                .ToList();

            // RemoveChanged returns positions in the tuple list. That list is built from
            // findingsWithWordRanges in the same order, so index 3 maps back to
            // findingsWithWordRanges[3].
            List<ReConstructedApiResponse> invalidated = WordFindingInvalidator
                .RemoveChanged(
                    document,
                    WordEditorSelection.FromDocument(document, IsOutlookApplication),
                    findingsWithWordRanges.Select(item => Tuple.Create(item.WordRange, item.s)).ToList())
                .Select(index => findingsWithWordRanges[index])
                .ToList();

            // Findings are removed by reference from the existing list, so the stored list no
            // longer holds them.
            foreach (var item in invalidated)
            {
                existing.Remove(item);
            }

            return invalidated;
        }

        // Optional: check if already underlined
        public bool IsAlreadyUnderlinedByStyleGuard(Microsoft.Office.Interop.Word.Range rng)
        {
            // Only thick underlines count, in red, orange, purple or green. A thick underline in
            // any other colour, or any other underline style, returns false.
            if (rng.Font.Underline == WdUnderline.wdUnderlineThick)
            {
                // Case 1: Check for a specific color underline (Red = 239, 0, 24 or Orange = 244, 162, 41)
                if (rng.Font.UnderlineColor == (WdColor)RGB(239, 0, 24) ||
                    rng.Font.UnderlineColor == (WdColor)RGB(244, 162, 41))
                {
                    return true;
                }
                // Case 2: Check for a specific color underline (Purple = 128, 0, 128)
                else if (rng.Font.UnderlineColor == (WdColor)RGB(128, 0, 128))
                {
                    return true;
                }
                // Case 3: Check for a specific color underline (Red = 239, 0, 24)
                else if (rng.Font.UnderlineColor == (WdColor)RGB(239, 0, 24))
                {
                    return true;
                }
                // Case 4: Check for a specific color underline (Green = 0, 128, 0)
                else if (rng.Font.UnderlineColor == (WdColor)RGB(0, 128, 0))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Slide-text (TextRange2) version of the check. It requires a heavy-line underline and
        /// accepts the same four colours.
        /// </summary>
        public bool IsAlreadyUnderlinedByStyleGuard(Microsoft.Office.Core.TextRange2 range)
        {
            try
            {
                if (range == null)
                    return false;

                var font = range.Font;
                if (font.UnderlineStyle != Microsoft.Office.Core.MsoTextUnderlineType.msoUnderlineHeavyLine)
                    return false;

                // The underline colour is read as an RGB integer and compared with the same
                // RGB(...) values used for the Word colours.
                int rgb = font.UnderlineColor.RGB;
                if (rgb == RGB(239, 0, 24))
                    return true;
                if (rgb == RGB(244, 162, 41))
                    return true;
                if (rgb == RGB(128, 0, 128))
                    return true;
                if (rgb == RGB(0, 128, 0))
                    return true;

                return false;
            }
            catch (Exception ex)
            {
                // A null range or any exception while reading the font gives false, so callers
                // never see an error from this check.
                logger.Error(string.Format("IsAlreadyUnderlinedByStyleGuard(PPT) failed: {0}", ex));
                return false;
            }
        }


        /// <summary>
        /// Checks a different mapping from style to colour than the thick-only check. Wavy accepts
        /// red or orange, heavy wavy accepts purple, single accepts red and dash accepts green.
        /// </summary>
        public bool IsAlreadyUnderlinedByStyleGuardInCategoryStyle(Microsoft.Office.Interop.Word.Range rng)
        {
            WdColor DarkRed = (WdColor)RGB(239, 0, 24);
            WdColor Orange = (WdColor)RGB(244, 162, 41);
            WdColor Purple = (WdColor)RGB(128, 0, 128);
            WdColor Green = (WdColor)RGB(0, 128, 0);

            switch (rng.Font.Underline)
            {
                case WdUnderline.wdUnderlineWavy:
                    return rng.Font.UnderlineColor == DarkRed || rng.Font.UnderlineColor == Orange;
                case WdUnderline.wdUnderlineWavyHeavy:
                    return rng.Font.UnderlineColor == Purple;
                case WdUnderline.wdUnderlineSingle:
                    return rng.Font.UnderlineColor == DarkRed;
                case WdUnderline.wdUnderlineDash:
                    return rng.Font.UnderlineColor == Green;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Searches the whole document for thick-underlined text and returns true at the first
        /// match whose colour is one the thick-only check accepts.
        /// </summary>
        public bool ContainsStyleGuardUnderline(Microsoft.Office.Interop.Word.Document doc)
        {
            Microsoft.Office.Interop.Word.Range range = doc.Content;
            Microsoft.Office.Interop.Word.Find findObject = range.Find;

            // Clear existing search
            findObject.ClearFormatting();
            // An empty search text together with an underline format makes Find match runs by
            // formatting alone, whatever their text.
            findObject.Text = "";
            findObject.Font.Underline = WdUnderline.wdUnderlineThick;
            findObject.Forward = true;
            // wdFindStop ends the search at the document end instead of wrapping to the start, so
            // the loop finishes.
            findObject.Wrap = WdFindWrap.wdFindStop;

            while (findObject.Execute())
            {
                // A successful Execute moves range onto the match, so the duplicate holds the
                // matched text.
                Microsoft.Office.Interop.Word.Range matchRange = range.Duplicate;

                if (IsAlreadyUnderlinedByStyleGuard(matchRange))
                    return true;

                // A thick underline in another colour, such as black, fails the colour check. The
                // search then resumes right after that match and runs to the document end.
                range.Start = matchRange.End;
                range.End = doc.Content.End;
            }

            return false;
        }

        /// <summary>
        /// Maps the codes "80", "85" and "90" to the saved Usage, Synonyms and PlainLanguage
        /// options. It returns null when no saved options exist, and false for any other code,
        /// including null.
        /// </summary>
        public bool? IsItemToBeUnderlined(String b)
        {
            switch (b)
            {
                case "80":
                    return Ralmevik.Core.Utils.PelrilorSettingsUtils.SavedUserOptions?.Usage;
                case "85":
                    return Ralmevik.Core.Utils.PelrilorSettingsUtils.SavedUserOptions?.Synonyms;
                case "90":
                    return Ralmevik.Core.Utils.PelrilorSettingsUtils.SavedUserOptions?.PlainLanguage;
                default:
                    return false;
            }
        }
    }
}
