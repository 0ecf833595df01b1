/*
 * Requests the user's menu from the configured server. It builds a query from host application,
 * platform and extension details, plus the saved user's identity when the Office auth session is
 * off, and sends it as a GET through OfficeAuthSession.SendProtectedAsync. The caller receives the
 * body on success, an empty string on a non-success status, and null whenever an exception is
 * caught. ProofingService treats both null and empty as "no menu".
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;
using Ralmevik.Core.RestAPIProofing.UserMenuAPIRequestProperties;


namespace Ralmevik.Core.RestAPIProofing
{
    internal class UserMenuAPI
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(UserMenuAPI));
        private ApplicationManager appManager;

        public UserMenuAPI(ApplicationManager _appManager)
        {
            appManager = _appManager;
        }

        public async Task<string> GetUserMenu()
        {
            try
            {
                // Each call creates and disposes its own client, so the 10 s timeout applies to
                // this request only.
                using (var client = new HttpClient())
                {
                    // A stalled request must fail rather than wait on the default timeout.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    // Path and query are joined by plain concatenation: the final URL is the
                    // server address, then "rest/menuUi", then the string from ToQueryString.
                    string serverAddress = PelrilorSettingsUtils.GetDefaultServerAddress() + "rest/menuUi" ;
                    var application = appManager.GetApplication();
                    // With the Office auth session enabled, the name, email and user id are null
                    // and UUID is null instead of empty; otherwise they come from saved settings,
                    // and the email falls back to the logged-in user's address.
                    var fields = new UserMenuApiParams()
                    {
                        UserId = OfficeAuthSession.IsEnabled
                            ? null : PelrilorSettingsUtils.UserId,
                        LangCode = appManager.GetLangaugeCode(),
                        PlatformName = WindowsInfoHelper.GetFullWindowsName(),
                        PlatformId = 1,
                        PlatformVersion = Environment.OSVersion.Version.ToString(),
                        PlatformComputerName = Environment.MachineName,
                        ParentAppUserName = "",
                        ParentAppName = application.Name,
                        ParentAppId = appManager.GetParentAppId(),
                        ParentAppVersion = appManager.GetApplication().Version,
                        ExtensionName = appManager.GetExtensionName(),
                        ExtensionVersion = appManager.GetExtensionVersion(),
                        ClientFrameworkName = "",
                        ClientFrameworkVersion = "",
                        BrowserName = "",
                        FirstName = OfficeAuthSession.IsEnabled
                            ? null : PelrilorSettingsUtils.LoggedInUser?.FirstName,
                        LastName = OfficeAuthSession.IsEnabled
                            ? null : PelrilorSettingsUtils.LoggedInUser?.LastName,
                        Email = OfficeAuthSession.IsEnabled
                            ? null : (PelrilorSettingsUtils.EmailAddress
                                      ?? PelrilorSettingsUtils.LoggedInUser?.EmailAddress),
                        UUID = OfficeAuthSession.IsEnabled ? null : ""
                    };

                    string param = fields.ToQueryString();
                    string finalUrl = serverAddress + param;
                    string httpResponseContent = string.Empty;

                    try
                    {
                        using (var request = new HttpRequestMessage(
                            HttpMethod.Get, finalUrl))
                        using (HttpResponseMessage httpResponseMessage =
                            await OfficeAuthSession.SendProtectedAsync(
                                request, client, default, logger, "GetUserMenu")
                                .ConfigureAwait(false))
                        {
                            httpResponseContent =
                                await HttpLoggingUtils.ReadAndLogResponseAsync(
                                    logger, "GetUserMenu", request, httpResponseMessage)
                                .ConfigureAwait(false);
                            // The body is read and logged even for a failed status, then discarded
                            // so the caller sees an empty string.
                            if (!httpResponseMessage.IsSuccessStatusCode)
                            {
                                httpResponseContent = string.Empty;
                            }
                        }

                        // Reached for any completed response, successful or not, and clears the
                        // error-message flag.
                        UserErrorMessageUtils.showErrorUserMessage = false;
                        return httpResponseContent;
                    }
                    catch (System.Threading.Tasks.TaskCanceledException ex)
                    {
                        // The 10 s client timeout surfaces as this TaskCanceledException; timeouts
                        // and request failures are reported through HandleServiceRequestFailure,
                        // while other errors are only logged.
                        logger.Error("HTTP request timed out.", ex);
                        PelrilorSettingsUtils.HandleServiceRequestFailure();
                    }
                    catch (HttpRequestException httpRequestException)
                    {
                        PelrilorSettingsUtils.HandleServiceRequestFailure();
                        logger.Error("Class:" + MethodBase.GetCurrentMethod().DeclaringType?.Name + ">" + "Method" + MethodBase.GetCurrentMethod().Name + ">Error:" + httpRequestException.Message);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(MethodBase.GetCurrentMethod().Name, ex);
                    }
                }
                    
            }
            catch (Exception e)
            {
                // Catches failures outside the request itself, such as building the parameters;
                // every caught exception ends at the null return below.
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
            }
            return null;
        }
    }
}
