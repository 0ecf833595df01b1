/*
 * Applies suggestion underlines to Word or PowerPoint text, moves or collapses the editor
 * selection, and strips custom selection markers from Outlook item fields.
 * AddUnderlinesToCurrentDoc walks paragraph or shape numbers and styles each response's range:
 * Protection suggestions whose b ends in "80" or "85" get a green heavy or thick line, and the
 * rest get a red one. The two RemoveCustomSelection overloads share the customSelectionStart,
 * customSelectionEnd and CustomSelectionElementType state: the outer one picks the Outlook field,
 * the inner one deletes one character at each recorded index, and then all three are reset.
 * ClearSelection collapses the Word selection to its end, or in PowerPoint re-selects a single
 * character, and returns quietly when COM access fails.
 */
using log4net;
using Microsoft.Office.Core;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Newtonsoft.Json.Linq;
using Ralmevik.Core.Enums;
using Ralmevik.Core.SidePanels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        /// <summary>
        /// Underlines every suggestion whose paragraph number (occurance.e) falls in 1..paragraph
        /// count (Word) or 1..shape count (PowerPoint); responses with any other number are skipped.
        /// Ranges that already carry an underline are left untouched, so calling this twice does not
        /// restyle them.
        /// </summary>
        internal void AddUnderlinesToCurrentDoc(List<ReConstructedApiResponse> reConstructedApiResponseList)
        {
            // Add suggestion underlines
            try
            {
                bool isPptApplication = IsPowerPointApplication;
                int paraCount;

                if (isPptApplication)
                {
                    // In PowerPoint the shape count is the upper bound, so occurance.e is read as
                    // a 1-based shape number rather than a paragraph number.
                    paraCount = ApplicationManagerPpt.GetInstance().GetCountOfShapes_PPT();
                }
                else
                {
                    paraCount = GetDocument().Paragraphs.Count;
                }

                // Numbering is 1-based, so a response with e == 0 or e greater than the count is
                // never visited; e == 3 is handled on the third pass.
                for (int i = 1; i <= paraCount; i++)
                {
                    var paragraphResponses = reConstructedApiResponseList.Where(x => x.occurance.e == i).ToList();
                    foreach (ReConstructedApiResponse apiResponse in paragraphResponses)
                    {
                        if (isPptApplication)
                        {
                            // Add an underline only if none exists yet
                            if (apiResponse.PPRange != null
                                && apiResponse.PPRange.Font.UnderlineStyle == Microsoft.Office.Core.MsoTextUnderlineType.msoNoUnderline)
                            {
                                //Store the Font Color
                                var fontBeforeChanges = ApplicationManagerPpt.GetInstance().GetRangeFontColorRgb(apiResponse.PPRange);

                                // Set underline type
                                if (apiResponse.t == (int)EngineSuggestionType.Protection)
                                {
                                    // Only the last two characters of b are compared, so "1285"
                                    // qualifies and "8500" does not; a b shorter than two
                                    // characters makes Substring throw
                                    // ArgumentOutOfRangeException, which the handler below does
                                    // not catch.
                                    if (apiResponse.b.Substring(apiResponse.b.Length - 2) == "80" || apiResponse.b.Substring(apiResponse.b.Length - 2) == "85")
                                    {
                                        // ColorTranslator.ToOle gives the BGR-ordered OLE integer
                                        // that the COM UnderlineColor.RGB property expects.
                                        int greenUnderlineColor = ColorTranslator.ToOle(Color.FromArgb(0, 128, 0));
                                        apiResponse.PPRange.Font.UnderlineStyle = MsoTextUnderlineType.msoUnderlineHeavyLine;
                                        apiResponse.PPRange.Font.UnderlineColor.RGB = greenUnderlineColor;
                                        // Puts back the text color read before the underline
                                        // change, so the text color itself is left as it was.
                                        ApplicationManagerPpt.GetInstance().RestoreRangeFontColorRgb(apiResponse.PPRange, fontBeforeChanges);
                                        // Skips the red styling below; without this the green
                                        // underline would be overwritten.
                                        continue;
                                    }
                                }

                                // Every PowerPoint response not caught by the green case falls
                                // through to a red wavy underline.
                                int redUnderlineColor = ColorTranslator.ToOle(Color.FromArgb(239, 0, 24));
                                apiResponse.PPRange.Font.UnderlineStyle = MsoTextUnderlineType.msoUnderlineWavyLine;
                                apiResponse.PPRange.Font.UnderlineColor.RGB = redUnderlineColor;

                                //Restore the font color
                                ApplicationManagerPpt.GetInstance().RestoreRangeFontColorRgb(apiResponse.PPRange, fontBeforeChanges);
                            }
                        }
                        else
                        {
                            // Word ranges that already have any underline are skipped, just as in
                            // the PowerPoint branch.
                            if (apiResponse.WordRange != null && apiResponse.WordRange.Font.Underline == Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineNone)
                            {
                                if (apiResponse.t == (int)EngineSuggestionType.Protection)
                                {
                                    if (apiResponse.b.Substring(apiResponse.b.Length - 2) == "80" || apiResponse.b.Substring(apiResponse.b.Length - 2) == "85")
                                    {
                                        apiResponse.WordRange.Font.Underline = Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineThick;
                                        // RGB builds the color integer that is cast to WdColor;
                                        // this path does not save or restore the font color as the
                                        // PowerPoint path does.
                                        apiResponse.WordRange.Font.UnderlineColor = (Microsoft.Office.Interop.Word.WdColor)RGB(0, 128, 0);
                                        continue;
                                    }
                                }

                                // Word uses a thick line for the red case as well, so there the
                                // colour is the only thing that tells the two kinds apart.
                                apiResponse.WordRange.Font.Underline = Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineThick;
                                apiResponse.WordRange.Font.UnderlineColor = (Microsoft.Office.Interop.Word.WdColor)RGB(239, 0, 24);
                            }
                        }
                    }
                }
            }
            catch (NullReferenceException e)
            {
                // Only null references are caught; the first one leaves the loop, so any later
                // responses stay unstyled.
                logger.Error($"ApplicationManager.RemoveUnderlines: {e}");
            }
        }

        /// <summary>
        /// moves the cursor to the top
        /// </summary>
        public void MoveCursorToTop()
        {
            // Uses the application's ActiveDocument, so this works only in a host that exposes
            // Word documents.
            var activeDocument = GetApplication().ActiveDocument;
            object start = 0;
            object end = 0;
            // A range from 0 to 0 is empty, so selecting it places the insertion point at the very
            // start of the document.
            activeDocument.Range(ref start, ref end).Select();
        }

        private void RemoveCustomSelection()
        {
            try
            {
                // Non-short-circuit OR; both sides are null checks, so either marker being set is
                // enough to enter.
                if ((customSelectionStart != null) | (customSelectionEnd != null))
                {
                    if (IsOutlookApplication)
                    {
                        // With no open inspector the null-conditional yields null, and no field is
                        // edited, but the state below is still reset.
                        dynamic currentItem = GetOutlookApplication().ActiveInspector()?.CurrentItem;
                        if (currentItem != null)
                        {
                            if (CustomSelectionElementType != null)
                            {
                                // Maps the recorded element type to the matching Outlook item
                                // property; each case reads the field, strips the markers and
                                // writes it back.
                                switch (CustomSelectionElementType)
                                {
                                    case ElementType.SUBJECT:
                                        currentItem.Subject = RemoveCustomSelection(currentItem.Subject);
                                        break;

                                    case ElementType.CONTACT_ITEM_FULL_NAME:
                                        currentItem.FullName = RemoveCustomSelection(currentItem.FullName);
                                        break;

                                    case ElementType.CONTACT_ITEM_COMPANY_NAME:
                                        currentItem.CompanyName = RemoveCustomSelection(currentItem.CompanyName);
                                        break;

                                    case ElementType.CONTACT_ITEM_JOB_TITLE:
                                        currentItem.JobTitle = RemoveCustomSelection(currentItem.JobTitle);
                                        break;

                                    // Unlisted element types leave the item unchanged.
                                    default:
                                        break;
                                }
                            }
                        }
                    }

                    // The reset runs for every host, not only Outlook, so the markers are dropped
                    // even when no field was edited.
                    CustomSelectionElementType = null;
                    customSelectionStart = null;
                    customSelectionEnd = null;
                }
            }
            catch (Exception e)
            {
                logger.Error("ApplicationManager.RemoveCustomSelection() ", e);
            }
        }

        /// <summary>
        /// Deletes one character at each recorded marker position.
        /// </summary>
        private string RemoveCustomSelection(string text)
        {
            if (customSelectionEnd != null)
            {
                // The end marker is removed first so the start index stays valid; with start = 1
                // and end = 3, index 4 is removed, then index 1.
                text = text.Remove((int)customSelectionEnd + 1, 1);
            }
            if (customSelectionStart != null)
            {
                text = text.Remove((int)customSelectionStart, 1);
            }
            return text;
        }
        /// <summary>
        /// Clears the current selection by collapsing it.
        /// </summary>
        /// 
        public void ClearSelection()
        {
            try
            {
                // If GetEditorObject is not a Word Document, control falls past this block and the
                // PowerPoint check below is false, so nothing happens.
                if (!IsPowerPointApplication)
                {
                    Microsoft.Office.Interop.Word.Document doc = GetEditorObject() as Microsoft.Office.Interop.Word.Document;

                    if (doc != null)
                    {
                        // Collapsing to wdCollapseEnd leaves the cursor just after the text that
                        // was selected.
                        doc.Application?.Selection?.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd);
                        return;
                    }
                }
                if (IsPowerPointApplication)
                {
                    Microsoft.Office.Interop.PowerPoint.Presentation presentation = GetEditorObject() as Microsoft.Office.Interop.PowerPoint.Presentation;
                    if (presentation != null)
                    {
                        Microsoft.Office.Interop.PowerPoint.Selection selection = null;
                        // Reading ActiveWindow can throw when no window is available; that case is
                        // treated as nothing to clear.
                        try
                        {
                            selection = presentation.Application?.ActiveWindow?.Selection;
                        }
                        catch
                        {
                            return;
                        }
                        if (selection == null)
                        {
                            return;
                        }
                        // Only text selections are handled; shape or slide selections are left as
                        // they are.
                        if (selection.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionText)
                        {
                            return;
                        }
                        Microsoft.Office.Core.TextRange2 textRange = null;
                        try
                        {
                            textRange = selection.TextRange2;
                        }
                        catch
                        {
                            return;
                        }
                        if (textRange == null)
                        {
                            return;
                        }

                        // Collapse the PowerPoint selection by re-selecting the last character of the range;
                        // Characters counts from the range's own first character.
                        int charIndex = Math.Max(1, textRange.Length);
                        try
                        {
                            textRange.Characters[charIndex, 1].Select();
                        }
                        catch
                        {
                            // If selecting that single character fails, re-selecting the whole
                            // range is tried, and a failure there is ignored.
                            try
                            {
                                textRange.Select();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure is logged and not rethrown.
                logger.Error(string.Format("{0} failed: {1}", "ClearSelection", e));
            }
        }
    }
}
