/*
 * Hosts a WebBrowser that shows one proofing suggestion as an HTML card and turns clicks on that
 * card into actions on the document. ConvertToCard assembles the card from a response and wraps it
 * with WrapIntoHTML, which adds the shared styles and the two page scripts. After each page load,
 * WebBrowser_DocumentCompleted attaches Button_Click to the clickable elements. Button_Click
 * dispatches on the clicked element's id to navigation, ignore, dictionary or replacement calls on
 * ContextMenuFunctions and the application managers. The position/total counter is written into
 * the loaded page through the updateCounts script, and a request made before the page is ready is
 * held until it loads. The static correctionType is set while a card is built and is read when its
 * source icon is chosen.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using static Ralmevik.Core.Utils.PelrilorSettingsUtils;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using Ralmevik.Core.Utils;
using Microsoft.CSharp.RuntimeBinder;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;
using ProofingAPIResponseProperties = Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;

namespace Ralmevik.Core.SidePanels
{
    using WebBrowser = System.Windows.Forms.WebBrowser;

    /// <summary>
    /// A single panel is normally reached through Instance, though the public constructor can still
    /// create separate panels.
    /// </summary>
    public class DescriptionPanel1 : UserControl
    {
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Stays null until Instance is first read; after that every Instance read returns this
        /// same object unless the field is reassigned.
        /// </summary>
        public static DescriptionPanel1 _instance;
        /// <summary>
        /// Lazily creates the panel on first access, which runs the constructor and so loads every
        /// icon path and creates the browser control at that point.
        /// </summary>
        public static DescriptionPanel1 Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DescriptionPanel1();
                }
                return _instance;
            }
        }

        private ApplicationManager appManager;
        private ApplicationManagerPpt appManagerPpt;
        private ContextMenuFunctions contextMenu;
        /// <summary>
        /// Set only once a document has finished loading; until then LoadPositionAndTotalCount
        /// cannot call page script and records the request in pendingCountUpdate instead.
        /// </summary>
        private bool isWebBrowserReady = false;
        /// <summary>
        /// Records that a count update was asked for before the page was ready, so
        /// WebBrowser_DocumentCompleted can replay it exactly once.
        /// </summary>
        private bool pendingCountUpdate = false;

        /// <summary>
        /// Each icon path is an absolute path under the application's Resources folder with
        /// backslashes turned into forward slashes, so it can go straight into an img src attribute
        /// of the generated HTML.
        /// </summary>
        private string primaryDictIconPath = string.Empty;
        private string pl_U_S_IconPath = string.Empty;
        private string APIconPath = string.Empty;
        private string CPIconPath = string.Empty;
        private string warningIconPath = string.Empty;
        private string unknownIconPath = string.Empty;
        private string myStyleIconPath = string.Empty;
        private string NYTIconPath = string.Empty;
        private string previousIconPath = string.Empty;
        private string nextIconPath = string.Empty;
        private string ignoreIconPath = string.Empty;
        private string dictIconPath = string.Empty;
        private string moreIconPath = string.Empty;
        private string basePath;
        private bool isInitialLoadComplete = false;

        private System.ComponentModel.IContainer components = null;
        private WebBrowser webBrowser;

        /// <summary>
        /// Static, so it is shared by all panels; it holds the last two characters of the most
        /// recently built card's b value, or empty when that value is shorter than two characters.
        /// </summary>
        private static string correctionType = string.Empty;

        /// <summary>
        /// Builds the browser, connects it to the shared managers and resolves every icon path
        /// against the application base directory.
        /// </summary>
        public DescriptionPanel1()
        {
            // Must run first, because it creates the webBrowser field that the following lines
            // configure.
            InitializeComponent();
            basePath = AppDomain.CurrentDomain.BaseDirectory;

            contextMenu = new ContextMenuFunctions();
            appManager = ApplicationManager.GetInstance();
            appManagerPpt = ApplicationManagerPpt.GetInstance();

            // Page script reaches this bridge through window.external, which is how the More
            // popup's Ignore This, Add to My Style and About buttons call back into C#.
            webBrowser.ObjectForScripting = new ScriptBridge(contextMenu, appManager);
            webBrowser.DocumentCompleted += WebBrowser_DocumentCompleted;

            // For example, a base directory of C:\App\ gives
            // C:/App/Resources/PrimaryDictionary.svg, which the HTML can use as an image source.
            primaryDictIconPath = Path.Combine(basePath, "Resources", "PrimaryDictionary.svg").Replace("\\", "/");
            pl_U_S_IconPath = Path.Combine(basePath, "Resources", "PL_U_S.svg").Replace("\\", "/");
            APIconPath = Path.Combine(basePath, "Resources", "AssociatedPress.svg").Replace("\\", "/");
            CPIconPath = Path.Combine(basePath, "Resources", "TheCanadianPress.svg").Replace("\\", "/");
            warningIconPath = Path.Combine(basePath, "Resources", "Warning.svg").Replace("\\", "/");
            unknownIconPath = Path.Combine(basePath, "Resources", "Unknown.svg").Replace("\\", "/");
            myStyleIconPath = Path.Combine(basePath, "Resources", "MyStyle.svg").Replace("\\", "/");
            NYTIconPath = Path.Combine(basePath, "Resources", "NewYorkTimes.svg").Replace("\\", "/");
            previousIconPath = Path.Combine(basePath, "Resources", "Previous.svg").Replace("\\", "/");
            nextIconPath = Path.Combine(basePath, "Resources", "Next.svg").Replace("\\", "/");
            ignoreIconPath = Path.Combine(basePath, "Resources", "Ignore.svg").Replace("\\", "/");
            dictIconPath = Path.Combine(basePath, "Resources", "AddToMyStyle.svg").Replace("\\", "/");
            moreIconPath = Path.Combine(basePath, "Resources", "More.svg").Replace("\\", "/");
        }

        /// <summary>
        /// Runs after each document load, because handlers attached to the previous page's elements
        /// do not carry over to the new page.
        /// </summary>
        private void WebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            WebBrowser webBrowser = (WebBrowser)sender;

            if (webBrowser.Document != null)
            {
                // Buttons, i icons and images all go to the same Button_Click handler, which tells
                // them apart only by their id attribute.
                foreach (HtmlElement button in webBrowser.Document.GetElementsByTagName("button"))
                {
                    button.Click += Button_Click;
                }
                foreach (HtmlElement icon in webBrowser.Document.GetElementsByTagName("i"))
                {
                    icon.Click += Button_Click;
                }
                foreach (HtmlElement img in webBrowser.Document.GetElementsByTagName("img"))
                {
                    img.Click += Button_Click;
                }

                // Also include <span> elements whose ID starts with "btn"
                foreach (HtmlElement element in webBrowser.Document.GetElementsByTagName("span"))
                {
                    // An empty id is skipped, so a span becomes clickable only when its id carries
                    // the "btn" prefix.
                    string id = element.GetAttribute("id");
                    if (!string.IsNullOrEmpty(id) && id.StartsWith("btn"))
                    {
                        element.Click += Button_Click;
                    }
                }

                // Attach click event to anchor tags (links)
                foreach (HtmlElement link in webBrowser.Document.GetElementsByTagName("a"))
                {
                    // Clicking a link opens its href outside the control and then arms a one-shot
                    // handler that cancels the control's own navigation, so the card page stays
                    // loaded.
                    link.Click += (s, args) =>
                    {
                        string url = link.GetAttribute("href");
                        if (!string.IsNullOrEmpty(url))
                        {
                            OpenUrlInDefaultBrowser(url);
                        }
                        // Cancel WebBrowser navigation
                        webBrowser.Navigating += CancelWebBrowserNavigation;
                    };
                }

                // The counts can be written now; one asked for before the page was ready is
                // written here.
                isWebBrowserReady = true;
                if (pendingCountUpdate)
                {
                    pendingCountUpdate = false;
                    LoadPositionAndTotalCount();
                }
            }
        }

        /// <summary>
        /// Sets optical zoom through the control's underlying ActiveX object, using a dynamic call
        /// resolved at run time.
        /// </summary>
        private void ApplyWebBrowserZoom(WebBrowser webBrowser, int zoomPercent)
        {
            // If the ActiveX object is unavailable or rejects the command, the failure is
            // swallowed and the current zoom stays in effect.
            try
            {
                dynamic activeX = webBrowser.ActiveXInstance;
                activeX.ExecWB(63, 2, zoomPercent, IntPtr.Zero); // 63 = OLECMDID_OPTICAL_ZOOM
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Cancels exactly one navigation and then detaches itself, so later navigations, such as
        /// loading the next card, go ahead normally.
        /// </summary>
        private void CancelWebBrowserNavigation(object sender, WebBrowserNavigatingEventArgs e)
        {
            e.Cancel = true;  // Cancel the WebBrowser navigation
            webBrowser.Navigating -= CancelWebBrowserNavigation;  // Unsubscribe from the event
        }

        /// <summary>
        /// With UseShellExecute the URL goes to the shell, which opens it with whatever program is
        /// registered for that link type.
        /// </summary>
        private void OpenUrlInDefaultBrowser(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure is shown to the user rather than logged, and the panel keeps working.
                MessageBox.Show("Failed to open URL: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Dispatches a card click by element id: navigation, ignore, add to dictionary and About
        /// have fixed ids, while any other id is used as the replacement text of a suggestion.
        /// </summary>
        private async void Button_Click(object sender, HtmlElementEventArgs e)
        {
            HtmlElement clickedElement = sender as HtmlElement;
            if (clickedElement == null)
            {
                return;
            }

            try
            {
                // Traverse up the DOM tree to find an element with an ID
                HtmlElement currentElement = clickedElement;
                // Walks up to the nearest element with its own id, starting from the sender
                // itself; if no element up to the root has one, the loop ends on null.
                while (currentElement != null && string.IsNullOrEmpty(currentElement.GetAttribute("id")))
                {
                    currentElement = currentElement.Parent; // Get parent element
                }

                if (currentElement == null)
                {
                    return; // No element with an ID found, exit
                }

                string id = currentElement.GetAttribute("id");
                if (string.IsNullOrEmpty(id))
                {
                    return;
                }

                // Goes on only when the sender carries its own id; for example, an id-less image
                // inside a div with id "x" resolves to the div, and the click is then dropped
                // here.
                if (clickedElement != currentElement)
                {
                    return;
                }

                try
                {
                    // Case order does not matter in a C# switch, so "imgMore" still matches its
                    // own empty case even though it is written after default.
                    switch (id)
                    {
                        // Forward means moving to the next card; Word-style hosts and PowerPoint
                        // go through different managers.
                        case "btnNext":
                            if (!appManager.IsPowerPointApplication)
                                appManager.NavigateCardsInDescriptionPane(false, true); // Backward = false, Forward = true
                            else
                                appManagerPpt.NavigateCardsInDescriptionPane_PPT(false, true);
                            break;

                        case "btnPrevious":
                            if (!appManager.IsPowerPointApplication)
                                appManager.NavigateCardsInDescriptionPane(true, false); // Backward = true, Forward = false
                            else
                                appManagerPpt.NavigateCardsInDescriptionPane_PPT(true, false);
                            break;

                        // Ignores the current occurrence and then moves on to the next card, so
                        // the ignored card is not left on screen.
                        case "imgIgnoreThis":
                        case "imgIgnore":
                            contextMenu.IgnoreWords("Ignore", false, null);
                            appManager.NavigateCardsInDescriptionPane(false, true);
                            break;

                        // "IgnoreAll" is passed as the ignore mode; the imgIgnoreAll icon appears
                        // only when ConvertToCard finds two or more matching responses.
                        case "btnIgnoreAll":
                        case "imgIgnoreAll":
                            contextMenu.IgnoreWords("IgnoreAll", false, null);
                            appManager.NavigateCardsInDescriptionPane(false, true);
                            break;

                        case "btnAddToDict":
                        case "imgAddToDict":
                            // Awaits the dictionary update before navigating, so the next card is
                            // picked only after the word has been added.
                            await contextMenu.AddToDictionary();
                            appManager.NavigateCardsInDescriptionPane(false, true);
                            break;

                        // Opens the About dialog without navigating, so the current card stays in
                        // view.
                        case "btnAbout":
                            contextMenu.OpenAboutForm();
                            break;

                        // Correction buttons built by GetParagraphData use their suggestion text
                        // as their id, so any id not matched above reaches this branch as a
                        // replacement.
                        default:
                            try
                            {
                                // Clears the replaced flag before the replacement call, so its
                                // value afterwards reflects only this click.
                                contextMenu.isReplaced = false;
                                ContextMenuFunctions.replacementText = id; // This is the suggestion text of the card
                                if (!appManager.IsPowerPointApplication)
                                    contextMenu.ReplaceText();
                                else
                                    contextMenu.ReplaceText_PPT();

                                // Checked after the replacement, so the replacement itself has had
                                // the chance to remove its entry before the list is counted.
                                var globalApiResponse = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();

                                // ✅ Stop execution if list is empty before navigation
                                if (globalApiResponse.Count == 0)
                                {
                                    // With no suggestions left the panel hides itself and returns
                                    // before navigating, since there would be no next card to
                                    // show.
                                    this.Hide();
                                    return;
                                }

                                // ✅ Only navigate if there are still valid responses
                                appManager.NavigateCardsInDescriptionPane(false, true);
                            }
                            catch (Exception ex)
                            {
                                logger.Error(ex.Message);
                            }
                            break;
                        // The More icon opens its popup through its inline onclick script, so the
                        // C# side has nothing to do here.
                        case "imgMore":
                            break;                        
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access errors while reading element attributes are logged as warnings; every
                // other failure is logged as an error and the panel stays open.
                logger.Warn("Access denied while retrieving ID: " + ex.Message);
            }
            catch (Exception ex)
            {
                logger.Error("Unexpected error in Button_Click: " + ex.Message);
            }
        }

        /// <summary>
        /// Works out the current suggestion's position and the total count, then writes both into
        /// the loaded page through the updateCounts script function.
        /// </summary>
        public async void LoadPositionAndTotalCount()
        {
            // Before the first DocumentCompleted the page's script does not exist yet, so the
            // request is stored and replayed when loading finishes.
            if (!isWebBrowserReady)
            {
                pendingCountUpdate = true;
                return;
            }
            // Counting runs on a worker thread so the UI thread is not blocked, and it is based on
            // the response currently held by ContextMenuFunctions.
            var (currentPosition, total) = await Task.Run(() =>
                                PelrilorSettingsUtils.CountUnderlinedBlocksInDocument(ContextMenuFunctions.responseItem)
                            );

            // Inject JS using InvokeScript
            webBrowser.Invoke(new Action(() =>
            {
                try
                {
                    if (webBrowser.Document != null)
                    {
                        // Passes the two numbers to updateCounts, which writes them into the
                        // positionCount and totalCountValue spans of the bottom bar.
                        webBrowser.Document.InvokeScript("updateCounts", new object[] { currentPosition, total });
                    }
                    else
                    {
                        Console.WriteLine("Document is still null.");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Script invocation failed: " + ex);
                }
            }));
        }

        /// <summary>
        /// Produces the full page for one response: a top navigation strip, the card itself, a
        /// hidden popup container and a bottom counter bar, all wrapped with styles and scripts by
        /// WrapIntoHTML.
        /// </summary>
        private async Task<string> ConvertToCard(string webData, ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            var cardBuilder = new StringBuilder();
            // When response is null the card body is skipped, but the navigation strip, popup
            // container and counter bar are still produced.
            cardBuilder.Append("<div>");

            // Add navigation buttons and icons
            cardBuilder.Append(GetNavigationStripAndIcons());

            if (response != null)
            {
                // A card without a two-character code takes no type from the card before it.
                correctionType = string.Empty;
                // For example, a b value of "1085" gives correctionType "85", while a
                // one-character b leaves it empty.
                if (!string.IsNullOrEmpty(response.b))
                {
                    if (response.b.Length >= 2)
                        correctionType = response.b.Substring(response.b.Length - 2, 2);
                }

                // The card class picks the colouring: Protection responses whose correctionType is
                // neither "85" nor "80" become warning, Unknown responses become unknown, and
                // everything else stays other.
                string textColorClass = "other";
                if (response.t == (int)EngineSuggestionType.Protection && correctionType != "85" && correctionType != "80")
                {
                    textColorClass = "warning";
                }
                else if (response.t == (int)EngineSuggestionType.Unknown)
                {
                    textColorClass = "unknown";
                }

                cardBuilder.Append($@"<div class=""content""><div class=""card {textColorClass}"">")
                .Append(@"<div style=""width: 100%; overflow-x: auto;"">")
                .Append(@"<table style=""width: 100%; table-layout: fixed;""><tr>")
                .Append(@"<td style=""width: 85%;"">");

                // The strikethrough layout applies only to responses that are neither Unknown nor
                // Protection and whose s differs from c; in that layout the correction buttons are
                // shown on an extra row.
                bool hasStrikethrough = response.t != (int)EngineSuggestionType.Unknown
                                        && response.t != (int)EngineSuggestionType.Protection
                                        && response.s != response.c;

                if (hasStrikethrough)
                {
                    // Display title with diff (…)
                    cardBuilder.Append("<span style='color:red;text-decoration:line-through' class=\"find\"><span style=\"color: black\">")
                               .Append(new DescriptionWindowHelper().FormatSource(response, response.s))
                               .Append("</span></span>");
                }
                else
                {
                    // Display title without diff
                    cardBuilder.Append("<span class=\"find\">").Append(HttpUtility.HtmlEncode(response.s)).Append("</span>");
                }

                // Determine source from response
                (string sourceIconPath, string imgClass) source = Get_Source_Class_FromResponse(response);

                // The image tooltip uses GetSourceName, so a response with no source name gets an
                // empty title.
                cardBuilder.Append("</td><td style=\"width: 15%; text-align: right;\"><img src=\"")
                .Append(source.sourceIconPath)
                .Append("\" class=\"icon\" title=\"").Append(HttpUtility.HtmlEncode(GetSourceName(response))).Append("\"></img></td></tr>");

                // If strikethrough, show paragraph on a new row
                if (hasStrikethrough)
                {
                    cardBuilder.Append(@"<tr><td colspan=""2""><span class=""find"">")
                    .Append(GetParagraphData(response))
                    .Append("</span></td></tr>");
                }

                cardBuilder.Append("</table></div><hr>");

                cardBuilder.Append("<div class=\"left-icons\">");

                // Counts responses in the global list that match this one on s, t, b and c, which
                // decides between the Ignore and Ignore All actions.
                var globalList = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();
                int duplicateSuggestionsCount = 0;
                foreach (var duplicateSuggestion in globalList)
                {
                    try
                    {
                        if (duplicateSuggestion.s == response.s &&
                            duplicateSuggestion.t == response.t &&
                            duplicateSuggestion.b == response.b &&
                            duplicateSuggestion.c == response.c)
                        {
                            duplicateSuggestionsCount++;
                            // Counting stops at two, since the decision below only needs to know
                            // whether more than one match exists.
                            if(duplicateSuggestionsCount > 1)
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Looping through responses in ConvertToCard()", ex);
                    }
                }

                // For example, two matching entries give a count of 2 and show Ignore All; a
                // single match gives 1 and shows the plain Ignore icon.
                bool showIgnoreAll = duplicateSuggestionsCount > 1;
                // Only Unknown responses get a visible Add to My Style icon; for every other type
                // that action moves into the More popup.
                bool showAddToDict = response.t == (int)EngineSuggestionType.Unknown;

                //FA icons don't work here so registered icon images

                if (showIgnoreAll)
                {
                    // Checks duplicate suggestions and shows ignore button, show "Ignore All"
                    cardBuilder.Append(
                    $@"<div class=""icon-label navigation"" style=""display: flex; flex-direction: column; align-items: center; margin-left: 7px;""><img id=""imgIgnoreAll"" title=""Ignore all occurrences of '{HttpUtility.HtmlEncode(response.s)}'"" src=""{ignoreIconPath}"" class=""icon"" alt=""Ignore"" /><span class=""icon-label"">Ignore All</span></div>");
                }
                else
                {
                   // Add Ignore icon
                   cardBuilder.Append(
                    $@"<div class=""icon-label navigation"" style=""display: flex; flex-direction: column; align-items: center; margin-left: 7px;""><img id=""imgIgnore"" title=""Ignore '{HttpUtility.HtmlEncode(response.s)}'"" src=""{ignoreIconPath}"" class=""icon"" alt=""Ignore"" /><span class=""icon-label"">Ignore</span></div>");
                }

                if (showAddToDict)
                {
                   // Checks if dictionary source is unknown show add to dictionary " 
                   cardBuilder.Append($@"<div class=""icon-label navigation"" style=""display: flex; flex-direction: column; align-items: center;""><img id=""imgAddToDict"" title=""Add '{HttpUtility.HtmlEncode(response.s)}' to My Style"" src=""{dictIconPath}"" class=""icon"" alt=""Add to Dictionary"" /><span>Add to My Style</span></div>");                   
                }

                // The popup options are derived from the two flags: with Ignore All shown,
                // showIgnoreThis is true and ignoreAlreadyVisible is false; with Add to Dictionary
                // hidden, showAddToStyle is true. matchedText is encoded for JavaScript and then
                // for HTML because it sits inside a string literal inside an attribute, and the
                // attribute is decoded before the script is parsed.
                cardBuilder.Append($@"<div class=""more-container"" style=""position: relative; display: flex; flex-direction: column; align-items: center; margin-left: auto; margin-right: 7px;""><img id=""imgMore"" title=""More options"" src=""{moreIconPath}"" class=""icon"" alt=""More"" onclick=""openMorePopup({{ showIgnoreThis: {showIgnoreAll.ToString().ToLower()}, showAddToStyle: {(!showAddToDict).ToString().ToLower()}, ignoreAlreadyVisible: {(!showIgnoreAll).ToString().ToLower()}, matchedText: '{HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(response.s))}' }})"" /><span class=""icon-label"">More</span></div>");

                cardBuilder.Append("</div>"); // End icons


                // webData is inserted as markup as given, while the response's own text above is
                // HTML-encoded.
                cardBuilder.Append("<div class=\"info-text\"><span>")
                .Append(webData)
                .Append("</span><br></div>");
                cardBuilder.Append("</div></div>");
            }

            cardBuilder.Append("</div>"); // End content

            // Hidden «more» popup container with buttons
            cardBuilder.Append(@"<div id=""morePopup"" style=""display: none; position: absolute; top: 100px; right: 20px; ")
                       .Append(@"background: #fff; border: 1px solid #ccc; padding: 12px; ")
                       .Append(@"box-shadow: 0 2px 6px rgba(0,0,0,0.2); z-index: 1000;"">")
                       .Append(@"<div id=""popupButtons"" style=""display: flex; gap: 8px; justify-content: center;""></div>")
                       .Append(@"</div>");

            // ✅ BOTTOM BAR
            cardBuilder.Append("<div class=\"bottom-bar\">");
            {
                // Uses the localized label when one exists and falls back to "Total Finds:" when
                // the lookup returns null.
                cardBuilder
                .Append("<div id=\"totalCount\" class=\"bottom-bar\" style=\"gap: 0;\">")
                .Append(appManager.GetLanguageStringValue("clientDialog.finds") ?? "Total Finds:");

                // Counts once here so the first render already shows position and total; later
                // changes arrive through LoadPositionAndTotalCount without rebuilding the page.
                var (currentPosition, total) = await Task.Run(() =>
                                PelrilorSettingsUtils.CountUnderlinedBlocksInDocument(response)
                            );

                cardBuilder.Append($"<span id=\"positionCount\" style=\"margin: 0; margin-left: 10;\">{currentPosition}</span>/")
                .Append($"<span id=\"totalCountValue\">{total}</span>");

                cardBuilder.Append("</div>"); //gap=0

            }
            cardBuilder.Append("</div>");

            // DescriptionWindow.dpiScaling decides whether the page is scaled for high-DPI
            // displays.
            return WrapIntoHTML(cardBuilder.ToString(), DescriptionWindow.dpiScaling);
        }

        /// <summary>
        /// Defines updateCounts in every page head; LoadPositionAndTotalCount calls it by name, so
        /// the function name and the two span ids must stay in step with the C# side.
        /// </summary>
        private string GetUpdateCountsScript()
        {
            return @"
                    <script>
                    function updateCounts(position, total) {
                        document.getElementById('positionCount').textContent = position;
                        document.getElementById('totalCountValue').textContent = total;
                    }
                    </script>";
        }

        /// <summary>
        /// Defines openMorePopup, which builds the More menu from the option object passed by the
        /// card's onclick attribute, places it over the More icon, and closes it on a second click
        /// or on a mousedown outside it.
        /// </summary>
        private string GetMoreClickButtonsScript()
        {
            // Popup buttons are created by script after DocumentCompleted has run, so they call
            // methods on the scripting object through window.external instead of relying on
            // Button_Click. The popup is measured while hidden and then placed; for example, with
            // the icon top at 200, the container top at 180 and a popup 90 high, top becomes -70,
            // so the popup's bottom edge meets the icon's top edge.
            return @"
                <script>
                    function openMorePopup(options) {
                        var existing = document.getElementById('morePopup');
                        // The card's hidden container of the same id is not an open popup.
                        if (existing && existing.parentNode && existing.style.display !== 'none') {
                            existing.parentNode.removeChild(existing);
                            document.removeEventListener('mousedown', window.moreOutsideClickHandler);
                            return; // Toggle: if already open, just close and exit
                        }

                        function outsideClickHandler(e) {
                            var currentPopup = document.getElementById('morePopup');
                            var target = e.target;

                            // Ignore clicks on the More icon itself
                            if (target === moreIcon || moreIcon.contains(target)) return;

                            if (currentPopup && !currentPopup.contains(target)) {
                            if (currentPopup.parentNode) {
                                currentPopup.parentNode.removeChild(currentPopup);
                            }
                            document.removeEventListener('mousedown', outsideClickHandler);
                            }
                        }

                        var popup = document.createElement('div');
                        popup.id = 'morePopup';
                        popup.style.position = 'absolute';

                        popup.style.right = '10px';
                        popup.style.backgroundColor = '#fff';
                        popup.style.border = '1px solid #ccc';
                        popup.style.padding = '5px';
                        popup.style.boxShadow = '0 2px 10px rgba(0,0,0,0.1)';
                        popup.style.zIndex = 1000;
                        popup.style.minWidth = '150px';
                        popup.style.display = 'flex';
                        popup.style.flexDirection = 'column';
                        popup.style.borderRadius = '6px';

                        //var addedFirst = false;

                        if (options.showIgnoreThis && !options.ignoreAlreadyVisible) {
                            var ignoreThisBtn = document.createElement('button');
                            ignoreThisBtn.id = 'btnIgnoreThis';
                            ignoreThisBtn.textContent = 'Ignore This';
                            ignoreThisBtn.title = ""Ignore this occurrence of '"" + options.matchedText + ""'"";
                            ignoreThisBtn.addEventListener('click', function () {
                                window.external.Ignore();

                                if (popup && popup.parentNode) {
                                    popup.parentNode.removeChild(popup);
                                }

                                document.removeEventListener('mousedown', outsideClickHandler);
                            });
                            popup.appendChild(ignoreThisBtn);
                            //addedFirst = true;
                        }

                        if (options.showAddToStyle) {
                            //if (addedFirst) {
                            //    var separator = document.createElement('hr');
                            //    popup.appendChild(separator);
                            //}

                            var addToStyleBtn = document.createElement('button');
                            addToStyleBtn.id = 'btnAddToStyle';
                            addToStyleBtn.textContent = 'Add to My Style';
                            addToStyleBtn.title = ""Add '"" + options.matchedText + ""' to My Style"";
                            addToStyleBtn.addEventListener('click', function () {
                                window.external.AddToDictionary();

                                if (popup && popup.parentNode) {
                                    popup.parentNode.removeChild(popup);
                                }

                                document.removeEventListener('mousedown', outsideClickHandler);
                            });
                            popup.appendChild(addToStyleBtn);
                        }

                        var aboutBtn = document.createElement('button');
                        aboutBtn.id = 'btnAbout';
                        aboutBtn.textContent = 'About';
                        aboutBtn.title = 'About StyleGuard Pro';
                        aboutBtn.addEventListener('click', function () {
                            window.external.notify();

                            if (popup && popup.parentNode) {
                                popup.parentNode.removeChild(popup);
                            }

                            document.removeEventListener('mousedown', outsideClickHandler);
                        });
                        popup.appendChild(aboutBtn);

                        const moreIcon = document.getElementById('imgMore');
                        function findAncestorByClass(el, className) {
                          while (el && el !== document.body) {
                            if (el.className && el.className.indexOf(className) !== -1) {
                              return el;
                            }
                            el = el.parentNode;
                          }
                          return null;
                        }

                        const container = findAncestorByClass(moreIcon, 'more-container');

                        if (!moreIcon || !container) return;

                        // Append popup first so layout is available
                        container.appendChild(popup);

                        // Force layout by temporarily showing the popup
                        popup.style.visibility = 'hidden';
                        popup.style.display = 'block';

                        // Measure dimensions
                        const rect = moreIcon.getBoundingClientRect();
                        const containerRect = container.getBoundingClientRect();
                        const popupWidth = popup.offsetWidth;
                        const popupHeight = popup.offsetHeight;

                        // Position relative to container
                        popup.style.position = 'absolute';

                        // Position popup so its bottom edge is 10px above the More button's top
                        popup.style.top = (rect.top - containerRect.top - popup.offsetHeight) + 'px';
      
                        // Align popup's right edge with More button's right edge
                        popup.style.left = (rect.right - containerRect.left - popup.offsetWidth) + 'px';

                        // Restore visibility
                        popup.style.visibility = 'visible';
                    
                        // Kept so that the toggle above removes this call's listener.
                        window.moreOutsideClickHandler = outsideClickHandler;
                        document.addEventListener('mousedown', outsideClickHandler);
                    }
                </script>";
        }

        /// <summary>
        /// Picks the tooltip source in priority order: an explicit name in n, then the Unknown
        /// type, then the user dictionary, then ML codes, and otherwise the primary dictionary.
        /// </summary>
        private string GetSourceName(ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            string sourceName = String.Empty;
            // A non-empty n wins over every other rule, whatever the response's type or origin.
            if(!String.IsNullOrEmpty(response.n))
            {
                sourceName = response.n;
            }
            else if (response.t == (int)EngineSuggestionType.Unknown)
            {
                sourceName = "Unknown";
            }
            else if (response.o == (int)EngineSuggestionSource.UserDictionary)
            {
                sourceName = "Personal Style Guide";
            }
            else if(response.o == (int)EngineSuggestionSource.ML)
            {
                // An ML response whose b is not one of the three listed codes gets no name, so the
                // method returns an empty string.
                if(response.b == "180")
                {
                    sourceName = "Usage";
                }
                else if (response.b == "185")
                {
                    sourceName = "Synonyms";
                }
                else if (response.b == "190")
                {
                    sourceName = "Plain Language";
                }
            }
            else
            {
                sourceName = "Primary Dictionary";
            }
            // The "Source: " prefix is added only when a name was found, so an empty name stays
            // empty instead of becoming "Source: ".
            return (!String.IsNullOrEmpty(sourceName)) ? "Source: " + sourceName : sourceName;
        }

        /// <summary>
        /// Returns the source icon path and an image class for a response, chosen by its o value.
        /// ML and Swedish sources depend on the static correctionType, so ConvertToCard must set
        /// that field before calling this method.
        /// </summary>
        private (string, string) Get_Source_Class_FromResponse(ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            string imgClass = "";
            string sourceIconPath = "";
            // Sources not listed here leave both values empty; the path may still be filled by the
            // fallback below.
            switch (response.o)
            {
                case (int)EngineSuggestionSource.CoreEngine:
                    {
                        if (response.t == (int)EngineSuggestionType.Unknown)
                        {
                            imgClass = "sourceIconPosition";
                            sourceIconPath = unknownIconPath;
                        }
                        else
                        {
                            imgClass = "imgDisplay";
                            sourceIconPath = primaryDictIconPath;
                        }
                        break;
                    }
                case (int)EngineSuggestionSource.UserDictionary:
                    {
                        imgClass = "sourceIconPosition";
                        sourceIconPath = myStyleIconPath;
                        break;
                    }
                case (int)EngineSuggestionSource.GuidePlus:
                    {
                        imgClass = "imgDisplay";
                        sourceIconPath = myStyleIconPath;
                        break;
                    }
                case (int)EngineSuggestionSource.ML:
                case (int)EngineSuggestionSource.SwedishDictionary:
                    {
                        // For ML or Swedish sources, correctionType "85", "80", "90" or "91"
                        // selects the same icon; any other value leaves the path empty.
                        if (correctionType == "85" || correctionType == "80")
                        {
                            imgClass = "imgDisplay";
                            sourceIconPath = pl_U_S_IconPath;
                        }
                        else if (correctionType == "90" || correctionType == "91")
                        {
                            imgClass = "imgDisplay";
                            sourceIconPath = pl_U_S_IconPath;
                        }
                        break;
                    }
                case (int)EngineSuggestionSource.WebService:
                case (int)EngineSuggestionSource.AustralianDictionary:
                case (int)EngineSuggestionSource.GermanDictionary:
                    {
                        // These sources are matched by the exact name text in n, so a spelling or
                        // case difference falls through to the primary dictionary icon.
                        string sourceName = response.n;
                        if (sourceName == "AP" || sourceName == "Associated Press Stylebook")
                        {
                            imgClass = "imgDisplay";
                            sourceIconPath = APIconPath;
                        }
                        else if (sourceName == "CP" || sourceName == "Canadian Press stylebooks")
                        {
                            imgClass = "imgDisplay";
                            sourceIconPath = CPIconPath;
                        }
                        else if (sourceName == "NYT")
                        {
                            imgClass = "imgDisplay";
                            sourceIconPath = NYTIconPath;                            
                        }
                        else
                        {
                            imgClass = "imgDisplay";
                            sourceIconPath = primaryDictIconPath;
                        }
                        break;
                    }
            }
            // An empty path is given a default icon only when i is non-empty; otherwise the card's
            // image has an empty src.
            if (String.IsNullOrEmpty(sourceIconPath) && !String.IsNullOrEmpty(response.i))
            {
                sourceIconPath = pl_U_S_IconPath;
            }

            return (sourceIconPath, imgClass);
        }

        /// <summary>
        /// Wraps card markup in a full page head with styles, an optional high-DPI scale block and
        /// both scripts, then puts the card in the body.
        /// </summary>
        private string WrapIntoHTML(string cardData, double scaleFactor)
        {
            double zoom = 1.0;
            string htmlStyle = string.Empty;

            // Only a scaling value of 192 or more switches on the enlarged layout; smaller values
            // keep zoom at 1.0 and add no extra style.
            if (scaleFactor >= 192f)
            {
                zoom = 1.125; // Enlarge content on high-DPI displays
                // Invariant culture keeps the decimal point a period, since CSS would reject a
                // comma such as "1,125".
                string zoomText = zoom.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Dividing width and height by the zoom cancels the scale in layout size: for
                // example, 100% / 1.125 is about 88.9%, which scaled by 1.125 fills the full 100%.
                htmlStyle = $@"
                <style>
                    html, body {{
                    margin: 0;
                    padding: 0;
                    transform: scale({zoomText});
                    transform-origin: top left;
                    width: calc(100% / {zoomText});
                    height: calc(100% / {zoomText});
                    overflow: hidden;
                    }}
                </style>";
            }

            // Braces inside the interpolated string are doubled so they come out as the single
            // braces CSS needs. The X-UA-Compatible meta tag asks the WebBrowser control for its
            // IE11 document mode, which the page scripts and layout rely on.
            return $@"<head><meta charset=""UTF-8""><meta http-equiv=""X-UA-Compatible"" content=""IE=11"" /><link rel=""stylesheet"" href=""https://cdnjs.cloudflare.com/ajax/libs/font-awesome/4.7.0/css/font-awesome.min.css""><style>
    @font-face {{
      font-family: 'Nimbus Sans';
      src: url('https://fonts.example/NimbusSans/NimbusSans-Regular.woff') format('woff');
      font-weight: normal;
      font-style: normal;
    }}

    body {{
      font-family: 'Nimbus Sans', sans-serif;
      }}

    .top-bar {{
      height: auto;
      padding: 0 10px 10px 15px;
      z-index: 1000;
      box-sizing: border-box;
    }}

    /* Responsive Design */
    @media (min-width: 300px) {{
      .left-icons {{
        width: auto;
        /* ✅ Reverts to default layout when wider */
      }}

      .right-text {{
        width: auto;
        margin-top: 20px;
        text-align: left;
      }}
    }}
    
    .left-icons {{
      display: flex;
      flex-wrap: wrap;
      width: 100%;
    }}

    .left-icons span {{
      margin-top: 4px;
      /* Space between icons */
    }}

    /* Remove margin from the last icon to avoid extra spacing */
    .left-icons i:last-child {{
      margin-right: 0;
    }}
    
    .icon {{
      width: 24px;
      height: 24px;
      cursor: pointer;
    }}

    .more-icon {{
      margin-left: auto;
    }}

    .icon:hover {{
      color: #007bff;
    }}
    
    .icon-label {{
      font-size: 14px;
      margin-top: 4px;
      color: #333;
      text-align: center;
    }}

    .content {{
    padding-top: 10px;
    padding-left: 0;
    }}

    .card {{
      display: flex;
      flex-wrap: wrap;
      /* Ensure child elements wrap to the next line */
      background-color: white;
      -webkit-box-shadow: 0 4px 8px 0 lightgray;
      -moz-box-shadow: 0 4px 8px 0 lightgray;
      box-shadow: 0 4px 8px 0 lightgray;
      margin: 0 10px 0 15px;
      padding: 15px;
      border-radius: 10px;
      word-wrap: break-word;
      overflow-wrap: break-word;
      white-space: normal;
    }}

    .warning {{
      background-color: #d7e6f9;
      border: 1px solid #ff0000;
    }}

    .unknown {{
      background-color: #d7e6f9;
      border: 1px solid orange;
    }}

    .other {{
      background-color: #E8F5FF;
      border: 1px solid transparent;
    }}

    .title {{
      width: 100%;
      /* Ensure the title spans the entire width */
      display: flex;
      flex-direction: row;
    }}

    .find {{
      font-size: 18px;
      flex-grow: 1;
      /* Take up remaining space */
    }}

    .info-text {{
      color: gray;
      font-size: 16px;
      margin-top: 25px;
      width: 100%;
    }}

    .spriteImages {{
      background: url(https://assets.example/client/gfx/sourceIcons.png) no-repeat;
      display: block;
      float: right;
    }}

    .img3rdPartyNoUrl {{
      background-position: 0px 0px !important;
    }}

    .imgAdd {{
      background-position: -16px 0px !important;
    }}

    .imgAdmin {{
      background-position: -32px 0px !important;
    }}

    .imgAP {{
      background-position: -48px 0px !important;
    }}

    .imgJustAdded {{
      background-position: -62px 0px !important;
    }}

    .imgLocalStyle {{
      background-position: -78px 0px !important;
    }}

    .imgnoSource {{
      background-position: -94px 0px !important;
    }}

    .imgPlainLanguage_NO {{
      background-position: -110px 0px !important;
    }}

    .imgPlainLanguageEN_US {{
      background-position: -128px 0px !important;
    }}

    .imgSynonyms-EN-US {{
      background-position: -147px 0px !important;
    }}

    .imgUnknown {{
      background-position: -164px 0px !important;
    }}

    .imgUrl {{
      background-position: -174px 0px !important;
    }}

    .imgUsage_EN_US {{
      background-position: -182px 0px !important;
    }}

    .imgUsage_NO {{
      background-position: -222px 0px !important;
    }}

    .imgWarning {{
      background-position: -206px 0px !important;
    }}

    .imgNYT {{
      background-position: -256px 0px !important;
    }}

    .imgCP {{
      background-position: -273px 0px !important;
    }}

    .primaryDictionary {{
      background: url(https://assets.example/client/gfx/styleguard/spell-check.png) no-repeat;
      display: block;
      float: right;
    }}

    hr {{
      width: 100%;
      margin-top: 10px;
      margin-bottom: 10px;
    }}

    .imgDisplay {{
      width: 16px !important;
      height: 16px !important;
    }}

    .correct {{
      width: auto;
      max-width: 100%;
      background-color: #4CAF50;
      color: white !important;
      padding: 10px 10px !important;
      text-align: center !important;
      text-decoration: none !important;
      font-size: 16px !important;
      border-radius: 5px !important;
      white-space: nowrap;
      overflow: hidden;
      text-overflow: ellipsis;
      display: inline-block;
      box-sizing: border-box;
      border-color: transparent;
      margin-top: 15px;
      margin-right: 5px;
    }}

    .correct:hover {{
      background-color: #005A9E;
      cursor: pointer;
    }}

    .navigate {{
      background-color: #E1E1E1;
      color: black !important;
      padding: 3px 5px;
      text-align: center !important;
      font-size: 14px !important;
      border-radius: 5px !important;
      overflow: hidden;
      text-overflow: ellipsis;
      border: 1px solid #919191;
      box-sizing: border-box;
      margin-top: 15px;
      margin: 10px;
      width: 70px;
    }}

   .bottom-bar {{
  position: fixed;
  bottom: 0;
  left: 0;
  width: 100%;
  background: #f4f4f4;
  border-top: 1px solid #ccc;
  padding: 10px 20px;
  display: flex;
  font-size: 22px;
  z-index: 1000;
}}
    
    .overlap-icon {{
      position: relative;
      display: inline-block;
      width: 25px;
      height: 25px;
      margin-right: 10px;
      cursor: pointer;
    }}
    
    .base-icon,
    .overlay-icon {{
      position: absolute;
      top: 0;
      left: 0;
      font-size: 25px;
      color: #333;
      transition: color 0.3s ease-in-out;
    }}
    
    .overlay-icon {{
      top: 1px;
      left: 3.5px;
    }}
    
    .overlap-icon:hover .base-icon,
    .overlap-icon:hover .overlay-icon {{
      color: #007bff;
    }}

    .fa-stack:hover i {{
      color: #007bff !important;
    }}
    
    .fa-stack.icon:hover i {{
      color: #007bff !important;
    }}
    
    .fa-stack.icon i {{
      transition: color 0.3s ease-in-out;
    }}

    .fa-stack {{
      font-size: 20px;
      width: 1em;
      line-height: 1.25em;
    }}
    
    .sourceIconPosition {{
      font-size: 18px;
      display: block;
      float: right;
      color: #888;
      cursor: default;
    }}

    #morePopup button {{
    font-family: Segoe UI, sans-serif;
    font-size: 13px;
    padding: 6px 12px;
    border: 0;
    background-color: #fff;
    color: #333;
    text-align: left;
    cursor: pointer;
    width:100%;
    transition: background-color 0.2s ease;
  }}

  #morePopup button:hover {{
    background-color: #f3f3f3;
  }}

  #morePopup button:active {{
    background-color: #e0e0e0;
  }}

  #morePopup hr {{
    margin: 4px 0;
    border: none;
    border-top: 1px solid #eee;
  }}

    .navigation {{
      margin-right: 14px;
    }}
  </style>{htmlStyle}{GetUpdateCountsScript()}{GetMoreClickButtonsScript()}</head><body>{cardData}</body>";
        }

        /// <summary>
        /// Its ids btnPrevious and btnNext match the navigation cases in Button_Click; the titles
        /// come from localized strings, with English fallbacks when the lookup returns null.
        /// </summary>
        private string GetNavigationStripAndIcons()
        {
            return $"<div class=\"top-bar\"><div class=\"left-icons\">" +
            $"<img id=\"btnPrevious\" title=\"{appManager.GetLanguageStringValue("connectionDialog.previous") ?? "Previous"}\"src=\"{previousIconPath}\" class=\"icon navigation\" aria-hidden=\"true\" alt=\"Previous\"></img>" +
            $"<img id=\"btnNext\" title=\"{appManager.GetLanguageStringValue("connectionDialog.next") ?? "Next"}\"src=\"{nextIconPath}\" class=\"icon navigation\" aria-hidden=\"true\" alt=\"Next\"></img>" +
            $"</div></div>";
        }

        /// <summary>
        /// Renders one correction button per entry in the response's c value; the click on such a
        /// button reaches the default branch of Button_Click.
        /// </summary>
        private string GetParagraphData(ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            // The suggested corrections are turned into an array by the settings helper and
            // iterated in that order, one button each.
            var correctionArray = PelrilorSettingsUtils.GetStringArrayFromResponse(response.c); // Array of suggested corrections
            var paragraphBuilder = new StringBuilder();

            foreach (var correction in correctionArray)
            {
                // The label and tooltip show the formatted correction, while the id keeps the raw
                // correction text, so the text used for replacement is not affected by formatting.
                string escapedFormattedCorrection = HttpUtility.HtmlEncode(new DescriptionWindowHelper().FormatCorrection(response, correction));
                string escapedSuggestion = HttpUtility.HtmlEncode(correction);

                // Create an ID for the button based on the suggestion value (escaped for safety)
                paragraphBuilder.Append($@"<button class=""correct"" title=""{escapedFormattedCorrection}"" id=""{escapedSuggestion}"">{escapedFormattedCorrection}</button>");
            }

            return paragraphBuilder.ToString();
        }
        /// <summary>
        /// Keeps the browser filling the whole panel whenever the panel is resized.
        /// </summary>
        private void DescriptionPanel_SizeChanged(object sender, EventArgs e)
        {
            webBrowser.Width = this.Width;
            webBrowser.Height = this.Height;
        }


        /// <summary>
        /// Encodes a bitmap as PNG and returns it as a data URI, which an img src in the generated
        /// HTML can use without a file on disk.
        /// </summary>
        public string ConvertBitmapToBase64(Bitmap image)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Save the image to the memory stream in PNG format
                image.Save(ms, ImageFormat.Png);

                // Convert the image bytes to a Base64 string
                byte[] imageBytes = ms.ToArray();
                // For example, a PNG whose bytes encode to "iVBOR..." becomes
                // "data:image/png;base64,iVBOR...".
                return "data:image/png;base64," + Convert.ToBase64String(imageBytes);
            }
        }

        /// <summary>
        /// Follows the standard dispose pattern: owned components are released only on an explicit
        /// dispose, and the base control always gets the call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the browser with scroll bars disabled at the panel's starting size, and hooks
        /// SizeChanged so the browser keeps matching the panel afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            this.webBrowser = new WebBrowser();
            this.SuspendLayout();
            // 
            // webBrowser
            // 
            this.webBrowser.Location = new Point(0, 0);
            this.webBrowser.MinimumSize = new Size(18, 21);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.ScrollBarsEnabled = false;
            this.webBrowser.Size = new Size(350, 682);
            this.webBrowser.TabIndex = 0;
            // 
            // DescriptionPanel
            // 
            this.AutoScaleDimensions = new SizeF(9F, 21F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.webBrowser);
            this.Font = new Font("Segoe UI", 7.8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Name = "DescriptionPanel";
            this.Size = new Size(350, 682);
            this.SizeChanged += new EventHandler(this.DescriptionPanel_SizeChanged);
            this.ResumeLayout(false);
        }
    }
}
