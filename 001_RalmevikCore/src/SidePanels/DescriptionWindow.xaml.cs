/*
 * Runs a WPF side panel for a Word or PowerPoint add-in. The panel shows one proofing finding at a
 * time as a card. Around the card it holds an auto-scan toggle, a full-scan button, notification
 * and error banners, and a license-expired view kept per profile. LoadDescriptionPanelUI starts a
 * load. It takes a fresh value from _descriptionLoadVersion, checks the license state, and then
 * runs LoadCardDataAndRenderUIAsync on the dispatcher. That method fills in the text, buttons,
 * description and find count before it shows the card. Any later increment of that counter makes
 * an older load drop its result. Static fields on ApplicationManager and ContextMenuFunctions hold
 * the finding on screen and its document range, and the correction, ignore and add handlers act on
 * them before AdvanceAfterFindingAction moves to the next finding. The panel registers itself as
 * Instance on Loaded and clears that registration on Unloaded.
 */
using HtmlAgilityPack;
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralmevik.Core.Features;
using Application = System.Windows.Application;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Menu;
using Ralmevik.Core.RestAPIProofing;
using ProofingAPIResponseProperties = Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.Resources;
using Ralmevik.Core.Utils;

namespace Ralmevik.Core.SidePanels
{
    public partial class DescriptionWindow : UserControl
    {
        static ILog logger = LogManager.GetLogger(typeof(DescriptionWindow));
        /// <summary>
        /// Static, so every newly built panel overwrites it with its own horizontal pixels-per-inch
        /// reading.
        /// </summary>
        public static double dpiScaling = 0;
        /// <summary>
        /// Set to true by CorrectionButton_Click just before a suggestion is applied; nothing in
        /// this class resets it.
        /// </summary>
        public static bool isCorrectionManual = false;
        /// <summary>
        /// Maps a profile id to its expired-license view, so that a switch back to a profile reuses
        /// that profile's view. RefreshLicenseState removes an entry once that profile is no longer
        /// rejected.
        /// </summary>
        readonly Dictionary<string, LicenseExpiredView> licenseViews = new Dictionary<string, LicenseExpiredView>();
        /// <summary>
        /// Holds the profile whose license view is current. Null means no license view is pending,
        /// and RefreshLicenseState then returns false at once.
        /// </summary>
        string licenseProfile;
        /// <summary>
        /// Holds the last two characters of response.b. It keeps its previous value when a response
        /// has a shorter or empty b.
        /// </summary>
        string correctionType = string.Empty;
        bool isTimerRunning = true;
        /// <summary>
        /// Generation counter for card loads. Each load increments it and keeps the result, and
        /// every later increment (a new load, a clear, or the license view) makes that load stop.
        /// For example, load A gets 5 and load B gets 6 before A's count finishes; A then reads 6,
        /// which is not 5, and returns without showing anything.
        /// </summary>
        int _descriptionLoadVersion;
        /// <summary>
        /// Static counter that is bumped whenever the displayed card changes or is cleared.
        /// HideDescriptionPanelUIAsync(int) compares against it so that it hides only a card that
        /// has not changed since.
        /// </summary>
        static int _cardViewVersion;
        ApplicationManager appManager;
        ApplicationManagerPpt appManagerPpt;
        ContextMenuFunctions contextMenu;
        DescriptionWindowHelper windowHelper;
        Ribbon ribbon;
        ContextMenuFunctions contextMenuFunctions;
        UserErrorMessageUtils userErrorMessageUtils;
        /// <summary>
        /// The panel registered by Loaded, or found by GetActiveInstance. Unloaded clears it only
        /// while it still points at the unloading panel.
        /// </summary>
        static DescriptionWindow _instance;
        DescriptionPanel1 descriptionPanel;
        private System.Windows.Threading.DispatcherTimer _animationTimer;

