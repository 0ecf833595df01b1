using System.Collections.Generic;
using Microsoft.Office.Interop.Word;
using Ralmevik.Core.Utils;
using Ralmevik.Core.Utils.Extensions;

namespace Ralmevik.Core.Utils
{
    /// <summary>
    /// Maps offsets in a paragraph's normalized proofing text back to document ranges.
    /// </summary>
    public static class WordTextOffsetMapper
    {
        /// <summary>
        /// The range's proofing text, normalized.
        /// </summary>
        public static string ReadNormalized(Range range)
        {
            // Uses the same normalization as NormalizeText, so offsets agree with the checked
            // text.
            return NormalizeText(WordProofingTextReader.Read(range));
        }

        /// <summary>
        /// Replaces table characters with the placeholder character and disarms the text.
        /// </summary>
        public static string NormalizeText(string text)
        {
            char placeHolder = CharacterUtils.GetPlaceHolderChar();
            // Placeholder, hyphen and hyphen substitute come from CharacterUtils, and mapping
            // works only while both sides use the same ones.
            return text.ReplaceTableDefinationChars(placeHolder).DisarmString(placeHolder, CharacterUtils.GetHyphenChar(), CharacterUtils.GetHyphenSubstitute());
        }

        /// <summary>
        /// The range for [offset, offset+length] in the paragraph's normalized text, null if it can't be located confidently.
        /// Word's Start/End are 0-based and exclusive.
        /// </summary>
        public static Range TryMap(Range paragraph, int offset, int length, string expected)
        {
            // A zero length, a negative offset or a null paragraph gives null.
            if (paragraph == null || offset < 0 || length <= 0) return null;

            string paragraphText = WordTextOffsetMapper.ReadNormalized(paragraph);
            // The expected text must sit at the offset in the paragraph's normalized text, or no
            // mapping is tried.
            if (offset > paragraphText.Length || length > paragraphText.Length - offset
                || !string.Equals(paragraphText.Substring(offset, length), expected, System.StringComparison.Ordinal)) return null;

            int bodyStart;
            int bodyEnd;
            if (paragraph.End - paragraph.Start == paragraphText.Length)
            {
                // Document positions and text offsets line up one to one.
                bodyStart = paragraph.Start + offset;
                bodyEnd = bodyStart + length;
            }
            else
            {
                // Normalized length of the text from the paragraph start to a position, cached per position.
                // It doesn't decrease as the position grows, so both ends are found by bisection.
                Dictionary<int, int> lengths = new Dictionary<int, int>();
                // Each probe costs a Word range read, so results are cached for the two searches.
                System.Func<int, int> measure = position =>
                {
                    if (!lengths.TryGetValue(position, out int c))
                    {
                        lengths[position] = c = WordTextOffsetMapper.ReadNormalized(paragraph.Document.Range(paragraph.Start, position)).Length;
                    }
                    return c;
                };

                int lo = paragraph.Start;
                int hi = paragraph.End;
                while (lo < hi)
                {
                    // Rounds up to find the last position whose prefix length is still at or below
                    // the offset; rounding down would loop forever.
                    int mid = lo + (hi - lo + 1) / 2;
                    if (measure(mid) <= offset) lo = mid;
                    else hi = mid - 1;
                }
                bodyStart = lo;

                lo = bodyStart;
                hi = paragraph.End;
                while (lo < hi)
                {
                    // Finds the first position whose prefix length reaches offset plus length.
                    int mid = lo + (hi - lo) / 2;
                    if (measure(mid) >= offset + length) hi = mid;
                    else lo = mid + 1;
                }
                bodyEnd = lo;
            }

            Range mapped = paragraph.Document.Range(bodyStart, bodyEnd);

            // The mapped range is checked again, so a mismatch still gives null.
            return string.Equals(WordTextOffsetMapper.ReadNormalized(mapped), expected, System.StringComparison.Ordinal) ? mapped : null;
        }
    }
}
