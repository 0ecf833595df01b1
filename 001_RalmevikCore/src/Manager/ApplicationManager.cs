/*
 * ApplicationManager holds the add-in's process-wide state behind one lazily created instance: the
 * host application object, the active ApplicationMode, selection bounds, document counters and
 * cached strings. Most members branch on two independent axes. The first is the host, found by
 * runtime type tests on ThisAddInApplication. The second is the mode, found by comparing
 * ApplicationMode with one enum member per property. Name, version, id and language helpers feed
 * GetPlatformParentAppAndExtensionInfoQueryString, which builds its string once, caches it, and
 * can append a license key on a later call. GetTextObjects rebuilds the shared textObjects list
 * and the caller's StringBuilder through host-specific adders.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Text;
using Ralmevik.Core.Utils;
using Ralmevik.Core.Resources;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Core;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        /// <summary>
        /// Shared instance, created on the first GetInstance call and reused afterwards, so every
        /// field below is seen by all callers.
        /// </summary>
        private static ApplicationManager instance = null;

        private Ralmevik.Core.Globalization.LangaugeStringDictionary languageStrings;
        /// <summary>
        /// Public and replaced by a new list on every GetTextObjects call, so a reference taken
        /// earlier keeps the previous set of ranges.
        /// </summary>
        public IList<Ralmevik.Core.Text.IRalmevikRange> textObjects;

        private object viewType;

        private int selectionStart;
        private int selectionEnd;

        /// <summary>
        /// Nullable, so an unset custom selection can be told apart from one that starts or ends at
        /// offset zero.
        /// </summary>
        private int? customSelectionStart;
        private int? customSelectionEnd;
        private ElementType? customSelectionElementType;

        private bool shouldHandleDoubleSpace;
        private string platformParentAppAndExtensionInfoQueryString;

        /// <summary>
        /// These three ids are the only parent app values that GetParentAppId and the query string
        /// can carry; any other host gets an empty id.
        /// </summary>
        private string WORD_PARENT_APP_ID = "<word-parent-app-id>";
        private string OUTLOOK_PARENT_APP_ID = "<outlook-parent-app-id>";
        private string POWERPOINT_PARENT_APP_ID = "<powerpoint-parent-app-id>";

        private bool isSmartCutPaste;
        private bool isCancelled;
        private const int WD_SELECT_FIELD_WITH_FIRST_OR_LAST_CHAR = 45;

        /// <summary>
        /// Null until the first StartRalmevikServiceMenuClickedTimer call, then replaced rather
        /// than reset on each later start.
        /// </summary>
        private Stopwatch ralmevikServiceMenuClickedTimer;

        private bool isSuccessfullySaved;

        private Microsoft.Office.Interop.Word.Range docRange;

        /// <summary>
        /// Private, so the only way to get an instance is GetInstance. The benchmark flag is read
        /// once here, and only the exact text "1" enables it: a missing key gives null, and "true"
        /// or " 1" both give false.
        /// </summary>
        private ApplicationManager()
        {
            IsBenchmarkEnabled = ConfigurationManager.AppSettings.Get("isBenchmarkEnabled") == "1";
        }

        /// <summary>
        /// The first call creates the instance and later calls return that same object, so mode,
        /// host and cached strings persist across callers for the process lifetime.
        /// </summary>
        public static ApplicationManager GetInstance()
        {
            if (instance == null)
            {
                instance = new ApplicationManager();
            }
            return instance;
        }

        public ElementType? CustomSelectionElementType
        {
            get => customSelectionElementType;
            set => customSelectionElementType = value;
        }

        public bool IsHyphenationSession { get; set; }

        /// <summary>
        /// Host detection relies only on the runtime type of this object. While it is null,
        /// IsWordApplication, IsOutlookApplication and IsPowerPointApplication are all false, and
        /// host-branching methods fall through to their empty or default results.
        /// </summary>
        public object ThisAddInApplication { get; set; }

        public ApplicationMode ApplicationMode { get; set; }

        public bool IsDoingReplacement { get; set; }

        /// <summary>
        /// The host-branching methods in this class test Word first, then Outlook, then PowerPoint,
        /// and take the first match.
        /// </summary>
        public bool IsOutlookApplication
        {
            get
            {
                return ThisAddInApplication is Microsoft.Office.Interop.Outlook.Application;
            }
        }

        public bool IsWordApplication
        {
            get
            {
                return ThisAddInApplication is Microsoft.Office.Interop.Word.Application;
            }
        }

        public bool IsPowerPointApplication
        {
            get
            {
                return ThisAddInApplication is Microsoft.Office.Interop.PowerPoint.Application;
            }
        }

        /// <summary>
        /// Mirrors IsRalmevikMode exactly, so every other mode reports hyphenation as unsupported.
        /// </summary>
        public bool IsHyphenationSupported
        {
            get { return IsRalmevikMode; }
        }

        /// <summary>
        /// A new stopwatch is created on each call, so time measured since an earlier start is
        /// discarded rather than added to.
        /// </summary>
        public void StartRalmevikServiceMenuClickedTimer()
        {
            ralmevikServiceMenuClickedTimer = new Stopwatch();
            ralmevikServiceMenuClickedTimer.Start();
        }

        /// <summary>
        /// Must follow StartRalmevikServiceMenuClickedTimer, which creates the stopwatch; calling
        /// it before the first start finds no stopwatch.
        /// </summary>
        public void StopRalmevikServiceMenuClickedTimer()
        {
            ralmevikServiceMenuClickedTimer.Stop();
            logger.Info("Total time (Milliseconds) : " + ralmevikServiceMenuClickedTimer.ElapsedMilliseconds.ToString());
        }

        /// <summary>
        /// Ralmevik mode reads the active server address; every other mode reads the Pelrilor
        /// settings. A failure is logged and gives an empty string.
        /// </summary>
        public string GetRalmevikBaseURL()
        {
            // Stays empty if the address lookup throws, so callers receive "" rather than an
            // exception.
            string ralmevikBaseUrl = string.Empty;
            try
            {
                if (IsRalmevikMode)
                {
                    ralmevikBaseUrl = RalmevikServerAddressUtils.GetActiveServerAddress();
                }
                else
                {
                    ralmevikBaseUrl = PelrilorSettingsUtils.GetServerAddress();
                }
            }
            catch (System.Exception e)
            {
                logger.Error("ApplicationManager.GetRalmevikBaseURL()", e);
            }
            return ralmevikBaseUrl;
        }

        /// <summary>
        /// Pelrilor dev mode returns the fixed dev name without consulting language strings. Every
        /// other mode looks up "general.shortSystemName" and falls back only when the lookup gives
        /// null; an empty string is returned as it is. For example, StyleGuard mode with no such
        /// entry gives PELRILOR_SYSTEM_EXT_NAME.
        /// </summary>
        public string GetShortSystemName()
        {
            if (IsPelrilorDevMode)
            {
                return StringResource.PELRILOR_DEV_SYSTEM_EXT_NAME;
            }
            else
            {
                string shortSystemName = GetLanguageStringValue("general.shortSystemName");
                if (shortSystemName == null)
                {
                    return StringResource.PELRILOR_SYSTEM_EXT_NAME;
                }
                return shortSystemName;
            }
        }

        /// <summary>
        /// Same steps as GetShortSystemName with the "general.longSystemName" key. Both fall back
        /// to the same constant, so with neither entry present the short and long names are equal.
        /// </summary>
        public string GetLongSystemName()
        {
            if (IsPelrilorDevMode)
            {
                return StringResource.PELRILOR_DEV_SYSTEM_EXT_NAME;
            }
            else
            {
                string longSystemName = GetLanguageStringValue("general.longSystemName");
                if (longSystemName == null)
                {
                    return StringResource.PELRILOR_SYSTEM_EXT_NAME;
                }
                return longSystemName;
            }
        }

        /// <summary>
        /// Each mode property compares ApplicationMode with a single enum member; an
        /// ApplicationMode matching none of them makes all five false.
        /// </summary>
        public bool IsPelrilorDevMode
        {
            get
            {
                return ApplicationMode == ApplicationMode.PELRILOR_DEV;
            }
        }

        public bool IsPelrilorMode
        {
            get
            {
                return ApplicationMode == ApplicationMode.PELRILOR;
            }
        }

        public bool IsStyleGuardDevMode
        {
            get
            {
                return ApplicationMode == ApplicationMode.STYLEGUARD_DEV;
            }
        }

        public bool IsStyleGuardMode
        {
            get
            {
                return ApplicationMode == ApplicationMode.STYLEGUARD;
            }
        }

        public bool IsRalmevikMode
        {
            get
            {
                return ApplicationMode == ApplicationMode.RALMEVIK;
            }
        }

        /// <summary>
        /// Groups Ralmevik with both StyleGuard modes. Pelrilor and Pelrilor dev are excluded.
        /// </summary>
        public bool IsStyleGuardOrRalmevikMode()
        {
            return IsRalmevikMode || IsStyleGuardDevMode || IsStyleGuardMode;
        }

        /// <summary>
        /// Writable only inside this class.
        /// </summary>
        public bool IsTrackChangesEnabled { get; private set; }

        public bool IsManualConnection { get; set; }

        public int TotalFootnoteCount { get; set; }
        public int TotalEndnoteCount { get; set; }
        public int TotalHyperlinkCount { get; set; }
        public int TotalBookmarkCount { get; set; }
        public int TotalCommentCount { get; set; }

        /// <summary>
        /// Getter-only, so it can be assigned only in the constructor and keeps the configuration
        /// value read there.
        /// </summary>
        public bool IsBenchmarkEnabled { get; }

        /// <summary>
        /// Pelrilor, StyleGuard and Pelrilor dev all get About32. StyleGuard dev mode and any
        /// unlisted mode match no branch and return null.
        /// </summary>
        public Bitmap GetSystemIcon()
        {
            Bitmap icon = null;
            if (IsRalmevikMode)
            {
                icon = Ralmevik.Core.Resources.ImageResource.RalmevikIcon;
            }
            else if (IsPelrilorMode || IsStyleGuardMode)
            {
                icon = Ralmevik.Core.Resources.ImageResource.About32;
            }
            else if (IsPelrilorDevMode)
            {
                icon = Ralmevik.Core.Resources.ImageResource.About32;
            }
            return icon;
        }

        /// <summary>
        /// With Office auth enabled outside Ralmevik mode, the result is null rather than empty. A
        /// failure keeps the initial empty string, so callers can receive either null or "".
        /// </summary>
        public string GetUserId()
        {
            string userId = string.Empty;
            try
            {
                if (IsRalmevikMode)
                {
                    userId = RalmevikUsernameUtils.GetRalmevikUserName();
                }
                else
                {
                    if (OfficeAuthSession.IsEnabled)
                    {
                        userId = null;
                    }
                    else
                    {
                        userId = PelrilorSettingsUtils.GetLoggedInUser().UserId;
                    }
                }
            }
            catch (System.Exception e)
            {
                logger.Error("ApplicationManager.GetUserId()", e);
            }
            return userId;
        }

        /// <summary>
        /// The initial "EN" survives only when GetApplication returns null or something throws
        /// before the switch. Every successful path through the switch yields a language-region
        /// code. Hosts other than Word keep English US and so give "en-US".
        /// </summary>
        public string GetLangaugeCode()
        {
            string language = "EN";
            try
            {
                dynamic dApp = GetApplication();
                if (dApp != null)
                {
                    Microsoft.Office.Core.MsoLanguageID msoLanguageID = MsoLanguageID.msoLanguageIDEnglishUS;

                    if (IsWordApplication)
                    {
                        // Word's user-interface language is used, not the document's proofing
                        // language. The integer is cast to the enum, and any value without a case
                        // reaches the default branch.
                        msoLanguageID = (Microsoft.Office.Core.MsoLanguageID)GetWordApplication().LanguageSettings.get_LanguageID(MsoAppLanguageID.msoLanguageIDUI);
                    }

                    // Regional variants mostly collapse to one code per language; English UK,
                    // Canadian and Australian, Argentine Spanish, Canadian French and Belgian
                    // Dutch have their own cases. For example, German Austria gives "de-DE", while
                    // Japanese falls to the default "en-US".
                    switch (msoLanguageID)
                    {
                        case MsoLanguageID.msoLanguageIDDanish:
                            language = "da-DK";
                            break;
                        case MsoLanguageID.msoLanguageIDGerman:
                        case MsoLanguageID.msoLanguageIDGermanAustria:
                        case MsoLanguageID.msoLanguageIDGermanLuxembourg:
                        case MsoLanguageID.msoLanguageIDGermanLiechtenstein:
                            language = "de-DE";
                            break;
                        case MsoLanguageID.msoLanguageIDEnglishUS:
                            language = "en-US";
                            break;
                        case MsoLanguageID.msoLanguageIDEnglishUK:
                            language = "en-GB";
                            break;
                        case MsoLanguageID.msoLanguageIDEnglishCanadian:
                            language = "en-CA";
                            break;
                        case MsoLanguageID.msoLanguageIDEnglishAUS:
                            language = "en-AU";
                            break;
                        case MsoLanguageID.msoLanguageIDSpanish:
                        case MsoLanguageID.msoLanguageIDSpanishModernSort:
                        case MsoLanguageID.msoLanguageIDSpanishGuatemala:
                        case MsoLanguageID.msoLanguageIDSpanishCostaRica:
                        case MsoLanguageID.msoLanguageIDSpanishPanama:
                        case MsoLanguageID.msoLanguageIDSpanishDominicanRepublic:
                        case MsoLanguageID.msoLanguageIDSpanishVenezuela:
                        case MsoLanguageID.msoLanguageIDSpanishColombia:
                        case MsoLanguageID.msoLanguageIDSpanishPeru:
                        case MsoLanguageID.msoLanguageIDSpanishEcuador:
                        case MsoLanguageID.msoLanguageIDSpanishChile:
                        case MsoLanguageID.msoLanguageIDSpanishUruguay:
                        case MsoLanguageID.msoLanguageIDSpanishParaguay:
                        case MsoLanguageID.msoLanguageIDSpanishBolivia:
                        case MsoLanguageID.msoLanguageIDSpanishElSalvador:
                        case MsoLanguageID.msoLanguageIDSpanishHonduras:
                        case MsoLanguageID.msoLanguageIDSpanishNicaragua:
                        case MsoLanguageID.msoLanguageIDSpanishPuertoRico:
                            language = "es-ES";
                            break;
                        case MsoLanguageID.msoLanguageIDSpanishArgentina:
                            language = "es-AR";
                            break;
                        case MsoLanguageID.msoLanguageIDFrench:
                        case MsoLanguageID.msoLanguageIDFrenchLuxembourg:
                        case MsoLanguageID.msoLanguageIDFrenchMonaco:
                        case MsoLanguageID.msoLanguageIDFrenchWestIndies:
                        case MsoLanguageID.msoLanguageIDFrenchReunion:
                        case MsoLanguageID.msoLanguageIDFrenchZaire:
                        case MsoLanguageID.msoLanguageIDFrenchSenegal:
                        case MsoLanguageID.msoLanguageIDFrenchCameroon:
                        case MsoLanguageID.msoLanguageIDFrenchCotedIvoire:
                        case MsoLanguageID.msoLanguageIDFrenchMali:
                            language = "fr-FR";
                            break;
                        case MsoLanguageID.msoLanguageIDFrenchCanadian:
                            language = "fr-CA";
                            break;
                        case MsoLanguageID.msoLanguageIDNorwegianNynorsk:
                            language = "nn-NO";
                            break;
                        case MsoLanguageID.msoLanguageIDNorwegianBokmol:
                            language = "nb-NO";
                            break;
                        // Both Swedish variants give the bare "SE" rather than a language-region
                        // pair.
                        case MsoLanguageID.msoLanguageIDSwedish:
                        case MsoLanguageID.msoLanguageIDSwedishFinland:
                            language = "SE";
                            break;
                        // Portuguese without a region shares "pt-BR" with Brazilian Portuguese.
                        case MsoLanguageID.msoLanguageIDBrazilianPortuguese:
                        case MsoLanguageID.msoLanguageIDPortuguese:
                            language = "pt-BR";
                            break;
                        case MsoLanguageID.msoLanguageIDDutch:
                            language = "nl-NL";
                            break;
                        case MsoLanguageID.msoLanguageIDBelgianDutch:
                            language = "nl-BE";
                            break;
                        default:
                            language = "en-US";
                            break;

                    }
                }
            }
            catch (System.Exception e)
            {
                logger.Error("ApplicationManager.GetLangaugeCode()", e);
            }
            return language;
        }

        /// <summary>
        /// The cache test uses IsNullOrEmpty. If building throws, the field stays unset and the
        /// next call tries again. After one successful build, later changes of host, mode or
        /// version do not reach the cached part.
        /// </summary>
        public string GetPlatformParentAppAndExtensionInfoQueryString()
        {
            if (string.IsNullOrEmpty(platformParentAppAndExtensionInfoQueryString))
            {
                try
                {
                    string extensionVersion = GetExtensionVersion();

                    string styleGuardProVersion = GetStyleGuardProVersion();

                    // Stays empty when the host is none of Word, Outlook or PowerPoint, and that
                    // empty id goes into the string.
                    string parentAppId = string.Empty;
                    if (IsWordApplication)
                    {
                        parentAppId = WORD_PARENT_APP_ID;
                    }
                    else if (IsOutlookApplication)
                    {
                        parentAppId = OUTLOOK_PARENT_APP_ID;
                    }
                    else if(IsPowerPointApplication)
                    {
                        parentAppId = POWERPOINT_PARENT_APP_ID;
                    }

                    string extensionName = GetExtensionName();

                    // string.Format places values by index, so this argument order decides which
                    // one fills each of placeholders {0} to {5}: OS version, machine name, parent
                    // app id, StyleGuard Pro version, extension name and extension version.
                    platformParentAppAndExtensionInfoQueryString = string.Format(URLResource.PLATFORM_PARENT_APP_AND_EXTENSION_INFO_QUERY_STRING, Environment.OSVersion.Version.ToString(), Environment.MachineName, parentAppId, styleGuardProVersion, extensionName, extensionVersion);

                }
                catch (System.Exception e)
                {
                    logger.Error("ApplicationManager.GetPlatformParentAppAndExtensionInfoQueryString()", e);
                }
            }
            // The license key is added after the cache step, so a cached string that lacks a key
            // can still get one later. Examples are a key written to the INI file after the first
            // call, or a switch into Ralmevik mode.
            if (!string.IsNullOrEmpty(platformParentAppAndExtensionInfoQueryString))
            {
                // The Contains check stops the key from being appended twice, because the result
                // is written back into the cached field. Only Ralmevik mode adds a key; the other
                // modes send the string unchanged.
                if (!platformParentAppAndExtensionInfoQueryString.Contains("licenseKey=") && IsRalmevikMode)
                {
                    // A null or empty key leaves the string unchanged, so the key lookup is
                    // repeated on each later call until a key is found.
                    string licenseKey = RalmevikINIFileUtils.GetLicenseKey();
                    if (!string.IsNullOrEmpty(licenseKey))
                        platformParentAppAndExtensionInfoQueryString = platformParentAppAndExtensionInfoQueryString + "&licenseKey=" + licenseKey;
                }
            }
            return platformParentAppAndExtensionInfoQueryString;
        }

        /// <summary>
        /// Computed on every call, unlike the cached query string, so it follows the current host;
        /// an unknown or null host gives an empty string.
        /// </summary>
        public string GetParentAppId()
        {
            if (IsWordApplication)
                return GetWordParentAppId();
            else if (IsOutlookApplication)
                return GetOutlookParentAppId();
            else if (IsPowerPointApplication)
                return GetPowerPointParentAppId();
            return string.Empty;
        }

        public string GetWordParentAppId()
        {
            return WORD_PARENT_APP_ID;
        }

        public string GetOutlookParentAppId()
        {
            return OUTLOOK_PARENT_APP_ID;
        }

        public string GetPowerPointParentAppId()
        {
            return POWERPOINT_PARENT_APP_ID;
        }

        /// <summary>
        /// PowerPoint in StyleGuard modes, and all Pelrilor modes, return an empty version.
        /// </summary>
        public string GetExtensionVersion()
        {
            string extensionVersion = string.Empty;
            if (IsRalmevikMode)
            {
                extensionVersion = StringResource.RALMEVIK_WORD_EXT_VERSION;
            }
            else if (IsStyleGuardMode || IsStyleGuardDevMode)
            {
                if (IsWordApplication)
                    extensionVersion = string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
                else if (IsOutlookApplication)
                    extensionVersion = string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
            return extensionVersion;
        }

        /// <summary>
        /// In Ralmevik and StyleGuard modes only Word and Outlook get a name; PowerPoint gets an
        /// empty string. Every other mode uses the Pelrilor name regardless of host.
        /// </summary>
        public string GetExtensionName()
        {
            string extensionName = string.Empty;

            if (IsRalmevikMode)
            {
                if (IsWordApplication)
                    extensionName = StringResource.RALMEVIK_WORD_EXT_NAME;
                else if (IsOutlookApplication)
                    extensionName = StringResource.RALMEVIK_OUTLOOK_EXT_NAME;
            }
            else if (IsStyleGuardMode || IsStyleGuardDevMode)
            {
                // The StyleGuard branch takes its names from the resources named with
                // _EXT_VERSION.
                if (IsWordApplication)
                    extensionName = StringResource.STYLEGUARD_WORD_EXT_VERSION;
                else if (IsOutlookApplication)
                    extensionName = StringResource.STYLEGUARD_OUTLOOK_EXT_VERSION;
            }
            else
            {
                extensionName = StringResource.PELRILOR_SYSTEM_EXT_NAME;
            }
            return extensionName;
        }

        /// <summary>
        /// Unlike GetExtensionName, this ignores the host and the StyleGuard modes: every mode
        /// other than Ralmevik gets the Pelrilor name.
        /// </summary>
        private string GetWordExtensionName()
        {
            string extensionName = string.Empty;

            if (IsRalmevikMode)
            {
                extensionName = StringResource.RALMEVIK_WORD_EXT_NAME;
            }
            else
            {
                extensionName = StringResource.PELRILOR_SYSTEM_EXT_NAME;
            }
            return extensionName;
        }

        /// <summary>
        /// The list is replaced before the host is checked, so a host that is none of the three
        /// yields an empty list. contextRange is cast with "as", so a range of the wrong type
        /// reaches the adder as null instead of throwing. If an adder throws, the error is logged
        /// and the partly filled list is still returned; texts may then hold partial text.
        /// </summary>
        private IList<IRalmevikRange> GetTextObjects(StringBuilder texts, dynamic contextRange = null)
        {
            try
            {
                textObjects = new List<IRalmevikRange>();
                if (IsWordApplication)
                {
                    // Outlook is also given a Word Range, while PowerPoint gets a TextRange2 from
                    // the Office core library.
                    AddWordApplicationTextObjects(textObjects, texts, contextRange as Microsoft.Office.Interop.Word.Range);
                }
                else if (IsOutlookApplication)
                {
                    AddOutlookApplicationTextObjects(textObjects, texts, contextRange as Microsoft.Office.Interop.Word.Range);
                }
                else if(IsPowerPointApplication)
                {
                    AddPowerPointApplicationTextObjects(textObjects, texts, contextRange as Microsoft.Office.Core.TextRange2);

                }

            }
            catch (System.Exception e)
            {
                logger.Error("ApplicationManager.GetTextObjects()", e);
            }

            return textObjects;
        }

        /// <summary>
        /// Wraps the text, the host item and the element type in one RalmevikTextRange, then passes
        /// it with both collections to AddTextObjectsAndText, so the range object and the collected
        /// text are added together.
        /// </summary>
        private void AddRalmevikTextRangeObjectsAndText(string text, dynamic item, Ralmevik.Core.Enums.ElementType elementType, IList<IRalmevikRange> textObjects, StringBuilder texts)
        {
            var textObject = new Ralmevik.Core.Text.RalmevikTextRange(text, item, elementType);
            AddTextObjectsAndText(textObject, textObjects, texts);
        }


    }
}