        /// <summary>
        /// Replaces the card area with an expired-license view for the given profile. Incrementing
        /// the load counter first stops any card load in flight before it can show. Clearing the
        /// shared selection and range fields keeps the action handlers from working on a card that
        /// is now hidden. The view gets the language lookup delegate plus the renew and close
        /// callbacks, and it replaces any earlier view cached for the same profile.
        /// </summary>
        public void ShowLicenseExpired(
            string profile,
            string title,
            Func<Task> renew,
            Action close)
        {
            licenseProfile = profile;

            Interlocked.Increment(ref _descriptionLoadVersion);
            MarkCardViewChanged();
            MoreOptionsPopup.IsOpen = false;
            // These static fields are what the ignore, add and replace handlers read, so nulling
            // them detaches those handlers from the hidden card.
            ApplicationManager.currentSelectedItemInDescPane = null;
            ContextMenuFunctions.responseItem = null;
            ContextMenuFunctions.range = null;
            ContextMenuFunctions.ppRange = null;
            MainContentGrid.Visibility = Visibility.Collapsed;
            ProofingRoot.Visibility = Visibility.Collapsed;

            // The callbacks are handed to the view as they are; this class does not call renew or
            // close itself.
            LicenseExpiredView view = new LicenseExpiredView(
                appManager.GetLanguageStringValue,
                title,
                renew,
                close);
            licenseViews[profile] = view;
            LicenseContent.Content = view;
            LicenseContent.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns true while the license view must cover the card. LoadDescriptionPanelUI,
        /// LoadCardDataAndRenderUIAsync and ShowMainContentGrid stop when it returns true. It first
        /// switches to the cached view of the active profile, if there is one. It then asks
        /// OfficeLicenseState whether the tracked profile is rejected on the default server, and it
        /// shows the license view only when that profile is rejected and is also the active one.
        /// </summary>
        public bool RefreshLicenseState()
        {
            string currentProfile = ProofingRestAPI.ProfileId;
            // If the active profile has a cached view, that profile becomes the tracked one, even
            // if another profile's view was on screen.
            if (!string.IsNullOrEmpty(currentProfile) &&
                licenseViews.TryGetValue(currentProfile, out LicenseExpiredView selectedView))
            {
                licenseProfile = currentProfile;
                LicenseContent.Content = selectedView;
            }

            if (licenseProfile == null)
                return false;

            bool isRejected = OfficeLicenseState.IsRejected(
                PelrilorSettingsUtils.GetDefaultServerAddress(),
                licenseProfile);
            // An empty ProfileId counts as active, so a rejected profile still blocks the card
            // while no profile is selected.
            bool profileIsActive = string.IsNullOrEmpty(ProofingRestAPI.ProfileId) ||
                                   licenseProfile == ProofingRestAPI.ProfileId;
            if (isRejected && profileIsActive)
            {
                // The reset runs only when the view goes from hidden to visible, so repeated calls
                // while it is already showing leave the counters and shared fields unchanged.
                if (LicenseContent.Visibility != Visibility.Visible)
                {
                    Interlocked.Increment(ref _descriptionLoadVersion);
                    MarkCardViewChanged();
                    MoreOptionsPopup.IsOpen = false;
                    ApplicationManager.currentSelectedItemInDescPane = null;
                    ContextMenuFunctions.responseItem = null;
                    ContextMenuFunctions.range = null;
                    ContextMenuFunctions.ppRange = null;
                    MainContentGrid.Visibility = Visibility.Collapsed;
                }
                ProofingRoot.Visibility = Visibility.Collapsed;
                LicenseContent.Visibility = Visibility.Visible;
                return true;
            }

            // A profile that is rejected but not active keeps its cached view, so the view can
            // return when that profile becomes active again. Only a profile that is no longer
            // rejected is forgotten.
            if (!isRejected)
            {
                licenseViews.Remove(licenseProfile);
                licenseProfile = null;
                LicenseContent.Content = null;
            }
            // Both paths that do not show the license view restore the proofing area.
            LicenseContent.Visibility = Visibility.Collapsed;
            ProofingRoot.Visibility = Visibility.Visible;
            return false;
        }

        /// <summary>
        /// Read with Volatile because MarkCardViewChanged increments the counter through
        /// Interlocked from several code paths.
        /// </summary>
        public static int CardViewVersion => Volatile.Read(ref _cardViewVersion);
        public static void MarkCardViewChanged() => Interlocked.Increment(ref _cardViewVersion);

        public static DescriptionWindow Instance
        {
            get => _instance;
            private set => _instance = value;
        }

        /// <summary>
        /// Null is accepted; Unloaded uses it to clear the registration.
        /// </summary>
        public static void RegisterInstance(DescriptionWindow win) => Instance = win;

        /// <summary>
        /// Callers must handle a null or hidden result. GetDescriptionPanelVisibility treats null
        /// as not visible.
        /// </summary>
        public static DescriptionWindow GetActiveInstance()
        {
            // 1) Prefer registered instance that's actually visible
            if (Instance != null && Instance.IsVisible)
                return Instance;

            // 2) Fallback: search live WPF windows for a DescriptionWindow that's visible
            var application = Application.Current;
            // Application.Current is null when no WPF Application object has been created in the
            // process.
            if (application != null)
            {
                var found = Application.Current.Windows
                                            .OfType<DescriptionWindow>()
                                            .FirstOrDefault(w => w.IsVisible);
                if (found != null)
                {
                    Instance = found; // remember it so future attach is quick
                    return found;
                }
            }

            // Otherwise, we don't have a visible one right now
            return Instance; // may be null or not visible; let caller decide
        }

        /// <summary>
        /// InitializeComponent runs first so that the named elements exist before anything touches
        /// them. The ribbon event is subscribed here and again on Loaded, which removes it before
        /// adding it back. The scan-animation mediator delegates point at this instance, so
        /// ribbon-driven scans animate the panel that was built last.
        /// </summary>
        public DescriptionWindow()
        {
            InitializeComponent();
            InitializeDescriptionPanel();

            // Resets the More button highlight when the popup closes through focus loss as well as
            // through the button.
            this.MoreOptionsPopup.Closed += (s, e) =>
            {
                // Clear background when popup closes for any reason
                this.MoreButton.Background = Brushes.Transparent;
            };

            StaticScanControl.Visibility = Visibility.Visible;

            appManager = ApplicationManager.GetInstance();
            appManagerPpt = ApplicationManagerPpt.GetInstance();
            contextMenu = new ContextMenuFunctions();
            windowHelper = new DescriptionWindowHelper();
            // Taken from a static holder, so this field stays null if the ribbon has not been
            // stored there before the panel is built.
            ribbon = RibbonInstanceHolder.RibbonInstance;
            contextMenuFunctions = new ContextMenuFunctions();

            Ribbon.RefreshAutoScanButtonEvent += new Ribbon.RefreshDescriptionPaneEventHandler(Ribbon_RefreshAutoScanButtonEvent);

            // The English fallback applies only when the lookup returns null; an empty string is
            // used as it is.
            AutoScanControl.ToolTip = appManager.GetLanguageStringValue("clientDialog.enableAutoScan") ?? "Auto Scan";
            ClearControl.ToolTip = appManager.GetLanguageStringValue("popupMenu.removeTags") ?? "Clear";
            OptionsControl.ToolTip = appManager.GetLanguageStringValue("sidebarExtension.proofingOptionsMenu") ?? "Options";
            StaticScanControl.ToolTip = appManager.GetLanguageStringValue("clientDialog.fullScan") ?? "Full Scan";
            helpImg.ToolTip = appManager.GetLanguageStringValue("popupMenu.help") ?? "Help";
            downloadButton.ToolTip = appManager.GetLanguageStringValue("sidebarExtension.download") ?? "Download Latest Version";

            var fontFamily = new System.Windows.Media.FontFamily(
                new Uri("pack://application:,,,/Core;component/Resources/Fonts/NimbusSans-Regular.ttf"), "./#Nimbus Sans"
            );
            this.FontFamily = fontFamily;
            userErrorMessageUtils = new UserErrorMessageUtils();

            tbErrorMessage.Text = userErrorMessageUtils.GetErrorUserMessage();
            // The error banner starts hidden unless there is already a user error message.
            if (string.IsNullOrEmpty(tbErrorMessage.Text)) ErrorWindow.Visibility = Visibility.Collapsed;

            // With no saved options the toggle defaults to on; otherwise it mirrors the saved
            // AutoScan value.
            if (PelrilorSettingsUtils.SavedUserOptions != null)
                if (PelrilorSettingsUtils.SavedUserOptions.AutoScan == true)
                    toggleCBAutoScan.IsChecked = true;
                else
                    toggleCBAutoScan.IsChecked = false;
            else
                toggleCBAutoScan.IsChecked = true;

            Loaded += DescriptionWindow_Loaded;
            Unloaded += DescriptionWindow_Unloaded;

            dpiScaling = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerInchX;

            // These static delegates are replaced each time, so the last panel built receives
            // start and stop calls from other components.
            FullScanAnimationMediator.StartAnimation = StartFullScanAnimation;
            FullScanAnimationMediator.StopAnimation = StopFullScanAnimation;

        }

        private void DescriptionWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clears the registration only while it still points here, so a newer panel's
            // registration survives an older panel unloading.
            if (ReferenceEquals(Instance, this))
                RegisterInstance(null);
            // The ribbon's static event would keep an unloaded panel alive; Loaded takes it again.
            Ribbon.RefreshAutoScanButtonEvent -= Ribbon_RefreshAutoScanButtonEvent;
        }

        private void DescriptionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RegisterInstance(this);
            // Taken off first, so that the constructor's subscription is not doubled.
            Ribbon.RefreshAutoScanButtonEvent -= Ribbon_RefreshAutoScanButtonEvent;
            Ribbon.RefreshAutoScanButtonEvent += Ribbon_RefreshAutoScanButtonEvent;
        }

