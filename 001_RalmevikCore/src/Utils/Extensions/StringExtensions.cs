/*
 * String helpers that swap control characters in text for placeholders, carriage returns or
 * hyphens, plus a one-based substring that clamps its range.
 */
using System;

namespace Ralmevik.Core.Utils.Extensions
{
    public static class StringExtensions
    {
        public static string ReplaceTableDefinationChars(this string plainString, char placeHolderChar)
        {
            try
            {
                char cellMark = Convert.ToChar(7);
                // Runs of three cell marks become three placeholders before lone marks are
                // dropped. For example, with '*', "a" + three marks + "b" + one mark gives
                // "a***b". In a run of four, the first three are replaced and the fourth is
                // removed.
                plainString = plainString.Replace(new string(cellMark, 3), new string(placeHolderChar, 3));
                plainString = plainString.Replace(cellMark.ToString(), string.Empty);

                return plainString;
            }
            catch(NullReferenceException)
            {
                return string.Empty;
            }
        }
        public static string DisarmString(this string armedString, char placeHolderChar, char hyphenChar, char hyphenSubstitute)
        {
            // Code 2 is mapped before the loop; otherwise the loop would turn it into a carriage
            // return.
            armedString = armedString.Replace(Convert.ToChar(2), placeHolderChar);
            char carriageReturn = Convert.ToChar(13);
            // Codes 0 to 29, except tab (9), become carriage returns, and code 30 becomes '-'.
            // Codes 31 and up are kept.
            for (int chr = 0; chr <= 30; chr++)
            {
                if (chr == 30)
                {
                    char controlChar = Convert.ToChar(chr);
                    armedString = armedString.Replace(controlChar, '-');                    
                }
                else if (chr != 9)
                {
                    char controlChar = Convert.ToChar(chr);
                    armedString = armedString.Replace(controlChar, carriageReturn);
                }
            }
            // This swap runs last, so when hyphenChar is '-', hyphens produced from code 30 are
            // swapped too.
            armedString = armedString.Replace(hyphenChar, hyphenSubstitute);
            return armedString;
        }
        /// <summary>
        /// Start is one-based: "hello" with 2 and 3 gives "ell". As VB6's Mid, a length past the
        /// end gives the rest of the string, and a start past the end gives "".
        /// </summary>
        public static string StrMidVb6Func(this string target, int start, int length)
        {
            // Clamping from to the length, and length to the characters that remain, keeps
            // Substring in range. For example, "hello" with 4 and 10 gives from 3 and length 2, so
            // the result is "lo".
            int from = Math.Min(start - 1, target.Length);
            return target.Substring(from, Math.Min(length, target.Length - from));
        }
    }
}
