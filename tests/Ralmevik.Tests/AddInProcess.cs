using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Login;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;

namespace Ralmevik.Tests
{
    /// <summary>
    /// One start of the add-in in StyleGuard dev mode, in an AppDomain of its own: fresh statics, as when Office
    /// starts again, with Office (token) sign-in on or off as isOfficeAuthEnabled in the add-in's .config sets it
    /// (OfficeAuth.config turns it on; the test assembly's own .config leaves it off). The members run in that domain.
    /// </summary>
    public sealed class AddInProcess : MarshalByRefObject
    {
        public static AddInProcess Start(bool officeAuth, int uiLanguage, ICollection<AppDomain> started)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var domain = AppDomain.CreateDomain("Office", null, new AppDomainSetup
            {
                ApplicationBase = folder,
                ConfigurationFile = officeAuth ? Path.Combine(folder, "OfficeAuth.config") : AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
            });
            started.Add(domain);
            return (AddInProcess)domain.CreateInstanceAndUnwrap(typeof(AddInProcess).Assembly.FullName, typeof(AddInProcess).FullName,
                false, BindingFlags.Default, null, new object[] { uiLanguage }, null, null);
        }

        public AddInProcess(int uiLanguage)
        {
            ServerFixture.UseTestRegistry();
            AddIn.Start(ApplicationMode.STYLEGUARD_DEV, uiLanguage);
        }

        public bool HasAccessToken => OfficeAuthSession.HasAccessToken;

        public bool HasPersistedRefreshCookie => OfficeAuthSession.HasPersistedRefreshCookie;

        /// <summary>The language strings as the ribbon loads them at start (Ribbon.SetAddInApplication).</summary>
        public string[] LanguageStrings(params string[] keys)
        {
            var appManager = ApplicationManager.GetInstance();
            appManager.InitLangaugeStrings();
            return keys.Select(appManager.GetLanguageStringValue).ToArray();
        }

        /// <summary>
        /// The sign-in pane's Log in (LoginWindow.SignInButton_Click): the sign-in, the user marked signed in, then
        /// LoginService.SaveUserInformationResponse. In the user-id mode that save goes through
        /// ApplicationManager.SavePelrilorLoginDetails, which can't load (it names RalmevikServiceManager); its steps in
        /// the StyleGuard modes are taken here.
        /// </summary>
        public bool SignIn(string email, string password, bool rememberMe)
        {
            UserMenu reply = AddIn.SignInAsync(email, password, rememberMe).Result;
            if (reply == null)
                return false;
            PelrilorSettingsUtils.Set_IsUserLoggedIn();
            if (OfficeAuthSession.IsEnabled)
            {
                LoginService.Instance.SaveUserInformationResponse(reply, rememberMe);
            }
            else if (!ApplicationManager.GetInstance().IsSuccessfullySaved)
            {
                // PelrilorLoginHelper.saveLoginDetails, then SavePelrilorLoginDetails.
                var user = new PelrilorLoggedInUser(reply.user.email, reply.user.userId, reply.user.firstName, reply.user.lastName,
                    rememberMe,
                    (string)Internals.Get(Internals.Call<object>(Internals.Type("Properties.Settings"), "get_Default"), "userGuid"));
                if (user != PelrilorSettingsUtils.LoggedInUser)
                    PelrilorSettingsUtils.SaveLoginDetailsLocally(user);
            }
            return true;
        }

        /// <summary>
        /// The sign-in pane at start: a token session restored from the saved refresh cookie
        /// (LoginWindow.InitializeUserMenuAsync), or the saved user's id read (LoginWindow's constructor).
        /// </summary>
        public bool RestoreSession() =>
            OfficeAuthSession.IsEnabled
                ? OfficeAuthSession.TryRestoreSessionAsync().Result
                : PelrilorSettingsUtils.GetLoggedInUser()?.UserId != null;

        /// <summary>The user menu call, read as LoginWindow reads it: the user's first name, or null when refused.</summary>
        public string MenuUser()
        {
            string menu = AddIn.GetUserMenuAsync().Result;
            return string.IsNullOrEmpty(menu) ? null : AddIn.ConvertHtmlToUserMenu(menu).user?.firstName;
        }

        /// <summary>The context menu's sign-out (ContextMenuFunctions.Signout) in token mode.</summary>
        public void SignOut() => OfficeAuthSession.LogoutAsync().Wait();

        /// <summary>The saved user forgotten at sign-out in userId mode (ApplicationManager.ClearPelrilorLoginDetails).</summary>
        public void ForgetSavedUser() => PelrilorSettingsUtils.ClearLoginDetails();
    }

    /// <summary>Tests that start the add-in in AppDomains of their own, unloaded after each test.</summary>
    public abstract class AddInStartTests : IDisposable
    {
        readonly List<AppDomain> started = new List<AppDomain>();

        protected AddInProcess Start(bool officeAuth = false, int uiLanguage = 1033) => AddInProcess.Start(officeAuth, uiLanguage, started);

        public void Dispose() => started.ForEach(AppDomain.Unload);
    }
}
