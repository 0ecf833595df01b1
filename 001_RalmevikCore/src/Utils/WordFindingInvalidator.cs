using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;
using Ralmevik.Core.Utils;
using Ralmevik.Core.Utils.Extensions;

namespace Ralmevik.Core.Utils
{
    /// <summary>
    /// Drops findings whose text was edited and clears their style-guard underline.
    /// </summary>
    public static class WordFindingInvalidator
    {
        /// <summary>
        /// Returns the indices of the findings that an edit has invalidated: their range belongs to another document,
        /// no longer holds their text, or now runs into a neighbouring letter or digit. The style-guard underline
        /// is cleared from the invalidated findings in this document, outside the ranges of the findings that remain.
        /// </summary>
        public static List<int> RemoveChanged(Document document, Selection selection, IList<Tuple<Range, string>> findings)
        {
            // keptSpans holds the findings that stay, and their underline is
            // protected.
            List<int> removed = new List<int>();
            List<Tuple<int, int>> keptSpans = new List<Tuple<int, int>>();
            for (int i = 0; i < findings.Count; i++)
            {
                Range range = findings[i].Item1;
                string findingText = findings[i].Item2;
                try
                {
                    // A null range is not checked against the document; it counts as retired
                    // below.
                    if (range != null && !object.ReferenceEquals(range.Document, document))
                    {
                        // A finding from another document.
                        removed.Add(i);
                        continue;
                    }

                    string rangeText = range == null ? null : range.Text;
                    // Kept when either the raw or the normalized text still equals the finding's text.
                    bool retired = range == null
                        || (!string.Equals(rangeText, findingText, StringComparison.Ordinal)
                            && !string.Equals(WordTextOffsetMapper.ReadNormalized(range), findingText, StringComparison.Ordinal));

                    // The text still starts with the finding: narrow the range back to it.
                    if (retired && range != null && !string.IsNullOrEmpty(findingText) && WordTextOffsetMapper.ReadNormalized(range).StartsWith(findingText, StringComparison.Ordinal))
                    {
                        // Narrows the range to the finding's text and keeps the finding, but only when
                        // the mapped range checks out again.
                        Range hull = WordTextOffsetMapper.TryMap(range, 0, findingText.Length, findingText);
                        if (hull != null)
                        {
                            range.SetRange(hull.Start, hull.End);
                            retired = false;
                        }
                    }

                    // A finding that now touches a letter or digit on either side has become part of a longer word.
                    if (!retired && !string.IsNullOrEmpty(findingText))
                    {
                        // Checks word boundaries only when the finding's text itself starts or ends in
                        // a letter or digit.
                        if (char.IsLetterOrDigit(findingText[0]) && range.Start > document.Content.Start
                            && IsWord(document.Range(range.Start - 1, range.Start).Text))
                            retired = true;

                        if (!retired && char.IsLetterOrDigit(findingText[findingText.Length - 1])
                            && range.End < document.Content.End
                            && IsWord(document.Range(range.End, range.End + 1).Text))
                            retired = true;
                    }

                    if (retired)
                    {
                        removed.Add(i);
                    }
                    else
                    {
                        // The spans of kept findings are recorded so that clearing never touches
                        // their underline.
                        keptSpans.Add(Tuple.Create(range.Start, range.End));
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // A range that can't be read is treated as invalidated.
                    removed.Add(i);
                }
            }

            // Nothing was removed, so no undo record is opened.
            if (removed.Count == 0) return removed;

            // All clearing forms one undo step.
            using (new WordUndoScope(document, "StyleGuard retire edited findings"))
            {
                foreach (int index in removed)
                {
                    Range range = findings[index].Item1;
                    if (range == null) continue;
                    try
                    {
                        if (!object.ReferenceEquals(range.Document, document)) continue;

                        int start = range.Start;
                        int position = start;
                        int end = range.End;
                        int styleStart = -1;
                        int lastClearedEnd = start;

                        // Scans from the finding's start and continues past its end while
                        // guard-underlined characters continue, so the underline can spread into
                        // typed text.
                        while (position < document.Content.End)
                        {
                            bool inKeptSpan = keptSpans.Any(span => span.Item1 <= position && span.Item2 > position);
                            bool looksLikeOurs = !inKeptSpan && WordUnderlineGuard.IsStyleGuard(document.Range(position, position + 1));
                            if (looksLikeOurs && styleStart < 0) styleStart = position;
                            if (!looksLikeOurs && styleStart >= 0)
                            {
                                // Each run of guard-underlined characters is cleared in one range
                                // call.
                                document.Range(styleStart, position).Font.Underline = WdUnderline.wdUnderlineNone;
                                lastClearedEnd = position;
                                styleStart = -1;
                            }

                            // Stops at the first non-guard character at or after the original end.
                            if (position >= end && !looksLikeOurs) break;

                            position++;
                        }

                        if (styleStart >= 0)
                        {
                            // Clears a run still open when the scan reached the end of the
                            // content.
                            document.Range(styleStart, position).Font.Underline = WdUnderline.wdUnderlineNone;
                            lastClearedEnd = position;
                        }

                        // A collapsed caret inside the cleared area would carry the underline on into new typing.
                        if (selection != null && selection.Start == selection.End
                            && selection.Start >= start && selection.Start <= lastClearedEnd
                            && !keptSpans.Any(span => span.Item1 <= selection.Start && span.Item2 > selection.Start)
                            && WordUnderlineGuard.IsStyleGuard(selection.Font.Underline, (int)selection.Font.UnderlineColor))
                            selection.Font.Underline = WdUnderline.wdUnderlineNone;
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        // The underline stays where the range can't be read.
                    }
                }
            }

            return removed;
        }

        private static bool IsWord(string text)
        {
            // Only the first character is tested; empty text is not a word.
            return !string.IsNullOrEmpty(text) && char.IsLetterOrDigit(text[0]);
        }
    }
}
