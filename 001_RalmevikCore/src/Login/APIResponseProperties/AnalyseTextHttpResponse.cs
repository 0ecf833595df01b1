/*
 * Declares the object shape of an analyse text response. The top level holds a result, session,
 * language, image and dev-mode fields. Below it sit an array of translated original texts, each
 * with an integer id, and an array of F entries. Each F entry carries its own array of Occurrence
 * entries.
 */
namespace Ralmevik.Core.Login.APIResponseProperties
{
    public class AnalyseTextHttpResponse
    {
        // Nested class representing the analyse text response
        public class AnalyseTextResponse
        {
            public int result { get; set; }
            /// <summary>
            /// translatedOriginalTexts and f default to null rather than to empty arrays, so code
            /// that reads them must handle null before iterating.
            /// </summary>
            public Translatedoriginaltext[] translatedOriginalTexts { get; set; }
            public string dictionaryLangCode { get; set; }
            public string sessionId { get; set; }
            public string imageUrl { get; set; }
            public F[] f { get; set; }
            public bool devMode { get; set; }
        }

        // Nested class representing the translated original text
        public class Translatedoriginaltext
        {
            public int id { get; set; }
            public string text { get; set; }
        }

        // Nested class representing the error details
        public class F
        {
            public string b { get; set; }
            public string n { get; set; }
            public string i { get; set; }
            public int o { get; set; }
            public string c { get; set; }
            public int l { get; set; }
            public string s { get; set; }
            public int t { get; set; }
            public string oi { get; set; }
            public string u { get; set; }
            public string oe { get; set; }
            public int ct { get; set; }
            public string imageUrl { get; set; }
            public string iconFilename { get; set; }
            /// <summary>
            /// occurrences also stays null unless something assigns it.
            /// </summary>
            public Occurrence[] occurrences { get; set; }
        }

        // Nested class representing the error details
        public class Occurrence
        {
            public int p { get; set; }
            public int e { get; set; }
            public int l { get; set; }
        }
    }
}
