/*
 * Shows a form for choosing the proofing dictionary and suggestion categories, and applies the
 * choices to the open Word document when OK is pressed. The constructor builds one radio button
 * per usable menu item from ProofingService plus an add-dictionary button, then checks the
 * controls to match PelrilorSettingsUtils.SavedUserOptions. On OK, Button_Click reads the form
 * through RetrieveOptions and stops the proofing timer. ApplyUserOptionsToDocument then compares
 * the new options with the saved ones: a dictionary change rescans the document, and category
 * changes add or remove underlines. The options are then stored in SavedUserOptions, saved
 * locally, and the proofing timer is restarted if it was running.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Login;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Menu;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Utils;
using Application = Microsoft.Office.Interop.Word.Application;
using RadioButton = System.Windows.Controls.RadioButton;

namespace Ralmevik.Core.OptionsForm
{
    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    public partial class Options : UserControl
    {
        /// <summary>
        /// Stays null when building the menu items throws before CreateButtons runs, which is why
        /// OptionsWindow_Loaded checks it.
        /// </summary>
        private Button btnAddToDict;
        /// <summary>
        /// Holds only the most recently created dictionary radio button; the panel keeps all of
        /// them.
        /// </summary>
        private RadioButton radioButton;
        /// <summary>
        /// Created on the first GetInstance call and returned on later calls.
        /// </summary>
        private static Options instance;
        /// <summary>
        /// Replaced with a new ProofingRestAPI each time a dictionary change triggers a rescan.
        /// </summary>
        private ProofingRestAPI restAPI;
        private ApplicationManager appManager = null;
        private static readonly ILog logger = LogManager.GetLogger(typeof(Options));
        private Ribbon ribbon;
        private DispatcherTimer timer;
        /// <summary>
        /// Suffixes cycled by Timer_Tick to animate the "Applying changes" label.
        /// </summary>
        private string[] dots = { "", ".", "..", "..." };
        private int dotIndex = 0;
        /// <summary>
        /// The three lists are rebuilt in ApplyUserOptionsToDocument and become null when no global
        /// API response is available.
        /// </summary>
        private List<ReConstructedApiResponse> plainLangWordsList = new List<ReConstructedApiResponse>();
        private List<ReConstructedApiResponse> usageWordsList = new List<ReConstructedApiResponse>();
        private List<ReConstructedApiResponse> synonymsWordsList = new List<ReConstructedApiResponse>();
        private WordWindowManager _wordWindowManager;

        public static Options GetInstance()
        {
            if (instance == null)
            {
                instance = new Options();
            }

            return instance;
        }

        public Options()
        {
            // InitializeComponent must run first, because dictListStackPanel and dcPanel come from
            // the XAML; the radio buttons must exist before the saved dictionary can be matched
            // below.
            InitializeComponent();
            InitializeTimer();
            CreateDynamicDictionaryItems();

            appManager = ApplicationManager.GetInstance();
            ribbon = RibbonInstanceHolder.RibbonInstance;

            UserOptions savedUserOptions = PelrilorSettingsUtils.SavedUserOptions;

            try
            {
                if (savedUserOptions != null)
                {
                    // An empty or null saved Dictionary falls back to the current ProfileId. For
                    // example, saved "" with ProfileId "X" checks the button tagged "X", or else
                    // the first button, or nothing when there are no buttons.
                    var tagToMatch = string.IsNullOrEmpty(savedUserOptions.Dictionary) ? ProofingRestAPI.ProfileId : savedUserOptions.Dictionary;

                    var matchedDictionary = dictListStackPanel.Children.OfType<RadioButton>()
                        .FirstOrDefault(r => r.Tag?.ToString() == tagToMatch)
                        ?? dictListStackPanel.Children.OfType<RadioButton>().FirstOrDefault();

                    // SetCurrentValue changes IsChecked without replacing any binding on it, and
                    // the shared GroupName unchecks the other buttons.
                    matchedDictionary?.SetCurrentValue(ToggleButton.IsCheckedProperty, true);

                    cb_PL.IsChecked = savedUserOptions.PlainLanguage;
                    cb_U.IsChecked = savedUserOptions.Usage;
                    cb_S.IsChecked = savedUserOptions.Synonyms;
                    cb_EP.IsChecked = savedUserOptions.ExtendedProofing;
                }
                else
                {
                    // With no saved options the current ProfileId is checked, or, if no button
                    // carries it, the first button, as above.
                    (dictListStackPanel.Children.OfType<RadioButton>().FirstOrDefault(r => r.Tag?.ToString() == ProofingRestAPI.ProfileId)
                        ?? dictListStackPanel.Children.OfType<RadioButton>().FirstOrDefault())
                        ?.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
                }

                // Header falls back to fixed text here, but OptionsWindow_Loaded sets it again
                // later without a fallback.
                proofingOptionsTabItem.Header = appManager.GetLanguageStringValue("sidebarExtension.proofingOptionsMenu") ?? "Proofing Options";
            }
            catch (Exception e)
            {
                // A failure here is only written to the console, and the controls keep whatever
                // state was set before the exception.
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// to create dynamic items.
        /// </summary>
        private void CreateDynamicDictionaryItems()
        {
            try
            {
                // If MenuItems is null, reading Count in CreateDictRadioButtons throws and is
                // caught below, so neither radio buttons nor the add button are created.
                IList<RalmevikMenuItem> menuItems = ProofingService.MenuItems;
                ItemsInDictionaryStackPanel(menuItems);
            }
            catch (Exception menuItemEx)
            {
                Console.WriteLine(menuItemEx.ToString());
            }
        }

        /// <summary>
        /// to retrieve/create dictionary radiobuttons.
        /// </summary>
        /// <param name="menuItems"></param>
        private void ItemsInDictionaryStackPanel(IList<RalmevikMenuItem> menuItems)
        {
            CreateDictRadioButtons(menuItems);
            CreateButtons();

        }

        /// <summary>
        /// to create radiobutton list.
        /// </summary>
        /// <param name="menuItems"></param>
        private void CreateDictRadioButtons(IList<RalmevikMenuItem> menuItems = null)
        {

            for (int i = 0; i < menuItems.Count; i++)
            {
                // Items without a ProfileId or Title get no button. The visible text comes from
                // ProfileName, and Tag keeps the ProfileId that the constructor and
                // RetrieveOptions match against.
                if (menuItems[i].ProfileId != "" && menuItems[i].ProfileId != null && menuItems[i].Title != "" && menuItems[i].Title != null)
                {
                    radioButton = new RadioButton()
                    {
                        Content = menuItems[i].ProfileName ?? "",
                        Margin = new Thickness(5, 0, 5, 5),
                        GroupName = "DictionaryGroup",
                        Tag = menuItems[i].ProfileId
                    };
                    dictListStackPanel.Children.Add(radioButton);
                }
            }
        }

        /// <summary>
        /// to create buttons
        /// </summary>
        private void CreateButtons()
        {
            // FindResource throws when the style key is missing; that exception reaches the catch
            // in CreateDynamicDictionaryItems.
            btnAddToDict = new Button()
            {
                Content = "+ Add Dictionary",
                Margin = new Thickness(5, 5, 5, 0),
                Style = (Style)FindResource("LightGrayButtonStyle"),
                VerticalAlignment = VerticalAlignment.Top
            };
            btnAddToDict.Click += BtnAddToDict_Click;
            DockPanel.SetDock(btnAddToDict, Dock.Bottom);
            dcPanel.Children.Add(btnAddToDict);
        }

        /// <summary>
        /// to handle btnAddToDict event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnAddToDict_Click(object sender, RoutedEventArgs e)
        {
            // The URL is fetched on a thread-pool thread so the UI stays responsive. It is then
            // opened through the shell, and the options window closes only if the start succeeds.
            string url = await Task.Run(() => LoginService.GetAutoLogonURL("guides"));
            var window = this.Parent as Window;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(psi);
                window.Close();
            }
            catch (Exception ex)
            {
                // The log entry is prefixed with the class and method name, for example
                // "Options.BtnAddToDict_Click()".
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", ex);
            }
        }

        /// <summary>
        /// Handles update and cancel button's event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            var window = this.Parent as Window;
            var clickedButton = (Button)sender;

            // A button counts as Cancel when its text equals the localized cancel string or the
            // literal "Cancel"; any other button is handled as OK.
            if (clickedButton.Content.ToString() == appManager.GetLanguageStringValue("messageBox.cancel") || clickedButton.Content.ToString() == "Cancel")
            {
                window.Close();
            }
            else
            {
                // The dispatcher timer can tick only while the awaits below hand the UI thread
                // back, so the dots move between steps.
                timer.Start();
                dictChangeLbl.Visibility = Visibility.Visible;
                // Options must be read before StopTimer below, because RetrieveOptions takes
                // AutoScan from whether the proofing timer is currently running.
                UserOptions userOptions = await RetrieveOptions();

                PelrilorSettingsUtils.EnforceExtendedProofingOnSave(userOptions);

                DescriptionWindow dw = DescriptionWindow.GetActiveInstance();
                if (dw != null)
                {
                    // The panel is hidden through the dispatcher that owns the description window.
                    dw.Dispatcher.Invoke(() =>
                    {
                        dw.HideDescriptionPanelUI();
                    });
                }

                // The proofing timer is stopped before the document is changed and is restarted
                // only at the end, depending on AutoScan.
                ProofingService.StopTimer();
                await ApplyUserOptionsToDocument(userOptions);

                // ApplyUserOptionsToDocument has already stored these options; the flag is set on
                // the same object and stored again so SaveUserOptions persists it.
                userOptions.IsExtendedProofingUserSet = true;
                PelrilorSettingsUtils.SavedUserOptions = userOptions;

                await SaveUserOptions();

                // Restarted only if it ran when OK was pressed (the options' AutoScan).
                if (userOptions.AutoScan)
                {
                    ProofingService.StartTimer();
                }

                // dotIndex is not reset, so the next run of the animation continues from the
                // current suffix.
                dictChangeLbl.Visibility = Visibility.Hidden;
                timer.Stop();
                window.Close();
            }
        }

        private void InitializeTimer()
        {
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += Timer_Tick;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // For example, with dotIndex 2 the label ends in "Applying changes.." and dotIndex
            // becomes 3. After 3 it wraps to (3 + 1) % 4 = 0.
            dictChangeLbl.Content = "             Applying changes" + dots[dotIndex];
            dotIndex = (dotIndex + 1) % dots.Length;
        }

        /// <summary>
        /// Retrieves user options from the UI
        /// </summary>
        /// <returns></returns>
        private async Task<UserOptions> RetrieveOptions()
        {
            // With no dictionary radio button checked, the one in use stays. The timer state,
            // add-in state and notification flag are carried over as they are now, not taken from
            // the form.
            return new UserOptions(
                (string)dictListStackPanel.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag ?? ProofingRestAPI.ProfileId,
                cb_PL.IsChecked,
                cb_U.IsChecked,
                cb_S.IsChecked,
                ProofingService.IsProofingTimerRunning,
                Ribbon.IsAddinEnabled,
                PelrilorSettingsUtils.SavedUserOptions?.IsNotificationWindowClosed ?? false,
                cb_EP.IsChecked.GetValueOrDefault()
            );
        }

        /// <summary>
        /// Applies user options to the current document
        /// </summary>
        /// <param name="userOptions"></param>
        private async Task ApplyUserOptionsToDocument(UserOptions userOptions)

        {
            // Comparing against the saved options must happen before they are overwritten at the
            // end. A first save or a new dictionary sets the global ProfileId and removes all
            // underlines before a full rescan.
            if (PelrilorSettingsUtils.SavedUserOptions == null || PelrilorSettingsUtils.SavedUserOptions.Dictionary != userOptions.Dictionary)
            {
                ProofingRestAPI.ProfileId = userOptions.Dictionary;
                await RemoveUnderLineAndRunFullScan();
            }

            // This block also runs after a dictionary change, following the rescan, so category
            // choices are applied to the fresh results.
            if (PelrilorSettingsUtils.SavedUserOptions == null ||
                PelrilorSettingsUtils.SavedUserOptions.Dictionary != userOptions.Dictionary ||
                PelrilorSettingsUtils.SavedUserOptions.PlainLanguage != userOptions.PlainLanguage ||
                PelrilorSettingsUtils.SavedUserOptions.Usage != userOptions.Usage ||
                PelrilorSettingsUtils.SavedUserOptions.Synonyms != userOptions.Synonyms)
            {
                // Keeps Protection-type entries whose b is neither empty nor "0", and sorts them
                // by the last two characters of b: "90" goes to plain language, "80" to usage and
                // "85" to synonyms. For example, a b of "1290" lands in this list.
                plainLangWordsList = Utils.HandleMultipleInstances.GetGlobalApiResponseFromDictionary()?
                .Where(i => i.b != "" && i.b != "0" && i.t == (int)EngineSuggestionType.Protection && i.b.Substring(i.b.Length - 2) == "90")
                .ToList();

                usageWordsList = Utils.HandleMultipleInstances.GetGlobalApiResponseFromDictionary()?
                .Where(i => i.b != "" && i.b != "0" && i.t == (int)EngineSuggestionType.Protection && i.b.Substring(i.b.Length - 2) == "80")
                .ToList();

                synonymsWordsList = Utils.HandleMultipleInstances.GetGlobalApiResponseFromDictionary()?
                .Where(i => i.b != "" && i.b != "0" && i.t == (int)EngineSuggestionType.Protection && i.b.Substring(i.b.Length - 2) == "85")
                .ToList();

                List<ReConstructedApiResponse> unselectedWordsList = new List<ReConstructedApiResponse>();
                List<ReConstructedApiResponse> selectedWordsList = new List<ReConstructedApiResponse>();

                // A checkbox counts as unselected only when IsChecked is exactly false, so a null
                // state adds the category's underlines.
                if (plainLangWordsList != null)
                {
                    if (cb_PL.IsChecked == false)
                    {
                        unselectedWordsList = unselectedWordsList.Concat(plainLangWordsList).ToList();
                    }
                    else
                    {
                        selectedWordsList = selectedWordsList.Concat(plainLangWordsList).ToList();
                    }
                }
                if (usageWordsList != null)
                {
                    if (cb_U.IsChecked == false)
                    {
                        unselectedWordsList = unselectedWordsList.Concat(usageWordsList).ToList();
                    }
                    else
                    {
                        selectedWordsList = selectedWordsList.Concat(usageWordsList).ToList();
                    }
                }
                if (synonymsWordsList != null)
                {
                    if (cb_S.IsChecked == false)
                    {
                        unselectedWordsList = unselectedWordsList.Concat(synonymsWordsList).ToList();
                    }
                    else
                    {
                        selectedWordsList = selectedWordsList.Concat(synonymsWordsList).ToList();
                    }
                }
                // Underlines for unchecked categories are removed first, then underlines for
                // checked categories are added; empty lists skip the call.
                if (unselectedWordsList.Count > 0)
                {
                    ApplicationManager.GetInstance().RemoveIgnoredUnderlinesFromCurrentDoc(unselectedWordsList);
                }
                if (selectedWordsList.Count > 0)
                {
                    ApplicationManager.GetInstance().AddUnderlinesToCurrentDoc(selectedWordsList);
                }
            }
            // Storing here makes later comparisons run against these options.
            PelrilorSettingsUtils.SavedUserOptions = userOptions;
        }

        /// <summary>
        /// Saves user options locally
        /// </summary>
        private async Task SaveUserOptions()
        {
            // Persists whatever SavedUserOptions holds at the time, so it must follow the
            // assignment in Button_Click.
            PelrilorSettingsUtils.SaveUserOptionsLocally();
        }

        /// <summary>
        ///  Removes underlines and runs full scan after options update
        /// </summary>
        private async Task<bool> RemoveUnderLineAndRunFullScan()
        {
            try
            {
                // The ribbon's auto-scan button is refreshed before and after the scan, so it
                // reflects the state during and after the rescan.
                Ribbon.InvalidateControl("autoScanButton");
                var appManager = ApplicationManager.GetInstance();
                restAPI = new ProofingRestAPI(appManager);
                appManager.RemoveAllUnderlinesFromCurrentDoc();
                // Progress counters are reset to zero before the full scan starts counting.
                Ribbon.itemCount = 0;
                Ribbon.itemCountCompleted = 0;
                await ribbon.RunFullScanFromRibbonAsync();
                Ribbon.InvalidateControl("autoScanButton");
                return true;
            }
            catch (Exception ex)
            {
                // On failure, only the message is logged and false is returned; the caller in
                // ApplyUserOptionsToDocument does not check the result.
                logger.Error("Failed to remove underline on options change. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Window loaded event: sets language values
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OptionsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs after the constructor and overwrites its header text with the localized strings
            // as returned.
            dictionariesTabItem.Header = appManager.GetLanguageStringValue("clientDialog.dictionaries");
            proofingOptionsTabItem.Header = appManager.GetLanguageStringValue("sidebarExtension.proofingOptionsMenu");
            cb_PL.Content = appManager.GetLanguageStringValue("clientDialog.sourcePL");
            cb_U.Content = appManager.GetLanguageStringValue("clientDialog.sourceUsage");
            cb_S.Content = appManager.GetLanguageStringValue("clientDialog.sourceSynonyms");
            okBtn.Content = appManager.GetLanguageStringValue("messageBox.ok");
            cancelBtn.Content = appManager.GetLanguageStringValue("messageBox.cancel");
            // Other labels take the localized string as returned. Only this button falls back to
            // fixed text when no localized string is found; it is missing when the menu items
            // could not be read.
            if (btnAddToDict != null)
            {
                btnAddToDict.Content = appManager.GetLanguageStringValue("clientDialog.addDictionary") ?? "Add to dictionary" ;
            }


        }
    }
}
