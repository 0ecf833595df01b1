/*
 * A WPF user control signs a user in to the proofing service, either from typed credentials or by
 * restoring an existing session. Once signed in it fetches the user menu, stores the user's
 * details, loads proofing parameters, starts the proofing timer and enables the ribbon controls.
 * The constructor queues InitializeUserMenuAsync on the dispatcher, which raises
 * SessionInitializationCompleted with whether setup finished. SignInButton_Click runs the
 * credential path and marshals its UI work back through the dispatcher. Static events let the host
 * open the editor task pane or close the login pane, and the Loaded handler localizes labels and
 * also fetches the menu for a saved user. The data classes at the end describe the user-menu
 * response and the login request body.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using log4net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Ralmevik.Core.Manager;
using Ralmevik.Core.SharedOfficeAppServices;
using Ralmevik.Core.Resources;
using Ralmevik.Core.Utils;
using Ralmevik.Core.Entities;
using Ralmevik.Core.RestAPIProofing;

namespace Ralmevik.Core.Login
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : UserControl
    {
        /// <summary>
        /// One logger shared by every instance; it records failures from the session-restore path.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(typeof(LoginWindow));

        LoginService loginService;
        ProofingService proofingService;

        /// <summary>
        /// Stays null when Office auth sessions are enabled, so SaveUserInformation then passes
        /// false for remember-me.
        /// </summary>
        PelrilorLoggedInUser loggedInUser;
        ApplicationManager appManager;
        ProofingRestAPI restAPI;
        UserErrorMessageUtils userErrorMessageUtils;
        UserMenuAPI userMenuAPI;

        /// <summary>
        /// Static, so the IsDotNetAddin property reads and writes one value shared by all
        /// LoginWindow instances; SignInButton_Click passes it as the first argument to LoginAsync.
        /// </summary>
        private static bool isDotNetAddin = true;

        public bool IsDotNetAddin
        {
            get
            {
                return isDotNetAddin;
            }

            set
            {
                isDotNetAddin = value;
            }
        }
       
        public LoginWindow()
        {
            InitializeComponent();

            // Set resource file based image for the login window
            this.appLogo.Source = SidePanels.DescriptionWindow.ConvertBitmapToImageSource(ImageResource.StyleGuard_PRO);

            appManager = ApplicationManager.GetInstance();
            loginService = LoginService.Instance;

            // With Office auth sessions enabled the locally stored user is not loaded at all.
            loggedInUser = OfficeAuthSession.IsEnabled ? null : PelrilorSettingsUtils.GetLoggedInUser();

            IsDotNetAddin = true;

            // Registers this instance with the ribbon; a later LoginWindow overwrites the
            // reference.
            Ribbon._loginWindow = this;
            userErrorMessageUtils = new UserErrorMessageUtils();

            // BeginInvoke queues the async setup so it runs after the constructor returns and the
            // control is built; InitializeUserMenuAsync catches its own exceptions.
            this.Dispatcher.BeginInvoke(new Action(async () => await InitializeUserMenuAsync()));
        }

        /// <summary>
        /// Reports true through SessionInitializationCompleted only when a menu is parsed and,
        /// under Office auth, an access token is present. For example, with Office auth disabled
        /// and no saved UserId nothing is fetched and false is reported; an empty menu response
        /// also reports false.
        /// </summary>
        private async Task InitializeUserMenuAsync()
        {
            bool sessionInitialized = false;
            try
            {
                // Starts as IsEnabled, so a restore is tried only when Office auth is on; when it
                // is off the value stays false and the saved UserId decides.
                bool sessionRestored = OfficeAuthSession.IsEnabled;
                if (sessionRestored)
                {
                    sessionRestored = await OfficeAuthSession.TryRestoreSessionAsync();
                }

                if (sessionRestored || (!OfficeAuthSession.IsEnabled && PelrilorSettingsUtils.UserId != null))
                {
                    // A restored session marks the user as logged in and enables the ribbon before
                    // the menu is fetched.
                    if (OfficeAuthSession.IsEnabled)
                    {
                        PelrilorSettingsUtils.Set_IsUserLoggedIn();
                        Ribbon.isRibbonBtn_EnabledBasedOnLogin = true;
                        Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = true;
                        Ribbon.InvalidateRibbon();
                    }

                    userMenuAPI = new UserMenuAPI(appManager);
                    string response = await userMenuAPI.GetUserMenu();

                    if (string.IsNullOrEmpty(response))
                    {
                        // Returning here still runs the finally block, which reports false.
                        return;
                    }

                    UserMenu userMenu = JsonUtils.ConvertHtmlToUserMenu(response);

                    if (userMenu != null)
                    {
                        SaveUserInformation(userMenu);

                        // Without an access token the user is marked logged in, but proofing setup
                        // is skipped and false is reported.
                        if (OfficeAuthSession.IsEnabled && !OfficeAuthSession.HasAccessToken)
                        {
                            PelrilorSettingsUtils.Set_IsUserLoggedIn();
                            return;
                        }

                        PelrilorSettingsUtils.Set_IsUserLoggedIn();
                        proofingService = ProofingService.GetInstance();
                        Ribbon.isRibbonBtn_EnabledBasedOnLogin = true;
                        Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = true;
                        // Proofing parameters are awaited before the timer starts, so the timer
                        // never runs before they have loaded.
                        await proofingService.GetProofingParams(userMenu.menuContent);
                        ProofingService.StartTimer();

                        // In Outlook a restored session closes the login panes and opens the
                        // editor task pane on the UI thread.
                        if (OfficeAuthSession.IsEnabled && appManager.IsOutlookApplication)
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                CloseRequested?.Invoke(this, EventArgs.Empty);
                                OutlookService.CloseLoginTaskPanesAfterSessionRestore();
                                Ribbon.IsAddinEnabled = true;
                                Ribbon.isRibbonBtn_EnabledBasedOnLogin = true;
                                Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = true;
                                Ribbon.InvalidateRibbon();
                                OpenCustomTaskPaneEvent?.Invoke(appManager.GetEditorObject());
                            });
                        }

                        Ribbon.InvalidateRibbon();
                        sessionInitialized = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed restore or menu fetch is logged; the dispatcher action that runs this
                // method has no caller to catch it.
                logger.Error("LoginWindow.InitializeUserMenuAsync()", ex);
            }
            finally
            {
                // Raised once per call in every outcome, including after a logged exception.
                SessionInitializationCompleted?.Invoke(sessionInitialized);
            }
        }

        private void SaveUserInformation(UserMenu userMenu)
        {
            // Uses the stored user's remember-me choice, and false when no stored user was loaded.
            loginService.SaveUserInformationResponse(userMenu, loggedInUser?.CanRememberMe ?? false);
        }

        public event System.Action<bool> SessionInitializationCompleted;

        #region REGISTERAED_EVENTS


        /// <summary>
        /// The response parameter defaults to null; this class always invokes the event with the
        /// editor object alone.
        /// </summary>
        public delegate void OpenCustomTaskPaneEventHandler(
       object editorObj,
       Core.RestAPIProofing.ProofingAPIResponseProperties.ReConstructedApiResponse response = null);
        /// <summary>
        /// Static events reach subscribers regardless of which LoginWindow instance raises them.
        /// </summary>
        public static event OpenCustomTaskPaneEventHandler OpenCustomTaskPaneEvent;

        public delegate void CloseLoginCustomTaskPaneEventHandler();
        public static event CloseLoginCustomTaskPaneEventHandler CloseLoginCustomTaskPaneEvent;

        /// <summary>
        /// Per-instance request for the hosting pane to close this control.
        /// </summary>
        public event EventHandler CloseRequested;
        #endregion

        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            string userName = UsernameTextBox.Text;
            string password = PasswordBox.Password;
            // The cast needs IsChecked to hold a value, which is the case for a two-state
            // checkbox.
            bool rememberMe = (bool)RememberMeCheckBox.IsChecked;

            // If either field is empty, only a message box is shown and no request is made.
            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
            {
                // After ConfigureAwait(false) the rest may run off the UI thread, so all control
                // and ribbon work below goes through Dispatcher.InvokeAsync.
                UserMenu userMenu = await loginService.LoginAsync(isDotNetAddin, userName, password, rememberMe, false).ConfigureAwait(false);

                if (userMenu != null)
                {
                    // InvokeAsync<Task> yields the async lambda's Task; the first await gets that
                    // Task and the second waits for it, including any auto scan.
                    await await Dispatcher.InvokeAsync<Task>(async () =>
                        {
                            if (OfficeAuthSession.IsEnabled)
                            {
                                // Under Office auth the typed credentials are cleared from the
                                // controls after a successful login.
                                UsernameTextBox.Clear();
                                PasswordBox.Clear();
                            }

                            PelrilorSettingsUtils.Set_IsUserLoggedIn();
                            // The login pane closes and the ribbon and editor pane are enabled
                            // before user info is saved and proofing parameters load.
                            CloseRequested?.Invoke(this, EventArgs.Empty);

                            CloseLoginCustomTaskPaneEvent?.Invoke();

                            Ribbon.isRibbonBtn_EnabledBasedOnLogin = true;
                            Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = true;
                            Ribbon.IsAddinEnabled = true;
                            Ribbon.InvalidateRibbon();

                            object editorObj = appManager.GetEditorObject();

                            OpenCustomTaskPaneEvent?.Invoke(editorObj);

                            proofingService = ProofingService.GetInstance();

                            loginService.SaveUserInformationResponse(userMenu, rememberMe);
                            await proofingService.GetProofingParams(userMenu.menuContent);
                            ProofingService.StartTimer();

                            // Local options are saved only when none exist yet, and this happens
                            // before AutoScan is read below.
                            if (PelrilorSettingsUtils.SavedUserOptions == null)
                            {
                                PelrilorSettingsUtils.SaveUserOptionsLocally();
                            }

                            if (PelrilorSettingsUtils.SavedUserOptions.AutoScan)
                            {
                                await RunFullScanOnLogin();
                            }

                        });
                }
            }
            else
            {
                MessageBox.Show("Username and password cannot be empty!");
            }
        }

        /// <summary>
        /// Sets Ribbon.IsFullScan for the duration of the scan and uses the ribbon's shared
        /// cancellation token, so cancelling from the ribbon stops this scan too.
        /// </summary>
        private async Task RunFullScanOnLogin()
        {
            Ribbon.IsFullScan = true;
            restAPI = new ProofingRestAPI(appManager);
            await restAPI.RunFullScan(Ribbon._fullScanCancellationTokenSource.Token);
            Ribbon.IsFullScan = false;
        }

        /// <summary>
        /// Opens a fixed product page in the default browser through shell execute; a launch
        /// failure is shown in a message box.
        /// </summary>
        private void SignUpButton_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://www.productsite.example/products";

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred: " + ex.Message);
            }
        }

        private void ForgotPwdButton_Click(object sender, RoutedEventArgs e)
        {
            var baseUrl = PelrilorSettingsUtils.GetBaseServerAddress();
            var resetPasswordUrl = URLResource.STYLEGUARD_PRO_FORGOT_PWD;
            // The base address and the reset path are joined directly, with no separator added
            // between them.
            var url = $"{baseUrl}{resetPasswordUrl}";
            try
            {

                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });

            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Never cancels, so closing always proceeds.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = false;
        }

        private void CloseMessagePane_Click(object sender, RoutedEventArgs e)
        {
            MessagePane.Visibility = Visibility.Collapsed;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Requires the sender to be a Hyperlink with NavigateUri set; the absolute form of the
            // URI is opened.
            string url = ((System.Windows.Documents.Hyperlink)sender).NavigateUri.AbsoluteUri;

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred: " + ex.Message);
            }
        }

        public void SetLoginWindowFocus()
        {
            UsernameTextBox.Focus();
        }

        /// <summary>
        /// Each label uses the localized string when the lookup returns non-null, and the English
        /// text otherwise. Setting the error text here does not change MessagePane visibility.
        /// </summary>
        private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            productDesc.Text = appManager.GetLanguageStringValue("loginDialog.productDesc") ?? "StyleGuard Pro is a highly customizable, advanced text proofing system, capable of checking for spelling, style, word usage and proper names. Developed by a team of copy editors and linguists, StyleGuard Pro goes beyond spell-checking and proofs your content, providing error-free text in seconds";
            learnMoreTxtBlock.Text = appManager.GetLanguageStringValue("loginDialog.learnMore") ?? "Learn more";
            userNameTxtBlock.Text = appManager.GetLanguageStringValue("loginDialog.email") ?? "Username";
            passwordTxtBlock.Text = appManager.GetLanguageStringValue("loginDialog.password") ?? "Password";
            signInButton.Content = appManager.GetLanguageStringValue("loginDialog.logIn") ?? "Log in";
            RememberMeCheckBox.Content = appManager.GetLanguageStringValue("loginDialog.remember") ?? "Remember me!";
            forgotPasswordBtn.Content = appManager.GetLanguageStringValue("loginDialog.forgotPassword") ?? "Forgot your password?";
            signUpBtn.Content = appManager.GetLanguageStringValue("loginDialog.signUp") ?? "Sign up";

            if (UserErrorMessageUtils.showErrorUserMessage)
            {
                tbUserMessage.Text = userErrorMessageUtils.GetErrorUserMessage();
            }      

            // With Office auth off and a saved UserId, the menu is fetched here as well. The user
            // is marked logged in and parameters load, but the proofing timer is not started, and
            // failures are written to the console.
            if (!OfficeAuthSession.IsEnabled  && PelrilorSettingsUtils.UserId != null)
            {
                try
                {
                    userMenuAPI = new UserMenuAPI(appManager);
                    // Task.Run starts the request on the thread pool; the await resumes on the UI
                    // thread, so the ribbon and settings calls that follow run there.
                    string response = await Task.Run(() => userMenuAPI.GetUserMenu());
                    UserMenu userMenu = JsonUtils.ConvertHtmlToUserMenu(response);

                    if (userMenu != null)
                    {
                        PelrilorSettingsUtils.Set_IsUserLoggedIn();
                        proofingService = ProofingService.GetInstance();                        
                        SaveUserInformation(userMenu);                       
                        Ribbon.isRibbonBtn_EnabledBasedOnLogin = true;
                        await proofingService.GetProofingParams(userMenu.menuContent);
                    }                    
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Async login initialization failed: {ex.Message}");

                }
                
            }
        }

        /// <summary>
        /// Acts only while the error flag is set, and marshals the update to the UI thread so any
        /// thread may call it.
        /// </summary>
        public void Show_Error_UserMessage()
        {
            if (UserErrorMessageUtils.showErrorUserMessage)
            {
                UIThreadInvoker.RunOnUIThread(() =>
                {
                    tbUserMessage.Text = userErrorMessageUtils.GetErrorUserMessage();
                    MessagePane.Visibility = Visibility.Visible;
                });
            }
        }

        /// <summary>
        /// Acts only once the error flag is already cleared; it then refreshes the message text and
        /// collapses the pane on the UI thread.
        /// </summary>
        public void Hide_Error_UserMessage()
        {
            if (!UserErrorMessageUtils.showErrorUserMessage)
            {
                UIThreadInvoker.RunOnUIThread(() =>
                {
                    UserErrorMessageUtils.showErrorUserMessage = false;
                    tbUserMessage.Text = userErrorMessageUtils.GetErrorUserMessage();
                    MessagePane.Visibility = Visibility.Collapsed;
                });
            }
        }
               
    }

    /// <summary>
    /// Provides the User Information
    /// </summary>
    public class User
    {
        public string id { get; set; }
        public string userId { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
    }

    /// <summary>
    /// Parsed from the menu response; menuContent is what GetProofingParams receives, and the JSON
    /// name access_token maps onto accessToken.
    /// </summary>
    public class UserMenu
    {
        public User user { get; set; }
        public string menuContent { get; set; }
        public bool isSuccess { get; set; }
        [Newtonsoft.Json.JsonProperty("access_token")]
        public string accessToken { get; set; }
    }

    /// <summary>
    /// Each property is written under the camelCase name in its JsonProperty attribute; PlatformId
    /// is the only numeric field and RememberMe the only boolean, and every other field is a
    /// string.
    /// </summary>
    public class LoginApiParams
    {
        [JsonProperty("parentAppName")]
        public string ParentAppName { get; set; }

        [JsonProperty("parentAppId")]
        public string ParentAppId { get; set; }

        [JsonProperty("parentAppVersion")]
        public string ParentAppVersion { get; set; }

        [JsonProperty("parentAppUserName")]
        public string ParentAppUserName { get; set; }

        [JsonProperty("extensionName")]
        public string ExtensionName { get; set; }

        [JsonProperty("extensionVersion")]
        public string ExtensionVersion { get; set; }

        [JsonProperty("clientFrameworkName")]
        public string ClientFrameworkName { get; set; }

        [JsonProperty("clientFrameworkVersion")]
        public string ClientFrameworkVersion { get; set; }

        [JsonProperty("platformName")]
        public string PlatformName { get; set; }

        [JsonProperty("platformId")]
        public int PlatformId { get; set; }

        [JsonProperty("platformVersion")]
        public string PlatformVersion { get; set; }

        [JsonProperty("platformComputerName")]
        public string PlatformComputerName { get; set; }

        [JsonProperty("langCode")]
        public string LangCode { get; set; }

        [JsonProperty("userGuid")]
        public string UserGuid { get; set; }

        [JsonProperty("emailAddress")]
        public string EmailAddress { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        [JsonProperty("rememberMe")]
        public bool RememberMe { get; set; }

        [JsonProperty("documentName")]
        public string DocumentName { get; set; }
    }



}
