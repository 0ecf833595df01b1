/*
 * Groups a user's proofing preferences: a dictionary, three optional feature toggles, auto-scan,
 * add-in enabled, notification dismissal and extended proofing.
 */
using System.Collections.Generic;

namespace Ralmevik.Core.Entities
{
    public class UserOptions
    {
        /// <summary>
        /// Sets every property except IsExtendedProofingUserSet, which starts false and must be set
        /// separately.
        /// </summary>
        public UserOptions(string dictionary, bool? plainLang, bool? usage, bool? synonyms, bool autoScan, bool isAddinEnabled, bool isNotificationWindowClosed, bool extendedProofing)
        {
            Dictionary = dictionary;
            PlainLanguage = plainLang;
            Usage = usage;
            Synonyms = synonyms;
            AutoScan = autoScan;
            IsAddinEnabled = isAddinEnabled;
            IsNotificationWindowClosed = isNotificationWindowClosed;
            ExtendedProofing = extendedProofing;
        }
        public string Dictionary { get; set; }

        /// <summary>
        /// Nullable, so an unset value (null) stays distinct from an explicit true or false. Usage
        /// and Synonyms work the same way.
        /// </summary>
        public bool? PlainLanguage { get; set; }

        public bool? Usage { get; set; }

        public bool? Synonyms { get; set; }

        public bool AutoScan { get; set; }
        public bool IsAddinEnabled { get; set; }
        /// <summary>
        /// Is user hide the notification using 'don't show again' checkbox or "OK, don't ask again" button
        /// </summary>
        public bool IsNotificationWindowClosed { get; set; }
        public bool ExtendedProofing { get; set; }

        public bool IsExtendedProofingUserSet { get; set; }
    }
}