        /// <summary>
        /// Dispatcher.Invoke lets mediator callers on background threads switch the icons; the
        /// caller blocks until the UI thread has done so, and the delegate runs directly when the
        /// caller is already on that thread.
        /// </summary>
        private void StopFullScanAnimation()
        {
            this.Dispatcher.Invoke(() =>
            {
                AnimatedScanControl.Visibility = Visibility.Collapsed;
                StaticScanControl.Visibility = Visibility.Visible;
            });
        }

        private void StartFullScanAnimation()
        {
            this.Dispatcher.Invoke(() =>
            {
                AnimatedScanControl.Visibility = Visibility.Visible;
                StaticScanControl.Visibility = Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Runs only in the style-guard modes. It asks NotificationAPI for an updated version,
        /// reads the static NotificationResponse it leaves behind, turns the HTML content into
        /// inlines, and shows them. Any exception is logged with its message only and is not
        /// rethrown.
        /// </summary>
        async Task LoadNotificationAsync()
        {
            try
            {

                if(appManager.IsStyleGuardMode || appManager.IsStyleGuardDevMode)
                {
                    var notification = new NotificationAPI(appManager);
                    await notification.CheckForUpdatedVersionAsync();
                    if (NotificationAPI.NotificationResponse != null)
                    {
                        var item = NotificationAPI.NotificationResponse;

                        if (item != null)
                        {

                            // Moves the inline update onto the thread that owns
                            // NotificationMessage.
                            NotificationMessage.Dispatcher.Invoke(() =>
                            {
                                NotificationMessage.Inlines.Clear();
                                foreach (var inline in JsonUtils.ParseHtmlToInlines(item.Content))
                                {
                                    NotificationMessage.Inlines.Add(inline);
                                }

                                NotificationMessage.Visibility = Visibility.Visible;
                                // Makes the whole panel fully opaque when a notification is shown.
                                this.Opacity = 1;
                            });
                        }
                    }
                }
                    
            }
            catch (Exception ex)
            {
                logger.Error("Failed to load notification: " + ex.Message);
            }
        }

        /// <summary>
        /// The notification banner and the error banner exclude each other: showing one collapses
        /// the other.
        /// </summary>
        void ShowNotification(string message)
        {
            NotificationMessage.Text = message;
            NotificationWindow.Visibility = Visibility.Visible;
            ErrorWindow.Visibility = Visibility.Collapsed;
        }
        void ShowError(string error)
        {
            tbErrorMessage.Text = error;
            ErrorWindow.Visibility = Visibility.Visible;
            NotificationWindow.Visibility = Visibility.Collapsed;
        }

        public void Hide_Error_Notification_Message()
        {
            NotificationWindow.Visibility = Visibility.Collapsed;
            ErrorWindow.Visibility = Visibility.Collapsed;
        }

        public void InitializeDescriptionPanel()
        {
            descriptionPanel = new DescriptionPanel1();
        }

        /// <summary>
        /// Encodes the GDI+ bitmap as PNG into memory and decodes it again as a WPF BitmapImage.
        /// </summary>
        public static ImageSource ConvertBitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                // Save leaves the stream at its end, so it is rewound before decoding starts.
                memory.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad decodes the whole image during EndInit, so the image stays usable after
                // the using block disposes the stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                return bitmapImage;
            }
        }

        private void Ribbon_RefreshAutoScanButtonEvent()
        {
            // Reads the saved auto-scan setting each time the ribbon raises its event, instead of
            // taking a value from the event.
            RefreshAutoScanButton(PelrilorSettingsUtils.SavedUserOptions.AutoScan);
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it calls itself again through a
        /// blocking Dispatcher.Invoke. Exceptions are only written to the console.
        /// </summary>
        public void RefreshAutoScanButton(bool isEnabled)
        {
            try
            { 
                if (!this.Dispatcher.CheckAccess())
                {
                    // If not on the UI thread, switch to it properly
                    this.Dispatcher.Invoke(new Action<bool>(RefreshAutoScanButton), isEnabled);  // Execute this method again on the UI thread
                    return;
                }
                toggleCBAutoScan.IsChecked = isEnabled;

            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            PelrilorSettingsUtils.RedirectToURL(URLResource.GETTING_STARTED_URL);
        }

        /// <summary>
        /// Cancels any running full scan and then replaces the token source with a fresh one.
        /// Because of that, ShowMainContentGrid and LoadDescriptionPanelUI do not see a pending
        /// cancel afterwards. Cancel must come before Dispose. The handler then removes the
        /// underlines, resyncs the toggle with the saved setting, and hides the card.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            Ribbon._fullScanCancellationTokenSource?.Cancel();
            Ribbon._fullScanCancellationTokenSource?.Dispose();
            Ribbon._fullScanCancellationTokenSource = new CancellationTokenSource();
            ribbon.RunRemoveUnderline();
            RefreshAutoScanButton(PelrilorSettingsUtils.SavedUserOptions.AutoScan);
            HideDescriptionPanelUI();
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            ribbon.BuildURLandRedirect("helpButton");
        }

        /// <summary>
        /// Opens the target of the first Hyperlink among the notification's top-level inlines.
        /// Hyperlinks nested inside other spans are not looked at, and nothing happens when there
        /// is no top-level Hyperlink.
        /// </summary>
        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {

            foreach (var inline in NotificationMessage.Inlines)
            {
                if (inline is Hyperlink hyperlink)
                {
                    PelrilorSettingsUtils.RedirectToURL(hyperlink.NavigateUri.ToString());
                    break;
                }
            }
        }

        private void CloseErrorMessage_Click(object sender, RoutedEventArgs e)
        {
            ErrorWindow.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Saves the dismissal in the user options and then raises it through
        /// NotificationSyncService.
        /// </summary>
        private void CloseNotificationWindow_Click(object sender, RoutedEventArgs e)
        {
            NotificationWindow.Visibility = Visibility.Collapsed;
            PelrilorSettingsUtils.SavedUserOptions.IsNotificationWindowClosed = true;
            PelrilorSettingsUtils.SaveUserOptionsLocally();
            NotificationSyncService.Instance.RaiseDismissal();
        }


        /// <summary>
        /// The animation is reset once the scan ends, also when it throws; the error is logged.
        /// </summary>
        private async void btnFullScan_Click(object sender, RoutedEventArgs e)
        {
            // The animated icon goes up before the await, so it stays visible for the whole scan;
            // the finally block restores the static icon.
            AnimatedScanControl.Visibility = Visibility.Visible;
            StaticScanControl.Visibility = Visibility.Collapsed;

            try
            {
                await ribbon.RunFullScanFromRibbonAsync();
            }
            catch (Exception ex)
            {
                logger.Error("DescriptionWindow.btnFullScan_Click()", ex);
            }
            finally
            {
                AnimatedScanControl.Visibility = Visibility.Collapsed;
                StaticScanControl.Visibility = Visibility.Visible;
            }
        }

        private void btnOptionsForm_Click(object sender, RoutedEventArgs e)
        {
            contextMenuFunctions.OpenOptionsForm();
        }

        /// <summary>
        /// When Click fires, the toggle already shows its new state. Turning it on starts the
        /// proofing timer, saves the setting, and runs a full scan if the document has text.
        /// Turning it off when there is text asks the user: Yes also removes all underlines, No
        /// keeps them, and Cancel turns the toggle back on. Turning it off with no text stops the
        /// timer straight away.
        /// </summary>
        private async void cbAutoScan_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // May be null; both branches check it before reading the document text.
                var doc = appManager.GetDocument();

                if (toggleCBAutoScan.IsChecked == true)
                {
                    ProofingService.StartTimer();
                    PelrilorSettingsUtils.SavedUserOptions.AutoScan = true;

                    if (doc != null && !string.IsNullOrWhiteSpace(doc.Content.Text))
                    {

                        await ribbon.RunFullScanFromRibbonAsync();
                    }
                }
                else
                {
                    if (doc != null && !string.IsNullOrWhiteSpace(doc.Content.Text))
                    {
                        // The Yes and No branches differ only in the call to
                        // RemoveAllUnderlinesFromCurrentDoc. Closing the dialog without choosing
                        // gives Cancel.
                        System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(StringResource.STYLEGUARD_DISABLE_AUTOSCAN_POPUP_BODY,
                                           appManager.GetLanguageStringValue("clientDialog.disableAutoScan") + "?",
                                           System.Windows.Forms.MessageBoxButtons.YesNoCancel);

                        if (result == System.Windows.Forms.DialogResult.Yes)
                        {
                            ProofingService.StopTimer();
                            toggleCBAutoScan.IsChecked = false;
                            PelrilorSettingsUtils.SavedUserOptions.AutoScan = false;
                            RefreshAutoScanButton(PelrilorSettingsUtils.SavedUserOptions.AutoScan);
                            appManager.RemoveAllUnderlinesFromCurrentDoc();
                            Ribbon.InvalidateControl("autoScanButton");
                        }
                        if (result == System.Windows.Forms.DialogResult.No)
                        {
                            ProofingService.StopTimer();
                            toggleCBAutoScan.IsChecked = false;
                            PelrilorSettingsUtils.SavedUserOptions.AutoScan = false;
                            RefreshAutoScanButton(PelrilorSettingsUtils.SavedUserOptions.AutoScan);
                            Ribbon.InvalidateControl("autoScanButton");
                        }
                        // Cancel leaves the proofing timer running, since it was never stopped on
                        // this path.
                        if (result == System.Windows.Forms.DialogResult.Cancel)
                        {
                            toggleCBAutoScan.IsChecked = true;
                            PelrilorSettingsUtils.SavedUserOptions.AutoScan = true;
                            Ribbon.InvalidateControl("autoScanButton");
                        }
                    }
                    else
                    {
                        ProofingService.StopTimer();
                        toggleCBAutoScan.IsChecked = false;
                        PelrilorSettingsUtils.SavedUserOptions.AutoScan = false;
                        RefreshAutoScanButton(PelrilorSettingsUtils.SavedUserOptions.AutoScan);
                        Ribbon.InvalidateControl("autoScanButton");
                    }


                }
                // Saved on every path, including Cancel, where AutoScan has been set back to true.
                PelrilorSettingsUtils.SaveUserOptionsLocally();
                Ribbon.InvalidateControl("autoScanButton");

            }
            catch (Exception ex) { logger.Error("DescriptionWindow.cbAutoScan_Click()", ex); }
        }

        /// <summary>
        /// Runs only while showErrorUserMessage is set. On the UI thread it shows the error banner
        /// and collapses the card grid, so the banner takes the card's place.
        /// </summary>
        public void Show_Error_UserMessage()
        {
            if (UserErrorMessageUtils.showErrorUserMessage)
                UIThreadInvoker.RunOnUIThread(() =>
            {
                ShowError(userErrorMessageUtils.GetErrorUserMessage());
                MainContentGrid.Visibility = Visibility.Collapsed;

            });
        }
        /// <summary>
        /// Runs only while showErrorUserMessage is clear. It hides both banners and restarts the
        /// proofing timer if the timer is not running.
        /// </summary>
        public void Hide_Error_UserMessage()
        {
            if (!UserErrorMessageUtils.showErrorUserMessage)
                UIThreadInvoker.RunOnUIThread(() =>
            {
                UserErrorMessageUtils.showErrorUserMessage = false;
                Hide_Error_Notification_Message();
                if (!ProofingService.IsProofingTimerRunning) ProofingService.StartTimer();
            });
        }

        /// <summary>
        /// Runs only while showErrorUserMessage is set. It shows the notification text in place of
        /// the card grid.
        /// </summary>
        public void Show_Notification_Message()
        {
            if (UserErrorMessageUtils.showErrorUserMessage)
                UIThreadInvoker.RunOnUIThread(() =>
            {
                UserErrorMessageUtils.showErrorUserMessage = true;
                ShowNotification(userErrorMessageUtils.GetNotificationMessage());
                MainContentGrid.Visibility = Visibility.Collapsed;

            });
        }

        public void HideNotificationWindow()
        {
            NotificationWindow.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The flag pair (true, false) asks for the previous finding. The PowerPoint variant is
        /// chosen when the host is PowerPoint.
        /// </summary>
        private void btnPrevious_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ProofingAPIResponseProperties.ReConstructedApiResponse item = null;
            if (!appManager.IsPowerPointApplication)
                item = appManager.NavigateCardsInDescriptionPane(true, false);
            else
                item = appManagerPpt.NavigateCardsInDescriptionPane_PPT(true, false);

            ShowNavigatedFinding(item);
        }

        /// <summary>
        /// The flag pair (false, true) asks for the next finding, as AdvanceAfterFindingAction
        /// does.
        /// </summary>
        private void btnNext_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ProofingAPIResponseProperties.ReConstructedApiResponse item = null;
            if (!appManager.IsPowerPointApplication)
                item = appManager.NavigateCardsInDescriptionPane(false, true);
            else
                item = appManagerPpt.NavigateCardsInDescriptionPane_PPT(false, true);

            ShowNavigatedFinding(item);
        }

