/*
 * A lazily created notification window, owned by Word's window when a handle can be found, that
 * asks NotificationAPI for a message after loading and fades itself away when there is nothing to
 * show. The constructor resolves the owner handle, fills in the logo, trademark text and
 * DisabledUI, and wires a Loaded handler that passes the LoadNotificationAsync result to
 * SetStyleGuardBackground. A loaded message keeps the window opaque; otherwise
 * StartFadeOutAndClose arms a DispatcherTimer whose tick runs FadeOutAndClose, which animates
 * opacity to 0 and hides. Close requests are turned into hiding, so the same window object is
 * reused.
 */
using Newtonsoft.Json;
using log4net;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Menu;
using Ralmevik.Core.Resources;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.NotificationAPIProperties;
using Ralmevik.Core.Utils;

namespace Ralmevik.Core.Notification
{
    public partial class NotificationView : Window, INotifyPropertyChanged
    {
        // Static instance of the notification view
        private static readonly Lazy<NotificationView> _instance = new Lazy<NotificationView>(() => new NotificationView());
        private static readonly ILog logger = LogManager.GetLogger(typeof(NotificationView));

        /// <summary>
        /// Copied once from RibbonInstanceHolder when the constructor runs, so a ribbon assigned
        /// later is not seen here; EnableButton_Click calls through it.
        /// </summary>
        Ribbon _ribbon;
        private ApplicationManager _appManager;
        private WordWindowManager _wordWindowManager;
        /// <summary>
        /// Replaced on each StartFadeOutAndClose call; the previous timer is stopped first, so only
        /// the newest one fires.
        /// </summary>
        private DispatcherTimer _fadeOutTimer;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the window on first access, thread-safely, and
        /// hands every later caller that same window.
        /// </summary>
        public static NotificationView Instance => _instance.Value;

        public NotificationView()
        {
            InitializeComponent();
            this.DataContext = this;

            _appManager = ApplicationManager.GetInstance();

            IntPtr wordHandle = IntPtr.Zero;
            try
            {
                // Any failure while reading the application handle leaves wordHandle at
                // IntPtr.Zero, which sends the code to the process fallback below.
                wordHandle = new IntPtr(_appManager.GetApplication().HWND);
            }
            catch
            {
                // Ignore exceptions and continue
            }

            if (wordHandle == IntPtr.Zero)
            {
                try
                {
                    // MainWindowHandle is zero when the process has no main window; in that case
                    // no owner is set below.
                    wordHandle = Process.GetCurrentProcess().MainWindowHandle;
                }
                catch
                {
                    // Ignore exceptions and continue
                }
            }

            // Initialize the WordWindowManager with the Dispatcher
            _wordWindowManager = new WordWindowManager(this, wordHandle);

            // An owned window stays above its owner and is minimised with it; with no handle the
            // window stays unowned.
            if (wordHandle != IntPtr.Zero)
            {
                var helper = new WindowInteropHelper(this);
                helper.Owner = wordHandle;
            }

            // Together with ShowActivated = false below, this keeps the window from taking
            // keyboard focus when it is shown.
            Focusable = false;

            _ribbon = RibbonInstanceHolder.RibbonInstance;

            // The load result decides the window's fate: true leaves it up, false starts the
            // fade-out.
            this.Loaded += async (s, e) =>
            {
                bool isNotificationLoaded = await LoadNotificationAsync();
                SetStyleGuardBackground(isNotificationLoaded);
            };

            //load the logo and copyright    
            StyleGuardProLogo.Source = SidePanels.DescriptionWindow.ConvertBitmapToImageSource(ImageResource.StyleGuard_PRO);
            // The year comes from the clock each time a window is constructed.
            SetTrademarksText($"© {DateTime.Now.Year} Pelrilor AS – All Rights Reserved.\r\nThe StyleGuard® name and logo are registered trademarks of Pelrilor AS.");

            // check if the user is logged in
            if (PelrilorSettingsUtils.isUserLoggedIn)
            {
                // Auto scan off, or no saved options at all, shows DisabledUI and forces full
                // opacity; auto scan on hides DisabledUI and leaves opacity as it is.
                bool isAutoScanEnabled = PelrilorSettingsUtils.SavedUserOptions?.AutoScan ?? false;

                DisabledUI.Visibility = isAutoScanEnabled ? Visibility.Collapsed : Visibility.Visible;
                this.Opacity = isAutoScanEnabled ? this.Opacity : 1;
            }

            // when pressing Esc, hide the window - tracks key presses, including inside the window
            this.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Hide();
                }
            };

            // Prevent window from taking focus
            this.ShowActivated = false;

