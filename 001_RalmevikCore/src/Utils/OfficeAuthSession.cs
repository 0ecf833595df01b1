using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Ralmevik.Core.Manager;

namespace Ralmevik.Core.Utils
{
    /// <summary>
    /// Token-based ("Office auth") sign-in session. When enabled, sign-in posts to
    /// service/pelrilor/login, the reply's access_token is held in memory only and sent as a Bearer
    /// header on every protected call, and the server's refresh cookie gets a new access token when
    /// the old one is refused (401). With "remember me" the refresh cookie is also written to the
    /// edition's AppData folder, so the next start can restore the session without a sign-in.
    /// When disabled, protected calls go out unchanged and the user travels as userId/email fields.
    /// </summary>
    public static class OfficeAuthSession
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(OfficeAuthSession));

        /// <summary>
        /// appSettings key in the add-in's .config file. Token sign-in is on only when it is exactly
        /// "1", as with isBenchmarkEnabled; any other value, or a missing key, leaves it off.
        /// </summary>
        private const string OFFICE_AUTH_ENABLED_APP_SETTING = "isOfficeAuthEnabled";

        private const string REFRESH_ENDPOINT = "service/pelrilor/refresh";
        private const string LOGOUT_ENDPOINT = "service/pelrilor/logout";

        /// <summary>
        /// File of the persisted refresh cookie, in the edition folder beside LoggedInUser (which
        /// ClearPersistedOfficeIdentity removes; this file it leaves alone). One file serves Word,
        /// Outlook and PowerPoint, so a session remembered in one host is restored in the others.
        /// </summary>
        private const string REFRESH_COOKIE_FILE_NAME = "RefreshCookie";
        private const string STYLEGUARD_DEV_FOLDER_NAME = "StyleGuard Dev";
        private const string STYLEGUARD_PRO_FOLDER_NAME = "StyleGuard Pro";

        private static readonly object sync = new object();

        /// <summary>
        /// One refresh at a time: calls refused together wait for the first refresh and then use
        /// its token instead of each spending the refresh cookie.
        /// </summary>
        private static readonly SemaphoreSlim refreshLock = new SemaphoreSlim(1, 1);

        private static string accessToken;
        private static bool rememberSession;

        /// <summary>
        /// Cookies of the login, refresh and logout calls, which all go through sessionClient.
        /// Protected calls use the callers' own clients and carry only the Bearer header.
        /// </summary>
        private static CookieContainer cookies;
        private static HttpClient sessionClient;

        public static bool IsEnabled =>
            ConfigurationManager.AppSettings.Get(OFFICE_AUTH_ENABLED_APP_SETTING) == "1";

        public static bool HasAccessToken
        {
            get { lock (sync) return !string.IsNullOrEmpty(accessToken); }
        }

        /// <summary>
        /// True when a refresh cookie for this server was saved by an earlier "remember me" sign-in,
        /// so a silent restore may still succeed.
        /// </summary>
        public static bool HasPersistedRefreshCookie
        {
            get
            {
                try
                {
                    return IsEnabled && ReadPersistedCookies().Count > 0;
                }
                catch (Exception ex)
                {
                    logger.Warn("Unable to read the saved Office session.", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends the login form through the session's own client, so the refresh cookie the server
        /// sets is kept. Any earlier session's cookies are dropped first.
        /// </summary>
        public static async Task<HttpResponseMessage> SendLoginAsync(HttpRequestMessage request)
        {
            HttpClient client;
            lock (sync)
            {
                accessToken = null;
                client = NewSessionClient();
            }
            return await client.SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Keeps the access token of a successful login. With rememberMe the refresh cookie is
        /// written to disk for the next start; without it any saved one is removed.
        /// </summary>
        public static void SetLoginResult(string accessToken, bool rememberMe)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                logger.Warn("The login reply carried no access_token; the Office session stays signed out.");
                ClearLocalSession();
                return;
            }

            lock (sync)
            {
                OfficeAuthSession.accessToken = accessToken;
                rememberSession = rememberMe;
            }

            if (rememberMe)
            {
                PersistRefreshCookie();
            }
            else
            {
                DeletePersistedRefreshCookie();
            }
        }

        /// <summary>
        /// Restores the session at start: true when an access token is held already, or when the
        /// refresh cookie (from this process, or saved on disk) gets a new one. Never throws.
        /// </summary>
        public static async Task<bool> TryRestoreSessionAsync()
        {
            if (!IsEnabled)
            {
                return false;
            }

            if (HasAccessToken)
            {
                return true;
            }

            try
            {
                bool haveCookie;
                lock (sync)
                {
                    if (sessionClient == null || cookies.GetCookies(RefreshUri()).Count == 0)
                    {
                        List<PersistedCookie> saved = ReadPersistedCookies();
                        if (saved.Count > 0)
                        {
                            NewSessionClient();
                            // Added for the refresh address, which the cookie's path must cover.
                            foreach (PersistedCookie c in saved)
                            {
                                cookies.Add(RefreshUri(), new Cookie(c.Name, c.Value, c.Path) { HttpOnly = c.HttpOnly, Secure = c.Secure, Expires = c.Expires });
                            }
                            rememberSession = true;
                        }
                    }
                    haveCookie = sessionClient != null && cookies.GetCookies(RefreshUri()).Count > 0;
                }

                if (!haveCookie)
                {
                    return false;
                }

                return await RefreshAccessTokenAsync(null, CancellationToken.None, logger, nameof(TryRestoreSessionAsync)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Error("Office session restore failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Tells the server to end the session, then drops the access token, the cookies and the
        /// saved refresh cookie. The local part runs even when the server call fails; that failure
        /// is passed on to the caller.
        /// </summary>
        public static async Task LogoutAsync()
        {
            try
            {
                HttpClient client;
                string token;
                lock (sync)
                {
                    client = sessionClient;
                    token = accessToken;
                }

                // Without a session client there was no sign-in in this process, so there is
                // nothing for the server to end; only the saved cookie is removed below.
                if (client != null)
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, PelrilorSettingsUtils.GetDefaultServerAddress() + LOGOUT_ENDPOINT)
                    {
                        Content = new StringContent(string.Empty)
                    })
                    {
                        Authorize(request, token);
                        await HttpLoggingUtils.LogPostRequestAsync(logger, nameof(LogoutAsync), request).ConfigureAwait(false);
                        using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                        {
                            await HttpLoggingUtils.ReadAndLogPostResponseAsync(logger, nameof(LogoutAsync), request, response).ConfigureAwait(false);
                            if (!response.IsSuccessStatusCode)
                            {
                                logger.Warn($"Logout at {request.RequestUri?.Authority ?? "unknown host"} answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                            }
                        }
                    }
                }
            }
            finally
            {
                ClearLocalSession();
            }
        }

        /// <summary>
        /// Sends a protected request with the caller's client. With the session disabled it is sent
        /// unchanged. Otherwise it carries the access token as a Bearer header; if the server refuses
        /// it (401), the refresh cookie gets a new token and the request is sent once more. A refusal
        /// that no refresh can cure signs the session out (HasAccessToken turns false) and the 401 is
        /// returned to the caller.
        /// </summary>
        public static async Task<HttpResponseMessage> SendProtectedAsync(HttpRequestMessage request, HttpClient client,
            CancellationToken token = default, ILog logger = null, string operationName = null)
        {
            if (!IsEnabled)
            {
                return await client.SendAsync(request, token).ConfigureAwait(false);
            }

            ILog log = logger ?? OfficeAuthSession.logger;
            string operation = operationName ?? request.RequestUri?.AbsolutePath;

            // The body is buffered first, because a request message can be sent only once and the
            // retry after a refresh needs a copy.
            byte[] body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

            string sentToken;
            lock (sync) sentToken = accessToken;
            Authorize(request, sentToken);

            HttpResponseMessage response = await client.SendAsync(request, token).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return response;
            }

            log.Info($"[{operation}] The server refused the access token; refreshing it.");
            if (!await RefreshAccessTokenAsync(sentToken, token, log, operation).ConfigureAwait(false))
            {
                return response;
            }

            response.Dispose();
            HttpRequestMessage retry = CopyRequest(request, body);
            lock (sync) Authorize(retry, accessToken);
            return await client.SendAsync(retry, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets a new access token with the refresh cookie. refusedToken is the token the server just
        /// refused (null at restore): if another call has replaced it meanwhile, that token is used.
        /// On failure the refused token is dropped. A refused refresh cookie ends the session and
        /// removes the saved cookie; a transport error keeps the saved cookie for a later try.
        /// </summary>
        private static async Task<bool> RefreshAccessTokenAsync(string refusedToken, CancellationToken token, ILog log, string operation)
        {
            await refreshLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (await RequestNewAccessTokenAsync(refusedToken, token, log, operation).ConfigureAwait(false))
                {
                    return true;
                }

                lock (sync)
                {
                    if (accessToken == refusedToken)
                    {
                        accessToken = null;
                    }
                }
                return false;
            }
            finally
            {
                refreshLock.Release();
            }
        }

        private static async Task<bool> RequestNewAccessTokenAsync(string refusedToken, CancellationToken token, ILog log, string operation)
        {
            HttpClient client;
            lock (sync)
            {
                if (!string.IsNullOrEmpty(accessToken) && accessToken != refusedToken)
                {
                    return true;
                }

                client = sessionClient;
                if (client == null || cookies.GetCookies(RefreshUri()).Count == 0)
                {
                    log.Info($"[{operation}] No refresh cookie; the Office session is signed out.");
                    return false;
                }
            }

            using (var request = new HttpRequestMessage(HttpMethod.Post, RefreshUri())
            {
                // Sent with a body, so that a Content-Length is always there.
                Content = new StringContent(string.Empty)
            })
            {
                await HttpLoggingUtils.LogPostRequestAsync(log, operation + " refresh", request).ConfigureAwait(false);
                HttpResponseMessage response;
                try
                {
                    response = await client.SendAsync(request, token).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    log.Error($"[{operation}] Token refresh failed to reach the server.", ex);
                    return false;
                }
                catch (TaskCanceledException ex) when (!token.IsCancellationRequested)
                {
                    log.Error($"[{operation}] Token refresh timed out.", ex);
                    return false;
                }

                using (response)
                {
                    string content = await HttpLoggingUtils.ReadAndLogPostResponseAsync(log, operation + " refresh", request, response).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        log.Info($"[{operation}] Token refresh answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden
                            || response.StatusCode == HttpStatusCode.BadRequest)
                        {
                            ClearLocalSession();
                        }
                        return false;
                    }

                    string newToken = JsonConvert.DeserializeObject<RefreshReply>(content)?.access_token;
                    if (string.IsNullOrEmpty(newToken))
                    {
                        log.Warn($"[{operation}] Token refresh answered without an access_token.");
                        return false;
                    }

                    bool remember;
                    lock (sync)
                    {
                        accessToken = newToken;
                        remember = rememberSession;
                    }

                    // The server may send a new refresh cookie with each refresh.
                    if (remember)
                    {
                        PersistRefreshCookie();
                    }
                    return true;
                }
            }
        }

        private static void Authorize(HttpRequestMessage request, string token)
        {
            request.Headers.Authorization = string.IsNullOrEmpty(token) ? null : new AuthenticationHeaderValue("Bearer", token);
        }

        private static HttpRequestMessage CopyRequest(HttpRequestMessage request, byte[] body)
        {
            var copy = new HttpRequestMessage(request.Method, request.RequestUri) { Version = request.Version };
            foreach (var header in request.Headers)
            {
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            if (body != null)
            {
                copy.Content = new ByteArrayContent(body);
                foreach (var header in request.Content.Headers)
                {
                    copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return copy;
        }

        /// <summary>
        /// A fresh client with its own cookie container; replaces the old pair, which is left to the
        /// garbage collector so a call still running on it is not cut off. Call inside lock (sync).
        /// </summary>
        private static HttpClient NewSessionClient()
        {
            cookies = new CookieContainer();
            sessionClient = new HttpClient(new HttpClientHandler { CookieContainer = cookies, UseCookies = true })
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            return sessionClient;
        }

        private static void ClearLocalSession()
        {
            lock (sync)
            {
                accessToken = null;
                rememberSession = false;
                cookies = null;
                sessionClient = null;
            }
            DeletePersistedRefreshCookie();
        }

        private static Uri RefreshUri()
        {
            return new Uri(PelrilorSettingsUtils.GetDefaultServerAddress() + REFRESH_ENDPOINT);
        }

        private static string GetRefreshCookiePath()
        {
            string folder = ApplicationManager.GetInstance().IsStyleGuardDevMode ? STYLEGUARD_DEV_FOLDER_NAME : STYLEGUARD_PRO_FOLDER_NAME;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder, REFRESH_COOKIE_FILE_NAME);
        }

        /// <summary>
        /// Writes the cookies that the refresh endpoint would be sent, with the server they belong
        /// to, as JSON. Nothing is written when there are none.
        /// </summary>
        private static void PersistRefreshCookie()
        {
            try
            {
                var saved = new PersistedSession { Server = PelrilorSettingsUtils.GetDefaultServerAddress() };
                lock (sync)
                {
                    if (cookies != null)
                    {
                        saved.Cookies = cookies.GetCookies(RefreshUri()).Cast<Cookie>()
                            .Select(c => new PersistedCookie { Name = c.Name, Value = c.Value, Path = c.Path, Expires = c.Expires, HttpOnly = c.HttpOnly, Secure = c.Secure })
                            .ToList();
                    }
                }

                if (saved.Cookies.Count == 0)
                {
                    logger.Warn("The server set no refresh cookie; the Office session can't be restored at the next start.");
                    DeletePersistedRefreshCookie();
                    return;
                }

                string path = GetRefreshCookiePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(saved));
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to save the Office session for the next start.", ex);
            }
        }

        /// <summary>
        /// The saved cookies for the current server that have not expired; empty when there is no
        /// file or it was saved for another server.
        /// </summary>
        private static List<PersistedCookie> ReadPersistedCookies()
        {
            string path = GetRefreshCookiePath();
            if (!File.Exists(path))
            {
                return new List<PersistedCookie>();
            }

            PersistedSession saved = JsonConvert.DeserializeObject<PersistedSession>(File.ReadAllText(path));
            if (saved?.Cookies == null || saved.Server != PelrilorSettingsUtils.GetDefaultServerAddress())
            {
                return new List<PersistedCookie>();
            }

            return saved.Cookies
                .Where(c => !string.IsNullOrEmpty(c.Name) && (c.Expires == DateTime.MinValue || c.Expires > DateTime.Now))
                .ToList();
        }

        private static void DeletePersistedRefreshCookie()
        {
            try
            {
                string path = GetRefreshCookiePath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Unable to remove the saved Office session.", ex);
            }
        }

        private class RefreshReply
        {
            public string access_token { get; set; }
        }

        private class PersistedSession
        {
            public string Server { get; set; }
            public List<PersistedCookie> Cookies { get; set; } = new List<PersistedCookie>();
        }

        private class PersistedCookie
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public string Path { get; set; }
            public DateTime Expires { get; set; }
            public bool HttpOnly { get; set; }
            public bool Secure { get; set; }
        }
    }
}
