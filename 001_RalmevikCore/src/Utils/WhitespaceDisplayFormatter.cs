/*
 * Turns a proofing finding's text into display text in which chosen whitespace is shown through
 * caller-supplied symbols, and leaves every other character as it is. Format splits the text into
 * alternating whitespace and word tokens and marks whitespace at either end of the line. It then
 * aligns the tokens against each counterpart with an edit-distance table and marks each whitespace
 * token that the counterpart pairs with different whitespace.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Ralmevik.Core.Utils
{
    /// <summary>Makes meaningful whitespace visible in proofing reports without changing the finding ranges used for validation.</summary>
    public static class WhitespaceDisplayFormatter
    {
        /// <summary>
        /// asciiSpaceSymbol receives the length of a run of plain spaces and unicodeSpaceSymbol the
        /// code of one other whitespace character. The result can differ in length from text, so it
        /// serves display only.
        /// </summary>
        public static string Format(string text, IEnumerable<string> counterparts, int findingType,
            Func<int, string> asciiSpaceSymbol, Func<int, string> unicodeSpaceSymbol)
        {
            // Any other finding type, and null or empty text, come back unchanged without either
            // symbol function being called.
            if (findingType != 1 || string.IsNullOrEmpty(text))
            {
                return text;
            }

            var tokens = Tokenize(text);
            var visibleWhitespace = new bool[tokens.Count];
            // Line edges are layout; interior whitespace belongs to the word-difference frame and remains unchanged.
            for (int i = 0; i < tokens.Count; i++)
            {
                // Example: "  a b " tokenizes to ["  ", "a", " ", "b", " "]; only tokens 0 and 4
                // are marked here, and the middle space depends on the counterparts.
                visibleWhitespace[i] = tokens[i].IsSpace && (i == 0 || i == tokens.Count - 1);
            }
            // A null list counts as empty and a null counterpart as empty text, which aligns every
            // token as a deletion and marks nothing.
            foreach (string counterpart in counterparts ?? System.Linq.Enumerable.Empty<string>())
            {
                MarkWhitespaceReplacements(tokens, Tokenize(counterpart ?? string.Empty), visibleWhitespace);
            }

            var display = new StringBuilder();
            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i].Text;
                if (!visibleWhitespace[i])
                {
                    display.Append(token);
                    continue;
                }
                // Example: a marked token of two spaces, a tab and a space emits
                // asciiSpaceSymbol(2), unicodeSpaceSymbol(9), asciiSpaceSymbol(1).
                for (int j = 0; j < token.Length; j++)
                {
                    if (token[j] != ' ')
                    {
                        display.Append(unicodeSpaceSymbol((int)token[j]));
                        continue;
                    }
                    int first = j;
                    while (j + 1 < token.Length && token[j + 1] == ' ') j++;
                    display.Append(asciiSpaceSymbol(j - first + 1));
                }
            }
            return display.ToString();
        }

        private sealed class Token
        {
            public string Text;
            public bool IsSpace;
        }

        /// <summary>
        /// Concatenating the tokens gives back text exactly, and empty text yields no tokens.
        /// </summary>
        private static List<Token> Tokenize(string text)
        {
            var tokens = new List<Token>();
            for (int start = 0; start < text.Length;)
            {
                bool whitespace = IsSpace(text[start]);
                int end = start + 1;
                while (end < text.Length && IsSpace(text[end]) == whitespace) end++;
                tokens.Add(new Token { Text = text.Substring(start, end - start), IsSpace = whitespace });
                start = end;
            }
            return tokens;
        }

        private static bool IsSpace(char value)
        {
            // CR and LF stay inside word tokens; U+2000 to U+200F count as whitespace even where
            // char.IsWhiteSpace says otherwise.
            return value != '\r' && value != '\n' && (char.IsWhiteSpace(value) || value >= 0x2000 && value <= 0x200F);
        }

        /// <summary>Uses Levenshtein alignment so grammar corrections cannot reveal whitespace from unrelated paragraphs.</summary>
        private static void MarkWhitespaceReplacements(List<Token> source, List<Token> correction, bool[] visible)
        {
            // cost[i, j] is the cheapest edit of the first i source tokens into the first j
            // correction tokens; an insertion or deletion costs 1.
            var cost = new int[source.Count + 1, correction.Count + 1];
            for (int i = 0; i <= source.Count; i++) cost[i, 0] = i;
            for (int j = 0; j <= correction.Count; j++) cost[0, j] = j;
            for (int i = 1; i <= source.Count; i++)
            {
                for (int j = 1; j <= correction.Count; j++)
                {
                    int substitution = Cost(source[i - 1], correction[j - 1]);
                    cost[i, j] = Math.Min(cost[i - 1, j - 1] + substitution,
                        Math.Min(cost[i - 1, j] + 1, cost[i, j - 1] + 1));
                }
            }
            int row = source.Count, column = correction.Count;
            while (row > 0 && column > 0)
            {
                var sourceToken = source[row - 1];
                var correctionToken = correction[column - 1];
                // The traceback prefers the diagonal whenever it reproduces the cell's cost, so a
                // differing whitespace pair is still marked when an insert/delete path ties.
                if (cost[row, column] == cost[row - 1, column - 1] + Cost(sourceToken, correctionToken))
                {
                    // Equal whitespace and swapped words mark nothing, and no later counterpart
                    // clears a mark.
                    if (sourceToken.IsSpace && correctionToken.IsSpace && sourceToken.Text != correctionToken.Text)
                    {
                        visible[row - 1] = true;
                    }
                    row--; column--;
                }
                else if (cost[row, column] == cost[row - 1, column] + 1) row--;
                else column--;
            }
        }

        /// <summary>
        /// A whitespace-for-word swap costs 3, above the 2 of a delete plus an insert, so alignment
        /// never pairs whitespace with a word.
        /// </summary>
        private static int Cost(Token left, Token right)
        {
            if (left.Text == right.Text) return 0;
            if (left.IsSpace != right.IsSpace) return 3;
            return 1;
        }
    }
}
