/*
 * A WPF options panel that builds one dictionary radio button per valid entry in
 * ProofingService.MenuItems, restores the last saved choices and, when OK is pressed, applies and
 * saves them. On OK, Button_Click reads the controls into a UserOptions and stops the proofing
 * timer. It then applies the options (a new dictionary means a full rescan, a changed category
 * means underlines are removed or added), saves them locally, and restarts the timer if it had
 * been running. State shared with the rest of the add-in includes
 * PelrilorSettingsUtils.SavedUserOptions, ProofingRestAPI.ProfileId and the Ribbon counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using log4net;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Menu;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Utils;
using ProofingAPIResponseProperties = Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;

namespace Ralmevik.Core.Options
{
    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    public partial class Options : UserControl
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(Options));
        /// <summary>
        /// Built by CreateButtons; stays null if building the dictionary list failed.
        /// </summary>
        Button btnAddToDict;  
        /// <summary>
        /// Holds only the most recently created dictionary radio button.
        /// </summary>
        RadioButton radioButton;
        
        /// <summary>
        /// Created lazily on the first GetInstance call without locking; the constructor is public,
        /// so other instances can still be made directly.
        /// </summary>
        private static Options instance = null;
        private ProofingRestAPI restAPI;
        private ApplicationManager appManager;
        public static Options GetInstance()
        {
            if (instance == null)
            {
                instance = new Options();
            }

            return instance;
        }

        private Ribbon ribbon;
        private DispatcherTimer timer;
        /// <summary>
        /// Suffixes the animation cycles through; with four entries and a 500 ms tick, one full
        /// cycle takes two seconds.
        /// </summary>
        private string[] dots = { "", ".", "..", "..." };
        private int dotIndex = 0;
        
        /// <summary>
        /// These three lists are refilled from the global response dictionary in
        /// ApplyUserOptionsToDocument and can become null there.
        /// </summary>
        private List<ProofingAPIResponseProperties.ReConstructedApiResponse> plainLangWordsList = new List<ProofingAPIResponseProperties.ReConstructedApiResponse>();
        private List<ProofingAPIResponseProperties.ReConstructedApiResponse> usageWordsList = new List<ProofingAPIResponseProperties.ReConstructedApiResponse>();
        private List<ProofingAPIResponseProperties.ReConstructedApiResponse> synonymsWordsList = new List<ProofingAPIResponseProperties.ReConstructedApiResponse>();
        public Options()
        {
            // InitializeComponent must run first, because CreateDynamicDictionaryItems adds to
            // dictListStackPanel and dcPanel and looks up a style resource.
            InitializeComponent();
            InitializeTimer();
            CreateDynamicDictionaryItems();
            appManager = ApplicationManager.GetInstance();
            ribbon = new Ribbon(appManager.ApplicationMode);

            UserOptions userOptions = PelrilorSettingsUtils.SavedUserOptions;
            try {
                if (userOptions != null) 
                {
                    // A saved dictionary that is no longer listed checks no button; the check
                    // boxes are still restored.
                    dictListStackPanel.Children.OfType<RadioButton>().FirstOrDefault(r => r.Tag.ToString() == userOptions.Dictionary)?.SetCurrentValue(RadioButton.IsCheckedProperty, true);
                    cb_PL.IsChecked = userOptions.PlainLanguage;
                    cb_U.IsChecked = userOptions.Usage;
                    cb_S.IsChecked = userOptions.Synonyms;
                }
                else 
                {
                    // With no saved options, the button for the profile currently in use is
                    // checked; if none matches, FirstOrDefault yields null, and the exception is
                    // caught below and written to the console.
                    dictListStackPanel.Children.OfType<RadioButton>().FirstOrDefault(r => r.Tag.ToString() == ProofingRestAPI.ProfileId).IsChecked = true;
                }
            } catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }
        }

        private void CreateDynamicDictionaryItems()
        {
            try
            {
                IList<RalmevikMenuItem> menuItems = ProofingService.MenuItems;
                // A failure anywhere in building the list is caught here, which also skips adding
                // the Add Dictionary button.
                ItemsInDictionaryStackPanel(menuItems);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private void ItemsInDictionaryStackPanel(IList<RalmevikMenuItem> menuItems)
        {
            CreateDictRadioButtons(menuItems);
            CreateButtons();
        }

        /// <summary>
        /// A null list throws on Count; the caller catches this.
        /// </summary>
        private void CreateDictRadioButtons(IList<RalmevikMenuItem> menuItems = null)
        {
            for (int i = 0; i < menuItems.Count; i++)
            {
                // Entries with an empty or null ProfileId or Title are skipped, so every Tag below
                // is a non-empty string that the constructor and RetrieveOptions can match
                // against.
                if (menuItems[i].ProfileId != "" && menuItems[i].ProfileId != null && menuItems[i].Title != "" && menuItems[i].Title != null)
                {
                    // The button shows ProfileName rather than Title, and the shared GroupName
                    // keeps only one dictionary checked at a time.
                    this.radioButton = new RadioButton
                    {
                        Content = menuItems[i].ProfileName ?? "",
                        Margin = new Thickness(5, 0, 5, 5),
                        GroupName = "DictionaryGroup",
                        Tag = menuItems[i].ProfileId
                    };
                   dictListStackPanel.Children.Add(this.radioButton);
                }
            }
        }

        private void CreateButtons()
        {
            // This text is replaced by OptionsWindow_Loaded; FindResource throws if the style is
            // missing, and CreateDynamicDictionaryItems catches that.
            this.btnAddToDict = new Button()
            {
                Content = "+ Add Dictionary",
                Margin = new Thickness(5, 5, 5, 0),
                Style = (Style)this.FindResource("LightGrayButtonStyle"),
                VerticalAlignment = VerticalAlignment.Top
            };
            this.btnAddToDict.Click += BtnAddToDict_Click;

            DockPanel.SetDock(btnAddToDict, Dock.Bottom);
            dcPanel.Children.Add(btnAddToDict);
        }

        private void BtnAddToDict_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://manager.example/pelrilormanager/#!/guides";
            Window window = this.Parent as Window;
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser instead of
                // treating it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                // If the control is not hosted directly in a Window, window is null and this
                // throws after the browser has opened; the error is logged as Type.Method().
                window.Close();
            }
            catch (Exception ex)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", ex);
            }
        }

        /// <summary>
        /// Handles both OK and Cancel, telling them apart by the button's text.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            Window window = this.Parent as Window;
            Button btn = (Button)sender;

            // The literal "Cancel" covers the text a button has before OptionsWindow_Loaded
            // localizes it.
            if (btn.Content.ToString() == appManager.GetLanguageStringValue("messageBox.cancel") || btn.Content.ToString() == "Cancel")
            {
                window.Close();
            }
            else
            {
                // Starts the dots animation; it advances only while the awaited steps below give
                // the UI thread back.
                timer.Start();
                dictChangeLbl.Visibility = Visibility.Visible;
                UserOptions userOptions = await RetrieveOptions();
                // The proofing timer stays stopped while underlines are removed, rescanned and
                // re-added.
                ProofingService.StopTimer();
                await ApplyUserOptionsToDocument(userOptions);
                await SaveUserOptions();
                // Restarted only if it ran when OK was pressed (the options' AutoScan).
                if (userOptions.AutoScan)
                {
                    ProofingService.StartTimer();
                }
                dictChangeLbl.Visibility = Visibility.Hidden;

                // dotIndex is not reset, so the next run of the animation continues from where
                // this one stopped.
                timer.Stop();
                window.Close();
            }
        }

        #region GifAnimations
        private void InitializeTimer()
        {
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += Timer_Tick;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // The label text is fixed English, padded with leading spaces.
            this.dictChangeLbl.Content = "             Applying changes" + dots[dotIndex];
            // Example: dotIndex 3 shows "..." and wraps to 0, so the next tick shows no dots.
            dotIndex = (dotIndex + 1) % dots.Length;
        }
        #endregion

        #region UserOptions

        /// <summary>
        /// Runs synchronously, since it awaits nothing.
        /// </summary>
        private async Task<UserOptions> RetrieveOptions()
        {
            // AutoScan records whether the proofing timer is running at this moment; the
            // notification and extended-proofing flags are carried over from the saved options, or
            // false if none are saved.
            return new UserOptions
            (
              // With no dictionary checked, the one in use stays.
              (string)dictListStackPanel.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked.HasValue && r.IsChecked.Value)?.Tag ?? ProofingRestAPI.ProfileId,
              cb_PL.IsChecked,
              cb_U.IsChecked,
              cb_S.IsChecked,
              ProofingService.IsProofingTimerRunning,
              Ribbon.IsAddinEnabled,
              PelrilorSettingsUtils.SavedUserOptions?.IsNotificationWindowClosed ?? false,
              PelrilorSettingsUtils.SavedUserOptions?.ExtendedProofing ?? false
            );
        }

        /// <summary>
        /// Both checks compare against the previously saved options, so they must run before that
        /// field is overwritten at the end.
        /// </summary>
        private async Task ApplyUserOptionsToDocument(UserOptions userOptions)
        {
            // ProfileId is set before the rescan starts.
            if (PelrilorSettingsUtils.SavedUserOptions == null || PelrilorSettingsUtils.SavedUserOptions.Dictionary != userOptions.Dictionary)
            {
                ProofingRestAPI.ProfileId = userOptions.Dictionary;
                await this.RemoveUnderLineAndRunFullScan();
            }

            if (PelrilorSettingsUtils.SavedUserOptions == null || PelrilorSettingsUtils.SavedUserOptions != userOptions)
            {
                // Each category is taken from Protection entries whose b is neither empty nor "0"
                // and ends in the category's two-character suffix; for example, a b of "1290" ends
                // in "90" and goes to plain language.
                this.plainLangWordsList = HandleWordMultipleInstances.GetGlobalApiResponseFromDictionary()?.Where(i => i.b != "" && i.b != "0" && i.t == (int)EngineSuggestionType.Protection && i.b.Substring(i.b.Length - 2) == "90")?.ToList();
                this.usageWordsList = HandleWordMultipleInstances.GetGlobalApiResponseFromDictionary()?.Where(i => i.b != "" && i.b != "0" && i.t == (int)EngineSuggestionType.Protection && i.b.Substring(i.b.Length - 2) == "80")?.ToList();
                this.synonymsWordsList = HandleWordMultipleInstances.GetGlobalApiResponseFromDictionary()?.Where(i => i.b != "" && i.b != "0" && i.t == (int)EngineSuggestionType.Protection && i.b.Substring(i.b.Length - 2) == "85")?.ToList();

                List<ProofingAPIResponseProperties.ReConstructedApiResponse> wordResponses = new List<ProofingAPIResponseProperties.ReConstructedApiResponse>();
                List<ProofingAPIResponseProperties.ReConstructedApiResponse> addWordResponses = new List<ProofingAPIResponseProperties.ReConstructedApiResponse>();
                if (this.plainLangWordsList != null)
                {
                    // Only an explicit false removes the category's underlines; a checked or
                    // indeterminate (null) box adds them.
                    if (cb_PL.IsChecked == false)
                    {
                        wordResponses = wordResponses.Concat(this.plainLangWordsList).ToList();
                    }
                    else
                    {
                        addWordResponses = addWordResponses.Concat(this.plainLangWordsList).ToList();
                    }
                }

                if (this.usageWordsList != null)
                {
                    if (cb_U.IsChecked == false)
                    {
                        wordResponses = wordResponses.Concat(this.usageWordsList).ToList();
                    }
                    else
                    {
                        addWordResponses = addWordResponses.Concat(this.usageWordsList).ToList();
                    }
                }

                if (this.synonymsWordsList != null)
                {
                    if (cb_S.IsChecked == false)
                    {
                        wordResponses = wordResponses.Concat(this.synonymsWordsList).ToList();
                    }
                    else
                    {
                        addWordResponses = addWordResponses.Concat(this.synonymsWordsList).ToList();
                    }
                }


                // Removal and addition are each called only when the combined list is non-empty.
                if (wordResponses.Count > 0)
                {
                    ApplicationManager.GetInstance().RemoveIgnoredUnderlinesFromCurrentDoc(wordResponses);
                }

                if (addWordResponses.Count > 0)
                {
                    ApplicationManager.GetInstance().AddUnderlinesToCurrentDoc(addWordResponses);
                }
            }

            // Replaced in memory in every case; SaveUserOptions persists it afterwards.
            PelrilorSettingsUtils.SavedUserOptions = userOptions;
        }
        #endregion

        private async Task SaveUserOptions()
        {
            // Persists the value set by ApplyUserOptionsToDocument, so it has to run after that
            // method.
            PelrilorSettingsUtils.SaveUserOptionsLocally();
        }

        private async Task<bool> RemoveUnderLineAndRunFullScan()
        {
            try
            {
                // The autoScanButton control is invalidated both before and after the scan so the
                // ribbon redraws it.
                Ribbon.InvalidateControl("autoScanButton");
                ApplicationManager appManager = ApplicationManager.GetInstance();
                this.restAPI = new ProofingRestAPI(appManager);
                // All underlines are cleared and both progress counters are zeroed before the full
                // scan runs under the new profile.
                appManager.RemoveAllUnderlinesFromCurrentDoc();
                Ribbon.itemCount = 0;
                Ribbon.itemCountCompleted = 0;
                await ribbon.RunFullScanFromRibbonAsync();
                Ribbon.InvalidateControl("autoScanButton");

                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and false is returned instead of
                // rethrowing.
                logger.Error("Failed to remove underline on options change. " + ex.Message);
                return false;
            }
        }
        private void OptionsWindow_Loaded(object sender, RoutedEventArgs e)
        { 

            // After this runs, cancelBtn holds the localized text that Button_Click compares
            // against.
            dictionariesTabItem.Header = appManager.GetLanguageStringValue("clientDialog.dictionaries");
            proofingOptionsTabItem.Header = appManager.GetLanguageStringValue("sidebarExtension.proofingOptionsMenu");

            cb_PL.Content = appManager.GetLanguageStringValue("clientDialog.sourcePL");
            cb_U.Content = appManager.GetLanguageStringValue("clientDialog.sourceUsage");
            cb_S.Content = appManager.GetLanguageStringValue("clientDialog.sourceSynonyms");

            okBtn.Content = appManager.GetLanguageStringValue("messageBox.ok");
            cancelBtn.Content = appManager.GetLanguageStringValue("messageBox.cancel");
            // btnAddToDict is created in the constructor, unless the menu items could not be read;
            // if no localized text is returned, the English fallback is shown.
            if (btnAddToDict != null)
            {
                btnAddToDict.Content = appManager.GetLanguageStringValue("addDialog.pelrilor") ?? "Add to dictionary";
            }
        }
    }
}