            Closed += NotificationView_Closed;
        }

        private void NotificationView_Closed(object sender, EventArgs e)
        {
            // Dispose of the WordWindowManager
            _wordWindowManager?.Dispose();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling every close request keeps the window object alive so Instance can show it
            // again; it is only hidden.
            e.Cancel = true;
            this.Hide();
        }

        /// <summary>
        /// Returns true only when a logged-in user is in StyleGuard or StyleGuard dev mode and a
        /// response is present after CheckForUpdatedVersionAsync; that response's HTML content then
        /// replaces the message and the window is made opaque. Every other path, including any
        /// exception, returns false.
        /// </summary>
        private async Task<bool> LoadNotificationAsync()
        {
            try
            {
                if (PelrilorSettingsUtils.isUserLoggedIn)
                {
                    if (_appManager.IsStyleGuardMode || _appManager.IsStyleGuardDevMode)
                    {
                        NotificationAPI notificationAPI = new NotificationAPI(_appManager);

                        // set some service values
                        await notificationAPI.CheckForUpdatedVersionAsync();

                        // The response is read from the static
                        // NotificationAPI.NotificationResponse, not from the notificationAPI
                        // instance created above.
                        if (NotificationAPI.NotificationResponse != null)
                        {
                            NotificationAPIModelResponse notificationAPIModelResponse = NotificationAPI.NotificationResponse;
                            if (notificationAPIModelResponse != null)
                            {
                                NotificationMessage.Inlines.Clear(); // Clear existing content
                                var inlines = JsonUtils.ParseHtmlToInlines(notificationAPIModelResponse.Content); // Parse HTML
                                foreach (var inline in inlines)
                                {
                                    NotificationMessage.Inlines.Add(inline); // Add parsed content
                                }
                                NotificationMessage.Visibility = Visibility.Visible;
                                this.Opacity = 1;
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; returning false makes the Loaded handler
                // start the fade-out.
                logger.Error("Failed to load notification: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Schedules the fade-out when the user is logged out, when auto scan was just enabled, or
        /// when there is nothing to highlight. Example: after a successful load the Loaded handler
        /// passes true with no auto-scan press, so for a logged-in user the condition is false and
        /// the window stays up.
        /// </summary>
        public void SetStyleGuardBackground(bool shouldHighlight = false, bool isAutoScanEnabledPressed = false)
        {
            if (!PelrilorSettingsUtils.isUserLoggedIn || isAutoScanEnabledPressed || !shouldHighlight)
            {
                //start a timer to fade out the notification
                StartFadeOutAndClose(2500);
            }
        }
   
        /// <summary>
        /// The fade-out is scheduled before the ribbon call is awaited, so the window starts fading
        /// while that call may still be running; the ribbon receives the AutoScan value just set to
        /// true.
        /// </summary>
        private async void EnableButton_Click(object sender, RoutedEventArgs e)
        {
            // Missing options are saved with their defaults first, as the sign-in does.
            if (PelrilorSettingsUtils.SavedUserOptions == null)
            {
                PelrilorSettingsUtils.SaveUserOptionsLocally();
            }
            // Enable Auto Scan
            PelrilorSettingsUtils.SavedUserOptions.AutoScan = true;
            SetStyleGuardBackground(false, true);
            await _ribbon.OnSGAutoScanButtonClick(null, PelrilorSettingsUtils.SavedUserOptions.AutoScan);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Perform the Cancel action
            this.Hide(); // This hides the window without closing the application
        }

        /// <summary>
        /// Calling this again restarts the countdown. Example: with the default 2500 ms the fade
        /// begins 2.5 s after the call and lasts 0.5 s, so the window is hidden about 3 s after the
        /// call.
        /// </summary>
        private void StartFadeOutAndClose(int interval = 2500) //by default, wait 2.5 seconds before fading out (2500 ms)
        {
            if (_fadeOutTimer != null)
            {
                _fadeOutTimer.Stop();
            }

            _fadeOutTimer = new DispatcherTimer();
            _fadeOutTimer.Interval = TimeSpan.FromMilliseconds(interval);
            _fadeOutTimer.Tick += FadeOutTimer_Tick;
            _fadeOutTimer.Start();
        }

        private void FadeOutTimer_Tick(object sender, EventArgs e)
        {
            if (_fadeOutTimer != null)
            {
                // Stopping here makes the timer fire only once; without it the fade would be
                // started again every interval.
                _fadeOutTimer.Stop();
            }
            FadeOutAndClose();
        }

        /// <summary>
        /// Fades from 1 to 0 over 0.5 s, then hides and drops the animation, so that a later
        /// opacity set shows the window again.
        /// </summary>
        public void FadeOutAndClose()
        {
            try
            {
                // The animation starts from 1 whatever the current opacity, so a partly
                // transparent window jumps to full opacity before fading.
                DoubleAnimation fadeOutAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.5));
                fadeOutAnimation.Completed += (s, a) => { this.Hide(); this.BeginAnimation(Window.OpacityProperty, null); };

                this.BeginAnimation(Window.OpacityProperty, fadeOutAnimation);

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
 
        /// <summary>
        /// Null or empty input gives null rather than an exception.
        /// </summary>
        public static ImageSource ByteArrayToImageSource(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
                return null;

            using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(imageData))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad makes EndInit read the whole stream at once, so the image stays usable
                // after the using block disposes the MemoryStream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = memoryStream;
                image.EndInit();
                image.Freeze(); // Make it thread-safe and improve performance
                return image;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Focus();
        }

        public void SetTrademarksText(string message)
        {
            RightsAndTrademarksText.Text = message; // Update the rights and trademarks text block
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Close the window or dialog
            this.Hide(); // This hides the window instead of closing it
        }
    }
}
