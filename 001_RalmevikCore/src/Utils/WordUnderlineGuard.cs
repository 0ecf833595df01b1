/*
 * Applies, finds and removes thick underlines in a fixed set of colors that serve as temporary
 * proofing marks in Word documents. Apply writes style and color only where they differ. ClearAll
 * strips those marks from the whole document color by color. Repair narrows matched findings to
 * their expected text and clears stray marks in the gap after each. OutlookMessageIdentity maps
 * live message objects to stable string keys, and WordProofingTextReader reads range text without
 * hidden text or field codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;

namespace Ralmevik.Core.Utils
{
    /// <summary>Keeps the Word completion guard and synthetic LanguageTool/spelling marks out of persistent document content.</summary>
    public static class WordUnderlineGuard
    {
        public static void Apply(Range range, WdUnderline style, WdColor color)
        {
            if (range.Font.Underline != style) range.Font.Underline = style;
            if (range.Font.UnderlineColor != color) range.Font.UnderlineColor = color;
        }

        /// <summary>Matches every distinct Ralmevik underline family, including newer LanguageTool grammar/spelling rendering.</summary>
        internal static bool IsStyleGuard(Range range)
        {
            return IsStyleGuard(range.Font.Underline, (int)range.Font.UnderlineColor);
        }

        /// <summary>
        /// These four colors match the list ClearAll searches, so the two lists must change
        /// together.
        /// </summary>
        internal static bool IsStyleGuard(WdUnderline underline, int color)
        {
            return underline == WdUnderline.wdUnderlineThick &&
                (color == 0x1800EF || color == 0x29A2F4 || color == 0x800080 || color == 0x008000);
        }

        /// <summary>Remove temporary validation marks even when a pasted range padded them outside the API's valid report range.</summary>
        public static int ClearAll(Document document, Selection selection = null)
        {
            int removed = 0;
            int[] colors = { 0x1800EF, 0x29A2F4, 0x800080, 0x008000 };
            foreach (int color in colors)
            {
                // Each color searches a fresh duplicate of the full content, and end is that
                // content's end captured before any clearing.
                var search = document.Content.Duplicate;
                int end = search.End;

                var find = search.Find;
                find.ClearFormatting();
                find.Text = string.Empty;
                // Empty find text with Format on matches runs by their font properties alone.
                find.Format = true;
                find.Font.Underline = WdUnderline.wdUnderlineThick;
                find.Font.UnderlineColor = (WdColor)color;
                find.Forward = true;
                find.Wrap = WdFindWrap.wdFindStop;

                while (find.Execute())
                {
                    // An empty match ends the search for this color. Advance by cleared text, never by matched text.
                    int foundEnd = search.End;
                    if (foundEnd <= search.Start)
                    {
                        break;
                    }

                    search.Font.Underline = WdUnderline.wdUnderlineNone;
                    removed++;
                    // Stopping at the captured end keeps SetRange from receiving a start at or
                    // past its end.
                    if (foundEnd >= end)
                    {
                        break;
                    }
                    search.SetRange(foundEnd, end);
                }
            }

            // Only a pure caret is transient completion state. Copying a failed range copies results from selection.Font.
            if (selection != null && selection.Start == selection.End && IsStyleGuard(selection.Font.Underline, (int)selection.Font.UnderlineColor))
            {
                // removed counts only document matches, not this caret reset.
                selection.Font.Underline = WdUnderline.wdUnderlineNone;
            }
            return removed;
        }

        /// <summary>Repair per returned finding, coalescing adjacent native marks and never erasing rejected content.</summary>
        public static void Repair(Document document, Selection selection, IEnumerable<Tuple<Range, string>> findings)
        {
            // Findings are skipped when the range is null, the expected text is empty, it would
            // run past the document end, or the text at the found start differs. Example: a
            // finding at 10 expecting "teh" becomes range 10 to 13 only if the document holds
            // "teh" there.
            var ranges = new List<Range>();
            foreach (var finding in findings)
            {
                var found = finding.Item1;
                var expected = finding.Item2;
                if (found == null || string.IsNullOrEmpty(expected))
                {
                    continue;
                }
                int end = found.Start + expected.Length;
                if (end > document.Content.End)
                {
                    continue;
                }
                var expectedRange = document.Range(found.Start, end);
                if (!string.Equals(expectedRange.Text, expected, StringComparison.Ordinal))
                {
                    continue;
                }
                found.SetRange(expectedRange.Start, expectedRange.End);
                ranges.Add(found);
            }
            // From each kept range's end the walk skips over other kept ranges and steps over
            // paragraph or line breaks. It clears marked characters one at a time until an
            // unmarked character or the document end, so the findings keep their own marks.
            foreach (var marked in ranges)
            {
                int position = marked.End;
                while (position < document.Content.End)
                {
                    var covered = ranges.FirstOrDefault(range => range.Start <= position && range.End > position);
                    if (covered != null)
                    {
                        position = covered.End;
                        continue;
                    }
                    var next = document.Range(position, position + 1);
                    bool boundary = next.Text == "\r" || next.Text == "\n";
                    if (!IsStyleGuard(next) && !boundary)
                    {
                        break;
                    }
                    if (IsStyleGuard(next))
                    {
                        next.Font.Underline = WdUnderline.wdUnderlineNone;
                    }
                    position++;
                }
                // The caret is cleared only when it sits collapsed inside the stretch just walked
                // and outside every kept finding.
                if (selection != null && selection.Start == selection.End &&
                    selection.Start >= marked.End && selection.Start <= position &&
                    !ranges.Any(range => range.Start <= selection.Start && range.End > selection.Start) &&
                    IsStyleGuard(selection.Font.Underline, (int)selection.Font.UnderlineColor))
                {
                    selection.Font.Underline = WdUnderline.wdUnderlineNone;
                }
            }
        }
    }

    /// <summary>Assigns a stable in-memory identity to one Outlook editing session; handles can change without changing the draft.</summary>
    public sealed class OutlookMessageIdentity
    {
        private sealed class Identity { public string Key; }
        /// <summary>
        /// Keys hang on the message object itself without keeping it alive, and a message seen
        /// again returns its first key even if entryId has changed.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Identity> messages =
            new System.Runtime.CompilerServices.ConditionalWeakTable<object, Identity>();
        /// <summary>
        /// Maps each entry id to the key first handed out alongside it.
        /// </summary>
        private readonly Dictionary<string, string> savedAliases = new Dictionary<string, string>();
        private readonly object gate = new object();

        /// <summary>
        /// Example: a draft first seen without an id gets a generated key, and a later call passing
        /// id X aliases X to it. Another object then seen with X gets that generated key, not X.
        /// </summary>
        public string GetKey(object message, string entryId)
        {
            if (message == null) return null;
            // gate serializes access to both tables.
            lock (gate)
            {
                Identity identity;
                if (!messages.TryGetValue(message, out identity))
                {
                    string key;
                    if (string.IsNullOrEmpty(entryId))
                    {
                        key = "OutlookDraft-" + Guid.NewGuid().ToString("N");
                    }
                    else if (!savedAliases.TryGetValue(entryId, out key))
                    {
                        key = entryId;
                    }
                    identity = new Identity { Key = key };
                    messages.Add(message, identity);
                }
                // Records the alias after saving, so a draft first seen without an id keeps its
                // generated key once it gets one; an alias already recorded is kept.
                if (!string.IsNullOrEmpty(entryId) && !savedAliases.ContainsKey(entryId)) savedAliases[entryId] = identity.Key;
                return identity.Key;
            }
        }
    }

    /// <summary>Reads range text without hidden text or field codes.</summary>
    public static class WordProofingTextReader
    {
        /// <summary>
        /// Retrieval settings are set on a duplicate, not on the range passed in; a null range or
        /// null text gives an empty string.
        /// </summary>
        public static string Read(Range range)
        {
            if (range == null) return string.Empty;
            var stable = range.Duplicate;
            stable.TextRetrievalMode.IncludeHiddenText = false;
            stable.TextRetrievalMode.IncludeFieldCodes = false;
            return stable.Text ?? string.Empty;
        }
    }
}
