/*
 * Gathers the text to be proofed from the active Outlook or Word editor, or from PowerPoint text
 * ranges, into a list of range wrappers and, optionally, a URL-encoded query string. The Outlook
 * and Word entry points pick a scope: the current selection, a context range when a new paragraph
 * was flagged, or the whole item or document. Each chosen range goes through
 * AddRalmevikWordRangeTextObjectsAndText, which drops hidden text and field codes and skips bare
 * paragraph marks. AddTextObjectsAndText then appends one list entry and one "&text=" segment per
 * range, so both stay in the same order. Word gathering also refreshes the footnote, endnote,
 * hyperlink, bookmark and comment totals and the shared docRange before reading.
 */
using Microsoft.Office.Interop.Word;
using System.Web;
using Microsoft.Office.Core;
using Ralmevik.Core.Utils;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Text;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System;
using log4net;
using Ralmevik.Core.RestAPIProofing;
using Word = Microsoft.Office.Interop.Word;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        private void AddOutlookApplicationTextObjects(IList<IRalmevikRange> textObjects, StringBuilder texts, Word.Range contextRange = null)
        {
            Word.Document wordEditorObject = GetEditorObject() as Word.Document;
            if (wordEditorObject != null)
            {
                _ = wordEditorObject.Application;
            }
            Word.Selection selection = WordEditorSelection.FromDocument(wordEditorObject);
            if (selection != null)
            {
                // A non-empty selection (Start differs from End) limits proofing to the selected
                // text, and the subject, contact fields and body are all skipped.
                if (selection.Start != selection.End)
                {
                    //Here we will be handling selected text in the outlook email so no need to extract the email subject
                    AddRalmevikWordRangeTextObjectsAndText(selection.Range, textObjects, texts);
                    return;
                }
            }

            //Fixe for BIT-8083: Grammar and spell issues are not proofed when new paragraph is added above the existing suggestions.
            if (ProofingRestAPI.isNewParagraph && contextRange != null)
            {
                AddRalmevikWordRangeTextObjectsAndText(contextRange, textObjects, texts);
                return;
            }
            dynamic item = null;
            try
            {
                item = GetCurrentItem();
                // Subject and contact fields are left out while a hyphenation session is active,
                // but the body below is still gathered.
                if (item != null && !IsHyphenationSession)
                {
                    if (item is Outlook.ContactItem)
                    {
                        Outlook.ContactItem contactItem = item as Outlook.ContactItem;
                        // Each contact property is read in its own try block, so one failing
                        // property does not stop the other two from being added.
                        try
                        {
                            string fullName = contactItem.FullName;
                            if (!string.IsNullOrEmpty(fullName))
                            {
                                AddRalmevikTextRangeObjectsAndText(fullName, item, ElementType.CONTACT_ITEM_FULL_NAME, textObjects, texts);
                            }
                        }
                        catch (Exception)
                        { }
                        try
                        {
                            string companyName = contactItem.CompanyName;
                            if (!string.IsNullOrEmpty(companyName))
                            {
                                AddRalmevikTextRangeObjectsAndText(companyName, item, ElementType.CONTACT_ITEM_COMPANY_NAME, textObjects, texts);
                            }
                        }
                        catch (Exception)
                        { }
                        try
                        {
                            string jobTitle = contactItem.JobTitle;
                            if (!string.IsNullOrEmpty(jobTitle))
                            {
                                AddRalmevikTextRangeObjectsAndText(jobTitle, item, ElementType.CONTACT_ITEM_JOB_TITLE, textObjects, texts);
                            }
                        }
                        catch (Exception)
                        { }
                    }
                    else if (IsRalmevikMode)
                    {
                        // Only non-contact items reach here, and their subject is proofed only
                        // when IsRalmevikMode is set.
                        dynamic subject = item.Subject;
                        if (!String.IsNullOrEmpty(subject))
                        {
                            AddRalmevikTextRangeObjectsAndText(subject, item, ElementType.SUBJECT, textObjects, texts);
                        }
                    }
                }
            }
            catch (Exception)
            { }
            // The body is appended after the subject or contact fields, so those entries come
            // first in both textObjects and texts. Any failure while reading the item is swallowed
            // above, and the body is still added.
            if (wordEditorObject != null)
            {
                AddRalmevikWordRangeTextObjectsAndText(wordEditorObject.Range(), textObjects, texts);
            }
        }

        public dynamic GetOutlookWordEditor()
        {
            return GetDocument();
        }

        public Word.Selection GetOutlookWordEditorAppSelection()
        {
            return WordEditorSelection.FromDocument(GetDocument());
        }

        public bool IsContainsHiddenText(Word.Range range)
        {
            // Word returns a non-zero value both for fully hidden text and for a mix of hidden and
            // visible text, so a range that is only partly hidden also counts here.
            return range.Font.Hidden != 0;
        }

        /// <summary>
        /// The range passed in is changed and returned, not copied. Its Text then leaves out hidden
        /// text and field codes, which is what gets sent for proofing.
        /// </summary>
        public Word.Range GetRange(Word.Range range)
        {
            range.TextRetrievalMode.IncludeHiddenText = false;
            range.TextRetrievalMode.IncludeFieldCodes = false;
            return range;
        }

        /// <summary>
        /// Stores the counts from whichever range is about to be proofed, so the totals describe
        /// the selection, the context range or the whole document, depending on the caller.
        /// </summary>
        void InitializeWordObjectCounters(Word.Range range)
        {
            TotalFootnoteCount = range.Footnotes.Count;
            TotalEndnoteCount = range.Endnotes.Count;
            TotalHyperlinkCount = range.Hyperlinks.Count;
            TotalBookmarkCount = range.Bookmarks.Count;
            TotalCommentCount = range.Comments.Count;
        }

        private void AddWordApplicationTextObjects(IList<IRalmevikRange> textObjects, StringBuilder texts, Word.Range contextRange = null)
        {
            Word.Application wordApp = GetWordApplication();
            // Screen updating is turned off while ranges are read. Because errors inside the try
            // are logged instead of rethrown, the restore and refresh at the end still run.
            wordApp.ScreenUpdating = false;
            try
            {
                if (HasTextSelection(wordApp))
                {
                    var range = wordApp.Selection.Range;
                    InitializeWordObjectCounters(GetRange(range));
                    AddRalmevikWordRangeTextObjectsAndText(range, textObjects, texts);
                }
                //Fixe for BIT-8083: Grammar and spell issues are not proofed when new paragraph is added above the existing suggestions.
                else if (ProofingRestAPI.isNewParagraph && contextRange != null)
                {
                    InitializeWordObjectCounters(contextRange);
                    AddRalmevikWordRangeTextObjectsAndText(contextRange, textObjects, texts);
                }
                else
                {
                    var activeDocument = wordApp.ActiveDocument;
                    // docRange is shared state assigned here, not a local. The whole-document
                    // order is headers and footers, then body, then text-frame shapes, then
                    // footnotes and endnotes.
                    docRange = GetRange(activeDocument.Range());
                    InitializeWordObjectCounters(docRange);
                    AddHeadersFootersText(activeDocument, textObjects, texts);
                    AddRalmevikWordRangeTextObjectsAndText(docRange, textObjects, texts);
                    activeDocument.Shapes.Cast<Word.Shape>().ToList().ForEach(shape =>
                    {
                        var textFrame = shape.TextFrame;
                        // Only shapes whose frame actually holds text and belongs to the
                        // text-frame story are read. A frame whose text is just a paragraph mark
                        // ("\r") is treated as empty.
                        if (textFrame.HasText == (int)MsoTriState.msoTrue && textFrame.TextRange.StoryType == WdStoryType.wdTextFrameStory)
                        {
                            var shapeText = textFrame.TextRange.Text;
                            if (!string.IsNullOrEmpty(shapeText) && shapeText != "\r")
                            {
                                AddRalmevikWordRangeTextObjectsAndText(GetRange(textFrame.TextRange), textObjects, texts);
                            }
                        }
                    });

                    AddFootNotesAndEndNotesText(docRange, textObjects, texts);
                }
            }
            catch (Exception e)
            {
                logger.Error("ApplicationManager.AddWordApplicationTextObjects() :", e);
            }
            wordApp.ScreenUpdating = true;
            wordApp.ScreenRefresh();
        }

        private void AddFootNotesAndEndNotesText(Word.Range docRange, IList<IRalmevikRange> textObjects, StringBuilder texts)
        {
            // The notes are taken from the range's collections, so only notes anchored inside
            // docRange are proofed.
            foreach (Word.Footnote footnote in docRange.Footnotes)
            {
                AddRalmevikWordRangeTextObjectsAndText(footnote.Range, textObjects, texts);
            }
            foreach (Word.Endnote endnote in docRange.Endnotes)
            {
                AddRalmevikWordRangeTextObjectsAndText(endnote.Range, textObjects, texts);
            }
        }

        private void AddHeadersFootersText(Word.Document activeDocument, IList<IRalmevikRange> textObjects, StringBuilder texts)
        {
            // Only the first section's headers and footers are read; later sections with different
            // headers are not visited.
            var section = activeDocument.Sections[1];
            //First Page Header Range
            var headers = section.Headers;
            Word.Range firstPageHeaderRange = GetRange(headers[WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range);
            AddRalmevikWordRangeTextObjectsAndText(firstPageHeaderRange, textObjects, texts);
            //Primary Header Range
            Word.Range primaryHeaderRange = GetRange(headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range);
            AddRalmevikWordRangeTextObjectsAndText(primaryHeaderRange, textObjects, texts);
            //Even Pages Header Range
            Word.Range evenPagesHeaderRange = GetRange(headers[WdHeaderFooterIndex.wdHeaderFooterEvenPages].Range);
            AddRalmevikWordRangeTextObjectsAndText(evenPagesHeaderRange, textObjects, texts);
            //First Page Footer Range
            var footers = section.Footers;
            Word.Range firstPageFooterRange = GetRange(footers[WdHeaderFooterIndex.wdHeaderFooterFirstPage].Range);
            AddRalmevikWordRangeTextObjectsAndText(firstPageFooterRange, textObjects, texts);
            //Primary Footer Range
            Word.Range primaryFooterRange = GetRange(footers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Range);
            AddRalmevikWordRangeTextObjectsAndText(primaryFooterRange, textObjects, texts);
            //Even Pages Footer Range
            Word.Range evenPagesFooterRange = GetRange(footers[WdHeaderFooterIndex.wdHeaderFooterEvenPages].Range);
            AddRalmevikWordRangeTextObjectsAndText(evenPagesFooterRange, textObjects, texts);
        }

        /// <summary>
        /// objRange is typed as object because it holds a Word.Range normally and a TextRange2 when
        /// running in PowerPoint.
        /// </summary>
        private void AddRalmevikWordRangeTextObjectsAndText(object objRange, IList<IRalmevikRange> textObjects, StringBuilder texts)
        {
            if (!IsPowerPointApplication)
            {
                Range wordRange = objRange as Word.Range;
                wordRange = GetRange(wordRange);
                // A range whose text is exactly a paragraph mark, such as an empty header, adds
                // nothing to either output.
                if (wordRange.Text != "\r")
                {
                    RalmevikWordRange ralmevikWordRange = new RalmevikWordRange(GetHyphenChar(), wordRange, null);
                    AddTextObjectsAndText(ralmevikWordRange, textObjects, texts);
                }
            }
            else
            {
                var pptTextRange = objRange as Microsoft.Office.Core.TextRange2;
                if (pptTextRange.Text != "\r")
                {
                    // The wrapper takes either a Word range or a PowerPoint range, with null in
                    // the other slot.
                    RalmevikWordRange ralmevikWordRange = new RalmevikWordRange(GetHyphenChar(), null, pptTextRange);
                    AddTextObjectsAndText(ralmevikWordRange, textObjects, texts);
                }
            }
        }

        private void AddTextObjectsAndText(IRalmevikRange ralmevikRange, IList<IRalmevikRange> textObjects, StringBuilder texts)
        {
            // A null texts builder is allowed; then only the wrapper list is filled.
            textObjects.Add(ralmevikRange);
            if (texts != null)
            {
                // The value is URL-encoded, so segment text "a b&c" becomes "&text=a+b%26c".
                // Segments chain in list order, for example "&text=Subject&text=Body".
                texts.Append("&text=" + escapeURISafe(ralmevikRange.Text));
            }
        }

        private string escapeURISafe(string str)
        {
            return HttpUtility.UrlEncode(str);
        }

        /// <summary>
        /// The builder is passed to GetTextObjects to be filled. contextRange is used only when a
        /// new paragraph has been flagged.
        /// </summary>
        public StringBuilder GetTexts(object contextRange = null)
        {
            StringBuilder texts = new StringBuilder();
            GetTextObjects(texts, contextRange);
            return texts;
        }

        public string GetCurrentParagraphText(int paraNum = -1)
        {
            string str = string.Empty;
            Word.Document activeDocument = GetEditorObject() as Word.Document;
            Selection selection = activeDocument.Application.Selection;
            // With the default -1, the last paragraph of the selection is used. Otherwise paraNum
            // indexes Word's 1-based Paragraphs collection.
            if (paraNum == -1)
                str = selection.Paragraphs.Last.Range.Text;
            else
                str = activeDocument.Paragraphs[paraNum].Range.Text;

            // TrimEnd strips every trailing '\r' and '\n', so "Hello\r" becomes "Hello" and
            // "Hi\r\n\r" becomes "Hi".
            if (str.EndsWith("\r") || str.EndsWith("\n") || str.EndsWith("\r\n"))
                str = str.TrimEnd(new char[] { '\r', '\n' });

            return str;
        }

        public Range GetCurrentParagraphRange(int paraNum = -1)
        {
            Word.Document activeDocument = GetEditorObject() as Word.Document;
            Selection selection = activeDocument.Application.Selection;
            // Uses the same paragraph choice as GetCurrentParagraphText but returns the live
            // range, paragraph mark included.
            if (paraNum == -1)
                return selection.Paragraphs.Last.Range;
            else
                return activeDocument.Paragraphs[paraNum].Range;
        }

        public string ConvertTextToJson()
        {
            // The whole "&text=..." string, with its leading ampersand, is passed to
            // GetJsonFromText unchanged.
            StringBuilder texts = GetTexts();
            return GetJsonFromText(texts.ToString());
        }
    }
}
