using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralmevik.Core.Utils
{
    public static class OutlookBodyHelper
    {
        /// <summary>
        /// Order matters: GetUserNewContent cuts at the first marker in this list found past
        /// position 50, not at the earliest marker in the body.
        /// </summary>
        public static string[] dashedMarkers =
        {

"-----Original Message-----",               // English
"----- Original Message -----",         // English
"-----Opprinnelig melding-----",           // Norwegian
"-----Opphavleg melding-----",             // Norwegian (Nynorsk)
"-----Oprindelig meddelelse-----",         // Danish
"-----Ursprungligt meddelande-----",       // Swedish
"-----Alkuperäinen viesti-----",           // Finnish
"-----Ursprüngliche Nachricht-----",       // German
"-----Message d'origine-----",             // French
"-----Mensaje original-----",              // Spanish
"-----Mensaje Original-----",              // Spanish
"-----Messaggio originale-----",           // Italian
"-----Oorspronkelijke bericht-----",       // Dutch
"-----Mensagem original-----",             // Portuguese
"-----Oryginalna wiadomość-----",          // Polish
"-----Оригінальне повідомлення-----",      // Ukrainian
"-----元のメッセージ-----",                  // Japanese
"-----Original Message-----",               // Generic
"<hr",

 // Fallback for rendered HTML separator
"-----",

 // These headers are critical in Outlook quoted content and language-agnostic in many:
 // Sender / Recipient / Subject / Date — special tokens with bold tags and colons.
 // They don’t need translation since quoted blocks from Outlook keep consistent HTML structure.

"From:", "<b>From:</b>",
"Sent:", "<b>Sent:</b>",
"To:", "<b>To:</b>",
"Subject:", "<b>Subject:</b>",

// Local forms like "Fra:", "Från:", "Von:", "De:", etc.,

"Fra:",      // Norwegian
"Från:",     // Swedish
"Av:",       // Swedish variant
"Von:",      // German
"De:",       // French
"Lähettäjä:",// Finnish
"Mittente:", // Italian
"Van:",      // Dutch
"Nadawca:",  // Polish
"Від:",      // Ukrainian
"送信者:",     // Japanese
"Remetente:" // Brazilian Portuguese
};
        public static bool IsQuotedParagraph(string text)
        {
            // A null text yields a null index, and null >= 0 is false, so null is never treated as
            // quoted.
            return dashedMarkers.Any(marker => text?.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static string GetUserNewContent(string htmlBody)
        {
            if (string.IsNullOrWhiteSpace(htmlBody))
                return htmlBody;

            foreach (var marker in dashedMarkers)
            {
                var index = htmlBody.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                // Markers at index 0 to 50 are skipped and the next marker is tried, so a body
                // with only early markers is returned whole.
                if (index > 50) // ignore markers in subject line or early metadata
                {
                    // Example: a "From:" found at index 120 keeps characters 0 to 119, trimmed.
                    return CleanUserContent(htmlBody.Substring(0, index).Trim());
                }
            }

            return CleanUserContent(htmlBody);
        }

        private static string CleanUserContent(string html)
        {
            html = html.Trim();
            // Remove trailing incomplete tags or empty lines
            html = Regex.Replace(html, @"(<br\s*/?>|\s)+$", "", RegexOptions.IgnoreCase);
            return html;
        }

        /// <summary>
        /// Returns the trimmed, non-empty paragraphs before the first quoted one; an empty array
        /// for a null document.
        /// </summary>
        public static string[] GetFreshComposeParagraphs(Document doc)
        {
            if (doc == null)
                return Array.Empty<string>();

            var userParagraphs = new List<string>();

            foreach (Paragraph p in doc.Paragraphs)
            {
                var text = p.Range.Text?.Trim();
                if (string.IsNullOrEmpty(text)) continue;

                // Stop as soon as we hit the quoted section
                if (dashedMarkers.Any(m => text.Contains(m)))
                    break;

                userParagraphs.Add(text);
            }

            return userParagraphs.ToArray();
        }
    }
}
