/*
 * Builds the add-in's service menu from the server and acts on menu clicks. GetMenuItems fetches
 * menu markup from the ts4service/menu endpoint and ParseMenuResponseAndCreateMenuItems turns each
 * li into a RalmevikMenuItem. RalmevikMenuClicked later decodes an item's semicolon-separated
 * key=value data to start proofing, show an about or login dialog, clear hyphenation points or
 * open a link. A single lazily created instance holds the menu list, the IsMenuLoaded flag and the
 * current RalmevikDialog, which each click disposes before possibly creating a new one. In
 * Ralmevik mode a failing or missing base URL leads to one retry against an address from
 * RalmevikServerAddressUtils, and an empty menu gets a lone connection item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Xml.Linq;
using log4net;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Ralmevik.Core.Connection;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Menu;
using Ralmevik.Core.Resources;
using Ralmevik.Core.WebBrowser;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.Utils;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security;

namespace Ralmevik.Core.Manager
{
    public class RalmevikServiceManager
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(RalmevikServiceManager));

        public IList<RalmevikMenuItem> MenuItems
        {
            get { return menuItems; }
        }

        private static RalmevikServiceManager instance;
        private ApplicationManager appManager;
        /// <summary>
        /// Null until GetMenuItems or a parse runs; each parse replaces it with a new list.
        /// </summary>
        private IList<RalmevikMenuItem> menuItems;

        /// <summary>
        /// At most one dialog is kept; its webview is disposed at the start of every menu click and
        /// on close.
        /// </summary>
        private RalmevikDialog ralmevikDialog;

        /// <summary>
        /// Used only in the .NET add-in path of a proofing click.
        /// </summary>
        private RestAPIProofing.ProofingRestAPI proofingRestApi;

        #region SingletonCode
        private RalmevikServiceManager()
        {
            appManager = ApplicationManager.GetInstance();
            proofingRestApi = new ProofingRestAPI(appManager);
        }

        /// <summary>
        /// The first call also sets process-wide ServicePointManager state for every
        /// HttpWebRequest, including the menu, dictionary and isConnected requests here. It allows
        /// TLS 1.0, 1.1 and 1.2, and sets a validation callback that accepts a server certificate
        /// only when there are no SSL policy errors.
        /// </summary>
        public static RalmevikServiceManager GetInstance()
        {
            if (instance == null)
            {
                instance = new RalmevikServiceManager();
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
            }
            return instance;
        }

        /// <summary>
        /// Set true once a parse finds at least one li, and false after a failed fetch or parse.
        /// While it is true, LoadMenuFromServer does nothing, so setting it back to false makes the
        /// next GetMenuItems fetch again.
        /// </summary>
        public bool IsMenuLoaded
        {
            get; set;
        }

        #endregion

        #region MenuRelatedActions
        /// <summary>
        /// Returns whatever list is cached when the menu is already loaded. When nothing could be
        /// loaded in Ralmevik mode, a single connection item is added. That item stays in the list,
        /// so a repeated failure doesn't add a second one.
        /// </summary>
        public IList<RalmevikMenuItem> GetMenuItems()
        {
            var ralmevikBaseURL = appManager.GetRalmevikBaseURL();
            LoadMenuFromServer(ralmevikBaseURL);

            if (menuItems == null)
            {
                menuItems = new List<RalmevikMenuItem>();
            }
            if (!menuItems.Any() && appManager.IsRalmevikMode)
            {
                string menuId = StringResource.RALMEVIK_CONNECTION_MENU_ID;
                // Ampersands are stripped from the title, as parsed connection items are at the id
                // check below.
                string menuTitle = appManager.GetLanguageStringValue("popupMenu.connection").Replace("&", "");
                // Built with the same MENU_TAG_FORMAT as server items, so RalmevikMenuClicked can
                // decode it and route it to the connection dialog by its id.
                var menuData = string.Format(Constants.MENU_TAG_FORMAT, menuId, menuTitle, String.Empty, String.Empty, String.Empty, false, false, string.Empty, string.Empty);
                RalmevikMenuItem offlineItem = new RalmevikMenuItem(true, menuId, menuTitle, menuData);

                menuItems.Add(offlineItem);

            }
            return menuItems;
        }

        /// <summary>
        /// calledFromException marks the fallback call: inside it a request failure takes the
        /// logging branch instead of retrying, so the fallback address is tried at most once per
        /// load.
        /// </summary>
        private void LoadMenuFromServer(string ralmevikBaseURL, bool calledFromException = false)
        {
            if (!IsMenuLoaded)
            {
                HttpWebResponse response = null;
                if (!string.IsNullOrEmpty(ralmevikBaseURL))
                {
                    // The endpoint path is appended directly to the base URL, so the base must end
                    // with a slash, as the one built in Connect does.
                    var url = ralmevikBaseURL + "ts4service/menu?langCode=" + appManager.GetLangaugeCode() + appManager.GetPlatformParentAppAndExtensionInfoQueryString();
                    if (appManager.IsRalmevikMode)
                    {
                        url += "&connectionMenuRequired=true&userId=" + appManager.GetUserId() + "&userGuid=" + RalmevikUsernameUtils.GetUserGuid();
                    }
                    else if (appManager.IsPelrilorMode || appManager.IsStyleGuardMode)
                    {
                        if (PelrilorSettingsUtils.isUserLoggedIn)
                        {
                            var loggedInUser = PelrilorSettingsUtils.GetLoggedInUser();
                            // Each user field is escaped, with null replaced by empty, so missing
                            // details still give a well-formed query.
                            url += "&email=" + Uri.EscapeDataString(loggedInUser.EmailAddress ?? "") + "&userId=" + Uri.EscapeDataString(loggedInUser.UserId ?? "") + "&firstName=" + Uri.EscapeDataString(loggedInUser.FirstName ?? "") + "&lastName=" + Uri.EscapeDataString(loggedInUser.LastName ?? "");
                        }
                    }
                    if (appManager.IsHyphenationSupported)
                    {
                        url += "&isHyphenationSupported=true";
                    }
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (Exception ex)
                    {
                        // In Ralmevik mode the first failure asks RalmevikServerAddressUtils for
                        // another base URL and reloads from it. If that lookup yields nothing, the
                        // failure is dropped without logging.
                        if (appManager.IsRalmevikMode && !calledFromException)
                        {
                            ralmevikBaseURL = RalmevikServerAddressUtils.validateClientByIp();
                            if (!string.IsNullOrEmpty(ralmevikBaseURL))
                            {
                                logger.Error("Local URL not working, Loading from CSUM :" + ex);
                                LoadMenuFromServer(ralmevikBaseURL, true);
                            }
                        }
                        else
                        {
                            IsMenuLoaded = false;
                            logger.Error("RalmevikServiceManager.GetMenuItems()", ex);
                        }

                    }
                    // response stays null when the request threw, so after a fallback call (which
                    // parses its own response) the outer frame doesn't parse again.
                    if (response != null)
                    {
                        using (var sr = new StreamReader(response.GetResponseStream()))
                        {
                            string result = sr.ReadToEnd();
                            ParseMenuResponseAndCreateMenuItems(result);
                        }
                    }
                }
                else if (appManager.IsRalmevikMode)
                {
                    logger.Error("URL not present locally loading from CSUM");
                    ralmevikBaseURL = RalmevikServerAddressUtils.validateClientByIp();
                    if (!string.IsNullOrEmpty(ralmevikBaseURL))
                    {
                        LoadMenuFromServer(ralmevikBaseURL, true);
                    }
                }
            }
        }

        /// <summary>
        /// The list is reset first, so an answer without li elements leaves an empty list and
        /// IsMenuLoaded untouched. A parse error sets the flag false but keeps the items added
        /// before the error.
        /// </summary>
        public void ParseMenuResponseAndCreateMenuItems(string menuResponse)
        {
            try
            {
                menuItems = new List<RalmevikMenuItem>();

                // added since the list in Ralmevik xsl is not valid
                menuResponse = menuResponse.Replace("&", "&amp;");

                var xdoc = XDocument.Parse(menuResponse);
                var liItems = xdoc.Root?.Elements("li") ?? Enumerable.Empty<XElement>();

                if (!liItems.Any())
                {
                    return;
                }

                IsMenuLoaded = true;

                // One-based position counted over every li, including separators and skipped ones.
                // For example, a third li whose anchor has no id gets the name "Menu_3".
                int order = 0;

                foreach (var li in liItems)
                {
                    order++;

                    var anchor = li.Element("a");

                    // Only called after the anchor null check. A missing attribute becomes an
                    // empty string, so the format call never gets null fields.
                    string GetAttr(string name)
                    {
                        return anchor.Attribute(name)?.Value ?? string.Empty;
                    }

                    if (anchor != null)
                    {
                        string profileId = GetAttr("data-profileId");
                        string profileName = GetAttr("data-profileName");
                        string profileLangCode = GetAttr("data-profileLangCode");
                        string serviceName = GetAttr("data-serviceName");
                        string serviceId = GetAttr("data-serviceId");
                        string maxChars = GetAttr("data-maxChars");
                        string violationCode = GetAttr("data-violationCode");
                        string hrefLink = GetAttr("href");

                        string id = GetAttr("id");
                        // XElement.Value joins all descendant text, so nested markup inside the
                        // anchor ends up in the title as plain text.
                        string title = anchor.Value;

                        // Swaps one login page address in hrefLink for another. The dev-mode test
                        // comes first, so dev mode uses its own pair of addresses instead of the
                        // general one.
                        if (appManager.IsStyleGuardDevMode)
                        {
                            hrefLink = hrefLink.Replace("https://dev.writingcheck.example/tansaclient/pelrilor/login.html", "https://dev.writingcheck.example/pelrilormanager/templates/clientLogin.html");
                        }
                        else if (appManager.IsStyleGuardMode || appManager.IsRalmevikMode)
                        {
                            hrefLink = hrefLink.Replace("https://saas.writingcheck.example/tansaclient/pelrilor/login.html", "https://saas.writingcheck.example/pelrilormanager/templates/clientLogin.html");
                        }

                        if (id == StringResource.RALMEVIK_CONNECTION_MENU_ID)
                        {
                            title = title.Replace("&", "");
                        }

                        var name = "Menu_" + (string.IsNullOrEmpty(id) ? order.ToString() : id);
                        // RalmevikMenuClicked later splits this string on ';' and then on the
                        // first '=', looking up keys such as menuId, menuTitle, hrefLink,
                        // profileId and serviceName.
                        var menuData = string.Format(Constants.MENU_TAG_FORMAT, id, title, profileId, serviceName, hrefLink, profileLangCode, serviceId, maxChars, violationCode);

                        // SecurityElement.Escape replaces <, >, &, " and ' with XML entities, so
                        // title, link and data can be embedded in XML text.
                        var menuItem = new RalmevikMenuItem(order, name, SecurityElement.Escape(title), profileId, serviceName, SecurityElement.Escape(hrefLink), SecurityElement.Escape(menuData), profileName, profileLangCode);

                        menuItems.Add(menuItem);

                    }
                    else if (li.Value == "-")
                    {
                        menuItems.Add(new RalmevikMenuItem(order, true));
                    }

                    // Checked for every li, and only saves when no user options have been saved
                    // yet.
                    if (PelrilorSettingsUtils.SavedUserOptions == null)
                    {
                        PelrilorSettingsUtils.SaveUserOptionsLocally();
                    }
                }
            }
            catch (Exception ex)
            {
                IsMenuLoaded = false;
                logger.Error("RalmevikServiceManager.ParseMenuResponseAndCreateMenuItems()", ex);
            }
        }

        /// <summary>
        /// Example decode: "menuId=aboutMenu; menuTitle=About" gives menuId "aboutMenu" and
        /// menuTitle "About" after trimming. Splitting with a count of 2 keeps any '=' inside a
        /// value. A pair without '=' or a repeated key throws, and that lands in the catch below.
        /// </summary>
        public void RalmevikMenuClicked(string menuData)
        {
            try
            {
                if (ralmevikDialog != null)
                {
                    ralmevikDialog.DisposeWebview();
                }

                ralmevikDialog = null;
                var menuDataFields = menuData.Split(';')
                    .Select(s => s.Split("=".ToCharArray(), 2))
                    .ToDictionary(key => key[0].Trim(),
                                  value => value[1].Trim());

                // FirstOrDefault on the dictionary yields a default pair when the key is absent,
                // so a missing field reads as null.
                string menuId = menuDataFields.FirstOrDefault(x => x.Key == "menuId").Value;
                string menuTitle = menuDataFields.FirstOrDefault(x => x.Key == "menuTitle").Value;

                if (menuId == StringResource.RALMEVIK_CONNECTION_MENU_ID)
                {
                    ConnectionDialog connectionDialog = new ConnectionDialog();
                    connectionDialog.ShowModalDialog(menuTitle, 400, 213);
                }
                else
                {
                    var hrefLink = menuDataFields.FirstOrDefault(x => x.Key == "hrefLink").Value;
                    var profileId = menuDataFields.FirstOrDefault(x => x.Key == "profileId").Value;
                    // ProfileId is set before any branch, so every click, including non-proofing
                    // ones, overwrites it, possibly with null.
                    ProofingRestAPI.ProfileId = profileId;
                    
                    var serviceName = menuDataFields.FirstOrDefault(x => x.Key == "serviceName").Value;
                    // Any item with both profileId and serviceName is treated as proofing before
                    // its menuId is looked at.
                    if (!string.IsNullOrEmpty(profileId) && !string.IsNullOrEmpty(serviceName))
                    {
                        appManager.IsHyphenationSession = serviceName == RalmevikServiceName.hyphenation.ToString();
                        // When CheckIsTextProtected returns true, nothing further happens for this
                        // click.
                        if (!appManager.CheckIsTextProtected())
                        {
                            appManager.RalmevikPrepareSession();
                            var profileLangCode = menuDataFields.FirstOrDefault(x => x.Key == "profileLangCode").Value;
                            ProofingRestAPI.ProfileLangCode = profileLangCode;

                            var serviceId = menuDataFields.FirstOrDefault(x => x.Key == "serviceId").Value;
                            ProofingRestAPI.ServiceId = serviceId;
                            
                            var maxChars = menuDataFields.FirstOrDefault(x => x.Key == "maxChars").Value;
                            var violationCode = menuDataFields.FirstOrDefault(x => x.Key == "violationCode").Value;

                            // Fires after webview initialization and reads the ralmevikDialog
                            // field at that moment, which is assigned on the next line.
                            EventHandler<CoreWebView2InitializationCompletedEventArgs> OnWebInitializationCompleted = (targetObj, eventArgs) =>
                            {
                                if (eventArgs.IsSuccess)
                                {
                                    ralmevikDialog.RunRalmevikProofing(profileId, profileLangCode, serviceName, serviceId, maxChars, violationCode, true);
                                }
                            };
                            ralmevikDialog = new RalmevikDialog(new RalmevikProofingHelper(), OnWebInitializationCompleted);

                            PelrilorSettingsUtils.ReEvaluateExtendedProofingAfterLogin();
                            PelrilorSettingsUtils.EnforceExtendedProofingRules();


                            // In the .NET add-in, proofing runs through the REST API, with a
                            // separate method for PowerPoint and the full-scan cancellation token
                            // from Ribbon. Otherwise a modal dialog is shown and its
                            // initialization callback starts proofing.
                            if (Properties.Settings.Default.IsDotNetAddin)
                            {
                                if (!appManager.IsPowerPointApplication)
                                {
                                    proofingRestApi.RunRalmevikProofingRestAPI(profileId, profileLangCode, serviceId, Ribbon._fullScanCancellationTokenSource.Token);
                                }
                                else
                                {
                                    proofingRestApi.RunStyleGuardProofingRestAPI_PPT(profileId, profileLangCode, serviceId, Ribbon._fullScanCancellationTokenSource.Token);
                                }
                            }
                            else
                            {
                                ralmevikDialog.ShowModalDialog(menuTitle, RalmevikDialogId.PROOFING, 400, 213);
                            }
                        }
                    }
                    else if (menuId == "clearHyphenationPointsMenu")
                    {
                        if (!appManager.CheckIsTextProtected())
                        {
                            appManager.RemoveHyphenationPoints();
                        }
                    }
                    else if (menuId == "aboutMenu")
                    {
                        // The lambda below captures hrefLink itself, so the langCode added further
                        // down is part of the address it navigates to when initialization
                        // completes after that line.
                        hrefLink = hrefLink + appManager.GetPlatformParentAppAndExtensionInfoQueryString();

                        // Pelrilor about-dialog size is the default; Ralmevik mode swaps in its
                        // own id and size.
                        RalmevikDialogId dialogId = RalmevikDialogId.PELRILOR_ABOUT;
                        int dialogWidth = 480;
                        int dialogHeight = 375;
                        if (appManager.IsRalmevikMode)
                        {
                            dialogId = RalmevikDialogId.RALMEVIK_ABOUT;
                            dialogWidth = 428;
                            dialogHeight = 540;
                        }

                        EventHandler<CoreWebView2InitializationCompletedEventArgs> OnWebInitializationCompleted = (targetObj, eventArgs) =>
                        {
                            if (eventArgs.IsSuccess)
                            {
                                ralmevikDialog.NavigateToURL(hrefLink);
                            }
                        };
                        ralmevikDialog = new RalmevikDialog(new RalmevikProofingHelper(), OnWebInitializationCompleted);
                        ralmevikDialog.CanCloseForceFully = true;

                        hrefLink = CheckAndAddLanguageCodeParameter(hrefLink);

                        // The ellipsis is removed and the long system name appended, so "About…"
                        // becomes "About " followed by that name.
                        var dialogTitle = string.Format("{0} {1}", menuTitle.Replace("…", string.Empty), appManager.GetLongSystemName());
                        ralmevikDialog.ShowModalDialog(dialogTitle, dialogId, dialogWidth, dialogHeight);
                    }
                    else if (menuId == "loginMenu" || menuId == "loggedInMenu")
                    {
                        // The language check either finds langCode= in the query or adds it, so a
                        // query always exists and appending with '&' is valid.
                        hrefLink = CheckAndAddLanguageCodeParameter(hrefLink);
                        
                        hrefLink = hrefLink + "&canShowAsDialog=true" + appManager.GetPlatformParentAppAndExtensionInfoQueryString();
                        EventHandler<CoreWebView2InitializationCompletedEventArgs> OnWebInitializationCompleted = (targetObj, eventArgs) =>
                        {
                            if (eventArgs.IsSuccess)
                            {
                                ralmevikDialog.NavigateToURL(hrefLink);
                            }
                        };
                        ralmevikDialog = new RalmevikDialog(new PelrilorLoginHelper(), OnWebInitializationCompleted);
                        ralmevikDialog.CanCloseForceFully = true;
                        RalmevikDialogId dialogType = (menuId == "loginMenu") ? RalmevikDialogId.PELRILOR_LOGIN : RalmevikDialogId.PELRILOR_LOGGED_IN;

                        ralmevikDialog.ShowModalDialog(appManager.GetLanguageStringValue("loginDialog.title"), dialogType, 360, 348);
                    }
                    else if (menuId == "goToDictionaryMenu")
                    {
                        GoToMyDictionary();
                    }
                    else if (!string.IsNullOrEmpty(hrefLink) && hrefLink != "#" && IsWebUrl(hrefLink))
                    {
                        System.Diagnostics.Process.Start(hrefLink);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in handling the click shows the generic error message and is logged.
                System.Windows.Forms.MessageBox.Show(appManager.GetErrorMsg(), appManager.GetShortSystemName());
                logger.Error("RalmevikServiceManager.RalmevikMenuClicked()", ex);
            }
        }

        /// <summary>
        /// Accepts only absolute http or https addresses; "#", relative paths and other schemes
        /// return false.
        /// </summary>
        private static bool IsWebUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// new Uri throws on a relative or malformed address. For example, a link without a query
        /// gets "?langCode=" plus the code appended, while one with "?a=1" gets "&amp;langCode="
        /// instead.
        /// </summary>
        private string CheckAndAddLanguageCodeParameter(String url)
        {
            Uri uri = new Uri(url);
            String query = uri.Query;
            query = string.IsNullOrEmpty(query) ? String.Empty : query;
            if (query.IndexOf("langCode=") == -1)
            {
                url = url + (query.Trim().Length > 0 ? "&" : "?") + "langCode=" + appManager.GetLangaugeCode();
            }
            return url;
        }

        /// <summary>
        /// The server returns a plain link for the logged-in user's dictionary, which is opened
        /// only if it is an http(s) URL. Request errors aren't caught here and reach
        /// RalmevikMenuClicked's catch.
        /// </summary>
        private void GoToMyDictionary()
        {
            var ralmevikBaseURL = appManager.GetRalmevikBaseURL();
            if (!string.IsNullOrEmpty(ralmevikBaseURL))
            {
                var loggedInUser = PelrilorSettingsUtils.GetLoggedInUser();
                HttpWebResponse response = null;
                string goToMyDictionaryURL = ralmevikBaseURL + "ts4service/myDictionary?userId=" + loggedInUser.UserId + appManager.GetPlatformParentAppAndExtensionInfoQueryString();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(goToMyDictionaryURL);
                response = (HttpWebResponse)request.GetResponse();
                if (response != null)
                {
                    using (var sr = new StreamReader(response.GetResponseStream()))
                    {
                        string hypertextLink = sr.ReadToEnd();
                        if (!string.IsNullOrEmpty(hypertextLink) && hypertextLink != "#" && IsWebUrl(hypertextLink))
                        {
                            System.Diagnostics.Process.Start(hypertextLink);
                        }
                    }
                }
            }
        }
        #endregion MenuRelatedActions

        #region WebViewOperations
        /// <summary>
        /// The force-close flag is set before disposal, and the custom task pane is removed along
        /// with the dialog.
        /// </summary>
        public void CloseRalmevikDialog()
        {
            try
            {
                if (ralmevikDialog != null)
                {
                    this.ralmevikDialog.CanCloseForceFully = true;
                    this.ralmevikDialog.DisposeWebview();
                    appManager.RemoveRalmevikCustomTaskPane();
                }
            }
            catch (Exception ex)
            {
                logger.Error("RalmevikServiceManager.CloseRalmevikDialog()", ex);
            }
        }

        /// <summary>
        /// The dynamic parameters are passed through unchecked; any error from the dialog is
        /// logged.
        /// </summary>
        public void UpdateRalmevikDialogSizeAndPosition(dynamic parameters)
        {
            try
            {
                if (ralmevikDialog != null)
                {
                    ralmevikDialog.UpdateSizeAndPosition(parameters);
                }
            }
            catch (Exception ex)
            {
                logger.Error("RalmevikServiceManager.UpdateRalmevikDialogSizeAndPosition()", ex);
            }
        }

        /// <summary>
        /// Reports a rectangle anchored at 0,0 using the task pane size; a 400 by 600 pane gives
        /// {"Left":0,"Top":0,"Right":400,"Bottom":600}. Errors aren't caught here.
        /// </summary>
        public string GetRalmevikDialogSizeAndPosition()
        {
            var right = appManager.RalmevikCustomTaskPane.Width;
            var bottom = appManager.RalmevikCustomTaskPane.Height;
            return JsonConvert.SerializeObject(new
            {
                Left = 0,
                Top = 0,
                Right = right,
                Bottom = bottom
            });
        }

        /// <summary>
        /// An absolute http(s) input keeps only scheme, host and port, with the port always written
        /// out (443 for https without one), followed by the web client app name. Any other input is
        /// placed into RALMEVIK_BASE_URL_FORMAT with https. The body must parse as a bool ("true"
        /// in any case); anything else, or a failed request, is logged and gives false.
        /// </summary>
        public bool Connect(string ralmevikServerURL)
        {
            bool result = false;
            try
            {
                Uri uri;
                bool isValidURI = Uri.TryCreate(ralmevikServerURL, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
                string baseURL = String.Empty;
                if (isValidURI)
                {
                    baseURL = string.Format("{0}://{1}:{2}/{3}/", uri.Scheme, uri.Host, uri.Port, URLResource.WEB_CLIENT_APP_NAME);

                }
                else
                {
                    baseURL = string.Format(URLResource.RALMEVIK_BASE_URL_FORMAT, Uri.UriSchemeHttps, ralmevikServerURL);
                }
                baseURL += "ts4service/isConnected";
                HttpWebResponse response = null;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseURL);
                response = (HttpWebResponse)request.GetResponse();
                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    result = bool.Parse(sr.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                logger.Error("RalmevikServiceManager.IsValidURL()", ex);
            }
            return result;
        }

        /// <summary>
        /// Only http(s) addresses are started through the shell; others are ignored silently.
        /// </summary>
        public void OpenURLInNewTab(string url)
        {
            if (IsWebUrl(url))
            {
                System.Diagnostics.Process.Start(url);
            }
        }

        /// <summary>
        /// Does nothing when no dialog exists.
        /// </summary>
        public void UpdateProgressBarStatus(double progressValue)
        {
            if (ralmevikDialog != null)
            {
                ralmevikDialog.UpdateProgressBarStatus(progressValue);
            }
        }
        #endregion WebViewOperations
    }
}
