using System;
using Microsoft.Office.Interop.Word;

namespace Ralmevik.Core.Utils
{
    public static class WordEditorSelection
    {
        private sealed class Saved { public Selection Selection; }

        /// <summary>
        /// The selection last read from each document's window. A Selection object stays live, so
        /// the saved one still reports its window's selection after another window becomes active.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, Saved> saved =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Document, Saved>();

        /// <summary>
        /// The selection of the document's own window: an Outlook editor has no Application.Selection
        /// of its own. With preferSaved the selection saved by an earlier call comes first; otherwise
        /// it is used only when the window can't be read. Null when there is neither.
        /// </summary>
        public static Selection FromDocument(Document document, bool preferSaved = false)
        {
            if (document == null) return null;

            Saved entry = saved.GetOrCreateValue(document);
            if (preferSaved && entry.Selection != null) return entry.Selection;
            try
            {
                entry.Selection = document.ActiveWindow.Selection;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            return entry.Selection;
        }

        /// <summary>
        /// True when the finding's range still holds its text, raw or normalized, and the selection
        /// lies on it in the same document: a caret anywhere in the finding, including either end,
        /// or a selection wholly inside it.
        /// </summary>
        public static bool MatchesFinding(Range findingRange, string findingText, Range selection)
        {
            if (findingRange == null || selection == null || string.IsNullOrEmpty(findingText)) return false;

            try
            {
                if (!ReferenceEquals(findingRange.Document, selection.Document)) return false;
                if (!string.Equals(findingRange.Text, findingText, StringComparison.Ordinal)
                    && !string.Equals(WordTextOffsetMapper.ReadNormalized(findingRange), findingText, StringComparison.Ordinal)) return false;

                if (selection.Start == selection.End)
                {
                    return selection.Start >= findingRange.Start && selection.Start <= findingRange.End;
                }
                return selection.Start >= findingRange.Start && selection.End <= findingRange.End;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
        }

        /// <summary>
        /// The number of the paragraph at the caret, 0 if it can't be determined.
        /// </summary>
        public static int ParagraphNumber(Range selectionRange)
        {
            // A null selection gives 0, as does a caret outside the content or a COM failure.
            if (selectionRange == null) return 0;

            try
            {
                Document document = selectionRange.Document;
                Range content = document.Content;
                int contentStart = content.Start;
                int contentEnd = content.End;

                int caret = selectionRange.Start;
                if (caret < contentStart || caret > contentEnd) return 0;

                // Include the character at the caret so the caret's own paragraph is counted.
                return document.Range(contentStart, caret < contentEnd ? caret + 1 : contentEnd).Paragraphs.Count;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return 0;
            }
        }
    }
}
