/*
 * Hands out three marker characters: a constant hyphen char, plus a substitute and a placeholder
 * that are converted from integer codes on first request and then cached in nullable statics.
 */
using System;

namespace Ralmevik.Core.Utils
{
    public class CharacterUtils
    {
        private static char? hyphenSubstChar;

        private static char? placeHolderChar;

        private const int PLACE_HOLDER_CHARACTER = 32001;
        private const int HYPHEN_CHAR_UNICODE_SUBST = 32000;
        private const char HYPHEN_CHAR = (char)0x1F;

        public static char GetHyphenChar()
        {
            return HYPHEN_CHAR;
        }

        public static char GetHyphenSubstitute()
        {
            // Null means not yet converted; calls from several threads at once may convert twice,
            // which gives the same value.
            if (hyphenSubstChar == null)
            {
                hyphenSubstChar = Convert.ToChar(CharacterUtils.HYPHEN_CHAR_UNICODE_SUBST);
            }
            return hyphenSubstChar.Value;
        }

        public static char GetPlaceHolderChar()
        {
            if (placeHolderChar == null)
            {
                placeHolderChar = Convert.ToChar(CharacterUtils.PLACE_HOLDER_CHARACTER);
            }
            return placeHolderChar.Value;
        }
    }
}
