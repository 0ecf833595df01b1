using System;

namespace Ralmevik.Core.Login.APIResponseProperties
{
    /// <summary>
    /// API response object for status related API requests
    /// </summary>
    public class StatusHttpResponse
    {
        // Nested class representing the status event
        public class StatusResponse : EventArgs
        {
            public int result { get; set; }
            public Translatedoriginaltext[] translatedOriginalTexts { get; set; }
            /// <summary>
            /// Nullable, so a reply with no percentage deserializes to null rather than zero.
            /// </summary>
            public int? percentageDone { get; set; }
            public string imageUrl { get; set; }
            /// <summary>
            /// Same field names as the analyse response's F, but a distinct type, so values must be
            /// copied across, not cast.
            /// </summary>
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
