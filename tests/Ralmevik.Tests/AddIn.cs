using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Login;
using Ralmevik.Core.Login.APIParameterProperties;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;
using Ralmevik.Stubs.Office;
using Outlook = Microsoft.Office.Interop.Outlook;
using StatusResponse = Ralmevik.Core.Login.APIResponseProperties.StatusHttpResponse.StatusResponse;

namespace Ralmevik.Tests
{
    /// <summary>
    /// The add-in as the starts set it up (002_part/src/*/ThisAddIn.cs), here with Outlook as the host, and the steps of its chains
    /// whose own methods can't load here, each taken from the method named.
    /// </summary>
    static class AddIn
    {
        public static ApplicationManager Start(ApplicationMode mode, int uiLanguage = 1033)
        {
            var appManager = ApplicationManager.GetInstance();
            appManager.ApplicationMode = mode;
            appManager.ThisAddInApplication = ApplicationManager.CurrentApplication = new OutlookApplication(uiLanguage);
            ApplicationManager.version = new Version(1, 2, 3);
            return appManager;
        }

        /// <summary>
        /// LoginService.LoginAsync (LoginService.cs:87-158), which can't load: it names WPF's MessageBox for a refused
        /// sign-in. Its steps for each mode; null when the server refuses.
        /// </summary>
        public static async Task<UserMenu> SignInAsync(string email, string password, bool rememberMe)
        {
            var appManager = ApplicationManager.GetInstance();
            string endPoint = OfficeAuthSession.IsEnabled ? "service/pelrilor/login" : "api/pelrilor/login";
            List<KeyValuePair<string, string>> form = ApiParametersMapper.MappingLoginParams(appManager, (object)appManager.GetApplication(), email, password, rememberMe);
            var request = new HttpRequestMessage(HttpMethod.Post, PelrilorSettingsUtils.GetDefaultServerAddress() + endPoint) { Content = new FormUrlEncodedContent(form) };
            using (var client = new HttpClient())
            using (HttpResponseMessage response = OfficeAuthSession.IsEnabled ? await OfficeAuthSession.SendLoginAsync(request) : await client.SendAsync(request))
            {
                if (!response.IsSuccessStatusCode)
                    return null;
                UserMenu reply = JsonConvert.DeserializeObject<UserMenu>(await response.Content.ReadAsStringAsync());
                if (OfficeAuthSession.IsEnabled)
                {
                    // The token is kept; the user's identity is neither kept nor handed on.
                    OfficeAuthSession.SetLoginResult(reply.accessToken, rememberMe);
                    reply.user.id = reply.user.userId = reply.user.email = null;
                    Internals.Call<object>(typeof(PelrilorSettingsUtils), "ClearPersistedOfficeIdentity");
                }
                else
                {
                    PelrilorSettingsUtils.UserId = reply.user.id;
                    PelrilorSettingsUtils.EmailAddress = reply.user.email;
                    PelrilorSettingsUtils.FirstName = reply.user.firstName;
                    PelrilorSettingsUtils.LastName = reply.user.lastName;
                }
                UserErrorMessageUtils.showErrorUserMessage = false;
                return reply;
            }
        }

        /// <summary>UserMenuAPI.GetUserMenu (internal): the menu body, or "" when the server refuses.</summary>
        public static Task<string> GetUserMenuAsync() =>
            Internals.Call<Task<string>>(Internals.New("RestAPIProofing.UserMenuAPI", ApplicationManager.GetInstance()), "GetUserMenu");

        /// <summary>JsonUtils.ConvertHtmlToUserMenu (internal), which LoginWindow runs on the menu.</summary>
        public static UserMenu ConvertHtmlToUserMenu(string html) =>
            Internals.Call<UserMenu>(Internals.Type("Utils.JsonUtils"), "ConvertHtmlToUserMenu", html);

        /// <summary>
        /// The text service request of ProofingRestAPI.RunTextServiceRestAPI (ProofingRestAPI.cs:1410-1464), which can't
        /// load (it reads Ribbon's scan flags): the body from TextServiceAPIMapper for the paragraphs numbered from 1,
        /// sent through OfficeAuthSession. Returns the reply's body.
        /// </summary>
        public static async Task<string> SendTextServiceAsync(string profileId, params string[] paragraphs)
        {
            var texts = new List<AnalyseApiTextInputParams>();
            for (int i = 0; i < paragraphs.Length; i++)
                texts.Add(new AnalyseApiTextInputParams { Id = i + 1, Text = paragraphs[i] });
            string body = Internals.Call<string>(Internals.Type("RestAPIMapper.TextServiceAPIMapper"), "BuildTextServiceJson",
                string.Join("\n", paragraphs), profileId, "", PelrilorSettingsUtils.UserId, "Message", -1, 0, null, null, texts);
            var request = new HttpRequestMessage(HttpMethod.Post, PelrilorSettingsUtils.GetDefaultServerAddress() + "api/textService/1")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            using (var client = new HttpClient())
            using (HttpResponseMessage response = await OfficeAuthSession.SendProtectedAsync(request, client))
                return await response.Content.ReadAsStringAsync();
        }

        /// <summary>ProofingRestAPI.RunStatusRestAPI (private): the findings of a text service session.</summary>
        public static Task<StatusResponse> RunStatusAsync(string sessionId, string profileLangCode) =>
            Internals.Call<Task<StatusResponse>>(new Ralmevik.Core.RestAPIProofing.ProofingRestAPI(ApplicationManager.GetInstance()),
                "RunStatusRestAPI", sessionId, profileLangCode, CancellationToken.None);
    }

    /// <summary>
    /// The core's internal classes and private steps, called by name: Core grants the tests no InternalsVisibleTo,
    /// and their public callers (LoginWindow, Ribbon, ProofingService) can't load without WPF.
    /// </summary>
    static class Internals
    {
        public static Type Type(string name) => typeof(ApplicationManager).Assembly.GetType("Ralmevik.Core." + name, true);

        public static object New(string type, params object[] args) => Activator.CreateInstance(Type(type), args);

        /// <summary>A method of the object, or a static one of the Type given.</summary>
        public static T Call<T>(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo info = type.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            try
            {
                return (T)info.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public static object Get(object target, string property) => target.GetType().GetProperty(property).GetValue(target);
    }

    /// <summary>Outlook as the add-in reads it: name, version and UI language; no window is open.</summary>
    public sealed class OutlookApplication : Outlook.Application
    {
        public OutlookApplication(int uiLanguage) { LanguageSettings = new InMemoryLanguageSettings(uiLanguage); }

        public string Name => "Outlook";
        public string Version => "16.0.0.0";
        public LanguageSettings LanguageSettings { get; }
        public Outlook.Explorer ActiveExplorer() => null;
        public Outlook.Inspector ActiveInspector() => null;
        public dynamic ActiveWindow() => null;
        public Outlook.Inspectors Inspectors => null;
        public void Quit() { }
        event Outlook.ApplicationEvents_11_QuitEventHandler Outlook.ApplicationEvents_11_Event.Quit { add { } remove { } }
    }
}
