/*
 * Hosts a WebView2 browser in a WPF control shown in the task pane. On load it builds a browser
 * profile per mode, exposes ObjectForScripting to page script as externalObj and injects an init
 * script, and only then starts enforcing a minimum pane width. Proofing requests POST settings and
 * document texts as a form, and each DOM-ready event then runs a page function chosen by Id, which
 * ShowModalDialog sets. IsWebViewDisposed keeps progress updates off a disposed view.
 */
using log4net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Resources;
using Ralmevik.Core.Utils;

namespace Ralmevik.Core.WebBrowser
{
    public partial class RalmevikDialog : UserControl
    {

        private static readonly ILog logger = LogManager.GetLogger(typeof(RalmevikDialog));

        private ApplicationManager appManager;

        public RalmevikDialog()
        {
            InitializeComponent();
            appManager = ApplicationManager.GetInstance();
            Loaded += RalmevikDialog_Loaded;
        }

        /// <summary>
        /// Chains to the parameterless constructor first; the two stored values are only read
        /// later, when initialization runs on Loaded.
        /// </summary>
        public RalmevikDialog(object objectForScripting, EventHandler<CoreWebView2InitializationCompletedEventArgs> onCoreWebView2Ready) : this()
        {
            ObjectForScripting = objectForScripting;
            OnCoreWebView2Ready = onCoreWebView2Ready;
        }

        public object ObjectForScripting { get; }
        public EventHandler<CoreWebView2InitializationCompletedEventArgs> OnCoreWebView2Ready { get; }
        /// <summary>
        /// Set by a browser process failure; ShowPromptUponClose then returns at once, so closing
        /// goes ahead without running page script.
        /// </summary>
        public bool CanCloseForceFully { get; set; } = false;

        public RalmevikDialogId Id { get; set; }

        private async void RalmevikDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // The resize handler is attached only after initialization finishes, or fails and is
            // logged, so pane resizes during startup are not corrected.
            await InitializeWebView2Async();
            SizeChanged += RalmevikDialog_SizeChanged;
        }

