using System;
using Microsoft.Office.Interop.Word;

namespace Ralmevik.Core.Utils
{
    public static class WordEditorSelection
    {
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
