using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ralmevik.Core.Utils.Extensions;

namespace Ralmevik.Core.Utils
{
    /// <summary>
    /// Plain-text paragraph helpers for the Outlook editor, with a cache of the last paragraphs read.
    /// </summary>
    public sealed class OutlookParagraphSnapshot
    {
        /// <summary>
        /// The paragraphs are reused only while both the text and the paragraph count are
        /// unchanged.
        /// </summary>
        private string previousText;
        private int previousCount;
        private IList<string> paragraphs;

        /// <summary>
        /// Splits the whole text at paragraph marks, stopping at the first quoted paragraph.
        /// Returns null where that doesn't apply and the caller must fall back to reading paragraph by paragraph.
        /// </summary>
        public static string[] TryReadSimple(string text, int paragraphCount, Func<string, bool> isQuoted, Func<string, string> normalize)
        {
            // The text must end in a paragraph mark, so that the split yields one more piece than
            // there are paragraphs.
            if (string.IsNullOrEmpty(text) || !text.EndsWith("\r", StringComparison.Ordinal)) return null;

            string[] split = text.Split('\r');
            // A split that disagrees with Word's paragraph count means the marks are not plain
            // paragraph ends.
            if (split.Length - 1 != paragraphCount) return null;

            List<string> result = new List<string>();
            for (int i = 0; i < paragraphCount; i++)
            {
                // Stops before the first quoted paragraph, so quoted text and everything after it
                // are left out.
                if (isQuoted(split[i])) break;

                // A \u0007 inside a paragraph makes this split unreliable, so let the caller fall back.
                if (split[i].IndexOf('\u0007') >= 0) return null;

                // Normalize with the paragraph mark, then strip the trailing marks again.
                result.Add(normalize(split[i] + "\r").TrimEnd('\r', '\n', '\u0007'));
            }

            return result.ToArray();
        }

        public IList<string> Read(string text, int paragraphCount, Func<string[]> readParagraphs)
        {
            if (paragraphs != null
                && previousCount == paragraphCount
                && string.Equals(previousText, text, StringComparison.Ordinal))
                return paragraphs;

            // A read-only copy is cached, so callers cannot change the cached list.
            ReadOnlyCollection<string> readOnlyParagraphs = Array.AsReadOnly(readParagraphs());
            previousText = text;
            previousCount = paragraphCount;
            paragraphs = readOnlyParagraphs;
            return paragraphs;
        }
    }
}
