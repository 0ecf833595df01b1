/*
 * Builds the request data that the Office add-in sends to its REST services. The login fields come
 * back as key/value pairs, and the text analysis, status, add-to-dictionary and auto-logon
 * parameters come back as query strings. Dictionary entries are built as JSON bodies. The login,
 * analysis, status, dictionary and auto-logon builders read OfficeAuthSession.IsEnabled first.
 * When it is set, they leave out the stored user id or guid and send isTokenBasedAuth "true"
 * instead. Every public method catches any exception, logs it and returns null, so callers must
 * handle null.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ralmevik.Core.Login.APIParameterProperties;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Properties;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIRequestProperties;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.Utils;

namespace Ralmevik.Core.Login
{
    public class ApiParametersMapper
    {
        /// <summary>
        /// Event logger.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(ApiParametersMapper));

        /// <summary>
        /// Builds the login DTO and flattens it into form pairs. In token mode it then replaces the
        /// user-guid pair with an isTokenBasedAuth flag.
        /// </summary>
        public static List<KeyValuePair<string, string>> MappingLoginParams(ApplicationManager appManager, dynamic app, string uName, string password, bool rememberMe)
        {
            try
            {
                // The flag is read once and passed down, so the DTO and the pair post-processing
                // below always agree on the mode, even if the session flag changes mid-call.
                bool tokenOfficeLogin = OfficeAuthSession.IsEnabled;
                LoginApiParams dto = CreateLoginParams(appManager, app, uName, password, rememberMe, tokenOfficeLogin);
                var result = ConvertDtoToKeyValuePairs(dto);
                if (tokenOfficeLogin)
                {
                    // Matches by the literal key "userGuid". It only removes the pair if the
                    // UserGuid property's JSON name, or else its property name, is exactly that.
                    // The converter keeps null values as empty strings, so the pair would
                    // otherwise still be sent.
                    result.RemoveAll(item => item.Key == "userGuid");
                    result.Add(new KeyValuePair<string, string>("isTokenBasedAuth", "true"));
                }
                return result;
            }
            catch (Exception e)
            {
                // Logs the failing method as "ApiParametersMapper.MappingLoginParams()" together
                // with the exception. The same pattern is used in every catch below.
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                return null;
            }
        }

        /// <summary>
        /// Fills LoginApiParams from the caller's input, the environment, the ApplicationManager
        /// and the static settings stores.
        /// </summary>
        private static LoginApiParams CreateLoginParams(ApplicationManager appManager, dynamic app, string uName, string password, bool rememberMe, bool tokenOfficeLogin)
        {
            // In the classic mode, a user guid is created once and persisted to the user settings
            // before the DTO is built. Later logins find it non-empty and do not generate a new
            // one. Token mode never creates one.
            if (!tokenOfficeLogin && string.IsNullOrEmpty(Settings.Default.userGuid))
            {
                Settings.Default.userGuid = RalmevikUsernameUtils.GetBase64Guid();
                Settings.Default.Save();
            }

            // In classic mode, EmailAddress falls back from uName to the stored settings address
            // and then to the logged-in user's address. Token mode uses uName alone, even if it is
            // null. RememberMe uses the caller's flag only in token mode or when no user is logged
            // in. Otherwise the logged-in user's CanRememberMe wins; for example, rememberMe=true
            // with CanRememberMe=false sends false.
            var dto = new LoginApiParams
            {
                PlatformName = WindowsInfoHelper.GetFullWindowsName(),
                PlatformVersion = Environment.OSVersion.Version.ToString(),
                PlatformComputerName = Environment.MachineName,
                ParentAppId = appManager.GetParentAppId(),
                ParentAppVersion = appManager.GetApplication().Version,
                ExtensionName = appManager.GetExtensionName(),
                ExtensionVersion = appManager.GetExtensionVersion(),
                ParentAppName = app.Name,
                LangCode = appManager.GetLangaugeCode(),
                PlatformId = 1,
                EmailAddress = !tokenOfficeLogin
                    ? uName ?? PelrilorSettingsUtils.EmailAddress ?? PelrilorSettingsUtils.LoggedInUser?.EmailAddress
                    : uName,
                RememberMe = tokenOfficeLogin || PelrilorSettingsUtils.LoggedInUser == null
                    ? rememberMe
                    : PelrilorSettingsUtils.LoggedInUser.CanRememberMe,
                UserGuid = tokenOfficeLogin ? null : RalmevikUsernameUtils.GetUserGuid(),
                ParentAppUserName = "",
                ClientFrameworkName = "",
                ClientFrameworkVersion = "",
                Password = password,
                DocumentName = appManager.GetEditorName()
            };

            return dto;
        }

        /// <summary>
        /// Reflects over the public instance properties of the runtime type of dto and yields one
        /// pair per property. Returns null if any getter or attribute lookup throws.
        /// </summary>
        private static List<KeyValuePair<string, string>> ConvertDtoToKeyValuePairs<T>(T dto)
        {
            try
            {
                return dto.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Select(prop =>
                    {
                        // The key is the JsonProperty name when the attribute gives one. Otherwise
                        // it is the C# property name, so renaming a property without the attribute
                        // changes the wire key.
                        string key = prop.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName ?? prop.Name;

                        object value = prop.GetValue(dto);
                        string stringValue;

                        // Only the pair keyed "rememberMe" is lowered: True becomes "true". Any
                        // other bool property keeps .NET's capitalised "True"/"False".
                        if (key == "rememberMe" && value is bool boolVal)
                        {
                            stringValue = boolVal.ToString().ToLowerInvariant();
                        }
                        else
                        {
                            // A null value becomes an empty string rather than dropping the pair.
                            // For example, a null UserGuid still produces a key with value "".
                            stringValue = value?.ToString() ?? string.Empty;
                        }

                        return new KeyValuePair<string, string>(key, stringValue);
                    }).ToList();
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                return null;
            }
        }

        /// <summary>
        /// Builds the text-analysis query. The dictionary id and language come from the selected
        /// profile rather than from the application's language.
        /// </summary>
        public static string MappingAnaliseTextParams(ApplicationManager appManager, dynamic app, string profileId, string profileLangCode)
        {
            try
            {
                bool tokenOfficeLogin = OfficeAuthSession.IsEnabled;
                // In token mode UserId is null and IsTokenBasedAuth is "true". In classic mode it
                // is the reverse, with UserId taken from the stored settings.
                var analyseTextApiParams = new AnalyseTextApiParams
                {
                    DictionaryId = profileId,
                    UserId = tokenOfficeLogin ? null : PelrilorSettingsUtils.UserId,
                    IsTokenBasedAuth = tokenOfficeLogin ? "true" : null,
                    ParentAppId = appManager.GetParentAppId(),
                    ParentAppVersion = appManager.GetApplication().Version,
                    PlatformId = 1,
                    LangCode = profileLangCode,
                    ExtensionVersion = appManager.GetExtensionVersion(),
                    PlatformVersion = Environment.OSVersion.Version.ToString()
                };

                return analyseTextApiParams.ToQueryString();
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                return null;
            }
        }

        /// <summary>
        /// Builds the status-check query. It carries both the numeric OS version and the full OS
        /// version string.
        /// </summary>
        public static string MappingStatusParams(ApplicationManager appManager, dynamic app, string profileLangCode)
        {
            try
            {
                bool tokenOfficeLogin = OfficeAuthSession.IsEnabled;
                // LicenseKey is a freshly generated GUID, so its value differs on every call.
                var apiParams = new StatusApiParams
                {
                    UserId = tokenOfficeLogin ? null : PelrilorSettingsUtils.UserId,
                    IsTokenBasedAuth = tokenOfficeLogin ? "true" : null,
                    ParentAppId = appManager.GetParentAppId(),
                    ParentAppVersion = appManager.GetApplication().Version,
                    PlatformId = 1,
                    LicenseKey = Guid.NewGuid().ToString(),
                    LangCode = profileLangCode,
                    ExtensionVersion = appManager.GetExtensionVersion(),
                    PlatformVersion = Environment.OSVersion.Version.ToString(),
                    OSInfo = Environment.OSVersion.VersionString
                };

                return apiParams.ToQueryString();
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                return null;
            }
        }

        /// <summary>
        /// Builds the add-to-dictionary query. Unlike the other builders, it takes its language
        /// from ProofingRestAPI.ProfileLangCode rather than from a parameter, and it sends an empty
        /// LicenseKey.
        /// </summary>
        public static string MappingAddTiDictionaryAPIParams(ApplicationManager appManager, dynamic app)
        {
            try
            {
                bool tokenOfficeLogin = OfficeAuthSession.IsEnabled;
                var addToDictionaryApiParams = new AddToDictionaryApiParams
                {
                    UserId = tokenOfficeLogin ? null : PelrilorSettingsUtils.UserId,
                    IsTokenBasedAuth = tokenOfficeLogin ? "true" : null,
                    PlatformId = 1,
                    PlatformName = WindowsInfoHelper.GetFullWindowsName(),
                    PlatformVersion = Environment.OSVersion.Version.ToString(),
                    PlatformComputerName = Environment.MachineName,
                    ParentAppName = app.Name,
                    ParentAppId = appManager.GetParentAppId(),
                    LicenseKey = "",
                    ParentAppVersion = appManager.GetApplication().Version,
                    ExtensionName = appManager.GetExtensionName(),
                    ExtensionVersion = appManager.GetExtensionVersion(),
                    LangCode = ProofingRestAPI.ProfileLangCode
                };

                return addToDictionaryApiParams.ToQueryString();
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                return null;
            }
        }

        /// <summary>
        /// Finds the API response for the given Word range and serializes its text as a dictionary
        /// entry. It returns null when no response can be found.
        /// </summary>
        public static string MappingAddToDictionary_ToBeAddedItem(Microsoft.Office.Interop.Word.Range range, ApplicationManager appManager)
        {
            try
            {
                var globalResponses = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();
                // The first stored response whose range IsSelectionMatch accepts is used. If none
                // matches, it falls back to the response item last kept by the context menu.
                ReConstructedApiResponse matchingAPIResponse = globalResponses.FirstOrDefault(x => appManager.IsSelectionMatch(x, range));
                if (matchingAPIResponse == null)
                {
                    matchingAPIResponse = ContextMenuFunctions.responseItem;
                }
                if (matchingAPIResponse != null)
                {
                    // Selects the matched range in the document, which moves the user's selection.
                    // The text is then read from that stored range, not from the range passed in.
                    matchingAPIResponse.WordRange.Select();
                    string wordRangeText = matchingAPIResponse.WordRange.Text;

                    // The entry puts the word in replace and leaves search null and comment empty.
                    var addToDictionaryData = new AddToDictionaryData()
                    {
                        search = null,
                        replace = wordRangeText,
                        comment = ""
                    };
                    return JsonConvert.SerializeObject(addToDictionaryData);
                }
                return null;
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                return null;
            }
        }

        /// <summary>
        /// PowerPoint variant: it takes the text directly instead of looking up a Word range. A
        /// null or empty text returns null without serializing anything.
        /// </summary>
        public static string MappingAddToDictionary_ToBeAddedItem_PPT(string replaceText)
        {
            try
            {
                if (string.IsNullOrEmpty(replaceText))
                {
                    return null;
                }
                var addToDictionaryData = new AddToDictionaryData
                {
                    search = null,
                    replace = replaceText,
                    comment = ""
                };
                return JsonConvert.SerializeObject(addToDictionaryData);
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                return null;
            }
        }

        /// <summary>
        /// Builds the auto-logon query from the route path plus either the stored user id or the
        /// token-mode flag, following the same rule as the other builders.
        /// </summary>
        public static string MappingAutoLogonParams(string userId, string routePath)
        {
            try
            {
                bool tokenOfficeLogin = OfficeAuthSession.IsEnabled;
                var autoLogonParams = new LoginAPIRequestProperties.AutoLogonParams
                {
                    RoutePath = routePath,
                    UserId = tokenOfficeLogin ? null : PelrilorSettingsUtils.UserId,
                    IsTokenBasedAuth = tokenOfficeLogin ? "true" : null
                };
                return autoLogonParams.ToQueryString();
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                return null;
            }
        }
    }
}
