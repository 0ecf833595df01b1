/*
 * Signs the user in to the Pelrilor server, keeps the returned identity and fetches an auto logon
 * URL for the web client. LoginAsync posts form-encoded credentials, through OfficeAuthSession
 * when that mode is on. In that mode it hands the access token to the session and strips the
 * identity fields; otherwise it copies the user's id, email and names into PelrilorSettingsUtils.
 * SaveUserInformationResponse persists a login response through a login helper, unless Office auth
 * is on or the application manager already reports a save. GetAutoLogonURL is static and uses
 * whatever user id is stored when it runs. Failures are logged and returned as null or an empty
 * string rather than thrown.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Menu;
using Ralmevik.Core.Properties;
using Ralmevik.Core.Resources;
using Ralmevik.Core.Utils;
using Ralmevik.Core.WebBrowser;
using System.Collections.Generic;

namespace Ralmevik.Core.Login
{
    public class LoginService
    {
                private static readonly ILog logger = LogManager.GetLogger(typeof(LoginService));

        /// <summary>
        /// Set in the constructor. It supplies the host application for the login parameters and
        /// the saved-state flag that SaveUserInformationResponse reads.
        /// </summary>
        private ApplicationManager appManager;
        private static readonly object _lock = new object();
        public static IList<Menu.RalmevikMenuItem> menuItems;

        /// <summary>
        /// Stays null until SaveUserInformationResponse has to save, and a new helper is created
        /// for each such save.
        /// </summary>
        private PelrilorLoginHelper pelrilorLoginHelper;

        
        /// <summary>
        /// LoginService constructor
        /// </summary>
        public LoginService()
        {
            appManager = ApplicationManager.GetInstance();
        }
        
        private static LoginService _instance;
        /// <summary>
        /// Lazily creates one shared instance. The outer null check skips the lock once the
        /// instance exists, and the inner check stops two threads that both saw null from each
        /// creating one. Instances built with the public constructor are separate from this one.
        /// </summary>
        public static LoginService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Double-checked locking to ensure thread safety
                        if (_instance == null)
                        {
                            _instance = new LoginService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// This method responsible to send request to server to login for Ralmevik.
        /// </summary>
        /// <param name="isDotNetAddin">for checking whether request come for documents.net or adobe</param>
        /// <param name="uName">user email</param>
        /// <param name="password">user password</param>
        /// <param name="rememberMe">isrememberme</param>
        /// <returns>returns login response for login request</returns>
        public async Task<UserMenu> LoginAsync(bool isDotNetAddin, string uName = null, string password = null, bool rememberMe = false, bool isLiveProofing = false)
        {
            // Set before the try block, so the add-in kind is recorded even when the login request
            // later fails.
            Settings.Default.IsDotNetAddin = isDotNetAddin;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // Define endpoint
                    string endPoint = OfficeAuthSession.IsEnabled ? "service/pelrilor/login" : "api/pelrilor/login";
                    // The endpoint is concatenated directly onto the default server address. The
                    // mode decides between the "service" and "api" paths.
                    string uri = PelrilorSettingsUtils.GetDefaultServerAddress() + endPoint;

                    // Define request parameters and make query string
                    dynamic application = this.appManager.GetApplication();
                    // Exceptions thrown while getting the application or mapping the parameters
                    // escape the inner handlers. The outer catch logs them, and the method returns
                    // null.
                    List<KeyValuePair<string, string>> parameters = ApiParametersMapper.MappingLoginParams(this.appManager, application, uName, password, rememberMe);

                    // Create a FormUrlEncodedContent object to encapsulate the parameters
                    var content = new FormUrlEncodedContent(parameters);

                    try
                    {
                        // The 10-second limit applies to client.SendAsync. A request that runs
                        // past it surfaces as TaskCanceledException.
                        client.Timeout = TimeSpan.FromSeconds(10);

                        var request = new HttpRequestMessage(HttpMethod.Post, uri)
                        {
                            Content = content
                        };

                        // Logging happens before the send, so it runs even when the send then
                        // fails.
                        await HttpLoggingUtils.LogPostRequestAsync(logger, "Login", request).ConfigureAwait(false);

                        // Send the request and get the response
                        HttpResponseMessage response = OfficeAuthSession.IsEnabled
                            ? await OfficeAuthSession.SendLoginAsync(request).ConfigureAwait(false)
                            : await client.SendAsync(request).ConfigureAwait(false);

                        // The body is read and logged for every status code, before success is
                        // checked.
                        string responseContent = await HttpLoggingUtils.ReadAndLogPostResponseAsync(logger, "Login", request, response).ConfigureAwait(false);

                        if (response.IsSuccessStatusCode)
                        {
                            // A body that fails to parse throws an exception that the inner
                            // catches do not handle. The outer catch logs it, and null is
                            // returned.
                            UserMenu onLoginResponse = JsonConvert.DeserializeObject<UserMenu>(responseContent);

                            if (OfficeAuthSession.IsEnabled)
                            {
                                // The token is handed over before the identity fields are nulled,
                                // so the caller receives a response whose id, userId and email are
                                // already cleared.
                                OfficeAuthSession.SetLoginResult(onLoginResponse?.accessToken, rememberMe);

                                // Office profile identity is host-managed and mapped on each install,
                                // so never persist backend userId/email from login responses.
                                if (onLoginResponse?.user != null)
                                {
                                    onLoginResponse.user.id = null;
                                    onLoginResponse.user.userId = null;
                                    onLoginResponse.user.email = null;
                                }

                                PelrilorSettingsUtils.ClearPersistedOfficeIdentity();
                            }
                            else
                            {
                                // Outside Office auth mode, the identity is copied into settings
                                // here. The stored user id comes from user.id, and GetAutoLogonURL
                                // later reads it.
                                PelrilorSettingsUtils.UserId = onLoginResponse.user.id;
                                PelrilorSettingsUtils.EmailAddress = onLoginResponse.user.email;
                                PelrilorSettingsUtils.FirstName = onLoginResponse.user.firstName;
                                PelrilorSettingsUtils.LastName = onLoginResponse.user.lastName;
                            }

                            // A successful login clears the error-message flag, as GetAutoLogonURL
                            // also does on success.
                            UserErrorMessageUtils.showErrorUserMessage = false;
                            return onLoginResponse;
                            
                        }
                        else if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // A 401 and every other non-success status get the same message box
                            // and log line, then fall through to return null.
                            MessageBox.Show("Invalid user");
                            logger.Info($"{MethodBase.GetCurrentMethod().DeclaringType?.Name}.{MethodBase.GetCurrentMethod().Name}() > {request.RequestUri?.Authority ?? "unknown host"}: {response.StatusCode}");
                        }
                        else
                        {
                            MessageBox.Show("Invalid user");
                            logger.Info($"{MethodBase.GetCurrentMethod().DeclaringType?.Name}.{MethodBase.GetCurrentMethod().Name}() > {request.RequestUri?.Authority ?? "unknown host"}: {response.StatusCode}");
                        }
                    }
                    catch (TaskCanceledException tex)
                    {
                        // A timeout or cancellation is logged and passed to the shared failure
                        // handler, and no message box is shown.
                        logger.Error("HTTP request timed out.", tex);
                        PelrilorSettingsUtils.HandleServiceRequestFailure();
                    }
                    catch (HttpRequestException exc)
                    {
                        // Network failures call the failure handler first, then log only the
                        // exception message.
                        PelrilorSettingsUtils.HandleServiceRequestFailure();
                        logger.Error("Class:" + MethodBase.GetCurrentMethod().DeclaringType?.Name +
                            ">Method" + MethodBase.GetCurrentMethod().Name +
                            ">Error:" + exc.Message);
                    }

                    // Return null if any error occured
                    return null;
                }
            }
            catch (HttpRequestException e)
            {
                // The outer handlers log the full exception but, unlike the inner ones, do not
                // call HandleServiceRequestFailure.
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
            }
            catch (Exception exc)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", exc);
            }
            // Reached only after an outer catch, so callers must treat null as a failed login.
            return null;
        }
        /// <summary>
        /// This method responsible to save session user information retrieved from login response.
        /// </summary>
        /// <param name="response">login server response</param>
        /// <param name="rememberMe">rememberme flag</param>
        /// <returns>returns success flag</returns>
        public bool SaveUserInformationResponse(UserMenu response, bool rememberMe)
        {
            try
            {
                // In Office auth mode nothing is saved locally: the stored identity is cleared and
                // the call reports success.
                if (OfficeAuthSession.IsEnabled)
                {
                    PelrilorSettingsUtils.ClearPersistedOfficeIdentity();
                    return true;
                }

                // If the manager already reports a save, the helper is skipped and true is
                // returned.
                if (!this.appManager.IsSuccessfullySaved)
                {
                    this.pelrilorLoginHelper = new PelrilorLoginHelper();
                    
                    // Passes user.userId rather than user.id, and passes remember-me as the
                    // lowercase string "true" or "false". A null response or user throws here, and
                    // the method returns false.
                    this.pelrilorLoginHelper.saveLoginDetails(
                        response.user.email, response.user.userId, 
                        response.user.firstName, response.user.lastName, 
                        rememberMe.ToString().ToLower(),
                        response.menuContent);
                }
                    
                // The result is the manager's flag as read after the save, not a value returned by
                // the helper.
                return this.appManager.IsSuccessfullySaved;
            }
            catch (Exception exc)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", exc);
                return false;
            }
        }
        /// <summary>
        /// Requests the auto logon URL of the web client for the given route
        /// </summary>
        /// <returns>the auto logon URL, or an empty string on failure</returns>
        public static async Task<string> GetAutoLogonURL(string routePath)
        {
            // Read once at the start, so the URL is built for whatever user id the settings hold
            // at this moment.
            string userId = PelrilorSettingsUtils.UserId;
            string manageURL = "";
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    // Joins the base address, the web client name, a slash and the SSO path, then
                    // appends the mapped query string.
                    string baseUrl = PelrilorSettingsUtils.GetBaseServerAddress() + URLResource.WEB_CLIENT_APP_NAME + "/" + URLResource.SSO_URL;
                    string queryString = ApiParametersMapper.MappingAutoLogonParams(userId, routePath);
                    string url = baseUrl + queryString;

                    httpClient.Timeout = TimeSpan.FromSeconds(10); // Set timeout to 10 seconds
                    // Both the request and the response are disposed when the try block exits,
                    // including when an exception leaves it.
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    await HttpLoggingUtils.LogRequestAsync(logger, nameof(GetAutoLogonURL), request).ConfigureAwait(false);
                    using var response = await OfficeAuthSession.SendProtectedAsync(request, httpClient).ConfigureAwait(false);
                    // The body is read and logged before the status check; it becomes the URL only
                    // on success.
                    string body = await HttpLoggingUtils.ReadAndLogResponseAsync(logger, nameof(GetAutoLogonURL), request, response).ConfigureAwait(false);
                    // Any non-2xx status throws HttpRequestException here. The handler below
                    // passes it to the failure handler, and the method returns the empty string.
                    response.EnsureSuccessStatusCode();
                    manageURL = body;

                    // The error-message flag is cleared only on success, before the body is
                    // returned as the URL.
                    UserErrorMessageUtils.showErrorUserMessage = false;
                    return manageURL;
                }
                catch (TaskCanceledException ex)
                {
                    logger.Error("HTTP request timed out.", ex);
                    PelrilorSettingsUtils.HandleServiceRequestFailure();
                }
                catch (HttpRequestException ex)
                {
                    PelrilorSettingsUtils.HandleServiceRequestFailure();
                    // This handler and the general one below write to the console rather than to
                    // the log. Only this one and the timeout handler call the failure handler.
                    Console.WriteLine($"getPelrilorManagerAutologonURL Error: {ex.Message}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"getPelrilorManagerAutologonURL Error: {ex.Message}");
                }
            }

            // Holds the initial empty string if the request failed.
            return manageURL;
        }
    }
}