        /// <summary>
        /// A null result means there was nothing to move to, and the current card stays as it is.
        /// Otherwise the finding becomes the selection and is loaded as user-initiated, so a
        /// pending full-scan cancel does not block it. The load is not awaited;
        /// LoadCardDataAndRenderUIAsync logs its own errors.
        /// </summary>
        private void ShowNavigatedFinding(ProofingAPIResponseProperties.ReConstructedApiResponse item)
        {
            if (item == null)
                return;

            ApplicationManager.currentSelectedItemInDescPane = item;
            _ = LoadDescriptionPanelUI(item, item.s, userInitiated: true);
        }

        /// <summary>
        /// Runs after the shown finding has been acted on. It increments the load counter so that
        /// pending loads stop, clears the shared selection and range fields, and hides the card. If
        /// the global response dictionary still holds findings, it moves to the next one and shows
        /// it.
        /// </summary>
        private void AdvanceAfterFindingAction()
        {
            Interlocked.Increment(ref _descriptionLoadVersion);
            MarkCardViewChanged();
            ApplicationManager.currentSelectedItemInDescPane = null;
            ContextMenuFunctions.responseItem = null;
            ContextMenuFunctions.range = null;
            ContextMenuFunctions.ppRange = null;
            HideDescriptionPanelUI();

            // With a null or empty dictionary the panel stays hidden and no navigation happens.
            var dict = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();
            if (dict == null || dict.Count == 0)
                return;

            var next = !appManager.IsPowerPointApplication
                ? appManager.NavigateCardsInDescriptionPane(false, true)
                : appManagerPpt.NavigateCardsInDescriptionPane_PPT(false, true);
            ShowNavigatedFinding(next);

        }