        private void RalmevikDialog_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Enforces the default width from the string resource as a minimum: with 400 there,
            // dragging the pane to 300 snaps it back to 400 and sends an Escape keystroke to the
            // focused window.
            if (appManager.RalmevikCustomTaskPane.Width < int.Parse(StringResource.RALMEVIK_TASK_PANE_DEFAULT_WIDTH))
            {
                appManager.RalmevikCustomTaskPane.Width = int.Parse(StringResource.RALMEVIK_TASK_PANE_DEFAULT_WIDTH);
                System.Windows.Forms.SendKeys.Send("{ESC}");
            }
        }

        private async System.Threading.Tasks.Task InitializeWebView2Async()
        {
            try
            {
                // Attached before EnsureCoreWebView2Async so the callback sees its completion; it
                // is null with the parameterless constructor, which adds nothing.
                webView.CoreWebView2InitializationCompleted += OnCoreWebView2Ready;
                string appFolderName = appManager.IsRalmevikMode ? "Ralmevik" : "Pelrilor";
                // One browser profile (cookies, storage) per mode under roaming AppData, e.g.
                // %APPDATA%\Ralmevik, so the two modes do not share sign-in state.
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appFolderName);
                // A null browser folder makes WebView2 use the installed runtime; the second
                // argument sets where the profile lives.
                CoreWebView2Environment cwv2Environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await webView.EnsureCoreWebView2Async(cwv2Environment);

                // CoreWebView2 is non-null only from here on; the proofing, navigation and script
                // calls below all need this step to have completed.
                webView.CoreWebView2.DOMContentLoaded += CoreWebView2_DOMContentLoaded;
                webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
                webView.CoreWebView2.AddHostObjectToScript("externalObj", ObjectForScripting);
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                // Add init script to be executed after the document is created but before any other scripts run
                string initScriptContent = File.ReadAllText(Path.Combine(AssemblyUtils.GetExecutingAssemblyPath(), "./Resources/initExternalObj.js"));
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(initScriptContent);
                IsWebViewDisposed = false;

            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed; the Loaded handler then still attaches the
                // resize handler.
                logger.Error("RalmevikDialog.InitializeWebView2Async()", ex);
            }
        }

        private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            CanCloseForceFully = true;
        }

        /// <summary>
        /// Posts a UTF-8 form body: fixed fields first, then mode-specific ones (userGuid in
        /// Ralmevik mode, maxChars and violationCode in Pelrilor mode, never both), then "ui", then
        /// the document texts. bool.ToString gives "True" or "False".
        /// </summary>
        public void RunRalmevikProofing(string profileId, string profileLangCode, string serviceName, string serviceId, string maxChars, string violationCode, bool canShowUI)
        {
            // The base URL is joined by plain concatenation, so it must already end with a slash.
            string url = appManager.GetRalmevikBaseURL() + "ts4service/generic";
            // These texts are appended to the body unencoded, at the very end, so they must
            // already be in form syntax.
            StringBuilder content = appManager.GetTexts(null);
            string parameters = "&userId=" + appManager.GetUserId() + "&profileId=" + profileId + "&profileLangCode=" + profileLangCode +
                "&serviceName=" + serviceName + "&serviceId=" + serviceId + "&langCode=" + appManager.GetLangaugeCode() + "&isNativeDialog=true" +
                appManager.GetPlatformParentAppAndExtensionInfoQueryString();
            if (appManager.IsRalmevikMode)
            {
                parameters += "&userGuid=" + RalmevikUsernameUtils.GetUserGuid();
            }
            else if (appManager.IsPelrilorMode)
            {
                parameters += "&maxChars=" + maxChars;
                parameters += "&violationCode=" + violationCode;
            }
            if (appManager.IsHyphenationSupported)
            {
                // For example, canShowUI true adds "&ui=True"; without hyphenation support the
                // field is left out.
                parameters += "&ui=" + canShowUI.ToString();
            }
            parameters += content;
            Uri uri = new Uri(url, UriKind.RelativeOrAbsolute);
            string headers = $"Content-Type: application/x-www-form-urlencoded{Environment.NewLine}";
            MemoryStream postDataStream = new MemoryStream(Encoding.UTF8.GetBytes(parameters));
            CoreWebView2WebResourceRequest request = webView.CoreWebView2.Environment.CreateWebResourceRequest(uri.ToString(), "POST", postDataStream, headers);
            // The server's response replaces the current page, which then raises DOMContentLoaded.
            webView.CoreWebView2.NavigateWithWebResourceRequest(request);
        }

        /// <summary>
        /// Builds and posts exactly the same request as RunRalmevikProofing.
        /// </summary>
        public void RunRalmevikProofingestAPI(string profileId, string profileLangCode, string serviceName, string serviceId, string maxChars, string violationCode, bool canShowUI)
        {
            string url = appManager.GetRalmevikBaseURL() + "ts4service/generic";
            StringBuilder content = appManager.GetTexts(null);
            string parameters = "&userId=" + appManager.GetUserId() + "&profileId=" + profileId + "&profileLangCode=" + profileLangCode +
                "&serviceName=" + serviceName + "&serviceId=" + serviceId + "&langCode=" + appManager.GetLangaugeCode() + "&isNativeDialog=true" +
                appManager.GetPlatformParentAppAndExtensionInfoQueryString();
            if (appManager.IsRalmevikMode)
            {
                parameters += "&userGuid=" + RalmevikUsernameUtils.GetUserGuid();
            }
            else if (appManager.IsPelrilorMode)
            {
                parameters += "&maxChars=" + maxChars;
                parameters += "&violationCode=" + violationCode;
            }
            if (appManager.IsHyphenationSupported)
            {
                parameters += "&ui=" + canShowUI.ToString();
            }
            parameters += content;
            Uri uri = new Uri(url, UriKind.RelativeOrAbsolute);
            string headers = $"Content-Type: application/x-www-form-urlencoded{Environment.NewLine}";
            MemoryStream postDataStream = new MemoryStream(Encoding.UTF8.GetBytes(parameters));
            CoreWebView2WebResourceRequest request = webView.CoreWebView2.Environment.CreateWebResourceRequest(uri.ToString(), "POST", postDataStream, headers);
            webView.CoreWebView2.NavigateWithWebResourceRequest(request);
        }

        public void NavigateToURL(string url)
        {
            webView.CoreWebView2.Navigate(url);
        }

        public void ShowPromptUponClose()
        {
            if (CanCloseForceFully) return;
            if (webView != null && webView.CoreWebView2 != null)
            {
                // Assigns ralmevikEndSession back from originalRalmevikEndSessionFunc before
                // calling window.closeRalmevik; the script is not awaited, so this method returns
                // before the page reacts.
                webView.CoreWebView2.ExecuteScriptAsync("ralmevik4ClientExtension.ralmevikEndSession = ralmevik4ClientExtension.originalRalmevikEndSessionFunc; window.closeRalmevik();");
            }
        }

        private void UpdateSizeAndPosition(int width, int minWidth)
        {
            MinWidth = minWidth;
            appManager.RalmevikCustomTaskPane.Width = width;
        }

        /// <summary>
        /// Expects width and minWidth members, such as a parsed JObject:
        /// {"width":"520","minWidth":"350"} sets the pane to 520 and the control minimum to 350.
        /// Both are parsed before either is applied, so a missing or non-integer value changes
        /// nothing.
        /// </summary>
        public void UpdateSizeAndPosition(dynamic parameters)
        {
            try
            {
                UpdateSizeAndPosition((int)int.Parse(parameters.width.ToString()), (int)int.Parse(parameters.minWidth.ToString()));
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private bool IsPelrilorLoggedinDialog
        {
            get => Id == RalmevikDialogId.PELRILOR_LOGGED_IN;
        }

        private bool IsPelrilorLoginDialog
        {
            get => Id == RalmevikDialogId.PELRILOR_LOGIN;
        }

        private bool IsPelrilorAboutDialog
        {
            get => Id == RalmevikDialogId.PELRILOR_ABOUT;
        }

        private bool IsRalmevikAboutDialog
        {
            get => Id == RalmevikDialogId.RALMEVIK_ABOUT;
        }

        private bool IsRalmevikProofingDialog
        {
            get => Id == RalmevikDialogId.PROOFING;
        }

        /// <summary>
        /// Read by UpdateProgressBarStatus on the UI thread; both writers run there too, so the
        /// check and the disposal cannot interleave.
        /// </summary>
        public bool IsWebViewDisposed { get; private set; }

        /// <summary>
        /// Runs at each navigation's DOM-ready: about dialogs start their page script, the proofing
        /// dialog calls the page's end-session override function, and other Ids do nothing.
        /// </summary>
        private async void CoreWebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            if (IsRalmevikAboutDialog || IsPelrilorAboutDialog)
            {
                HandleRalmevikAboutDialog();
            }
            else if (IsRalmevikProofingDialog)
            {
                webView.CoreWebView2.ExecuteScriptAsync("window.overrideRalmevik4ClientExtensionEndSessionFunc()");
            }
        }

        /// <summary>
        /// Callable from any thread, since Dispatcher.Invoke runs the check and the script on the
        /// UI thread. InvariantCulture keeps 0.5 from becoming "0,5", which JavaScript would read
        /// as two arguments.
        /// </summary>
        public void UpdateProgressBarStatus(double value)
        {
            if(webView != null)
            {
                webView.Dispatcher.Invoke(() =>
                {
                    if (IsWebViewDisposed == false)
                    {
                        webView.CoreWebView2.ExecuteScriptAsync("window.updateProgressBarStatus(" + value.ToString(CultureInfo.InvariantCulture) + ")");
                    }
                });
            }
        }

        private void HandleRalmevikAboutDialog()
        {
            webView.CoreWebView2.ExecuteScriptAsync("window.initAboutDialogJS()");
        }

        public void ShowModalDialog(string text, RalmevikDialogId ralmevikDialogId, int width, int height)
        {
            // Id is set before the pane is shown, so DOMContentLoaded, which reads it to pick the
            // page script, sees the right kind.
            Id = ralmevikDialogId;
            appManager.ShowTaskPane(this, text);
            appManager.ActivateApplication();
        }

        public void DisposeWebview()
        {
            // Disposal and the flag are done in one UI-thread callback, so a progress update
            // marshalled afterward sees the flag and skips the script.
            if (webView != null)
            {
                Dispatcher.Invoke(() =>
                {
                    webView.Dispose();
                    IsWebViewDisposed = true;
                });
            }
        }
    }
}
