/*
 * Keeps the add-in's settings and login state in static fields, choosing storage by the edition
 * mode that ApplicationManager reports. The Pelrilor editions use a per-user registry key under
 * HKEY_CURRENT_USER. StyleGuard and Ralmevik modes keep JSON files under the roaming AppData
 * folder. The static constructor runs Init, which picks the registry path and fills the shared
 * settings dictionary through InitSettings; later calls read that dictionary or the cached user
 * fields. Login is saved, read and cleared along the edition's route, except that under Office
 * sign-in those methods wipe file-based identity through ClearPersistedOfficeIdentity. User
 * options go to a SavedOptions file, and the other helpers compute server URLs, culture names,
 * screen-based sizes and counts of underlined finding blocks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

using System.Xml;
using log4net;

using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Win32;

using Newtonsoft.Json;

using Ralmevik.Core;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Properties;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.Resources;
using Ralmevik.Core.Utils;
using System.Linq;
using Exception = System.Exception;

namespace Ralmevik.Core.Utils
{
    /// <summary>
    /// Every member except CountUnderlinedRangesInMailItem is static, so the state below is shared
    /// by all callers in the process and is set up once by the static constructor.
    /// </summary>
    public class PelrilorSettingsUtils
    {

        /// <summary>
        /// Init replaces {0} with an edition name, giving a subkey of HKEY_CURRENT_USER such as
        /// Software\StyleGuard\Settings.
        /// </summary>
        private const String PELRILOR_SETTINGS_REG_KEY_PATH_FORMAT = "Software\\{0}\\Settings";

        private const String STYLEGUARD_SETTINGS_APPDATA_PATH_FORMAT = "";
        /// <summary>
        /// These names serve as registry value names. LoggedInUser is also the file name of the
        /// saved user under AppData.
        /// </summary>
        private const String PELRILOR_SETTINGS_SERVER_ADDRESS_REG_KEY = "ServerAddress";
        private const String PELRILOR_SETTINGS_IS_USER_LOGGED_IN_REG_KEY = "IsUserLoggedIn";
        private const String PELRILOR_SETTINGS_LOGGED_IN_USER_REG_KEY = "LoggedInUser";
        
        /// <summary>
        /// Used as the file name of the serialized UserOptions inside the options folder.
        /// </summary>
        private const String PELRILOR_OPTIONS_SAVED_REG_KEY = "SavedOptions";

        private const String PELRILOR_SETTINGS_LOGGED_IN_USER_GUID = "GUID";

        /// <summary>
        /// Shared settings cache. In the Pelrilor editions it maps registry value names to their
        /// values. In StyleGuard and Ralmevik modes it holds the logged-in user's public property
        /// names and values. InitSettings may replace the whole dictionary.
        /// </summary>
        static IDictionary<String, Object> settings;

        // RALMEVIK 4.0
        const string RALMEVIK_USERINFO_FOLDERNAME_ON_PROD_WORD = @"RalmevikAddin\TS4WE";
        /// <summary>
        /// Only options files use these per-application folders. Ralmevik login details go to the
        /// StyleGuard Pro folder that CreateBaseFolderLoginDetails picks.
        /// </summary>
        const string RALMEVIK_USERINFO_FOLDERNAME_ON_PROD_OUTLOOK = @"RalmevikAddin\TS4OE";

        // StyleGuard Pro Dev
        const string DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV_WORD = @"StyleGuard Dev\Word";
        const string DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV_POWERPOINT = @"StyleGuard Dev\PowerPoint";
        const string DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV_OUTLOOK = @"StyleGuard Dev\Outlook";
        /// <summary>
        /// In dev mode, login details live directly in this folder, while options live in its
        /// per-application subfolders.
        /// </summary>
        const string DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV = @"StyleGuard Dev";
        /// <summary>
        /// Older dev folder name. ReadUserOptions copies options from it once, and
        /// ClearPersistedOfficeIdentity deletes user files from it.
        /// </summary>
        const string LEGACY_DEV_STYLEGUARD_USERINFO_FOLDER_PREFIX = @"StyleGuard Pro Dev";

        // StyleGuard Pro
        const string STYLEGUARD_PRO_USERINFO_FOLDERNAME_ON_PROD_WORD = @"StyleGuard Pro\Word";
        const string STYLEGUARD_PRO_USERINFO_FOLDERNAME_ON_PROD_POWERPOINT = @"StyleGuard Pro\PowerPoint";
        const string STYLEGUARD_PRO_USERINFO_FOLDERNAME_ON_PROD_OUTLOOK = @"StyleGuard Pro\Outlook";
        /// <summary>
        /// The production folder that holds the logged-in user file for both StyleGuard and
        /// Ralmevik modes.
        /// </summary>
        const string STYLEGUARD_PRO_USERINFO_FOLDERNAME_ON_PROD = @"StyleGuard Pro";

        /// <summary>
        /// Assigned in Init, which the static constructor runs before any member is used. Every
        /// mode check in the class goes through this instance.
        /// </summary>
        static ApplicationManager appManager = null;

        #region properties
        /// <summary>
        /// Relative HKEY_CURRENT_USER path chosen in Init; GetPelrilorSettingsKey opens or creates
        /// the key at this path.
        /// </summary>
        private static String pelrilorSettingsRegKeyPath;
        /// <summary>
        /// In StyleGuard and Ralmevik modes, GetLoggedInUser returns this cached user. It is loaded
        /// from the user file on first need and reset to null on logout.
        /// </summary>
        private static PelrilorLoggedInUser loggedInUser;
        /// <summary>
        /// Cached options. They stay null until ReadUserOptions loads a file or
        /// SaveUserOptionsLocally builds defaults.
        /// </summary>
        private static UserOptions savedUserOptions;
        //User Info

        private static String userId;
        private static String emailAddress;
        private static String firstName;
        private static String lastName;

        /// <summary>
        /// Folder last returned by CreateBaseFolder or CreateBaseFolderLoginDetails. It is null
        /// when those fail; the following Path.Combine then throws into the caller's catch.
        /// </summary>
        private static String savedBaseFolderPath;

        /// <summary>
        /// Public flag read elsewhere. Set_IsUserLoggedIn and GetLoggedInUser set it, and
        /// ClearPersistedOfficeIdentity clears it.
        /// </summary>
        public static bool isUserLoggedIn;

        public static PelrilorLoggedInUser LoggedInUser
        {
            get { return loggedInUser; }
            set { loggedInUser = value; }
        }

        public static UserOptions SavedUserOptions
        {
            get {
                return savedUserOptions;

            }
            set
            {
                savedUserOptions = value;
            }
        }

        /// <summary>
        /// UserId and EmailAddress together decide the logged-in state in StyleGuard and Ralmevik
        /// modes; see Set_IsUserLoggedIn and GetLoggedInUser.
        /// </summary>
        public static String UserId
        {
            get
            {
                return userId;
            }
            set
            {
                userId = value;
            }
        }

        public static String EmailAddress
        {
            get
            {
                return emailAddress;
            }
            set
            {
                emailAddress = value;
            }
        }

        public static String FirstName
        {
            get
            {
                return firstName;
            }
            set
            {
                firstName = value;
            }
        }

        public static String LastName
        {
            get
            {
                return lastName;
            }
            set
            {
                lastName = value;
            }
        }
        #endregion

        private static readonly ILog logger = LogManager.GetLogger(typeof(PelrilorSettingsUtils));

        /// <summary>
        /// Runs once, on first use of any static member. If Init throws here, every later use of
        /// the class throws TypeInitializationException.
        /// </summary>
        static PelrilorSettingsUtils()
        {
            isUserLoggedIn = false;
            Init();
        }

        /// <summary>
        /// The registry path must be set before InitSettings runs, because InitSettings opens the
        /// key through that path.
        /// </summary>
        private static void Init()
        {
            appManager = ApplicationManager.GetInstance();

            // StyleGuard and StyleGuard dev share one key, Ralmevik uses TS4WE, and any other mode
            // falls back to the Pelrilor keys. Example: with IsPelrilorDevMode true the path is
            // Software\PelrilorDev\Settings.
            if (appManager.IsStyleGuardMode || appManager.IsStyleGuardDevMode)
            {
                pelrilorSettingsRegKeyPath = string.Format(PELRILOR_SETTINGS_REG_KEY_PATH_FORMAT, "StyleGuard");
            }
            else if (appManager.IsRalmevikMode)
            {
                pelrilorSettingsRegKeyPath = string.Format(PELRILOR_SETTINGS_REG_KEY_PATH_FORMAT, "TS4WE");
            }
            else
            {
                pelrilorSettingsRegKeyPath = string.Format(PELRILOR_SETTINGS_REG_KEY_PATH_FORMAT, appManager.IsPelrilorDevMode ? "PelrilorDev" : "Pelrilor");
            }

            // Init runs only from the static constructor, when settings is still null, so the
            // cache is built there.
            if (settings == null || !settings.Any())
            {
                settings = InitSettings();
            }
        }

        public static String GetServerAddress()
        {
            // Dev mode always uses the default server address, and so do the StyleGuard and
            // Ralmevik modes, whose settings come from the user's properties and hold no
            // ServerAddress.
            if (appManager.IsStyleGuardDevMode || !settings.ContainsKey(PELRILOR_SETTINGS_SERVER_ADDRESS_REG_KEY))
            {
                return GetDefaultServerAddress();
            }
            // In the Pelrilor editions this value comes from the registry. A newly created key
            // holds the default address, so both branches agree until someone changes that value.
            return settings[PELRILOR_SETTINGS_SERVER_ADDRESS_REG_KEY].ToString();
        }

        /// <summary>
        /// Recomputes the public flag from the cached state without reading storage, so call it
        /// after UserId and EmailAddress are set.
        /// </summary>
        public static void Set_IsUserLoggedIn()
        {
            // With Office sign-in active, the flag follows whether an access token exists, and the
            // cached user fields are ignored.
            if (OfficeAuthSession.IsEnabled)
            {
                isUserLoggedIn = OfficeAuthSession.HasAccessToken;
                return;
            }
            // In StyleGuard or Ralmevik modes, a user counts as logged in only when both
            // EmailAddress and UserId are set. In every other mode this method always clears the
            // flag.
            if (appManager.IsStyleGuardOrRalmevikMode() && EmailAddress != null && UserId != null)
            {
                isUserLoggedIn = true;
            }
            else
            {
                isUserLoggedIn = false;
            }
        }

        /// <summary>
        /// Opens the registry key, creating it if needed, in every mode. The key and its defaults
        /// therefore appear even in StyleGuard and Ralmevik modes.
        /// </summary>
        private static IDictionary<String, object> InitSettings()
        {
            return InitSettings(GetPelrilorSettingsKey());
        }

        /// <summary>
        /// Reads the saved user JSON from AppData\StyleGuard Pro\LoggedInUser, or from StyleGuard
        /// Dev in dev mode. Returns null when the file is missing.
        /// </summary>
        private static String GetUserInfoAsString()
        {
            string userPath = string.Empty;

            if (appManager.IsStyleGuardOrRalmevikMode())
            {
                string userSubFolder = appManager.IsStyleGuardDevMode
                    ? DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV
                    : STYLEGUARD_PRO_USERINFO_FOLDERNAME_ON_PROD;

                userPath = Path.Combine(GetAppDataFolder(), userSubFolder, PELRILOR_SETTINGS_LOGGED_IN_USER_REG_KEY);
            }

            // File.Exists returns false for the empty path, so modes outside StyleGuard and
            // Ralmevik get null without touching the disk.
            return File.Exists(userPath) ? File.ReadAllText(userPath) : null;
        }

        /// <summary>
        /// Opens the key writable. On first run it creates the key with the default ServerAddress,
        /// IsUserLoggedIn false and an empty LoggedInUser. The caller owns the returned key and
        /// must close it; InitSettings does this for every caller.
        /// </summary>
        private static RegistryKey GetPelrilorSettingsKey()
        {
            RegistryKey pelrilorSettingsKey = Registry.CurrentUser.OpenSubKey(pelrilorSettingsRegKeyPath, true);

            if (pelrilorSettingsKey == null)
            {
                pelrilorSettingsKey = Registry.CurrentUser.CreateSubKey(pelrilorSettingsRegKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                pelrilorSettingsKey.SetValue(PELRILOR_SETTINGS_SERVER_ADDRESS_REG_KEY, GetDefaultServerAddress());
                // RegistryKey.SetValue stores a bool, which is not one of its numeric or string
                // types, as its ToString text, so this value is the string False.
                pelrilorSettingsKey.SetValue(PELRILOR_SETTINGS_IS_USER_LOGGED_IN_REG_KEY, false);
                pelrilorSettingsKey.SetValue(PELRILOR_SETTINGS_LOGGED_IN_USER_REG_KEY, "");
            }

            return pelrilorSettingsKey;
        }

        /// <summary>
        /// In the Pelrilor editions, merges the key's values into the shared dictionary by value
        /// name. In StyleGuard and Ralmevik modes, replaces the dictionary with the cached user's
        /// public properties when a UserId is cached. Returns the shared dictionary, which is also
        /// stored in settings.
        /// </summary>
        private static IDictionary<String, Object> InitSettings(RegistryKey pelrilorSettingsKey)
        {
            if (settings == null)
            {
                settings = new Dictionary<String, Object>();
            }

            if (appManager.IsStyleGuardOrRalmevikMode())
            {
                // Without a cached UserId, settings is left as it is. At type setup LoggedInUser
                // is still null, so the cache starts empty in these modes and GetServerAddress
                // falls back to the default.
                if (LoggedInUser?.UserId != null)
                {
                    // Outside Office sign-in, GetLoggedInUser returns the cached user here.
                    // Reflection turns each public instance property into a name and value pair,
                    // for example UserId mapped to its value.
                    PelrilorLoggedInUser loggedInUserInfo = GetLoggedInUser();
                    settings = loggedInUserInfo.GetType()
                       .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                       .ToDictionary(prop => prop.Name, prop => prop.GetValue(loggedInUserInfo));
                }
            }
            else
            {
                // Each registry value is copied under its own name, overwriting any earlier entry
                // with that name.
                pelrilorSettingsKey.GetValueNames().ToList().ForEach(key =>
                {
                    // LoggedInUser is the only value that gets decoded. Non-empty data is read as
                    // UTF-8 JSON into a PelrilorLoggedInUser, the reverse of what SaveLoginDetails
                    // writes.
                    if (key == PELRILOR_SETTINGS_LOGGED_IN_USER_REG_KEY && pelrilorSettingsKey.GetValue(key).ToString() != "")
                    {
                        PelrilorLoggedInUser value = null;
                        try
                        {
                            // The cast assumes a binary registry value. The empty-string default
                            // written by GetPelrilorSettingsKey is excluded by the check above.
                            value = JsonConvert.DeserializeObject<PelrilorLoggedInUser>(Encoding.UTF8.GetString((byte[])pelrilorSettingsKey.GetValue(key)));
                        }
                        catch (JsonException ex)
                        {
                            logger.Warn("Unable to read the saved login details.", ex);
                        }
                        // When the JSON fails to parse, null is still stored under the key, so
                        // GetLoggedInUser then reports no user.
                        if (settings.ContainsKey(key))
                        {
                            settings[key] = value;
                        }
                        else
                        {
                            settings.Add(key, value);
                        }
                    }
                    else
                    {
                        if (settings.ContainsKey(key))
                        {
                            settings[key] = pelrilorSettingsKey.GetValue(key);
                        }
                        else
                        {
                            settings.Add(key, pelrilorSettingsKey.GetValue(key));
                        }
                    }
                });
            }
            // The key is released in every mode, including the ones that do not read it.
            pelrilorSettingsKey.Close();

            return settings;
        }


        #region GetDefaultServerAddress
        /// <summary>
        /// Picks the base URL by mode, checked in this order: Pelrilor dev, then StyleGuard or
        /// Ralmevik production, then StyleGuard dev, else Pelrilor production. It then appends the
        /// web client app name and a trailing slash.
        /// </summary>
        public static String GetDefaultServerAddress()
        {
            String url = appManager.IsPelrilorDevMode ? URLResource.PELRILOR_DEV_URL :
                         appManager.IsStyleGuardMode || appManager.IsRalmevikMode ? URLResource.STYLEGUARD_PROD_URL :
                         appManager.IsStyleGuardDevMode ? URLResource.STYLEGUARD_DEV_URL :
                         URLResource.PELRILOR_PROD_URL;

            return $"{url}{URLResource.WEB_CLIENT_APP_NAME}/";
        }

        /// <summary>
        /// Uses the same mode order as GetDefaultServerAddress but returns the bare base URL,
        /// without the app name or trailing slash.
        /// </summary>
        public static String GetBaseServerAddress()
        {
            return appManager.IsPelrilorDevMode ? URLResource.PELRILOR_DEV_URL :
                   appManager.IsStyleGuardMode || appManager.IsRalmevikMode ? URLResource.STYLEGUARD_PROD_URL :
                   appManager.IsStyleGuardDevMode ? URLResource.STYLEGUARD_DEV_URL :
                   URLResource.PELRILOR_PROD_URL;
        }
        #endregion

        /// <summary>
        /// Writes the user as UTF-8 JSON bytes under LoggedInUser as a binary value, sets
        /// IsUserLoggedIn, then reloads the cache from the same key, which InitSettings closes.
        /// Registry errors surface as exceptions; otherwise it returns true.
        /// </summary>
        public static Boolean SaveLoginDetails(PelrilorLoggedInUser pelrilorLoggedInUser)
        {
            byte[] userProperties = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pelrilorLoggedInUser));

            RegistryKey pelrilorSettingsKey = GetPelrilorSettingsKey();
            pelrilorSettingsKey.SetValue(PELRILOR_SETTINGS_LOGGED_IN_USER_REG_KEY, userProperties, RegistryValueKind.Binary);
            pelrilorSettingsKey.SetValue(PELRILOR_SETTINGS_IS_USER_LOGGED_IN_REG_KEY, true);
            // Reloading lets GetLoggedInUser and GetServerAddress see the new values at once. In
            // StyleGuard and Ralmevik modes this step reads no registry values.
            InitSettings(pelrilorSettingsKey);

            return true;
        }

        /// <summary>
        /// File-based login save for StyleGuard and Ralmevik. It writes the user JSON into the
        /// login folder, then reads the file back to refresh LoggedInUser. On any exception it logs
        /// and returns false.
        /// </summary>
        public static Boolean SaveLoginDetailsLocally(PelrilorLoggedInUser pelrilorLoggedInUser)
        {
            try
            {
                // Under Office sign-in nothing is written. Any earlier file identity is wiped, and
                // the call still reports success.
                if (OfficeAuthSession.IsEnabled)
                {
                    ClearPersistedOfficeIdentity();
                    return true;
                }

                savedBaseFolderPath = CreateBaseFolderLoginDetails();

                string jsonString = string.Empty;

                // When the user did not ask to be remembered, a new user is built from just
                // UserGuid and CanRememberMe, and that object is what gets serialized.
                if (pelrilorLoggedInUser.CanRememberMe)
                {
                    jsonString = JsonConvert.SerializeObject(pelrilorLoggedInUser);
                }
                else
                {
                    pelrilorLoggedInUser = new PelrilorLoggedInUser(pelrilorLoggedInUser.UserGuid, pelrilorLoggedInUser.CanRememberMe);
                    jsonString = JsonConvert.SerializeObject(pelrilorLoggedInUser);
                }

                // savedBaseFolderPath is null if the folder could not be made. Path.Combine then
                // throws, and the catch returns false.
                CreateUserDataFile(PELRILOR_SETTINGS_LOGGED_IN_USER_REG_KEY, jsonString, savedBaseFolderPath);

                // The cached user is reloaded from the file just written, so LoggedInUser matches
                // what is on disk. For an edition outside StyleGuard or Ralmevik, the path is
                // empty, the read yields null, and so does the cached user.
                string userInfoAsString = GetUserInfoAsString();
                LoggedInUser = userInfoAsString == null ? null : JsonConvert.DeserializeObject<PelrilorLoggedInUser>(userInfoAsString);

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the file at path\fileName, or truncates an existing one, and writes the text.
        /// </summary>
        private static void CreateUserDataFile(string fileName, string userData, string path)
        {
            string filePath = System.IO.Path.Combine(path, fileName);

            File.WriteAllText(filePath, userData);

        }

        /// <summary>
        /// Options folder: the AppData root joined with the per-application subfolder from
        /// GetSubFolders, created if missing. Returns null when AppData is missing or any step
        /// throws, after writing the reason to the console.
        /// </summary>
        private static string CreateBaseFolder()
        {
            try
            {
                string appDataPath = GetAppDataFolder();

                if (Directory.Exists(appDataPath))
                {
                    string subFolder = "";

                    // Outside StyleGuard or Ralmevik modes the subfolder is empty, so options go
                    // directly into the AppData root.
                    if (appManager.IsStyleGuardOrRalmevikMode())
                    {
                        // GetSubFolders can return null, for example for PowerPoint in Ralmevik
                        // mode. Path.Combine then throws, and the catch below turns that into a
                        // null result.
                        subFolder = GetSubFolders();
                    }

                    string newFolder = Path.Combine(appDataPath, subFolder);

                    if (!Directory.Exists(newFolder))
                    {
                        Directory.CreateDirectory(newFolder);
                    }

                    return newFolder;
                }
                else
                {
                    Console.WriteLine("The 'Roaming' directory does not exist.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Login folder: StyleGuard Dev for dev mode, StyleGuard Pro for StyleGuard and Ralmevik,
        /// else the AppData root itself. The dev check comes first so dev mode always gets the dev
        /// folder. There is no per-application subfolder, so Word, Outlook and PowerPoint share one
        /// login file.
        /// </summary>
        private static string CreateBaseFolderLoginDetails()
        {
            try
            {
                string appDataPath = GetAppDataFolder();

                if (Directory.Exists(appDataPath))
                {
                    string subFolder = "";

                    if (appManager.IsStyleGuardDevMode)
                        subFolder = DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV;
                    else if (appManager.IsStyleGuardOrRalmevikMode())
                        subFolder = STYLEGUARD_PRO_USERINFO_FOLDERNAME_ON_PROD;

                    string newFolder = Path.Combine(appDataPath, subFolder);
                    if (!Directory.Exists(newFolder))
                    {
                        Directory.CreateDirectory(newFolder);
                    }
                    return newFolder;
                }
                else
                {
                    Console.WriteLine("The 'Roaming' directory does not exist.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Maps the edition and the running Office host to a relative folder, testing the host
        /// object from ApplicationManager.CurrentApplication by interop type. Example: StyleGuard
        /// mode in Word gives StyleGuard Pro\Word.
        /// </summary>
        private static string GetSubFolders()
        {
            object application = ApplicationManager.CurrentApplication;

            if (appManager.IsStyleGuardMode)
            {
                if (application is Microsoft.Office.Interop.Word.Application)
                {
                    return STYLEGUARD_PRO_USERINFO_FOLDERNAME_ON_PROD_WORD;
                }
                else if (application is Microsoft.Office.Interop.Outlook.Application)
                {
                    return STYLEGUARD_PRO_USERINFO_FOLDERNAME_ON_PROD_OUTLOOK;
                }
                else if (application is Microsoft.Office.Interop.PowerPoint.Application)
                {
                    return STYLEGUARD_PRO_USERINFO_FOLDERNAME_ON_PROD_POWERPOINT;
                }
            }
            else if (appManager.IsStyleGuardDevMode)
            {
                if (application is Microsoft.Office.Interop.Word.Application)
                {
                    return DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV_WORD;
                }
                else if (application is Microsoft.Office.Interop.Outlook.Application)
                {
                    return DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV_OUTLOOK;
                }
                else if (application is Microsoft.Office.Interop.PowerPoint.Application)
                {
                    return DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV_POWERPOINT;
                }
            }
            else if(appManager.IsRalmevikMode)
            {
                if (application is Microsoft.Office.Interop.Word.Application)
                {
                    return RALMEVIK_USERINFO_FOLDERNAME_ON_PROD_WORD;
                }
                else if (application is Microsoft.Office.Interop.Outlook.Application)
                {
                    return RALMEVIK_USERINFO_FOLDERNAME_ON_PROD_OUTLOOK;
                }
            }
            // This returns null for an application not listed for the current edition, for example
            // PowerPoint in Ralmevik mode. Path.Combine then throws in ReadUserOptions.
            return null;
        }

        /// <summary>
        /// Under Office sign-in, clears stored identity and returns null. In StyleGuard and
        /// Ralmevik modes, lazily loads the user file into the cached fields and sets
        /// isUserLoggedIn when user, id and email are all present. In other editions it reads the
        /// settings cache.
        /// </summary>
        public static PelrilorLoggedInUser GetLoggedInUser()
        {
            if (OfficeAuthSession.IsEnabled)
            {
                ClearPersistedOfficeIdentity();
                return null;
            }

            if (settings == null)
            {
                settings = new Dictionary<String, Object>();
            }

            if (appManager.IsStyleGuardOrRalmevikMode())
            {
                // The file is read only when no user is cached, so a user set through LoggedInUser
                // takes precedence over the file until it is cleared.
                if (LoggedInUser == null)
                {
                    string userInfoAsString = GetUserInfoAsString();

                    if (userInfoAsString != null)
                    {
                        LoggedInUser = JsonConvert.DeserializeObject<PelrilorLoggedInUser>(userInfoAsString);
                        // Copying the id and email here is what lets Set_IsUserLoggedIn and the
                        // check below see a logged-in user.
                        UserId = LoggedInUser.UserId;
                        EmailAddress = LoggedInUser.EmailAddress;
                    }
                }
                // This branch only ever sets the flag; it never clears it.
                if (LoggedInUser != null && UserId != null && EmailAddress != null)
                {
                    isUserLoggedIn = true;
                }
                return LoggedInUser;
            }
            else
            {
                // In the other editions an absent value (after ClearLoginDetails) or the empty
                // string of a newly created registry key means no user.
                return settings.TryGetValue(PELRILOR_SETTINGS_LOGGED_IN_USER_REG_KEY, out object user) ? user as PelrilorLoggedInUser : null;
            }
        }

        /// <summary>
        /// Logs out through the same storage the edition uses. That is the file and the cached
        /// fields in StyleGuard and Ralmevik modes, or the registry value plus the cache in the
        /// other editions.
        /// </summary>
        public static void ClearLoginDetails()
        {
            if (OfficeAuthSession.IsEnabled)
            {
                ClearPersistedOfficeIdentity();
                return;
            }

            if (appManager.IsStyleGuardOrRalmevikMode())
            {
                // CreateBaseFolderLoginDetails returns the folder that SaveLoginDetailsLocally
                // wrote to, creating it if absent. DeleteUserDataFile skips a missing file.
                DeleteUserDataFile(PELRILOR_SETTINGS_LOGGED_IN_USER_REG_KEY, CreateBaseFolderLoginDetails());
                LastName = null;
                FirstName = null;
                EmailAddress = null;
                UserId = null;
                LoggedInUser = null;
            }
            else
            {
                RegistryKey pelrilorSettingsKey = GetPelrilorSettingsKey();
                // With throwOnMissingValue false, a repeated logout does nothing instead of
                // throwing.
                pelrilorSettingsKey.DeleteValue(PELRILOR_SETTINGS_LOGGED_IN_USER_REG_KEY, false);
                pelrilorSettingsKey.SetValue(PELRILOR_SETTINGS_IS_USER_LOGGED_IN_REG_KEY, false);
                // InitSettings only adds and updates entries, so the deleted user is dropped here.
                settings?.Remove(PELRILOR_SETTINGS_LOGGED_IN_USER_REG_KEY);
                InitSettings(pelrilorSettingsKey);
            }
        }

        /// <summary>
        /// Removes every file-based identity for the current host across the production, dev and
        /// legacy dev folders, both in each folder and in its host subfolder. It then resets all
        /// cached user fields and the saved user GUID setting. Does nothing when no Word, Outlook
        /// or PowerPoint host is detected.
        /// </summary>
        internal static void ClearPersistedOfficeIdentity()
        {
            if (!appManager.IsWordApplication && !appManager.IsOutlookApplication && !appManager.IsPowerPointApplication)
            {
                return;
            }

            string appDataPath = GetAppDataFolder();
            // Outlook is tested before PowerPoint, and Word is the fallback. Example: in
            // PowerPoint the six paths include StyleGuard Pro\PowerPoint\LoggedInUser.
            string appFolder = appManager.IsOutlookApplication ? "Outlook" :
                appManager.IsPowerPointApplication ? "PowerPoint" : "Word";

            foreach (string basePath in new[]
            {
                STYLEGUARD_PRO_USERINFO_FOLDERNAME_ON_PROD,
                Path.Combine(STYLEGUARD_PRO_USERINFO_FOLDERNAME_ON_PROD, appFolder),
                DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV,
                Path.Combine(DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV, appFolder),
                LEGACY_DEV_STYLEGUARD_USERINFO_FOLDER_PREFIX,
                Path.Combine(LEGACY_DEV_STYLEGUARD_USERINFO_FOLDER_PREFIX, appFolder)
            })
            {
                string userFilePath = Path.Combine(appDataPath, basePath, PELRILOR_SETTINGS_LOGGED_IN_USER_REG_KEY);

                // Each delete has its own try, so one file that cannot be removed does not stop
                // the others.
                try
                {
                    if (File.Exists(userFilePath))
                    {
                        File.Delete(userFilePath);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn($"Unable to remove legacy {appFolder} identity data.", ex);
                }
            }

            UserId = null;
            EmailAddress = null;
            FirstName = null;
            LastName = null;
            LoggedInUser = null;
            isUserLoggedIn = false;

            // Saving only when the GUID is non-empty avoids writing the settings store on every
            // call.
            try
            {
                if (!string.IsNullOrEmpty(Settings.Default.userGuid))
                {
                    Settings.Default.userGuid = string.Empty;
                    Settings.Default.Save();
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to remove the legacy Word user GUID setting.", ex);
            }
        }

        /// <summary>
        /// Missing files are skipped, so calling this twice has the same effect as calling it once.
        /// </summary>
        private static void DeleteUserDataFile(string fileName, string path)
        {
            string filePath = Path.Combine(path, fileName);

            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
        }

        /// <summary>
        /// Returns the current user's roaming AppData folder. All login, options and dev log paths
        /// are built on it.
        /// </summary>
        private static string GetAppDataFolder()
        {
            return string.Format(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        /// <summary>
        /// Points a log4net file appender at AppData\StyleGuard
        /// Dev\officeAppFolder\Logs\logFileName and creates that directory. Does nothing when the
        /// config is null or has no appender/file element.
        /// </summary>
        public static void ConfigureDevLogFile(XmlElement loggerConfig, string officeAppFolder, string logFileName)
        {
            if (!(loggerConfig?.SelectSingleNode("appender/file") is XmlElement fileAppenderElement))
            {
                return;
            }

            string logDirectory = Path.Combine(GetAppDataFolder(), DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV, officeAppFolder, "Logs");
            Directory.CreateDirectory(logDirectory);

            string logFilePath = Path.Combine(logDirectory, logFileName);
            fileAppenderElement.SetAttribute("value", logFilePath);
        }

        /// <summary>
        /// Writes the cached options to the options file, building defaults when none are cached.
        /// On any failure, including a null folder, it logs and returns false.
        /// </summary>
        public static Boolean SaveUserOptionsLocally()
        {
            try
            {
                savedBaseFolderPath = CreateBaseFolder();

                bool extendedProofing;
                bool isExtendedProofingUserSet;

                // Without cached options, extended proofing defaults to on only when every profile
                // is English, and it is marked as not chosen by the user. Cached options keep
                // their own values.
                if (savedUserOptions == null)
                {
                    extendedProofing = AreAllProfilesEnglish();
                    isExtendedProofingUserSet = false;
                }
                else
                {
                    extendedProofing = savedUserOptions.ExtendedProofing;
                    isExtendedProofingUserSet = savedUserOptions.IsExtendedProofingUserSet;
                }

                if (savedUserOptions == null)
                {
                    // New defaults use an empty profile id when none is selected and the current
                    // ribbon enable state; the extended proofing value is applied again below.
                    savedUserOptions = new UserOptions(ProofingRestAPI.ProfileId ?? "", true, true, true, true, Ribbon.IsAddinEnabled, false, extendedProofing);
                }

                savedUserOptions.ExtendedProofing = extendedProofing;
                savedUserOptions.IsExtendedProofingUserSet = isExtendedProofingUserSet;
                // IsAddinEnabled is refreshed from the ribbon on every save, so the file records
                // the current state.
                savedUserOptions.IsAddinEnabled = Ribbon.IsAddinEnabled;

                string jsonString = JsonConvert.SerializeObject(savedUserOptions);
                CreateUserDataFile(PELRILOR_OPTIONS_SAVED_REG_KEY, jsonString, savedBaseFolderPath);

                return true;
            }
            catch (Exception ex)
            {
                logger.Error("SaveUserOptionsLocally", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs only in StyleGuard and Ralmevik modes. Reads AppData\host subfolder\SavedOptions,
        /// migrating from the legacy dev folder first, and applies the saved add-in enable state to
        /// the ribbon. Returns null when there is no file, the file is empty or it holds no object.
        /// </summary>
        public static async Task<UserOptions> ReadUserOptions()
        {
            if (!appManager.IsStyleGuardOrRalmevikMode())
                return null;

            string optionsFilePath = Path.Combine(
                GetAppDataFolder(),
                GetSubFolders(),
                PELRILOR_OPTIONS_SAVED_REG_KEY
            );

            // The Replace below turns StyleGuard Dev\Word into StyleGuard Pro Dev\Word. The copy
            // happens only when the new file is absent, so File.Copy never meets an existing
            // target.
            if (!File.Exists(optionsFilePath) && appManager.IsStyleGuardDevMode)
            {
                // Copy the options file over from the legacy dev AppData folder
                string legacyPath = Path.Combine(
                    GetAppDataFolder(),
                    GetSubFolders().Replace(
                        DEV_STYLEGUARD_USERINFO_FOLDERNAME_ON_DEV,
                        LEGACY_DEV_STYLEGUARD_USERINFO_FOLDER_PREFIX
                    ),
                    PELRILOR_OPTIONS_SAVED_REG_KEY
                );

                if (File.Exists(legacyPath))
                {
                    // On first run the target folder may not exist yet, so it is created before
                    // the copy.
                    Directory.CreateDirectory(Path.GetDirectoryName(optionsFilePath));
                    File.Copy(legacyPath, optionsFilePath);
                }
            }

            // The call returns null even after the defaults are written; SavedUserOptions holds
            // those defaults.
            if (!File.Exists(optionsFilePath))
            {
                // No saved options yet: persist the current defaults (English-first extended proofing when all profiles are English).
                SaveUserOptionsLocally();
                return null;
            }

            string jsonString;
            // ConfigureAwait(false) lets the rest of the method continue without returning to the
            // caller's context.
            using (StreamReader reader = new StreamReader(optionsFilePath))
            {
                jsonString = await reader.ReadToEndAsync().ConfigureAwait(false);
            }

            if (string.IsNullOrEmpty(jsonString))
                return null;

            // The setter replaces the cached options, so later calls to SaveUserOptionsLocally
            // write these values back.
            SavedUserOptions = JsonConvert.DeserializeObject<UserOptions>(jsonString);
            if (SavedUserOptions == null)
                return null;

            Ribbon.IsAddinEnabled = SavedUserOptions.IsAddinEnabled;

            // Under Office sign-in the loaded options are written back at once, which also records
            // the IsAddinEnabled value just applied to the ribbon.
            if (OfficeAuthSession.IsEnabled)
            {
                SaveUserOptionsLocally();
            }

            return SavedUserOptions;
        }

        /// <summary>
        /// Opens the URL through the shell with UseShellExecute; failures are only logged.
        /// </summary>
        public static void RedirectToURL(string url)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
            }
        }

        # region CulureInfo
        /// <summary>
        /// Reads the Word host language as an LCID and converts it to a culture name, for example
        /// 1033 to en-US. The cast requires the current application to be Word.
        /// </summary>
        public static string GetWordApplicationLanguageCultureInfo()
        {
            var culture = new System.Globalization.CultureInfo((int)((Microsoft.Office.Interop.Word._Application)appManager.GetApplication()).Language);
            return culture.Name;
        }

        /// <summary>
        /// Uses the Office UI language ID rather than the document language. The PowerPoint version
        /// below makes the same call.
        /// </summary>
        public static string GetOutlookApplicationLanguageCultureInfo()
        {
            var culture = new System.Globalization.CultureInfo((int)appManager.GetApplication().LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI));
            return culture.Name;
        }

        public static string GetPowerPointApplicationLanguageCultureInfo()
        {
            var culture = new System.Globalization.CultureInfo((int)appManager.GetApplication().LanguageSettings.get_LanguageID(Microsoft.Office.Core.MsoAppLanguageID.msoLanguageIDUI));
            return culture.Name;
        }
        # endregion
        /// <summary>
        /// Splits str on the character whose code is 32002. Empty pieces between adjacent
        /// delimiters are kept, but a trailing empty piece is dropped. Example: a, delimiter,
        /// delimiter, b gives [a, "", b]; a followed by one delimiter gives [a]; an empty string
        /// gives an empty list.
        /// </summary>
        public static List<String> GetStringArrayFromResponse(String str)
        {
            List<string> result = new List<string>();

            int delimiter = 32002;
            StringBuilder currentString = new StringBuilder();

            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];

                if (c == delimiter)
                {
                    result.Add(currentString.ToString());
                    currentString.Length = 0;
                }
                else
                {
                    currentString.Append(c);
                }
            }

            if (currentString.Length > 0)
            {
                result.Add(currentString.ToString());
            }

            return result;
        }

        /// <summary>
        /// Appends one line, text and text2 joined by " &amp;&amp; ", to AppData\StyleGuard
        /// Logs\logs.txt. A null text2 leaves nothing after the separator. Errors go only to the
        /// console.
        /// </summary>
        public static void WriteLogs(string text, string text2 = null)
        {
            try
            {
                string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StyleGuard Logs");
                string filePath = Path.Combine(folderPath, "logs.txt");

                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                using (StreamWriter writer = new StreamWriter(filePath, true))
                {
                    writer.WriteLine(text + " && " + text2);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing to file: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the flag for a user-facing error message and raises the event that opens the custom
        /// task pane.
        /// </summary>
        public static void HandleServiceRequestFailure()
        {
            UserErrorMessageUtils.showErrorUserMessage = true;
            RibbonEventManager.RaiseOpenCustomTaskPaneEvent(true);
        }

        #region Find display type

        /// <summary>
        /// Gets display type acc to width and height of the primary screen.
        /// </summary>
        public static async Task GetDisplayType()
        {
            var primaryScreen = Screen.PrimaryScreen;
            int width = primaryScreen.Bounds.Width;
            int height = primaryScreen.Bounds.Height;

            // The result is stored on the ribbon rather than returned.
            Ribbon.displayType = await GetResolutionType(width, height);
        }

        /// <summary>
        /// Returns display type based on width and height.
        /// </summary>
        private static async Task<string> GetResolutionType(int width, int height)
        {
            // Both dimensions must reach a threshold. Example: 3840x2160 gives "64", 2560x1440
            // gives "48", 3840x1600 also gives "48", and any smaller screen, including 1920x1080,
            // gives "32".
            string type = string.Empty;
            if (width >= 3840 && height >= 2160)
                type = "64";
            else if (width >= 2560 && height >= 1440)
                type = "48";
            else if (width >= 1920 && height >= 1080)
                type = "32";
            else if (width >= 1280 && height >= 720)
                type = "32";
            else
                type = "32";

            // Task.FromResult returns an already completed task, so this await finishes
            // synchronously.
            return await Task.FromResult(type);
        }

        /// <summary>
        /// Maps Ribbon.screenWidth to a width: 2880 and up gives 520, 1920 to 2879 gives 400, and
        /// anything smaller gives 300.
        /// </summary>
        public static int GetScreenWidth()
        {
            int screenWidth = Ribbon.screenWidth;
            if (screenWidth >= 2880)
            {
                return 520;
            }
            else if (screenWidth >= 1920)
            {
                return 400;
            }
            return 300;
        }

        /// <summary>
        /// Returns 250 for screen widths of 2560 or more, else 100.
        /// </summary>
        public static int GetWebBrowserZoom()
        {
            return Ribbon.screenWidth >= 2560 ? 250 : 100;
        }
        #endregion
        #region Find Underlined Blocks
        /// <summary>
        /// Counts findings for the active editor. A Word document counts findings with a Word range
        /// in the shared findings list; a PowerPoint presentation counts underlined character runs
        /// on all slides. Any other editor object, or null, gives 0.
        /// </summary>
        public static int FindUnderlinedBlockCount()
        {
            int blockCount = 0;
            object documentInstance = appManager.GetEditorObject(null);
            if (documentInstance is Microsoft.Office.Interop.Word.Document)
            {
                blockCount = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Where(i => i.WordRange != null).Count();
            }
            else if (documentInstance is Microsoft.Office.Interop.PowerPoint.Presentation presentation)
            {
                blockCount = CountUnderlinedRangesInPresentation(presentation);
            }
            return blockCount;
        }

        /// <summary>
        /// Returns the 1-based position of response among findings ordered by their start in the
        /// document, plus the total. Off the UI thread it hands the work to
        /// UIThreadInvoker.RunOnUIThread; result starts as (0, 0) and is returned after that call.
        /// </summary>
        public static (int blockIndex, int totalBlocks) CountUnderlinedBlocksInDocument(ReConstructedApiResponse response)
        {
            if (UIThreadInvoker.IsInitialized && !UIThreadInvoker.IsOnUIThread)
            {
                var result = (0, 0);
                UIThreadInvoker.RunOnUIThread(() => result = CountUnderlinedBlocksInDocument(response));
                return result;
            }

            try
            {
                List<ReConstructedApiResponse> findings = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();
                List<Tuple<ReConstructedApiResponse, int>> findingStarts = new List<Tuple<ReConstructedApiResponse, int>>();

                // ToList copies the list, so the loop works on a snapshot. A finding whose range
                // throws COMException when read is left out.
                foreach (var finding in findings.ToList())
                {
                    try
                    {
                        if (finding?.WordRange != null)
                        {
                            findingStarts.Add(Tuple.Create(finding, finding.WordRange.Start));
                        }
                    }
                    catch (COMException)
                    {
                    }
                }

                // Example: starts 50, 10 and 30 with response at 30 order as 10, 30, 50, so its
                // index is 1 and blockIndex is 2. A response not in the list gives -1 + 1 = 0.
                int blockIndex = (findingStarts
                    .OrderBy(i => i.Item2)
                    .Select((item, index) => new { item, index })
                    .FirstOrDefault(x => x.item.Item1 == response)?.index ?? -1) + 1;

                // In PowerPoint the total counts every finding, including those without a Word
                // range. Elsewhere it counts only the ranged findings collected above.
                int totalBlocks = appManager.IsPowerPointApplication ? findings.Count : findingStarts.Count;

                return (blockIndex, totalBlocks);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in CountUnderlinedBlocksInDocument: " + ex);
                return (0, 0);
            }
        }

        /// <summary>
        /// Counts maximal runs of underlined characters, one per run, in the text of every shape on
        /// every slide. Example: underlining characters 1 to 3 and 6 of abcdefg gives 2. The flag
        /// restarts false for each shape, so a run never spans two shapes.
        /// </summary>
        private static int CountUnderlinedRangesInPresentation(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
        {
            int blockCount = 0;

            foreach (Slide slide in presentation.Slides)
            {
                foreach (Shape shape in slide.Shapes)
                {
                    if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        var textRange = shape.TextFrame.TextRange;
                        int length = textRange.Text.Length;
                        bool isInUnderlinedBlock = false;
                        for (int i = 1; i <= length; i++)
                        {
                            var character = textRange.Characters(i, 1);
                            if (character.Font.Underline == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                if (!isInUnderlinedBlock)
                                {
                                    blockCount++;
                                    isInUnderlinedBlock = true;
                                }
                            }
                            else
                            {
                                isInUnderlinedBlock = false;
                            }
                        }
                    }
                }
            }
            return blockCount;
        }

        /// <summary>
        /// This is the only instance method. It returns 0 unless the mail is HTML or rich text and
        /// its inspector exposes a Word document. The count then comes from the shared findings
        /// list, not from the mail's own text.
        /// </summary>
        public int CountUnderlinedRangesInMailItem(MailItem mail)
        {
            if (mail.BodyFormat != OlBodyFormat.olFormatHTML && mail.BodyFormat != OlBodyFormat.olFormatRichText)
            {
                return 0;
            }

            if (!(mail.GetInspector.WordEditor is Microsoft.Office.Interop.Word.Document))
            {
                return 0;
            }
            return HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Where(i => i.WordRange != null).Count();
        }
        #endregion

        #region Extended proofing preference

        // True when the selected profile carries an English language code (e.g. en-US).
        internal static bool IsSelectedProfileEnglish()
        {
            // Null or empty codes count as not English. The prefix test ignores case, so EN-gb
            // passes, as does any code starting with en.
            return !string.IsNullOrEmpty(ProofingRestAPI.ProfileLangCode)
                   && ProofingRestAPI.ProfileLangCode.StartsWith("en", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists the distinct, trimmed language codes of real profile entries: not separators or
        /// connection items, and with both id and code set. Returns null when the menu is not
        /// loaded. Distinct compares case-sensitively, so en-US and en-us are both kept.
        /// </summary>
        internal static IList<string> GetAllProfileLangCodes()
        {
            var menuItems = ProofingService.MenuItems;
            if (menuItems == null) return null;
            return menuItems
                .Where(m => !m.IsSeparator && !m.IsConnectionMenu
                            && !string.IsNullOrEmpty(m.ProfileId)
                            && !string.IsNullOrEmpty(m.ProfileLangCode))
                .Select(m => m.ProfileLangCode.Trim())
                .Distinct()
                .ToList();
        }

        // True when every profile in the list carries an English language code.
        // Returns false if the list is empty or null (safe default → disabled).
        internal static bool AreAllProfilesEnglish()
        {
            var codes = GetAllProfileLangCodes();
            if (codes == null || codes.Count == 0) return false;
            // Example: en-US and en-GB give true, while en-US and de-DE give false.
            return codes.All(code => code.StartsWith("en", StringComparison.OrdinalIgnoreCase));
        }

        // True when the saved ExtendedProofing preference is on.
        internal static bool ShouldUseExtendedProofing()
        {
            return SavedUserOptions?.ExtendedProofing ?? false;
        }

        // Enforces the English-only rule: if the selected profile is not English and extended proofing is on,
        // turn it off and persist.
        internal static void EnforceExtendedProofingRules()
        {
            // With no options cached, SaveUserOptionsLocally creates them with the English-first
            // default and the method stops. The non-English rule applies only to options that
            // already exist.
            if (SavedUserOptions == null)
            {
                SaveUserOptionsLocally();
                return;
            }

            if (!IsSelectedProfileEnglish() && SavedUserOptions.ExtendedProofing)
            {
                SavedUserOptions.ExtendedProofing = false;
                SaveUserOptionsLocally();
            }
        }

        // Adopts the English-first default (enabled only when every profile is English)
        // unless the user has set the preference.
        internal static void ReEvaluateExtendedProofingAfterLogin()
        {
            if (SavedUserOptions == null)
            {
                SaveUserOptionsLocally();
            }

            var menuItems = ProofingService.MenuItems;
            // Without a loaded profile menu there is nothing to judge, so the stored value is
            // kept.
            if (menuItems == null || menuItems.Count == 0)
            {
                return;
            }

            bool englishFirstEligible = AreAllProfilesEnglish();
            // A preference the user set is never overridden. Otherwise the value is synced and
            // saved only when it changes.
            if (!SavedUserOptions.IsExtendedProofingUserSet)
            {
                if (SavedUserOptions.ExtendedProofing != englishFirstEligible)
                {
                    SavedUserOptions.ExtendedProofing = englishFirstEligible;
                    SaveUserOptionsLocally();
                }
            }
        }

        /// <summary>
        /// Checks options about to be saved and clears ExtendedProofing when the selected profile
        /// is not English. Returns true only when it changed the value. The object is changed in
        /// place, and nothing is written to disk here.
        /// </summary>
        internal static bool EnforceExtendedProofingOnSave(UserOptions options)
        {
            bool selectedProfileIsEnglish = !string.IsNullOrWhiteSpace(ProofingRestAPI.ProfileLangCode)
                && ProofingRestAPI.ProfileLangCode.StartsWith("en", StringComparison.OrdinalIgnoreCase);
            if (!selectedProfileIsEnglish && options.ExtendedProofing)
            {
                options.ExtendedProofing = false;
                return true;
            }
            return false;
        }

        #endregion
    }
}