        /// <summary>
        /// Matches the button label, trimmed and lower-cased, against the localized Ignore, Ignore
        /// All and Add texts. The literal English "ignore all" is also accepted. Add to dictionary
        /// also ignores all occurrences. The handler advances to the next finding in every case,
        /// even when the label matches nothing.
        /// </summary>
        private void DynamicImageButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button == null)
                return;
            var item = button.DataContext as CanvasButtonItem;
            if (item == null)
                return;

            string ignoreText = appManager.GetLanguageStringValue("clientDialog.ignore") ?? "Ignore";
            string ignoreAllText = appManager.GetLanguageStringValue("clientDialog.ignoreAll") ?? "Ignore All";
            string addToDictText = appManager.GetLanguageStringValue("addDialog.title") ?? "Add to My Style";
            // A null label becomes an empty string, which matches none of the texts unless a
            // lookup returned an empty string.
            string label = (item.Label?.Trim() ?? string.Empty).ToLowerInvariant();
            if (label == ignoreText.ToLowerInvariant())
                contextMenu.IgnoreWords("Ignore", false, ApplicationManager.currentSelectedItemInDescPane);
            else if (label == ignoreAllText.ToLowerInvariant() || label == "ignore all")
                contextMenu.IgnoreWords("IgnoreAll", false, ApplicationManager.currentSelectedItemInDescPane);
            else if (label == addToDictText.ToLowerInvariant())
            {
                contextMenu.AddToDictionary();
                contextMenu.IgnoreWords("IgnoreAll", false, ApplicationManager.currentSelectedItemInDescPane);
            }
            AdvanceAfterFindingAction();
        }

        /// <summary>
        /// Shows one button per suggestion, but only when the type is neither Unknown nor
        /// Protection and the suggestion string c differs from the source text s. In every other
        /// case the list is emptied. Each button shows the helper's formatted text and keeps the
        /// raw suggestion for ApplyCorrection.
        /// </summary>
        void LoadCorrectionButtons(ProofingAPIResponseProperties.ReConstructedApiResponse response, string selectedText)
        {
            // Skip token types 5 and 6
            // Only show correction buttons when response.s != response.c (text has actually changed)
            if (response.t != (int)EngineSuggestionType.Unknown && response.t != (int)EngineSuggestionType.Protection && response.s != response.c)
            {
                Corrections.ItemsSource = null;
                // The suggestions are parsed out of c by PelrilorSettingsUtils; this class does
                // not depend on the format of c.
                List<string> suggestions = PelrilorSettingsUtils.GetStringArrayFromResponse(response.c);
                List<CorrectionItem> items = new List<CorrectionItem>(suggestions.Count);
                foreach (var suggestion in suggestions)
                {
                    string text = windowHelper.FormatCorrection(response, suggestion);
                    items.Add(new CorrectionItem
                    {
                        Text = text,
                        Tooltip = text,
                        Suggestion = suggestion
                    });
                }
                Corrections.ItemsSource = items;
            }
            else
            {
                Corrections.ItemsSource = null;
            }
        }

        /// <summary>
        /// The button's DataContext is the CorrectionItem built in LoadCorrectionButtons; any other
        /// sender or context is ignored.
        /// </summary>
        private void CorrectionButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            if (button != null)
            {
                var item = button.DataContext as CorrectionItem;
                if (item != null)
                {
                    isCorrectionManual = true;
                    ApplyCorrection(item.Suggestion);
                }
            }
        }


        /// <summary>
        /// Resets isReplaced and puts the suggestion in the static replacementText that ReplaceText
        /// reads. It then replaces text in the Word or PowerPoint range. If no replacement
        /// happened, the card stays so the user can try again; otherwise the panel moves to the
        /// next finding. Exceptions are logged with their message.
        /// </summary>
        void ApplyCorrection(string correction)
        {
            try
            {
                // Reset first, so a true value left over from an earlier replacement cannot count
                // as success.
                contextMenu.isReplaced = false;
                ContextMenuFunctions.replacementText = correction;
                if (!appManager.IsPowerPointApplication)
                    contextMenu.ReplaceText();
                else
                    contextMenu.ReplaceText_PPT(false);

                if (!contextMenu.isReplaced)
                {
                    return;
                }
                AdvanceAfterFindingAction();
                
            }
            catch (Exception ex) { logger.Error(ex.Message); }
        }

        void LoadDynamicImageButtons(ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            // The helper is given this window along with the response to build the buttons.
            List<CanvasButtonItem> buttons = windowHelper.GetCanvasButtonsForResponse(response, this);
            DynamicImageButtons.ItemsSource = buttons;
        }

        /// <summary>
        /// Rebuilds the More popup for the current finding. Each button keeps its MoreOptionItem in
        /// Tag for the click handler. FindResource throws if PopupItemStyle cannot be found, and
        /// LoadCardDataAndRenderUIAsync's catch then stops the rest of the render.
        /// </summary>
        void LoadMoreOptions(ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            InitializeMoreButton();
            List<MoreOptionItem> items = windowHelper.LoadMoreOptionsPopup(response);
            MoreOptionsPanel.Children.Clear();
            foreach (var item in items)
            {
                var btn = new Button
                {
                    Content = item.Label,
                    Style = (Style)FindResource("PopupItemStyle"),
                    ToolTip = item.Tooltip,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Tag = item // Store the model object for easy access in the click handler
                };
                btn.Click += new RoutedEventHandler(MoreOptionButton_Click);
                MoreOptionsPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Binds the localized label and tooltip of the More button, falling back to English when a
        /// lookup returns null.
        /// </summary>
        public void InitializeMoreButton()
        {
            var moreButtonData = new MoreButtonData
            {
                Label = appManager.GetLanguageStringValue("clientDialog.more") ?? "More",
                Tooltip = appManager.GetLanguageStringValue("clientDialog.tooltip.more") ?? "More options"
            };
            MoreButtonPanel.DataContext = moreButtonData;
        }

        /// <summary>
        /// Closes the popup first. It then matches the label against the localized texts exactly,
        /// or against the English texts without regard to case. Ignore and Add move on to the next
        /// finding. About only opens a form and keeps the card.
        /// </summary>
        private void MoreOptionButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                var item = button.Tag as MoreOptionItem;
                if (item != null)
                {
                    // Close the popup explicitly when clicking an action button (like Ignore)
                    // as the focus loss might not always close it cleanly in some contexts.
                    this.MoreOptionsPopup.IsOpen = false;
                    this.MoreButton.Background = Brushes.Transparent;

                    // The lookup key here is clientDialog.contextMenu.ignore, while
                    // DynamicImageButton_Click uses clientDialog.ignore, so each handler matches
                    // only its own localized label.
                    string ignoreText = appManager.GetLanguageStringValue("clientDialog.contextMenu.ignore") ?? "Ignore This";
                    string addToDictText = appManager.GetLanguageStringValue("addDialog.title") ?? "Add to My Style";
                    string aboutText = appManager.GetLanguageStringValue("popupMenu.about") ?? "About";
                    string label = item.Label;

                    if (label == ignoreText || label.Equals("Ignore This", StringComparison.OrdinalIgnoreCase))
                    {
                        contextMenu.IgnoreWords("Ignore", false, ApplicationManager.currentSelectedItemInDescPane);
                        AdvanceAfterFindingAction();
                    }
                    else if (label == addToDictText || label.Equals("Add to My Style", StringComparison.OrdinalIgnoreCase))
                    {
                        contextMenu.AddToDictionary();
                        contextMenuFunctions.IgnoreWords("IgnoreAll", false, ApplicationManager.currentSelectedItemInDescPane);
                        AdvanceAfterFindingAction();
                    }
                    else if (label == aboutText || label.Equals("About", StringComparison.OrdinalIgnoreCase))
                    {
                        contextMenu.OpenAboutForm();
                    }
                }
            }
        }

        /// <summary>
        /// Toggles the popup and highlights the button while the popup is open. The Closed handler
        /// set in the constructor clears the highlight for every other kind of close.
        /// </summary>
        private void MoreButton_Click(object sender, RoutedEventArgs e)
        {
            MoreOptionsPopup.IsOpen = !MoreOptionsPopup.IsOpen;
            MoreButton.Background = MoreOptionsPopup.IsOpen ? (Brush)new BrushConverter().ConvertFromString("#BEE6FD")
                : Brushes.Transparent;
        }

        /// <summary>
        /// Uses the same condition as LoadCorrectionButtons to decide whether the styled text shows
        /// the corrections. The helper builds a separate TextBlock, and its inlines are cloned
        /// because a WPF inline can belong to only one inline collection.
        /// </summary>
        void SetErrorStringText(ProofingAPIResponseProperties.ReConstructedApiResponse response, string selectedText)
        {
            bool showCorrections = response.t != (int)EngineSuggestionType.Unknown && response.t != (int)EngineSuggestionType.Protection && response.s != response.c;
            TextBlock styledTextBlock = windowHelper.BuildStyledTextBlock(response, response.s, showCorrections);
            tbErrorString.Inlines.Clear();
            foreach (var inline in styledTextBlock.Inlines)
            {
                tbErrorString.Inlines.Add(windowHelper.CloneInline(inline));
            }
        }

        /// <summary>
        /// Renders the HTML in response.i as formatted inlines. It walks the body, or the whole
        /// document when there is no body, through AppendDescriptionNode. If the walk produces only
        /// whitespace, it shows the de-entitized InnerText, and failing that the de-entitized raw
        /// string. If parsing or rendering throws, plain text is shown instead. The container is
        /// collapsed whenever nothing visible is left. For example, "&lt;p&gt;Use
        /// &lt;b&gt;which&lt;/b&gt;&lt;/p&gt;" becomes a span holding "Use " and a bold "which".
        /// </summary>
        void SetDescriptionText(ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            string description = string.IsNullOrEmpty(response?.i) ? "" : response.i;

            // Clear previous inlines
            DescriptionTextField.Inlines.Clear();
            logger.Debug(string.Format(
                "Rendering finding information; present={0}; inputChars={1}.",
                !string.IsNullOrWhiteSpace(description),
                description.Length));

            if (!string.IsNullOrWhiteSpace(description))
            {
                string fallbackText = description;
                try
                {
                    // Parse the HTML
                    HtmlDocument doc = new HtmlDocument();
                    doc.LoadHtml(description);

                    // Get all text nodes and their styling
                    HtmlNode body = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
                    // Worked out before the walk, so the catch block can still use it if the walk
                    // throws.
                    fallbackText = HtmlEntity.DeEntitize(body.InnerText).Trim();
                    var visibleText = new StringBuilder();
                    foreach (var node in body.ChildNodes)
                    {
                        AppendDescriptionNode(node, DescriptionTextField.Inlines, visibleText);
                    }

                    if (string.IsNullOrWhiteSpace(visibleText.ToString()) && !string.IsNullOrWhiteSpace(fallbackText))
                    {
                        DescriptionTextField.Inlines.Clear();
                        DescriptionTextField.Inlines.Add(new Run(fallbackText));
                        visibleText.Append(fallbackText);
                    }

                    // Second fallback for when InnerText was also blank.
                    if (string.IsNullOrWhiteSpace(visibleText.ToString()) && !string.IsNullOrWhiteSpace(description))
                    {
                        fallbackText = HtmlEntity.DeEntitize(description).Trim();
                        DescriptionTextField.Inlines.Clear();
                        DescriptionTextField.Inlines.Add(new Run(fallbackText));
                        visibleText.Append(fallbackText);
                    }

                    bool hasVisibleText = !string.IsNullOrWhiteSpace(visibleText.ToString());

                    logger.Debug(string.Format(
                        "Finding information rendered; inputChars={0}; visibleTextChars={1}; inlineCount={2}.",
                        description.Length,
                        visibleText.Length,
                        DescriptionTextField.Inlines.Count));

                    DescriptionContainer.Visibility = hasVisibleText ? Visibility.Visible : Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    DescriptionTextField.Inlines.Clear();
                    // If the exception came before fallbackText was replaced, it still holds the
                    // raw HTML, which is shown as it is.
                    fallbackText = string.IsNullOrWhiteSpace(fallbackText) ? HtmlEntity.DeEntitize(description).Trim() : fallbackText;
                    if (!string.IsNullOrWhiteSpace(fallbackText))
                    {
                        DescriptionTextField.Inlines.Add(new Run(fallbackText));
                    }

                    DescriptionContainer.Visibility = string.IsNullOrWhiteSpace(fallbackText) ? Visibility.Collapsed : Visibility.Visible;

                    logger.Warn(
                        $"Finding information rendering failed; showing plain-text fallback (inputChars={description.Length}, fallbackChars={fallbackText.Length}).",
                        ex);
                }
            }
            else
            {
                DescriptionContainer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Converts one HTML node, recursively, into WPF inlines and mirrors the visible text into
        /// visibleText for the emptiness checks. Non-text, non-element nodes are skipped, and head,
        /// script and style are dropped with everything inside them. A p or div gets a line break
        /// before it when its target collection already has content, and after it when it has a
        /// next sibling. For example, "&lt;p&gt;A&lt;/p&gt;&lt;p&gt;B&lt;/p&gt;" gives A, break,
        /// break, B, which is a blank line between the paragraphs.
        /// </summary>
        private static void AppendDescriptionNode(
            HtmlNode node,
            InlineCollection target,
            StringBuilder visibleText)
        {
            if (node.NodeType == HtmlNodeType.Text)
            {
                var text = HtmlEntity.DeEntitize(node.InnerText);
                // Empty text nodes add no Run at all.
                if (text.Length > 0)
                {
                    target.Add(new Run(text));
                    visibleText.Append(text);
                }

                return;
            }

            if (node.NodeType != HtmlNodeType.Element)
            {
                return;
            }

            var tag = node.Name.ToLowerInvariant();
            if (tag == "head" || tag == "script" || tag == "style")
            {
                return;
            }

            if (tag == "br")
            {
                target.Add(new LineBreak());
                visibleText.AppendLine();
                return;
            }

            bool blockSpacing = tag == "p" || tag == "div";
            // Count is per collection, so a p that is the first content inside a span gets no
            // leading break.
            if (blockSpacing && target.Count > 0)
            {
                target.Add(new LineBreak());
                visibleText.AppendLine();
            }

            Inline container;
            // Only absolute http or https hrefs become clickable. Any other anchor falls through
            // to a plain Span that keeps its text.
            if (tag == "a" && Uri.TryCreate(node.GetAttributeValue("href", null), UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                var hyperlink = new Hyperlink { NavigateUri = uri };
                // Opens the link through RedirectToURL and marks the event handled, so no other
                // navigation takes place.
                hyperlink.RequestNavigate += (sender, args) =>
                {
                    PelrilorSettingsUtils.RedirectToURL(args.Uri.AbsoluteUri);
                    args.Handled = true;
                };
                container = hyperlink;
            }
            else if (tag == "strong" || tag == "b")
            {
                container = new Span { FontWeight = FontWeights.Bold };
            }
            else if (tag == "em" || tag == "i")
            {
                container = new Span { FontStyle = FontStyles.Italic };
            }
            else if (tag == "u")
            {
                container = new Span { TextDecorations = System.Windows.TextDecorations.Underline };
            }
            else
            {
                container = new Span();
            }

            foreach (var child in node.ChildNodes)
            {
                // Every container that is not a Hyperlink is one of the Span objects built above,
                // so the cast matches each case.
                var childCollection = container is Hyperlink hyperlink
                    ? hyperlink.Inlines
                    : ((Span)container).Inlines;
                AppendDescriptionNode(child, childCollection, visibleText);
            }

            target.Add(container);

            if (blockSpacing && node.NextSibling != null)
            {
                target.Add(new LineBreak());
                visibleText.AppendLine();
            }
        }

        /// <summary>
        /// Counts the underlined blocks on the thread pool and writes them as "label index/total",
        /// for example "Total Finds: 3/12". A loadVersion of 0 skips the staleness check, which is
        /// the case for UpdateFindCount. Otherwise the label is left alone if a newer load started
        /// during the count. Errors are logged.
        /// </summary>
        async Task LoadFindCountAsync(ProofingAPIResponseProperties.ReConstructedApiResponse response, int loadVersion = 0)
        {
            try
            {
                string findsLabel = appManager.GetLanguageStringValue("clientDialog.finds") ?? "Total Finds:";

                var counts = await Task.Run(() =>
                    PelrilorSettingsUtils.CountUnderlinedBlocksInDocument(response));

                if (loadVersion != 0 && loadVersion != Volatile.Read(ref _descriptionLoadVersion))
                    return;

                tbFoundCount.Text = string.Format("{0} {1}/{2}", findsLabel, counts.blockIndex, counts.totalBlocks);
                
            }
            catch (Exception ex)
            {
                logger.Error("Error loading tbDescription", ex);
            }
        }

        /// <summary>
        /// Updates the found-count label only. Does not render the card or show the panel.
        /// </summary>
        public Task UpdateFindCount(ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            // InvokeAsync returns once the lambda has handed back its task, so the returned task
            // completes when counting has started, not when the label has been written. Pass null
            // as InvalidateDisplayedFinding does to count with no finding.
            return Dispatcher.InvokeAsync(() => LoadFindCountAsync(response)).Task;
        }

        /// <summary>
        /// Runs on the UI thread. It stops if the load is stale or the license view is up. It then
        /// publishes the finding and its Word or PowerPoint range to the shared static fields that
        /// the action handlers read, renders every part of the card, awaits the find count, and
        /// shows the grid only if no newer load started while the count was running.
        /// </summary>
        async Task LoadCardDataAndRenderUIAsync(
            ProofingAPIResponseProperties.ReConstructedApiResponse response,
            int loadVersion,
            bool userInitiated)
        {
            try
            {
                if (loadVersion != Volatile.Read(ref _descriptionLoadVersion) || RefreshLicenseState())
                    return;

                ApplicationManager.currentSelectedItemInDescPane = response;

                ContextMenuFunctions.responseItem = response;
                if (appManager.IsPowerPointApplication)
                    ContextMenuFunctions.ppRange = response.PPRange;
                else
                    ContextMenuFunctions.range = response.WordRange;

                // Keeps the last two characters, for example "abcd" gives "cd". A shorter b leaves
                // correctionType as it was for the previous card.
                if (!string.IsNullOrEmpty(response.b) && response.b.Length >= 2)
                {
                    correctionType = response.b.Substring(response.b.Length - 2, 2);
                }

                SetErrorStringText(response, response.s);

                // Runs after correctionType is updated, because both helper calls read it.
                windowHelper.ApplySourceCanvas(response, this, SourceGrid, correctionType);
                windowHelper.ApplyCardStyle(response, CardBorder, correctionType);

                LoadCorrectionButtons(response, response.s);
                LoadDynamicImageButtons(response);
                LoadMoreOptions(response);
                SetDescriptionText(response);

                await LoadFindCountAsync(response, loadVersion);

                // Skip showing a stale card if another load started meanwhile.
                if (loadVersion == Volatile.Read(ref _descriptionLoadVersion))
                    ShowMainContentGrid(userInitiated);
            }
            catch (Exception ex)
            {
                logger.Error("Error loading LoadCardDataAndRenderUIAsync", ex);
            }
        }

        /// <summary>
        /// Ignores a null response. The version is taken before any await, so a later call makes
        /// this one stale. selectedText is replaced with response.s. License state is checked on
        /// the UI thread and staleness is checked again after that await. Background callers stop
        /// when a full-scan cancel is pending. Rendering is dispatched last.
        /// </summary>
        public async Task LoadDescriptionPanelUI(
            ProofingAPIResponseProperties.ReConstructedApiResponse response,
            string selectedText,
            bool userInitiated = false)
        {
            if (response != null)
            {
                int loadVersion = Interlocked.Increment(ref _descriptionLoadVersion);
                selectedText = response.s;
                // RefreshLicenseState touches UI elements, so it runs through the dispatcher even
                // when the caller is on a background thread.
                if (await Dispatcher.InvokeAsync(RefreshLicenseState).Task)
                    return;
                if (loadVersion != Volatile.Read(ref _descriptionLoadVersion))
                    return;

                logger.Debug(string.Format(
                    "Loading finding card; textId={0}; infoPresent={1}; infoChars={2}; userInitiated={3}.",
                    response.textId,
                    !string.IsNullOrWhiteSpace(response.i),
                    response.i?.Length ?? 0,
                    userInitiated));

                // Bumped before rendering, so a hide that captured the older CardViewVersion is
                // skipped once this card is on its way.
                MarkCardViewChanged();

                // Background callers skip rendering once a full-scan cancel is pending;
                // user-initiated callers always render.
                if (!userInitiated && Ribbon._fullScanCancellationTokenSource?.IsCancellationRequested == true)
                {
                    return;
                }

                // Completes when the render has reached its first await, not when the card is
                // visible.
                await Dispatcher.InvokeAsync(() =>
                    LoadCardDataAndRenderUIAsync(response, loadVersion, userInitiated)
                ).Task;

            }
        }

        /// <summary>
        /// Shows the card and hides both banners, unless the license view is up or, for background
        /// callers, a full-scan cancel is pending.
        /// </summary>
        public void ShowMainContentGrid(bool userInitiated = false)
        {
            if (RefreshLicenseState())
                return;

            // For background / scan-driven callers, refuse to show the pane if a full-scan
            // cancel is pending at this moment. The token source is read once into a local.
            if (!userInitiated)
            {
                var currentTokenSource = Ribbon._fullScanCancellationTokenSource;
                if (currentTokenSource != null && currentTokenSource.IsCancellationRequested)
                    return;
            }

            MainContentGrid.Visibility = Visibility.Visible;
            NotificationWindow.Visibility = Visibility.Collapsed;
            ErrorWindow.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Can be called from any thread; off the UI thread it blocks on Dispatcher.Invoke. It
        /// collapses the card, resets the count to "label 0/0", forces a layout pass, and drops any
        /// exception. It changes neither version counter, so callers that must stop pending loads
        /// increment _descriptionLoadVersion themselves first.
        /// </summary>
        public void HideDescriptionPanelUI()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => HideDescriptionPanelUI());
                return;
            }

            try
            {
                if (MainContentGrid != null)
                {
                    MainContentGrid.Visibility = Visibility.Collapsed;
                    // Restore default find count text
                    string findsLabel = appManager.GetLanguageStringValue("clientDialog.finds") ?? "Total Finds:";
                    tbFoundCount.Text = findsLabel + " 0/0";
                }
                this.UpdateLayout();

            }
            catch (Exception) { }
        }

        /// <summary>
        /// Acts only when the given finding is, by reference, the selected item or the context-menu
        /// item; a copy with equal content does not count. It then increments both counters so that
        /// pending loads stop, clears the matching fields, hides the card, and refreshes the count
        /// with no finding.
        /// </summary>
        public void InvalidateDisplayedFinding(ProofingAPIResponseProperties.ReConstructedApiResponse finding)
        {
            if (!ReferenceEquals(ApplicationManager.currentSelectedItemInDescPane, finding)
                && !ReferenceEquals(ContextMenuFunctions.responseItem, finding))
            {
                return;
            }

            Interlocked.Increment(ref _descriptionLoadVersion);
            MarkCardViewChanged();

            if (ReferenceEquals(ApplicationManager.currentSelectedItemInDescPane, finding))
                ApplicationManager.currentSelectedItemInDescPane = null;

            if (ReferenceEquals(ContextMenuFunctions.responseItem, finding))
            {
                ContextMenuFunctions.responseItem = null;
                ContextMenuFunctions.range = null;
            }

            HideDescriptionPanelUI();
            _ = UpdateFindCount(null);
        }

        /// <summary>
        /// Returns a task that completes once the hide has run on the UI thread.
        /// </summary>
        public Task HideDescriptionPanelUIAsync()
        {
            return Dispatcher.InvokeAsync(() => HideDescriptionPanelUI()).Task;
        }

        /// <summary>
        /// Hides only if the card has not changed since the caller read CardViewVersion. For
        /// example, a caller reads 7, a new card raises it to 8 before the dispatcher runs, and the
        /// hide is skipped.
        /// </summary>
        public Task HideDescriptionPanelUIAsync(int expectedCardViewVersion)
        {
            return Dispatcher.InvokeAsync(() =>
            {
                if (CardViewVersion == expectedCardViewVersion)
                    HideDescriptionPanelUI();
            }).Task;
        }

        /// <summary>
        /// Uses the given panel or the active one; with neither, it reports false. The calling
        /// thread blocks until the UI thread has read the visibility.
        /// </summary>
        public bool GetDescriptionPanelVisibility(DescriptionWindow dw=null)
        {
            DescriptionWindow window = dw ?? GetActiveInstance();
            if (window == null)
                return false;

            // Ensure UI-thread read (thread-safe)
            return window.Dispatcher.Invoke(
                () => (window.MainContentGrid?.Visibility ?? Visibility.Collapsed) == Visibility.Visible
            );
        }

    }


    // Data models for binding
    public class CanvasButtonItem
    {
        public string Label { get; set; }
        public ImageSource Icon { get; set; }
        public string Tooltip { get; set; }
    }

    /// <summary>
    /// Text and Tooltip hold the formatted display string, while Suggestion keeps the raw
    /// suggestion that ApplyCorrection sends to the replace call.
    /// </summary>
    public class CorrectionItem
    {
        public string Text { get; set; }
        public string Tooltip { get; set; }
        public string Suggestion { get; set; }
    }

    public class MoreButtonData
    {
        public string Label { get; set; }
        public string Tooltip { get; set; }
    }

    /// <summary>
    /// Stored in each popup button's Tag; MoreOptionButton_Click picks the action by matching
    /// Label.
    /// </summary>
    public class MoreOptionItem
    {
        public string Label { get; set; }
        public string Tooltip { get; set; }
    }



}
