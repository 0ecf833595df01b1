/*
 * Decides which paragraph texts still need proofing by remembering, per paragraph number and
 * service id, the exact text last reported as completed. WordParagraphProofingState compares each
 * paragraph with that record, treats the active paragraph separately, and drops records when the
 * paragraph count changes. Callers pass each finished request to MarkCompleted.
 * PowerPointParagraphProofingState wraps one such state keyed by the order of shape identities and
 * replaces it when that order changes. WordProofingBatch cuts requests into bounded per-service
 * batches and checks whether a background result still matches its range.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Ralmevik.Core.Utils
{
    /// <summary>Tracks paragraph-scoped Word proofing. Only exact re-edits revive completed work; newly typed paragraphs run once.</summary>
    public sealed class WordParagraphProofingState
    {
        /// <summary>
        /// Drops a trailing word that may still be being typed when the caret lies at or after its
        /// start and within the text. Example: "Hello wor" with caret 9 returns "Hello "; text
        /// ending in a space or punctuation comes back whole.
        /// </summary>
        public static string GetCompletedText(string text, int caretOffset)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            var match = Regex.Match(text, @"[\p{L}\p{M}\p{N}_]+$");
            if (!match.Success || caretOffset < match.Index || caretOffset > text.Length)
            {
                return text;
            }
            return text.Substring(0, match.Index);
        }

        /// <summary>
        /// Strips the common prefix, then the common suffix without overlapping the prefix, and
        /// counts words in both middles. The pair is the change's start and its end in after.
        /// Example: "abc xyz" to "abc one two three four five six xyz" gives (4, 32) for six new
        /// words, while five words give null.
        /// </summary>
        public static Tuple<int, int> GetBulkEditSpan(string before, string after)
        {
            if (before == null || after == null)
            {
                return null;
            }
            int start = 0, oldEnd = before.Length, newEnd = after.Length, oldWords, newWords;
            while (start < before.Length && start < after.Length && before[start] == after[start])
            {
                start++;
            }
            while (oldEnd > start && newEnd > start && before[oldEnd - 1] == after[newEnd - 1])
            {
                oldEnd--; newEnd--;
            }
            newWords = Regex.Matches(after.Substring(start, newEnd - start), @"\S+").Count;
            oldWords = Regex.Matches(before.Substring(start, oldEnd - start), @"\S+").Count;
            // Threshold chosen to catch ordinary clause-sized paste/cut/replacement without treating a sentence as bulk.
            return Math.Max(newWords, oldWords) > 5 ? Tuple.Create(start, newEnd) : null;
        }

        /// <summary>
        /// Keys are "paragraph:service" with 1-based paragraph numbers; each value is the exact
        /// text last completed for that pair.
        /// </summary>
        private readonly Dictionary<string, string> completed = new Dictionary<string, string>();
        /// <summary>
        /// Paragraphs flagged for a full re-check; MarkCompleted unflags a paragraph.
        /// </summary>
        private readonly HashSet<int> paragraphScope = new HashSet<int>();
        /// <summary>
        /// Count and active paragraph from the previous GetPending call, used to detect inserted or
        /// removed paragraphs.
        /// </summary>
        private int paragraphCount;
        private int previousActiveParagraph;

        public sealed class Request
        {
            public int ParagraphNumber;
            public string ServiceId;
            public string Text;
        }

        public void MarkParagraphScope(int paragraph)
        {
            paragraphScope.Add(paragraph);
        }

        /// <summary>
        /// Returns requests in paragraph order for each non-active paragraph whose text differs
        /// from its record, under service "15" when extended and "1" otherwise, then at most one
        /// for the active paragraph. activeParagraph is 1-based, and 0 or out of range means none.
        /// Nothing is marked completed here.
        /// </summary>
        public List<Request> GetPending(IList<string> paragraphs, int activeParagraph, bool extended, string activeText)
        {
            // Forget completed work from the edited paragraph onward after paragraph insertion or removal shifts paragraph text to new indexes.
            if (paragraphCount > 0 && paragraphCount != paragraphs.Count)
            {
                // Example: moving from paragraph 7 to 4 while the count changes clears records for
                // paragraphs 4 onward; the bound never drops below 1.
                int first = Math.Max(1, Math.Min(previousActiveParagraph, activeParagraph));
                // Keys are copied first so entries can be removed during the loop.
                foreach (var key in new List<string>(completed.Keys))
                {
                    if (int.Parse(key.Substring(0, key.IndexOf(':'))) >= first)
                    {
                        completed.Remove(key);
                    }
                }
            }
            paragraphCount = paragraphs.Count;
            previousActiveParagraph = activeParagraph;
            var pending = new List<Request>();
            for (int i = 0; i < paragraphs.Count; i++)
            {
                // Blank paragraphs lose both records, so text typed there later is proofed again
                // even if it repeats older text.
                if (string.IsNullOrWhiteSpace(paragraphs[i]))
                {
                    completed.Remove((i + 1) + ":1");
                    completed.Remove((i + 1) + ":15");
                }
                if (i + 1 != activeParagraph)
                {
                    AddIfDirty(pending, i + 1, extended ? "15" : "1", paragraphs[i]);
                }
            }
            if (activeParagraph > 0 && activeParagraph <= paragraphs.Count)
            {
                string completedExtended, completedBasic;
                // A record counts only when it holds exactly the paragraph's full current text.
                bool hasExtended = completed.TryGetValue(activeParagraph + ":15", out completedExtended) && string.Equals(completedExtended, paragraphs[activeParagraph - 1], StringComparison.Ordinal);
                bool hasBasic = completed.TryGetValue(activeParagraph + ":1", out completedBasic) && string.Equals(completedBasic, paragraphs[activeParagraph - 1], StringComparison.Ordinal);
                // A flagged paragraph is compared whole under the current service. Otherwise a
                // service "1" request carrying the caret-trimmed activeText is considered only
                // when no basic record, and in extended mode no extended one either, matches the
                // full paragraph.
                if (paragraphScope.Contains(activeParagraph))
                {
                    // Preserve re-edit behavior: a paste/cut can expose completed work elsewhere in this paragraph.
                    AddIfDirty(pending, activeParagraph, extended ? "15" : "1", paragraphs[activeParagraph - 1]);
                }
                else if (!hasBasic)
                {
                    // New or targeted caret: clause immediately; extended proofing also gets deep targeted work.
                    if (!extended || !hasExtended) AddIfDirty(pending, activeParagraph, "1", activeText);
                }
            }
            return pending;
        }

        /// <summary>
        /// Blank text never yields a request; otherwise one is added unless the record for this
        /// paragraph and service equals text ordinally.
        /// </summary>
        private void AddIfDirty(List<Request> pending, int paragraph, string service, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            string key = paragraph + ":" + service;
            string completedText;
            if (!completed.TryGetValue(key, out completedText) || !string.Equals(completedText, text, StringComparison.Ordinal))
            {
                pending.Add(new Request { ParagraphNumber = paragraph, ServiceId = service, Text = text });
            }
        }

        /// <summary>
        /// Stores the request's own text, so a later GetPending compares the paragraph with what
        /// was actually proofed.
        /// </summary>
        public void MarkCompleted(Request request)
        {
            completed[request.ParagraphNumber + ":" + request.ServiceId] = request.Text;
            paragraphScope.Remove(request.ParagraphNumber);
        }
    }

    /// <summary>Tenant-neutral paragraph queue for PowerPoint. Runtime code supplies shape identity.</summary>
    public sealed class PowerPointParagraphProofingState
    {
        public sealed class Paragraph
        {
            /// <summary>Runtime shape/text-range identity. Text alone is not identity; shape deletion and page navigation both matter.</summary>
            public string Identity;
            public string Text;
        }

        /// <summary>
        /// Holds the identity, full text and structure string captured at planning time for
        /// IsCurrent to check later.
        /// </summary>
        public sealed class Request
        {
            public WordParagraphProofingState.Request Work;
            public string Identity;
            public string SourceText;
            public string Structure;
        }

        /// <summary>
        /// Paragraph numbers here are 1-based positions in the list given to GetPending.
        /// </summary>
        private WordParagraphProofingState queue = new WordParagraphProofingState();
        private string structure;
        private List<Paragraph> previous;

        /// <summary>
        /// The joined string is compared as a whole to notice added, removed or reordered
        /// paragraphs.
        /// </summary>
        private static string Structure(IList<Paragraph> paragraphs)
        {
            return string.Join("|", System.Linq.Enumerable.Select(paragraphs, p => p.Identity));
        }

        /// <summary>
        /// After a structure change, including the first call, each paragraph is flagged in a fresh
        /// queue; otherwise only paragraphs changed by more than five words since the last call
        /// are. The snapshot taken here is what the next call compares with.
        /// </summary>
        public List<Request> GetPending(IList<Paragraph> paragraphs, int active, int caretOffset, bool collapsed, bool extended)
        {
            string current = Structure(paragraphs);
            bool structureChanged = structure != current;
            if (structureChanged) queue = new WordParagraphProofingState();
            for (int i = 0; i < paragraphs.Count; i++)
                if (structureChanged || (previous != null && WordParagraphProofingState.GetBulkEditSpan(previous[i].Text, paragraphs[i].Text) != null))
                    queue.MarkParagraphScope(i + 1);
            structure = current;
            previous = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(paragraphs,
                p => new Paragraph { Identity = p.Identity, Text = p.Text }));
            // active is 1-based; outside 1 to Count the active text is empty and no paragraph is
            // treated as active.
            string activeText = active > 0 && active <= paragraphs.Count ? paragraphs[active - 1].Text : string.Empty;
            if (collapsed) activeText = WordParagraphProofingState.GetCompletedText(activeText, caretOffset);
            var works = queue.GetPending(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(paragraphs, p => p.Text)), active, extended, activeText);
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(works, work => new Request {
                Work = work, Identity = paragraphs[work.ParagraphNumber - 1].Identity,
                SourceText = paragraphs[work.ParagraphNumber - 1].Text, Structure = structure }));
        }

        /// <summary>
        /// A result applies only if the identity order and the paragraph's identity and full text
        /// all match what was captured when it was planned.
        /// </summary>
        public bool IsCurrent(Request request, IList<Paragraph> paragraphs)
        {
            return request.Structure == Structure(paragraphs) &&
                request.Work.ParagraphNumber <= paragraphs.Count &&
                paragraphs[request.Work.ParagraphNumber - 1].Identity == request.Identity &&
                paragraphs[request.Work.ParagraphNumber - 1].Text == request.SourceText;
        }

        public void MarkCompleted(Request request)
        {
            // If a deletion crossed the request, keep current ordering; held results are discarded by IsCurrent.
            if (request.Structure == structure) queue.MarkCompleted(request.Work);
        }
    }

    /// <summary>Cross-application policy for bounded, service-aware request planning.</summary>
    public static class WordProofingBatch
    {
        /// <summary>
        /// Groups by service id in order of first appearance and yields batches lazily, each
        /// holding at most 64 requests and, where possible, at most 32768 characters. A longer
        /// request forms its own batch. Example: texts of 20000, 15000 and 5000 characters give
        /// [20000] and [15000, 5000].
        /// </summary>
        public static IEnumerable<List<WordParagraphProofingState.Request>> Plan(
            IEnumerable<WordParagraphProofingState.Request> requests)
        {
            foreach (var group in System.Linq.Enumerable.GroupBy(requests, r => r.ServiceId))
            {
                var batch = new List<WordParagraphProofingState.Request>();
                int characters = 0;
                foreach (var request in group)
                {
                    if (batch.Count > 0 && (batch.Count >= 64 || characters + request.Text.Length > 32768))
                    {
                        yield return batch;
                        batch = new List<WordParagraphProofingState.Request>();
                        characters = 0;
                    }
                    batch.Add(request);
                    characters += request.Text.Length;
                }
                if (batch.Count > 0) yield return batch;
            }
        }

        /// <summary>Full replay gate: a background result applies only to the same relocated range and text.</summary>
        public static bool IsCurrent(int originalCount, int currentCount, int originalStart, int currentStart,
            string originalText, string currentText)
        {
            // Text is compared ordinally, so any change in case or character rejects the result.
            return originalCount == currentCount && originalStart == currentStart &&
                string.Equals(originalText, currentText, StringComparison.Ordinal);
        }
    }
}
