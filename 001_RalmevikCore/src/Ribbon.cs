/*
 * Builds and drives the Office ribbon and context-menu UI of a proofing add-in in Word, PowerPoint
 * and Outlook. Office first calls GetCustomUI for ribbon XML, which is picked by host and by the
 * mode flags on the shared ApplicationManager and then filled with a schema namespace, a tab id
 * and per-host context menus. Ribbon_Load then returns the IRibbonUI that the static
 * InvalidateControl and InvalidateRibbon use to make Office query the get* callbacks again. Those
 * callbacks read static state held here, such as IsAddinEnabled and the scan flags, along with the
 * login session. The on* callbacks start full scans, toggle auto scan, remove underlines, apply
 * suggestions or open panes through static events that other classes subscribe to. All full scans
 * share one static CancellationTokenSource, and a 500 ms timer reports progress until a scan marks
 * itself completed.
 */
namespace Ralmevik.Core
{
    using log4net;
    using Microsoft.CSharp.RuntimeBinder;
    using Microsoft.Office.Core;
    using Microsoft.Office.Tools;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Reflection;
    using System.Resources;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows.Forms;
    using System.Xml;
    using Ralmevik.Core.Enums;
    using Ralmevik.Core.Login;
    using Ralmevik.Core.Manager;
    using Ralmevik.Core.Menu;
    using Ralmevik.Core.Notification;
    using Ralmevik.Core.RestAPIProofing;
    using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
    using Ralmevik.Core.Resources;
    using Ralmevik.Core.SharedOfficeAppServices;
    using Ralmevik.Core.SidePanels;
    using Ralmevik.Core.Utils;

    /// <summary>
    /// Office reaches the callbacks named in the ribbon XML through COM, so the class is
    /// COM-visible and each callback must stay public with the exact name and parameters the XML
    /// refers to.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon : IRibbonExtensibility
    {
        #region RIBBON
        private static readonly ILog logger = LogManager.GetLogger(typeof(Ribbon));
        /// <summary>
        /// Static, so every Ribbon instance and every host window shares one add-in on/off state;
        /// the enable toggle writes it, and the getEnabled, getPressed and several onAction
        /// callbacks read it.
        /// </summary>
        public static bool IsAddinEnabled = true;
        /// <summary>
        /// Set by Ribbon_Load; the static ribbonUI field below holds the same object and is the one
        /// the invalidation helpers use.
        /// </summary>
        private IRibbonUI ribbon;
        private ApplicationManager appManager;
        private ApplicationManagerPpt appManagerPpt;
        private RalmevikServiceManager ralmevikService;
        private ContextMenuFunctions contextMenuFunctions;
        /// <summary>
        /// Holds the last dynamic-menu XML that GetMenuItems built; it is overwritten on each drop.
        /// </summary>
        private StringBuilder pelrilorMenuXML;
        /// <summary>
        /// Tag of the last Ralmevik menu item that was fired, whether by a click or automatically
        /// by GetRalmevikMenuItems.
        /// </summary>
        private static string strControlTagValue;
        public static string progressLabel = string.Empty;
        /// <summary>
        /// Switched by ShowProgressBar and HideProgressBar; InitializeFullScan clears it when a
        /// scan ends.
        /// </summary>
        public static bool progressVisibility = false;
        /// <summary>
        /// Set to true in InitializeFullScan's finally block; UpdateFullScanProgressAsync reads it
        /// on every timer tick to choose between showing the progress label and stopping the timer.
        /// </summary>
        public static bool fullScanCompleted = false;
        /// <summary>
        /// Suffix appended to icon names by GetObjectFromResources to pick a resource variant.
        /// </summary>
        public static string displayType;
        /// <summary>
        /// Read once when the type is first initialized, so a later change of the primary screen is
        /// not reflected here.
        /// </summary>
        public static int screenWidth = Screen.PrimaryScreen.Bounds.Width;

        public delegate void ShowStatusBarEventHandler(string progress);

        /// <summary>
        /// Raised from the progress timer with the scan label while a full scan runs and with an
        /// empty string when it ends. System.Timers.Timer raises Elapsed on a thread-pool thread,
        /// so handlers run off the UI thread.
        /// </summary>
        public event ShowStatusBarEventHandler ShowStatusBarEvent;
        /// <summary>
        /// Set true when the add-in is enabled for an authenticated user and false when it is
        /// disabled or enabled with no one signed in; the getEnabled callbacks here check the login
        /// state directly instead.
        /// </summary>
        public static bool isRibbonBtn_EnabledBasedOnLogin = false;
        /// <summary>
        /// Cleared when the add-in is disabled and set again when it is enabled.
        /// </summary>
        private static bool isRibbonGroupEnabled_BasedOnStyleGuard = true;
        public static bool IsRibbonGroupEnabled_BasedOnStyleGuard
        {
            get
            {
                return isRibbonGroupEnabled_BasedOnStyleGuard;
            }
            set
            {
                isRibbonGroupEnabled_BasedOnStyleGuard = value;
            }
        }

        /// <summary>
        /// One source shared by every full scan. RunFullScanPrerequisites cancels and replaces it
        /// before each scan, the remove-underlines button cancels, disposes and replaces it, and
        /// disabling the add-in cancels it, so each of these stops a scan that is still running.
        /// </summary>
        public static CancellationTokenSource _fullScanCancellationTokenSource;
        /// <summary>
        /// Item counters that UpdateFullScanProgressAsync resets to zero when it sees the scan
        /// completed; Ribbon_Load also resets the completed count.
        /// </summary>
        public static int itemCount = 0;
        public static int itemCountCompleted = 0;
        /// <summary>
        /// True from the first progress tick of a scan until the tick that sees the scan completed.
        /// </summary>
        private static bool isTimerRunning = false;
        /// <summary>
        /// Replaced with a new ProofingRestAPI on each full scan.
        /// </summary>
        private ProofingRestAPI restAPI;
        /// <summary>
        /// Text pushed to the status bar on every progress tick; set when a scan starts and emptied
        /// when the timer stops.
        /// </summary>
        private string dynamicFullScanLabel = string.Empty;
        /// <summary>
        /// Progress timer; StartTimerForProgress attaches its Elapsed handler and starts it, and
        /// UpdateFullScanProgressAsync stops it.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// True only while InitializeFullScan is running.
        /// </summary>
        private static bool isFullScan = false;
        private static bool isPartialScan = false;
        /// <summary>
        /// Pressed state of the description toggle outside Outlook; OnDescriptionButtonClick writes
        /// it.
        /// </summary>
        private static bool isDescPaneEnabled = true;
        public static bool IsFullScan
        {
            get
            {
                return isFullScan;
            }
            set
            {
                isFullScan = value;
            }
        }
        public static bool IsPartialScan
        {
            get
            {
                return isPartialScan;
            }
            set
            {
                isPartialScan = value;
            }
        }

        public static bool IsDescPaneEnabled
        {
            get { return isDescPaneEnabled; }
            set
            {
                isDescPaneEnabled = value;
            }
        }

        public delegate void CloseAllCustomTaskPaneEventHandler();

        /// <summary>
        /// Raised when the add-in is disabled and by CloseAllTaskPaneFunction; it is static, so
        /// subscribers attach once for all windows.
        /// </summary>
        public static event CloseAllCustomTaskPaneEventHandler CloseAllCustomTaskPaneEvent;

        /// <summary>
        /// The optional response picks the finding the pane shows; callers that pass only the
        /// editor open the pane with no chosen finding.
        /// </summary>
        public delegate void OpenCustomTaskPaneEventHandler(object editorObj, ReConstructedApiResponse? response = null);

        public static event OpenCustomTaskPaneEventHandler OpenCustomTaskPaneEvent;

        /// <summary>
        /// Static entry point for code that has no Ribbon instance; it never passes a finding and
        /// does nothing when nothing is subscribed.
        /// </summary>
        public static void OpenDescriptionPane(object editor)
        {
            OpenCustomTaskPaneEvent?.Invoke(editor);
        }

        public delegate void CloseDescriptionPaneEventHandler();

        public static event CloseDescriptionPaneEventHandler CloseDescriptionPaneEvent;

        public delegate void RefreshDescriptionPaneEventHandler();

        /// <summary>
        /// Raised after auto scan is toggled and after underlines are removed, so subscribers can
        /// refresh what they show about the scan state.
        /// </summary>
        public static event RefreshDescriptionPaneEventHandler RefreshAutoScanButtonEvent;

        public delegate void OpenLoginCustomTaskPaneEventHandler(object editorObj);

        /// <summary>
        /// Raised to show the login pane, both from the sign-in button and when the add-in is
        /// enabled while no user is authenticated.
        /// </summary>
        public static event OpenLoginCustomTaskPaneEventHandler OpenLoginCustomTaskPaneEvent;

        public static LoginWindow _loginWindow;
        /// <summary>
        /// SavedUserOptions?.AutoScan is null when no options are loaded, and null != false is
        /// true. So the toggle shows pressed for a signed-in user unless auto scan is explicitly
        /// off, and released for a signed-out user in every case.
        /// </summary>
        public bool GetAutoScanButtonState(IRibbonControl control)
        {
            return IsUserAuthenticated && PelrilorSettingsUtils.SavedUserOptions?.AutoScan != false;
        }

        /// <summary>
        /// Token session wins when enabled; otherwise legacy <see cref="PelrilorSettingsUtils.isUserLoggedIn"/>.
        /// </summary>
        private static bool IsUserAuthenticated =>
            OfficeAuthSession.IsEnabled
                ? OfficeAuthSession.HasAccessToken
                : PelrilorSettingsUtils.isUserLoggedIn;

        /// <summary>
        /// getPressed callback of the enable toggle, mirroring IsAddinEnabled.
        /// </summary>
        public bool GetEnableStyleGuardButtonState(IRibbonControl control)
        {
            try
            {
                return IsAddinEnabled;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return true;
            }
        }
        /// <summary>
        /// In Outlook the pressed state comes from the pane visibility reported by OutlookService;
        /// in other hosts it comes from the IsDescPaneEnabled flag. Any exception shows the toggle
        /// as pressed.
        /// </summary>
        public bool GetDescriptionButtonState(IRibbonControl control)
        {
            try
            {
                return appManager.IsOutlookApplication ? OutlookService.DescPanelVisibility() : IsDescPaneEnabled;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return true;
            }
        }
        /// <summary>
        /// Holds the IRibbonUI passed to Ribbon_Load. It is null until then, and while it is null
        /// the static invalidation helpers do nothing.
        /// </summary>
        private static IRibbonUI ribbonUI;
        public static IRibbonUI RibbonUI
        {
            get { return Ribbon.ribbonUI; }
            set { Ribbon.ribbonUI = value; }
        }

        /// <summary>
        /// Makes Office call the get* callbacks of a single control again, by the id used in the
        /// ribbon XML, for example autoScanButton after the auto scan option changes.
        /// </summary>
        public static void InvalidateControl(string controlId)
        {
            try
            {
                ribbonUI?.InvalidateControl(controlId);
            }
            catch (NullReferenceException ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Makes Office query every control again; used after changes that affect many buttons at
        /// once, such as enabling or disabling the add-in.
        /// </summary>
        public static void InvalidateRibbon()
        {
            try
            {
                ribbonUI?.Invalidate();
            }
            catch (NullReferenceException ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private int currentIndex = 0;

        /// <summary>
        /// The application mode is written into the shared ApplicationManager singleton during
        /// construction, so it is already set when Office later asks for the ribbon XML.
        /// </summary>
        public Ribbon(ApplicationMode applicationMode)
        {
            this.Init(applicationMode);
        }

        /// <summary>
        /// Office calls this with the ribbon id of the window type being built; in Outlook that is
        /// one call per explorer or inspector kind. On any failure the error is logged and an empty
        /// string is returned.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            string customUI = string.Empty;
            try
            {
                // Hosts with major version 12 or lower keep the older customUI namespace and get
                // no context menus, so {2} stays empty. Newer hosts get the later namespace plus
                // the contextMenus block; a host reporting version 16, for example, gets both.
                string nameSpace = "http://schemas.microsoft.com/office/2006/01/customui";
                string contextMenuXML = string.Empty;
                int majorVersion = this.appManager.GetApplicationMajorVersion();
                if (majorVersion > 12)
                {
                    nameSpace = "http://schemas.microsoft.com/office/2009/07/customui";
                    contextMenuXML = this.GetContextMenuXML();
                }

                // The tab id fills {1}: ralmevikTab in Ralmevik mode, styleGuardTab in either
                // StyleGuard mode, and an empty string when no mode flag is set.
                string applicationRibbonTabId = string.Empty;

                if (this.appManager.IsRalmevikMode)
                {
                    applicationRibbonTabId = "ralmevikTab";
                }
                else if (this.appManager.IsStyleGuardMode || this.appManager.IsStyleGuardDevMode)
                {
                    applicationRibbonTabId = "styleGuardTab";
                }

                // The templates use {0} for the namespace, {1} for the tab id and {2} for the
                // context menus. A literal brace in a template would break string.Format, which is
                // why the interpolated Outlook templates write these slots as {{0}}.
                customUI = this.GetAppRibbonXML(ribbonID, majorVersion);
                customUI = string.Format(customUI, nameSpace, applicationRibbonTabId, contextMenuXML);

            }
            catch (Exception e)
            {
                logger.Error("Ribbon.GetCustomUI() ", e);
            }

            return customUI;
        }

        /// <summary>
        /// Word and PowerPoint share one set of templates, and the Outlook templates depend on the
        /// ribbon id. Any other host gets an empty string and so no custom UI.
        /// </summary>
        private string GetAppRibbonXML(string ribbonID, int majorVersion)
        {
            string ribbonXML = string.Empty;

            if (this.appManager.IsWordApplication || this.appManager.IsPowerPointApplication)
            {
                ribbonXML = this.GetWordAppRibbonXML();
            }
            else if (this.appManager.IsOutlookApplication)
            {
                ribbonXML = this.GetOutlookAppRibbonXML(ribbonID, majorVersion);
            }

            return ribbonXML;
        }

        /// <summary>
        /// Picks one of three templates by mode. The control attributes name callbacks in this
        /// class by name, so renaming one of those methods requires changing the XML as well.
        /// </summary>
        private string GetWordAppRibbonXML()
        {
            if (this.appManager.IsStyleGuardMode || this.appManager.IsStyleGuardDevMode)
            {
                return @"<?xml version='1.0' encoding='UTF-8'?>
                <customUI xmlns='{0}' onLoad='Ribbon_Load'>
                    <ribbon>
                        <tabs>
                            <tab id='{1}' getLabel='GetLongSystemLabel' tag='styleGuardTab'>
                                <group id='styleGuardGroup' getLabel=""GetButtonLabel"">
                                    <toggleButton id=""enableStyleGuardButton"" getDescription=""GetToggleButtonSuperTooltip"" getLabel=""GetButtonLabel"" getPressed=""GetEnableStyleGuardButtonState"" getImage=""GetButtonImages"" tag='enableStyleGuardButton' size=""large"" onAction=""OnSGEnableStyleGuardButtonClick"" />
                                </group>
                                <group id='proofingGroup' getLabel=""GetButtonLabel"">
                                    <toggleButton id=""autoScanButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getPressed=""GetAutoScanButtonState"" getImage=""GetButtonImages"" tag='autoScanButton' size=""large"" onAction=""OnSGAutoScanButtonClick"" />
                                    <button id=""fullScanButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='fullScanButton' size=""large"" onAction=""OnSGFullScanButtonClick"" />
                                    <button id=""removeUnderlinesButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='removeUnderlinesButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                    <button id=""optionsButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='optionsButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                    <toggleButton id=""descriptionButton"" getDescription=""GetToggleButtonSuperTooltip"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getPressed=""GetDescriptionButtonState"" getImage=""GetButtonImages"" tag='descriptionButton' size=""large"" onAction=""OnDescriptionButtonClick"" />
                                </group>
                                <group id='styleGuardManagerGroup' getLabel=""GetButtonLabel"">
                                        <button id=""entriesButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='entriesButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                        <button id=""dictionariesButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='dictionariesButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                        <button id=""statisticsButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='statisticsButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                        <button id=""licenseButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='licenseButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                </group>
                                <group id='accountGroup' getLabel=""GetButtonLabel"">
                                    <button id='signInButton' getLabel=""GetSignInButtonLabel"" getEnabled=""SetSGButtonStateBasedOnStyleGuardStatus"" getImage=""GetButtonImages"" tag='signInButton' size='large' onAction='OnSGRibbonButtonClick' />
                                </group>
                                <group id='helpGroup' getLabel=""GetButtonLabel"">
                                    <button id=""helpButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnStyleGuardStatus"" getImage=""GetButtonImages"" tag='helpButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                    <button id=""aboutButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnStyleGuardStatus"" getImage=""GetButtonImages"" tag='aboutButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                </group>
                            </tab>
                        </tabs>
                    </ribbon>
                    {2}
                </customUI>";
            }

            // Same proofing, manager and help controls as the StyleGuard layout, plus a group
            // holding the dynamic menu filled by GetMenuItems, and without the account group.
            if (this.appManager.IsRalmevikMode)
            {
                return @"<?xml version='1.0' encoding='UTF-8'?>
                <customUI xmlns='{0}' onLoad='Ribbon_Load'>
                    <ribbon>
                        <tabs>
                            <tab id='{1}' getLabel='GetLongSystemLabel' tag='styleGuardTab'>
                                <group id='ralmevikConnectionGroup' getLabel=""GetButtonLabel"">
                                    <dynamicMenu id='ralmevikTabMenu' getLabel='GetShortSystemLabel' getScreentip='GetShortSystemLabel' getImage='GetIcon' size='large' getContent='GetMenuItems' invalidateContentOnDrop='true'></dynamicMenu>
                                </group>
                                <group id='styleGuardGroup' getLabel=""GetButtonLabel"">
                                    <toggleButton id=""enableStyleGuardButton"" getDescription=""GetToggleButtonSuperTooltip"" getLabel=""GetButtonLabel"" getPressed=""GetEnableStyleGuardButtonState"" getImage=""GetButtonImages"" tag='enableStyleGuardButton' size=""large"" onAction=""OnSGEnableStyleGuardButtonClick"" />
                                </group>
                                <group id='proofingGroup' getLabel=""GetButtonLabel"">
                                    <toggleButton id=""autoScanButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getPressed=""GetAutoScanButtonState"" getImage=""GetButtonImages"" tag='autoScanButton' size=""large"" onAction=""OnSGAutoScanButtonClick"" />
                                    <button id=""fullScanButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='fullScanButton' size=""large"" onAction=""OnSGFullScanButtonClick"" />
                                    <button id=""removeUnderlinesButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='removeUnderlinesButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                    <button id=""optionsButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='optionsButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                    <toggleButton id=""descriptionButton"" getDescription=""GetToggleButtonSuperTooltip"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getPressed=""GetDescriptionButtonState"" getImage=""GetButtonImages"" tag='descriptionButton' size=""large"" onAction=""OnDescriptionButtonClick"" />
                                </group>
                                <group id='styleGuardManagerGroup' getLabel=""GetButtonLabel"">
                                        <button id=""entriesButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='entriesButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                        <button id=""dictionariesButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='dictionariesButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                        <button id=""statisticsButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='statisticsButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                        <button id=""licenseButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='licenseButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                </group>
                                <group id='helpGroup' getLabel=""GetButtonLabel"">
                                    <button id=""helpButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnStyleGuardStatus"" getImage=""GetButtonImages"" tag='helpButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                    <button id=""aboutButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnStyleGuardStatus"" getImage=""GetButtonImages"" tag='aboutButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                </group>
                            </tab>
                        </tabs>
                    </ribbon>
                    {2}
                </customUI>";
            }

            // Used when no mode flag is set. It holds dynamic menus only: one on the custom tab,
            // one before the built-in GroupEditor on Home and one before GroupProofing on Review.
            // Since invalidateContentOnDrop is true, each menu asks GetMenuItems for its content
            // every time it is dropped.
            return @"<?xml version='1.0' encoding='UTF-8'?>
                    <customUI xmlns='{0}' onLoad='Ribbon_Load'>
                        <ribbon>
                            <tabs>
                                <tab id='{1}' getLabel='GetShortSystemLabel' tag='ralmevikTab'>
                                    <group id='ralmevikTabGroup' getLabel='GetLongSystemLabel'>
                                        <dynamicMenu id='ralmevikTabMenu' getLabel='GetShortSystemLabel' getScreentip='GetShortSystemLabel' getImage='GetIcon' size='large' getContent='GetMenuItems' invalidateContentOnDrop='true'></dynamicMenu>
                                    </group>
                                </tab>
                                <tab idMso='TabHome'>
                                      <group insertBeforeMso='GroupEditor' id='tabHomeGroup' getLabel='GetLongSystemLabel'>
                                          <dynamicMenu id='tabHomeMenu' getLabel='GetShortSystemLabel' getScreentip='GetShortSystemLabel' getImage='GetIcon' size='large' getContent='GetMenuItems' invalidateContentOnDrop='true'></dynamicMenu>
                                       </group>
                                 </tab>
                                <tab idMso='TabReviewWord'>
                                    <group insertBeforeMso='GroupProofing' id='tabReviewGroup' getLabel='GetLongSystemLabel'>
                                        <dynamicMenu id='tabReviewMenu' getLabel='GetShortSystemLabel' getScreentip='GetShortSystemLabel' getImage='GetIcon' size='large' getContent='GetMenuItems' invalidateContentOnDrop='true'></dynamicMenu>
                                    </group>
                                </tab>
                            </tabs>
                        </ribbon>
                           {2}
                    </customUI>";
        }

        /// <summary>
        /// The enable tooltip is looked up in the language strings, with an English fallback. The
        /// description tooltip is fixed text, and every other control gets an empty description.
        /// </summary>
        public string GetToggleButtonSuperTooltip(IRibbonControl control)
        {
            if (control.Id == "enableStyleGuardButton")
            {
                return appManager.GetLanguageStringValue("clientDialog.enableTooltip") ?? "Enable or disable StyleGuard Pro.";
            }
            else if (control.Id == "descriptionButton")
            {
                return "Enable or disable Description Pane.";
            }

            return string.Empty;
        }

        /// <summary>
        /// getEnabled for buttons that need a session. It is true only while the add-in is on and
        /// the user is authenticated, which means the token session when that is enabled and the
        /// legacy flag otherwise.
        /// </summary>
        public bool SetSGButtonStateBasedOnLogin(IRibbonControl control)
        {
            return IsAddinEnabled && IsUserAuthenticated;
        }
        /// <summary>
        /// Same condition as SetSGButtonStateBasedOnLogin, bound to the manager group buttons.
        /// </summary>
        public bool SetManagerButtonStateBasedOnLogin(IRibbonControl control)
        {
            return IsAddinEnabled && IsUserAuthenticated;
        }
        /// <summary>
        /// Used for sign-in, help and about. These need only the add-in to be on, so sign-in stays
        /// clickable for a user who is not yet logged in.
        /// </summary>
        public bool SetSGButtonStateBasedOnStyleGuardStatus(IRibbonControl control)
        {
            return IsAddinEnabled;
        }

        /// <summary>
        /// Maps Outlook's ribbon id to the built-in tab that receives the menu. An unlisted id
        /// leaves nodeTabIdMso empty, so the method returns an empty string and that window gets no
        /// custom UI. Sharing windows get the tab but never the extra Review-tab copy.
        /// </summary>
        private string GetOutlookAppRibbonXML(string ribbonID, int majorVersion)
        {
            string outlookRibbonXML = string.Empty;
            string tabReview = string.Empty;
            string nodeTabIdMso = string.Empty;
            bool displayReviewTab = false;

            switch (ribbonID)
            {
                case "Microsoft.Outlook.Explorer":
                    nodeTabIdMso = "TabExplorer";
                    displayReviewTab = true;
                    break;

                case "Microsoft.Outlook.Mail.Read":
                    nodeTabIdMso = "TabReadMessage";
                    displayReviewTab = true;
                    break;

                case "Microsoft.Outlook.Mail.Compose":
                    nodeTabIdMso = "TabNewMailMessage";
                    displayReviewTab = true;
                    break;

                case "Microsoft.Outlook.MeetingRequest.Read":
                case "Microsoft.Outlook.MeetingRequest.Send":
                    nodeTabIdMso = "TabNewMailMessage";
                    displayReviewTab = true;
                    break;

                case "Microsoft.Outlook.Appointment":
                    nodeTabIdMso = "TabAppointment";
                    displayReviewTab = true;
                    break;

                case "Microsoft.Outlook.Contact":
                    nodeTabIdMso = "TabContact";
                    displayReviewTab = true;
                    break;

                case "Microsoft.Outlook.Journal":
                    nodeTabIdMso = "TabJournal";
                    displayReviewTab = true;
                    break;

                case "Microsoft.Outlook.Task":
                    nodeTabIdMso = "TabTask";
                    displayReviewTab = true;
                    break;

                case "Microsoft.Outlook.DistributionList":
                    nodeTabIdMso = "TabDistributionList";
                    displayReviewTab = true;
                    break;

                case "Microsoft.Outlook.Post.Read":
                case "Microsoft.Outlook.Post.Compose":
                case "Microsoft.Outlook.Response.Compose":
                case "Microsoft.Outlook.Report":
                case "Microsoft.Outlook.Resend":
                case "Microsoft.Outlook.Response.Read":
                case "Microsoft.Outlook.Response.CounterPropose":
                case "Microsoft.Outlook.RSS":
                    nodeTabIdMso = "TabNewMailMessage";
                    displayReviewTab = true;
                    break;

                case "Microsoft.Outlook.Sharing.Read":
                case "Microsoft.Outlook.Sharing.Compose":
                    nodeTabIdMso = "TabNewMailMessage";
                    break;
            }

            // The extra Review-tab menu is added only for major version 14, and only the Ralmevik
            // layout reads tabReview. For example, Mail.Compose on version 14 gets menus on
            // TabNewMailMessage and TabReviewWord, while on version 16 it gets only
            // TabNewMailMessage.
            if (displayReviewTab == true && majorVersion == 14)
            {
                tabReview = "TabReviewWord";
            }

            if (!string.IsNullOrEmpty(nodeTabIdMso))
            {
                // The Ralmevik layout uses fixed ids prefixed TS4OE and ignores {1}. The second
                // tab block is spliced in only when tabReview is set.
                if (appManager.IsRalmevikMode)
                {
                    return $@"<?xml version='1.0' encoding='UTF-8'?><customUI xmlns='{{0}}' onLoad='Ribbon_Load'><ribbon startFromScratch='false'><tabs><tab id='TS4OE.Tab' getLabel='GetShortSystemLabel' tag='ralmevikTab'><group id='TS4OE.RalmevikTabGroup' getLabel='GetLongSystemLabel'><dynamicMenu id='TS4OE.RalmevikTabMenu' getLabel='GetShortSystemLabel' getScreentip='GetShortSystemLabel' getImage='GetIcon' size='large' getContent='GetMenuItems' invalidateContentOnDrop='true'></dynamicMenu></group></tab><tab idMso=""{nodeTabIdMso}""><group insertBeforeMso='GroupProofing' id='TS4OE.MsTabGroup1' getLabel='GetLongSystemLabel'><dynamicMenu id='TS4OE.MsTabMenu1' getLabel='GetShortSystemLabel' getScreentip='GetShortSystemLabel' getImage='GetIcon' size='large' getContent='GetMenuItems' invalidateContentOnDrop='true'></dynamicMenu></group></tab>" +
                            (string.IsNullOrEmpty(tabReview) ? string.Empty : $@"<tab idMso=""{tabReview}""><group insertBeforeMso='GroupProofing' id='TS4OE.MsTabGroup2' getLabel='GetLongSystemLabel'><dynamicMenu id='TS4OE.MsTabMenu2' getLabel='GetShortSystemLabel' getScreentip='GetShortSystemLabel' getImage='GetIcon' size='large' getContent='GetMenuItems' invalidateContentOnDrop='true'></dynamicMenu></group></tab>") +
                            $"</tabs></ribbon>{{2}}</customUI>";
                }
                else
                {
                    // The other layout is the full button tab. It uses nodeTabIdMso only to decide
                    // whether the window gets any UI at all, and it binds getVisible to
                    // IsStyleGuardTabVisible.
                    return $@"<?xml version='1.0' encoding='UTF-8'?>
                    <customUI xmlns='{{0}}' onLoad='Ribbon_Load'>
                        <ribbon>
                            <tabs>
                                <tab id='{{1}}' getVisible='IsStyleGuardTabVisible' getLabel='GetLongSystemLabel' tag='styleGuardTab'>
                                    <group id='styleGuardGroup' getLabel=""GetButtonLabel"">
                                        <toggleButton id=""enableStyleGuardButton"" getDescription=""GetToggleButtonSuperTooltip"" getLabel=""GetButtonLabel"" getPressed=""GetEnableStyleGuardButtonState"" getImage=""GetButtonImages"" tag='enableStyleGuardButton' size=""large"" onAction=""OnSGEnableStyleGuardButtonClick"" />
                                    </group>
                                    <group id='proofingGroup' getLabel=""GetButtonLabel"">
                                        <toggleButton id=""autoScanButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getPressed=""GetAutoScanButtonState"" getImage=""GetButtonImages"" tag='autoScanButton' size=""large"" onAction=""OnSGAutoScanButtonClick"" />
                                        <button id=""fullScanButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='fullScanButton' size=""large"" onAction=""OnSGFullScanButtonClick"" />
                                        <button id=""removeUnderlinesButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='removeUnderlinesButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                        <button id=""optionsButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='optionsButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                        <toggleButton id=""descriptionButton"" getDescription=""GetToggleButtonSuperTooltip"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnLogin"" getPressed=""GetDescriptionButtonState"" getImage=""GetButtonImages"" tag='descriptionButton' size=""large"" onAction=""OnDescriptionButtonClick"" />
                                    </group>
                                    <group id='styleGuardManagerGroup' getLabel=""GetButtonLabel"">
                                          <button id=""entriesButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='entriesButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                          <button id=""dictionariesButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='dictionariesButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                          <button id=""statisticsButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='statisticsButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                          <button id=""licenseButton"" getLabel=""GetButtonLabel"" getEnabled=""SetManagerButtonStateBasedOnLogin"" getImage=""GetButtonImages"" tag='licenseButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                    </group>
                                    <group id='accountGroup' getLabel=""GetButtonLabel"">
                                        <button id='signInButton' getLabel=""GetSignInButtonLabel"" getEnabled=""SetSGButtonStateBasedOnStyleGuardStatus"" getImage=""GetButtonImages"" tag='signInButton' size='large' onAction='OnSGRibbonButtonClick' />
                                    </group>
                                    <group id='helpGroup' getLabel=""GetButtonLabel"">
                                        <button id=""helpButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnStyleGuardStatus"" getImage=""GetButtonImages"" tag='helpButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                        <button id=""aboutButton"" getLabel=""GetButtonLabel"" getEnabled=""SetSGButtonStateBasedOnStyleGuardStatus"" getImage=""GetButtonImages"" tag='aboutButton' size=""large"" onAction=""OnSGRibbonButtonClick"" />
                                    </group>
                                </tab>
                            </tabs>
                        </ribbon>
                        {{2}}
                    </customUI>";
                }
            }

            return outlookRibbonXML;
        }

        /// <summary>
        /// PowerPoint gets three text and shape context menus, and every other host that reaches
        /// this method gets the long Word list below. Each id becomes one contextMenu entry in
        /// BuildContextMenuXML.
        /// </summary>
        private string GetContextMenuXML()
        {
            if (this.appManager.IsPowerPointApplication)
            {
                return this.BuildContextMenuXML(new List<string> { "ContextMenuTextEdit", "ContextMenuTextEditTable", "ContextMenuShape" });
            }

            List<string> contextMenuIdMsoList = new List<string>
            {
                "ContextMenuDropCap",
                "ContextMenuEndnote",
                "ContextMenuField",
                "ContextMenuFieldDisplay",
                "ContextMenuFieldDisplayListNumbers",
                "ContextMenuFieldForm",
                "ContextMenuFootnote",
                "ContextMenuFrame",
                "ContextMenuHeading",
                "ContextMenuHeadingLinked",
                "ContextMenuScriptAnchor",
                "ContextMenuList",
                "ContextMenuInlinePicture",
                "ContextMenuTable",
                "ContextMenuTableCell",
                "ContextMenuHeadingTable",
                "ContextMenuListTable",
                "ContextMenuPictureTable",
                "ContextMenuTextTable",
                "ContextMenuTableWhole",
                "ContextMenuTableWholeLinked",
                "ContextMenuText",
                "ContextMenuOfficePreviewHandlerWord",
                "ContextMenuTextLinked",
                "ContextMenuRichTextFont",
                "ContextMenuRichTextFontParagraph",
                "ContextMenuSpell",
                "ContextMenuGrammar",
                "ContextMenuGrammarReading",
                "ContextMenuRevision",
                "ContextMenuFramesetBorder",
                "ContextMenuHyperlink",
                "ContextMenuFieldAutoSignatureList",
                "ContextMenuFieldAutoTextList",
                "ContextMenuNavigationPane",
                "ContextMenuDrawnObject",
                "ContextMenuCurve",
                "ContextMenuCurveNode",
                "ContextMenuCurveSegment",
                "ContextMenuFloatingPicture",
                "ContextMenuCanvasClassic",
                "ContextMenuOleObject",
                "ContextMenuActiveXControl",
                "ContextMenuTextEffect",
                "ContextMenuComment",
                "ContextMenuOrganizationChart",
                "ContextMenuDiagram",
                "ContextMenuConnectorClassic",
                "ContextMenuAddressBlock",
                "ContextMenuGreetingLine",
                "ContextMenuInlineActiveXControl",
                "ContextMenuDocumentStructureNode",
                "ContextMenuXmlError",
                "ContextMenuCoAuthoringState",
                "ContextMenuInkComment",
                "ContextMenuInlineBusinessCard",
                "ContextMenuEquation",
                "ContextMenuHeaderArea",
                "ContextMenuFooterArea",
                "ContextMenuReadOnlyMailText",
                "ContextMenuReadOnlyMailTable",
                "ContextMenuReadOnlyMailTableCell",
                "ContextMenuReadOnlyMailListTable",
                "ContextMenuReadOnlyMailPictureTable",
                "ContextMenuReadOnlyMailTextTable",
                "ContextMenuReadOnlyMailTableWhole",
                "ContextMenuReadOnlyMailList",
                "ContextMenuReadOnlyMailHyperlink",
                "ContextMenuLockedReadingMode",
                "ContextMenuPageNumberingOptions",
                "ContextMenuConflicts"
            };
            return this.BuildContextMenuXML(contextMenuIdMsoList);
        }

        /// <summary>
        /// Emits one contextMenu per built-in menu id, each holding a dynamicMenu inserted before
        /// the built-in Cut item. Control ids must be unique across the whole customUI document, so
        /// the menu id is appended to the prefix; for example, ContextMenuText yields
        /// pelrilorContextMenu.ContextMenuText.
        /// </summary>
        private string BuildContextMenuXML(List<string> contextMenuIdMsoList)
        {
            StringBuilder contextMenuXML = new StringBuilder();
            contextMenuXML.AppendLine("<contextMenus>");

            foreach (string contextMenuIdMso in contextMenuIdMsoList)
            {
                string contextMenuFormat = @"<contextMenu idMso='{0}'>
                                                <dynamicMenu id='pelrilorContextMenu.{1}' insertBeforeMso='{2}' tag='dynamicStyleGuardButton' getVisible='GetDynamicButtonVisibility' getLabel='GetButtonLabel' getScreentip='GetShortSystemLabel' getImage='GetIcon' getContent='GetMenuItems' invalidateContentOnDrop='true'></dynamicMenu>
                                             </contextMenu>";

                // The first two slots both receive the menu id. On each right-click,
                // GetDynamicButtonVisibility decides whether the entry shows and GetMenuItems
                // supplies its content.
                contextMenuXML.AppendFormat(contextMenuFormat, contextMenuIdMso, contextMenuIdMso, "Cut");
            }

            contextMenuXML.AppendLine("</contextMenus>");

            return contextMenuXML.ToString();
        }

        /// <summary>
        /// Office calls this once through the onLoad attribute. Storing the IRibbonUI in the static
        /// field is what lets the static invalidation helpers, and any other class, refresh
        /// controls later. It also resets the completed-item counter.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            Ribbon.itemCountCompleted = 0;

            this.ribbon = ribbonUI;
            Ribbon.ribbonUI = ribbonUI;
        }

        /// <summary>
        /// The managers are process-wide singletons, so the mode written here is seen by every
        /// other user of ApplicationManager. A token source is created up front so the first cancel
        /// has an object to act on.
        /// </summary>
        private void Init(ApplicationMode applicationMode)
        {
            // Initialize shared application manager
            this.appManager = ApplicationManager.GetInstance();
            this.appManagerPpt = ApplicationManagerPpt.GetInstance();

            // Initialize Ribbon specific values
            this.appManager.ApplicationMode = applicationMode;

            // Initialize Ralmevik service manager
            this.ralmevikService = RalmevikServiceManager.GetInstance();

            // Initialize StyleGuard temporary variables
            this.contextMenuFunctions = new ContextMenuFunctions();

            _fullScanCancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Applies log4net configuration from the given XML element.
        /// </summary>
        public void InitLogger(XmlElement loggerConfig)
        {
            log4net.Config.XmlConfigurator.Configure(loggerConfig);
        }

        /// <summary>
        /// The host application object is set first because InitLangaugeStrings follows it. Labels
        /// elsewhere use ?? fallbacks, so a lookup that returns null shows English text.
        /// </summary>
        public void SetAddInApplication(object thisAddInApplication)
        {
            this.appManager.ThisAddInApplication = thisAddInApplication;

            // Language file must be set on the application
            this.appManager.InitLangaugeStrings();
        }

        /// <summary>
        /// Upper-cases the first letter and lower-cases the rest, so a name returned as ABCD
        /// becomes Abcd. Controls tagged ralmevikTab keep the name unchanged on hosts before major
        /// version 15. The name must be non-empty, because First throws on an empty string.
        /// </summary>
        public string GetShortSystemLabel(IRibbonControl control)
        {
            string shortSystemName = this.appManager.GetShortSystemName();

            if (control.Tag == "ralmevikTab")
            {
                if (this.appManager.GetApplicationMajorVersion() >= 15)
                {
                    shortSystemName = shortSystemName.First().ToString().ToUpper() + shortSystemName.Substring(1).ToLower();
                }
            }
            else
            {
                shortSystemName = shortSystemName.First().ToString().ToUpper() + shortSystemName.Substring(1).ToLower();
            }

            return shortSystemName;
        }

        /// <summary>
        /// Dev mode takes precedence over the language string. Ralmevik mode uses a fixed resource
        /// string, and when no mode flag is set the manager's long name is used.
        /// </summary>
        public string GetLongSystemLabel(IRibbonControl control)
        {
            if (this.appManager.IsStyleGuardMode || this.appManager.IsStyleGuardDevMode)
            {
                return this.appManager.IsStyleGuardDevMode ? "StyleGuard Dev" : (this.appManager.GetLanguageStringValue("general.longSystemName") ?? StringResource.PELRILOR_SYSTEM_EXT_NAME);
            }
            else if (this.appManager.IsRalmevikMode)
            {
                return StringResource.RALMEVIK_WORD_EXT_NAME;
            }

            return this.appManager.GetLongSystemName();
        }

        /// <summary>
        /// Every dynamic menu uses the single system icon from the manager.
        /// </summary>
        public Bitmap GetIcon(IRibbonControl control)
        {
            return this.appManager.GetSystemIcon();
        }

        /// <summary>
        /// Runs on each right-click for every context menu that carries the dynamic menu, and so
        /// decides whether the add-in entry appears. Word is checked by the underline colour of the
        /// selection. PowerPoint is checked first by overlap with a stored finding and then by
        /// underline colour. Any exception hides the entry.
        /// </summary>
        public bool GetDynamicButtonVisibility(IRibbonControl control)
        {
            try
            {
                // An editor object that is neither a Word document nor a PowerPoint presentation
                // falls through to false.
                object editorObj = this.appManager.GetEditorObject(null);

                if (editorObj is Microsoft.Office.Interop.Word.Document document)
                {
                    Microsoft.Office.Interop.Word.Font? font = null;
                    Microsoft.Office.Interop.Word.Paragraphs paragraphs = document.Paragraphs;
                    Microsoft.Office.Interop.Word.Selection selection = document.Application.Selection;
                    if (selection != null && selection.Range.Text != null)
                    {
                        Microsoft.Office.Interop.Word.Range range = selection.Range;

                        // When the selection is non-empty and is either all whitespace or contains
                        // no letters, its font is checked as a whole first; a matching underline
                        // colour shows the entry without looking at single words.
                        if (!string.IsNullOrEmpty(selection.Range.Text) &&
                            (selection.Range.Text.All(char.IsWhiteSpace) ||
                             !range.Text.Any(char.IsLetter)))
                        {
                            font = range.Font;
                            // Shows the entry only for a user signed in under the legacy flag, and
                            // only when the text is underlined in one of the four mark colours,
                            // each built with appManager.RGB and compared to UnderlineColor.
                            if (PelrilorSettingsUtils.isUserLoggedIn &&
                                font?.Underline != Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineNone &&
                                (font?.UnderlineColor == (Microsoft.Office.Interop.Word.WdColor)appManager.RGB(239, 0, 24) ||    //red
                                font?.UnderlineColor == (Microsoft.Office.Interop.Word.WdColor)appManager.RGB(0, 128, 0) ||      //green
                                font?.UnderlineColor == (Microsoft.Office.Interop.Word.WdColor)appManager.RGB(128, 0, 128) ||    //purple
                                font?.UnderlineColor == (Microsoft.Office.Interop.Word.WdColor)appManager.RGB(244, 162, 41)))    //amber
                            {
                                return true;
                            }
                        }

                        // Otherwise each word of the selection is checked in turn, and the first
                        // word that carries a mark colour is enough to show the entry.
                        foreach (Microsoft.Office.Interop.Word.Range wordRange in range.Words)
                        {
                            font = wordRange.Font;
                            if (PelrilorSettingsUtils.isUserLoggedIn &&
                                font?.Underline != Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineNone &&
                                (font?.UnderlineColor == (Microsoft.Office.Interop.Word.WdColor)appManager.RGB(239, 0, 24) ||
                                 font?.UnderlineColor == (Microsoft.Office.Interop.Word.WdColor)appManager.RGB(0, 128, 0) ||
                                 font?.UnderlineColor == (Microsoft.Office.Interop.Word.WdColor)appManager.RGB(128, 0, 128) ||
                                 font?.UnderlineColor == (Microsoft.Office.Interop.Word.WdColor)appManager.RGB(244, 162, 41)))
                            {
                                return true;
                            }
                        }
                    }
                }
                else if (editorObj is Microsoft.Office.Interop.PowerPoint.Presentation pptPresentation)
                {
                    // In PowerPoint nothing shows for a signed-out user, when there is no text
                    // selection, or when the selection has no TextRange2.
                    if (!PelrilorSettingsUtils.isUserLoggedIn)
                        return false;

                    Microsoft.Office.Interop.PowerPoint.Selection? pptSelection =
                        pptPresentation.Application?.ActiveWindow?.Selection;

                    if (pptSelection == null)
                        return false;

                    if (pptSelection.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionText)
                        return false;

                    Microsoft.Office.Core.TextRange2? pptRange = pptSelection.TextRange2;
                    if (pptRange == null)
                        return false;

                    // The selection is reduced to a paragraph index across the presentation plus a
                    // character span, so it can be compared with the stored findings.
                    int selPara = appManagerPpt.GetGlobalParagraphIndexFromSelection_PPT(pptSelection);
                    int selStart = pptRange.Start;
                    int selEnd = pptRange.Start + pptRange.Length;

                    // A finding matches when it is in the same paragraph (occurance.e) and its
                    // span touches the selection, ends included. Example: a finding at Start 10
                    // with Length 5 covers 10 to 15. A caret at 12 gives selStart = selEnd = 12,
                    // and since 10 <= 12 and 15 >= 12 it matches; a caret at 16 does not.
                    ReConstructedApiResponse? item =
                        HandleMultipleInstances.GetGlobalApiResponseFromDictionary()
                            .FirstOrDefault(i =>
                                i.PPRange != null &&
                                i.occurance.e == selPara &&
                                i.PPRange.Start <= selEnd &&
                                !(i.PPRange.Start + i.PPRange.Length < selStart));

                    // A matching finding is selected on the slide and stored in the static
                    // ContextMenuFunctions fields that the menu actions later read. A failed
                    // Select is ignored, so the entry still shows.
                    if (item != null)
                    {
                        try { item.PPRange!.Select(); } catch { }

                        ContextMenuFunctions.responseItem = item;
                        ContextMenuFunctions.ppRange = item.PPRange;
                        return true;
                    }

                    // With no stored finding, each word's underline colour is compared as an
                    // integer RGB value built by ColorToRgb.
                    foreach (Microsoft.Office.Core.TextRange2 wordRange in pptRange.get_Words(-1, -1))
                    {
                        Microsoft.Office.Core.Font2 font = wordRange.Font;
                        if (font.UnderlineStyle == Microsoft.Office.Core.MsoTextUnderlineType.msoNoUnderline)
                            continue;

                        int? underlineColor = font.UnderlineColor.RGB;
                        if (underlineColor == null)
                            continue;

                        if (underlineColor == ColorToRgb(Color.FromArgb(239, 0, 24)) ||
                            underlineColor == ColorToRgb(Color.FromArgb(0, 128, 0)) ||
                            underlineColor == ColorToRgb(Color.FromArgb(128, 0, 128)) ||
                            underlineColor == ColorToRgb(Color.FromArgb(244, 162, 41)))
                            return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", ex);
                return false;
            }
        }
        /// <summary>
        /// getVisible callback of the Outlook tab; it returns true in every case.
        /// </summary>
        public bool IsStyleGuardTabVisible(IRibbonControl control)
        {
            return true;
        }

        /// <summary>
        /// Packs a colour into Office's integer layout, with red in the low byte and blue in the
        /// high byte. Example: (239, 0, 24) gives 24 &lt;&lt; 16 | 0 &lt;&lt; 8 | 239 = 1572864 +
        /// 239 = 1573103.
        /// </summary>
        private int ColorToRgb(Color color)
        {
            return color.B << 16 | color.G << 8 | color.R;
        }

        /// <summary>
        /// getContent callback for every dynamic menu, returning menu XML. When the builder returns
        /// null, as it does when the Ralmevik connection item fires directly, an empty string is
        /// returned.
        /// </summary>
        public string GetMenuItems(IRibbonControl control)
        {
            try
            {
                if (this.appManager.IsRalmevikMode)
                {
                    this.pelrilorMenuXML = this.GetRalmevikMenuItems(control);
                }
                else
                {
                    this.pelrilorMenuXML = this.GetStyleGuardMenuItems(control);
                }
            }
            catch (Exception e)
            {
                logger.Error("Ribbon.GetMenuItems()", e);
            }

            // If building throws, the field still holds the previous menu's XML, and that XML is
            // returned again.
            return this.pelrilorMenuXML?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Retrieves Ralmevik menu items for the current Ribbon control.
        /// </summary>
        public StringBuilder GetRalmevikMenuItems(IRibbonControl control)
        {
            // Renders the service's items as buttons that carry the item tag and route clicks to
            // OnRalmevikMenuClick. Separators get ids built from the item index so each stays
            // unique, and an empty list yields an empty builder and so an empty menu string.
            var menuBuilder = new StringBuilder();

            // The menu is built on every drop; the service returns its cached items once loaded.
            {
                var menuItems = this.ralmevikService.GetMenuItems();

                // If the connection item is the only menu item,
                // it is triggered directly instead of showing the menu.
                if ((menuItems.Count == 1) && menuItems[0].Title == "Connection…")
                {
                    // Returning null makes GetMenuItems return an empty string, so no menu is
                    // shown and the connection action runs instead.
                    strControlTagValue = menuItems[0].Tag;
                    this.ralmevikService.RalmevikMenuClicked(menuItems[0].Tag);
                    return null;
                }

                if (menuItems != null && menuItems.Any())
                {
                    menuBuilder.AppendLine("<menu xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\" >");

                    string buttonFormat = @"<button id=""{0}"" tag=""{1}"" label=""{2}"" onAction=""OnRalmevikMenuClick"" />";

                    foreach (var menuItem in menuItems)
                    {
                        // Render separator
                        if (menuItem.IsSeparator)
                        {
                            menuBuilder.AppendFormat(@"<menuSeparator id=""MenuSeparator_{0}"" />", menuItem.Index.ToString());
                            continue;
                        }

                        menuBuilder.AppendFormat(buttonFormat, menuItem.Id, menuItem.Tag, menuItem.Title);
                    }

                    menuBuilder.Append("</menu>");
                }
            }

            return menuBuilder;
        }

        /// <summary>
        /// Builds the right-click menu. Suggestion buttons from ContextMenuFunctions come first,
        /// then fixed entries split by separators: add to dictionary, ignore, ignore all, manager,
        /// options, sign out, help and about. The fixed entries have static ids and tags that
        /// OnStyleGuardMenuClick, GetButtonLabel and GetButtonImages match on.
        /// </summary>
        public StringBuilder GetStyleGuardMenuItems(IRibbonControl control)
        {
            // Delimiter that joins the parts of each suggestion button's tag.
            // OnStyleGuardMenuClick splits on the same character, so the two must stay identical,
            // and suggestion text containing it would be cut short.
            char replaceDelimiter = '紂';
            StringBuilder contextMenuXML = new StringBuilder();
            contextMenuXML.AppendLine(@"<menu xmlns=""http://schemas.microsoft.com/office/2009/07/customui"" >");

            string buttonSuggestionFormat = @"<button id=""SGButtonSuggestion{0}"" tag=""{1}{2}{3}"" label=""{4}"" onAction=""OnContextMenuClick"" />";
            // ShowSuggestionsInContextMenu fills the {0} to {4} slots of the suggestion format,
            // and its return value is used as the builder from here on.
            contextMenuXML = this.contextMenuFunctions.ShowSuggestionsInContextMenu(contextMenuXML, buttonSuggestionFormat, replaceDelimiter);

            contextMenuXML.Append("<menuSeparator id=\"MenuSeparator_AfterDescription2\"/>");

            string addToDictFormat = @"<button id=""SGButtonAddToDict"" tag=""AddToDict"" getImage=""GetButtonImages"" getLabel=""GetButtonLabel"" onAction=""OnContextMenuClick"" />";
            // AppendFormat with no arguments appends the text unchanged, which works only because
            // these strings contain no braces.
            contextMenuXML.AppendFormat(addToDictFormat);

            string ignoreFormat = @"<button id=""SGButtonIgnore"" tag=""Ignore"" getLabel=""GetButtonLabel"" onAction=""OnContextMenuClick"" />";
            contextMenuXML.AppendFormat(ignoreFormat);

            string ignoreAllFormat = @"<button id=""SGButtonIgnoreAll"" tag=""IgnoreAll"" getLabel=""GetButtonLabel"" onAction=""OnContextMenuClick"" />";
            contextMenuXML.AppendFormat(ignoreAllFormat);

            contextMenuXML.Append("<menuSeparator id=\"MenuSeparator_AfterIgnoreAll\"/>");

            string sgManagerFormat = @"<button id=""SGButtonSGManager"" getImage=""GetButtonImages"" tag=""StyleGuardManager"" getLabel=""GetButtonLabel"" onAction=""OnContextMenuClick"" />";
            contextMenuXML.AppendFormat(sgManagerFormat);

            contextMenuXML.Append("<menuSeparator id=\"MenuSeparator_AfterSGManager\"/>");

            string optionsFormat = @"<button id=""SGButtonOptions"" getImage=""GetButtonImages"" tag=""Options"" getLabel=""GetButtonLabel"" onAction=""OnContextMenuClick"" />";
            contextMenuXML.AppendFormat(optionsFormat);

            contextMenuXML.Append("<menuSeparator id=\"MenuSeparator_AfterOptions\"/>");

            string logoutFormat = @"<button id=""SGButtonSignout"" getImage=""GetButtonImages"" tag=""Signout"" getLabel=""GetButtonLabel"" onAction=""OnContextMenuClick"" />";
            contextMenuXML.AppendFormat(logoutFormat);

            contextMenuXML.Append("<menuSeparator id=\"MenuSeparator_AfterSignout\"/>");

            string helpFormat = @"<button id=""SGButtonHelp"" getImage=""GetButtonImages"" tag=""Help"" getLabel=""GetButtonLabel"" onAction=""OnContextMenuClick"" />";
            contextMenuXML.AppendFormat(helpFormat);

            string aboutFormat = @"<button id=""SGButtonAbout"" getImage=""GetButtonImages"" tag=""About"" getLabel=""GetButtonLabel"" onAction=""OnContextMenuClick"" />";
            contextMenuXML.AppendFormat(aboutFormat);

            contextMenuXML.Append("</menu>");

            return contextMenuXML;
        }

        /// <summary>
        /// Points ContextMenuFunctions.range at the stored finding's Word range and opens the
        /// description pane on that finding. When no finding is stored, reading WordRange throws
        /// and the error is only logged.
        /// </summary>
        public void OnSeeMoreClick(IRibbonControl control)
        {
            try
            {
                if (control.Id == "seeMoreButton")
                {
                    ReConstructedApiResponse response = ContextMenuFunctions.responseItem;
                    object editorObject = this.appManager.GetEditorObject();
                    ContextMenuFunctions.range = response.WordRange;
                    OpenCustomTaskPaneEvent?.Invoke(editorObject, response);
                }
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
            }
        }

        /// <summary>
        /// Single onAction for the context-menu buttons. In Ralmevik mode the click goes to the
        /// service handler; otherwise it goes to OnStyleGuardMenuClick.
        /// </summary>
        public void OnContextMenuClick(IRibbonControl control)
        {
            if (this.appManager.IsRalmevikMode)
            {
                this.OnRalmevikMenuClick(control);
                return;
            }

            this.OnStyleGuardMenuClick(control);
        }

        /// <summary>
        /// Two if chains run one after the other. The first matches menu tags, and then group ids
        /// for controls whose tag matched nothing. The second matches ribbon button tags. Each
        /// localized label falls back to English when its language key is missing, and an unknown
        /// control gets an empty label.
        /// </summary>
        public string GetButtonLabel(IRibbonControl control)
        {
            string controlLabel = string.Empty;

            if (control.Tag == "dynamicStyleGuardButton")
            {
                controlLabel = this.appManager.IsRalmevikMode ? StringResource.RALMEVIK_WORD_EXT_NAME : (this.appManager.GetLanguageStringValue("general.longSystemName") ?? StringResource.PELRILOR_SYSTEM_EXT_NAME);
            }
            else if (control.Tag == "AddToDict")
            {
                controlLabel = this.appManager.GetLanguageStringValue("addDialog.title") ?? "Add to dictionary";
            }
            else if (control.Tag == "SeeMore")
            {
                controlLabel = this.appManager.GetLanguageStringValue("clientDialog.seeMore") ?? "See more";
            }
            else if (control.Tag == "Ignore")
            {
                controlLabel = this.appManager.GetLanguageStringValue("clientDialog.ignore") ?? "Ignore";
            }
            else if (control.Tag == "IgnoreAll")
            {
                controlLabel = this.appManager.GetLanguageStringValue("clientDialog.ignoreAll") ?? "Ignore All";
            }
            else if (control.Tag == "StyleGuardManager")
            {
                controlLabel = this.appManager.IsRalmevikMode ? "Ralmevik Manager..." : (this.appManager.GetLanguageStringValue("sidebarExtension.styleGuardManagerMenu") ?? "StyleGuard Manager...");
            }
            else if (control.Tag == "Options")
            {
                controlLabel = this.appManager.GetLanguageStringValue("sidebarExtension.proofingOptionsMenu") ?? "Options";
            }
            else if (control.Tag == "Signout")
            {
                // With a token session the label is the plain sign-out text. Under legacy login it
                // is the sign-out text followed by the first and last name and the email address
                // in angle brackets, but only when all three values are non-null; otherwise the
                // label stays empty.
                if (OfficeAuthSession.IsEnabled && OfficeAuthSession.HasAccessToken)
                {
                    controlLabel = this.appManager.GetLanguageStringValue("loginDialog.logOut") ?? "Sign out";
                }
                else if (PelrilorSettingsUtils.EmailAddress != null && PelrilorSettingsUtils.FirstName != null && PelrilorSettingsUtils.LastName != null)
                {
                    string name = PelrilorSettingsUtils.FirstName + " " + PelrilorSettingsUtils.LastName;
                    string emailId = PelrilorSettingsUtils.EmailAddress;
                    controlLabel = (this.appManager.GetLanguageStringValue("loginDialog.logOut") ?? "Sign out") +
                        " " + name + " <" + emailId + ">";
                }
            }
            else if (control.Tag == "Help")
            {
                controlLabel = this.appManager.GetLanguageStringValue("popupMenu.help") ?? "Help";
            }
            else if (control.Tag == "About")
            {
                controlLabel = this.appManager.GetLanguageStringValue("popupMenu.about") ?? "About";
            }
            else if (control.Id == "ralmevikConnectionGroup")
            {
                controlLabel = "Ralmevik Connection";
            }
            else if (control.Id == "styleGuardGroup")
            {
                controlLabel = this.appManager.IsRalmevikMode ? StringResource.RALMEVIK_WORD_EXT_NAME : (this.appManager.IsStyleGuardDevMode ? "StyleGuard Dev" : (this.appManager.GetLanguageStringValue("general.longSystemName") ?? "StyleGuard Pro"));
            }
            else if (control.Id == "proofingGroup")
            {
                controlLabel = this.appManager.GetLanguageStringValue("popupMenu.proofing") ?? "Proofing";
            }
            else if (control.Id == "viewGroup")
            {
                controlLabel = this.appManager.GetLanguageStringValue("sidebarExtension.view") ?? "View";
            }
            else if (control.Id == "styleGuardManagerGroup")
            {
                controlLabel = this.appManager.IsRalmevikMode ? "Ralmevik Manager..." :
                    (this.appManager.GetLanguageStringValue("sidebarExtension.pelrilorManagerMenu") ?? "StyleGuard Manager");
            }
            else if (control.Id == "accountGroup")
            {
                controlLabel = this.appManager.GetLanguageStringValue("sidebarExtension.account") ?? "Account";
            }
            else if (control.Id == "helpGroup")
            {
                controlLabel = this.appManager.GetLanguageStringValue("popupMenu.help") ?? "Help";
            }


            // The second chain runs even when the first one matched. Its ribbon tags never equal
            // the menu tags above, and groups carry no tag, so at most one chain assigns a label.
            if (control.Tag == "enableStyleGuardButton")
            {
                controlLabel = this.appManager.IsRalmevikMode ? "Enable TS4WE" : (this.appManager.GetLanguageStringValue("clientDialog.enable") ?? "Enable StyleGuard Pro");
            }
            else if (control.Tag == "btnConnection")
            {
                controlLabel = "Connection";
            }
            else if (control.Tag == "autoScanButton")
            {
                controlLabel = appManager.GetLanguageStringValue("clientDialog.enableAutoScan") ?? "Auto Scan";
            }
            else if (control.Tag == "fullScanButton")
            {
                controlLabel = appManager.GetLanguageStringValue("clientDialog.fullScan") ?? "Full Scan";
            }
            else if (control.Tag == "optionsButton")
            {
                controlLabel = appManager.GetLanguageStringValue("sidebarExtension.proofingOptionsMenu") ?? "Options";
            }
            else if (control.Tag == "removeUnderlinesButton")
            {
                controlLabel = appManager.GetLanguageStringValue("popupMenu.removeTags") ?? "Clear";
            }
            else if (control.Tag == "entriesButton")
            {
                controlLabel = appManager.GetLanguageStringValue("sidebarExtension.entries") ?? "Entries";
            }
            else if (control.Tag == "dictionariesButton")
            {
                controlLabel = appManager.GetLanguageStringValue("clientDialog.dictionaries") ?? "Dictionaries";
            }
            else if (control.Tag == "statisticsButton")
            {
                controlLabel = appManager.GetLanguageStringValue("clientDialog.statistics") ?? "Statistics";
            }
            else if (control.Tag == "licenseButton")
            {
                controlLabel = appManager.GetLanguageStringValue("licenseIssueDialog.title") ?? "License";
            }
            else if (control.Tag == "helpButton")
            {
                controlLabel = appManager.GetLanguageStringValue("popupMenu.help") ?? "Help";
            }
            else if (control.Tag == "aboutButton")
            {
                controlLabel = appManager.GetLanguageStringValue("popupMenu.about") ?? "About";
            }
            else if (control.Tag == "descriptionButton")
            {
                controlLabel = appManager.GetLanguageStringValue("clientDialog.sidePanel") ?? "Description Pane";
            }

            return controlLabel;
        }

        /// <summary>
        /// A signed-out user gets the log-in text. A signed-in user gets the log-out text, with the
        /// email address appended in parentheses only under legacy login and only when the address
        /// is not blank. Any other control id gets null.
        /// </summary>
        public string GetSignInButtonLabel(IRibbonControl control)
        {
            if (control.Id == "signInButton")
            {
                if (!IsUserAuthenticated)
                {
                    return this.appManager.GetLanguageStringValue("loginDialog.logIn") ?? "Log in";
                }

                string logout = this.appManager.GetLanguageStringValue("loginDialog.logOut") ?? "Log out";
                if (!OfficeAuthSession.IsEnabled && !string.IsNullOrWhiteSpace(PelrilorSettingsUtils.EmailAddress))
                {
                    return logout + " (" + PelrilorSettingsUtils.EmailAddress + ")";
                }

                return logout;
            }

            return null;
        }

        /// <summary>
        /// Ribbon buttons and context-menu entries that do the same thing share an image, for
        /// example optionsButton and Options. Most matches are by tag and the last three are by id.
        /// An unmatched control gets null and shows no image.
        /// </summary>
        public Image GetButtonImages(IRibbonControl control)
        {
            Image imageResource = null;

            if (control.Tag == "enableStyleGuardButton")
            {
                imageResource = ImageResource.StyleGuard64;
            }
            else if (control.Tag == "autoScanButton")
            {
                imageResource = ImageResource.AutoScan3;
            }
            else if (control.Tag == "optionsButton" || control.Tag == "Options")
            {
                imageResource = ImageResource.Options64;
            }
            else if (control.Tag == "removeUnderlinesButton")
            {
                imageResource = ImageResource.Clear2;
            }
            else if (control.Tag == "entriesButton")
            {
                imageResource = ImageResource.Entries;
            }
            else if (control.Tag == "dictionariesButton" || control.Tag == "AddToDict")
            {
                imageResource = ImageResource.Dictionaries64;
            }
            else if (control.Tag == "statisticsButton")
            {
                imageResource = ImageResource.Statistics64;
            }
            else if (control.Tag == "licenseButton")
            {
                imageResource = ImageResource.License64;
            }
            else if (control.Tag == "signInButton" || control.Tag == "Signout")
            {
                imageResource = ImageResource.User64;
            }
            else if (control.Tag == "helpButton" || control.Tag == "Help")
            {
                imageResource = ImageResource.Help64;
            }
            else if (control.Tag == "aboutButton" || control.Tag == "About")
            {
                imageResource = ImageResource.About64;
            }
            else if (control.Id == "seeMoreButton")
            {
                imageResource = ImageResource.Pane32;
            }
            else if (control.Id == "descriptionButton")
            {
                imageResource = ImageResource.Pane64;
            }
            else if (control.Id == "fullScanButton")
            {
                imageResource = ImageResource.FullScan64;
            }

            return imageResource;
        }

        /// <summary>
        /// Looks up an image in ImageResource by the icon name with displayType appended; a missing
        /// or non-image resource gives null.
        /// </summary>
        private Image GetObjectFromResources(string iconName)
        {
            var resource = new ResourceManager(typeof(ImageResource));
            return resource.GetObject(iconName + displayType) as Image;
        }

        /// <summary>
        /// onAction of the auto-scan toggle; Office passes the new pressed state. The option is
        /// written first so that GetAutoScanButtonState reflects it on the next invalidation.
        /// </summary>
        public async Task OnSGAutoScanButtonClick(IRibbonControl control, bool isPressed)
        {
            PelrilorSettingsUtils.SavedUserOptions.AutoScan = isPressed;
            Microsoft.Office.Interop.Word.Document doc = this.appManager.GetDocument();
            // Turning the toggle on starts the proofing timer, then runs a full scan at once when
            // a Word document is open.
            if (isPressed)
            {
               
                ProofingService.StartTimer();

                if (doc != null)
                {
                    RefreshAutoScanButtonEvent?.Invoke();
                    await this.RunFullScanFromRibbonAsync();
                }
                InvalidateControl("autoScanButton");
            }
            else
            {
                // Dialog only pops when text exists
                bool hasText = doc != null
                               && !string.IsNullOrWhiteSpace(
                                    doc.Content.Text);

                // Yes stops the timer and removes every underline, and No stops the timer but
                // leaves the marks. Cancel writes true back to the option and invalidates the
                // toggle so it shows pressed again, which keeps auto scan on.
                if (hasText)
                {
                    DialogResult diaResult = MessageBox.Show(
                        StringResource.STYLEGUARD_DISABLE_AUTOSCAN_POPUP_BODY,
                        this.appManager.GetLanguageStringValue("clientDialog.disableAutoScan") + "?",
                        MessageBoxButtons.YesNoCancel);

                    if (diaResult == DialogResult.Yes)
                    {
                        ProofingService.StopTimer();
                        appManager.RemoveAllUnderlinesFromCurrentDoc();
                        InvalidateControl("autoScanButton");
                    }
                    else if (diaResult == DialogResult.No)
                    {
                        ProofingService.StopTimer();
                        RefreshAutoScanButtonEvent?.Invoke();
                        InvalidateControl("autoScanButton");
                    }
                    else // Cancel
                    {
                        isPressed = true;
                        PelrilorSettingsUtils.SavedUserOptions.AutoScan =
                            isPressed;
                        InvalidateControl("autoScanButton");
                    }

                    RefreshAutoScanButtonEvent?.Invoke();
                }
                else
                {
                    // Empty doc → just stop timer
                    ProofingService.StopTimer();
                    RefreshAutoScanButtonEvent?.Invoke();
                }
            }

            // Saved on every path, after the Cancel branch may have restored the option, so the
            // stored value matches the toggle.
            PelrilorSettingsUtils.SaveUserOptionsLocally();
        }

        /// <summary>
        /// async void, so Office gets no Task to wait on, and every exception is caught here and
        /// written to the console. Enabling with a session shows notifications and the pane.
        /// Enabling without a session opens the login pane. Disabling clears all scan state.
        /// </summary>
        public async void OnSGEnableStyleGuardButtonClick(IRibbonControl control, bool isPressed)
        {
            try
            {
                Ribbon.IsAddinEnabled = isPressed;
                PelrilorSettingsUtils.SaveUserOptionsLocally();

                if (isPressed)
                {
                    Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = true;

                    if (IsUserAuthenticated) // use unified token + legacy auth check
                    {
                        Ribbon.isRibbonBtn_EnabledBasedOnLogin = true;

                        if (Ribbon.IsAddinEnabled)
                        {
                            NotificationService.ShowNotificationView();
                            Ribbon.OpenCustomTaskPaneEvent(this.appManager?.GetEditorObject());
                        }

                        // The full scan is awaited before the proofing timer starts, so timed
                        // checking does not begin until the first scan has finished.
                        if (PelrilorSettingsUtils.SavedUserOptions.AutoScan)
                        {
                            await this.RunFullScanFromRibbonAsync();

                            ProofingService.IsProofingTimerRunning = true;
                            ProofingService.StartTimer();
                        }
                    }
                    else
                    {
                        Ribbon.isRibbonBtn_EnabledBasedOnLogin = false;
                        if (Ribbon.OpenCustomTaskPaneEvent != null && this.appManager != null)
                        {
                            var editorObj = this.appManager?.GetEditorObject();
                            if (editorObj != null)
                            {
                                Ribbon.OpenLoginCustomTaskPaneEvent(editorObj);
                            }
                        }
                    }
                }
                else
                {
                    // Cancel ongoing scans and clear stored results and annotations
                    NotificationView.Instance.Hide();
                    // Cancellation comes before underline removal, so a running scan cannot lay
                    // new marks after they are cleared. Stored findings and ignored words are
                    // keyed per document through GenerateUniqueKey of the current editor object,
                    // so only this document's entries are cleared.
                    _fullScanCancellationTokenSource?.Cancel();
                    Ribbon.isRibbonBtn_EnabledBasedOnLogin = false;
                    Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = false;
                    ProofingService.IsProofingTimerRunning = false;
                    ProofingService.StopTimer();
                    CloseAllCustomTaskPaneEvent();
                    await this.appManager.RemoveAllUnderlinesFromCurrentDoc();
                    await HandleMultipleInstances.ClearGlobalApiResponseDictionary(HandleMultipleInstances.GenerateUniqueKey(appManager.GetEditorObject()));
                    await HandleMultipleInstances.ClearGlobalIgnoredWordsDictionary(HandleMultipleInstances.GenerateUniqueKey(appManager.GetEditorObject()));
                }

                // Invalidating the whole ribbon makes every getEnabled and getPressed callback
                // read the new state.
                Ribbon.InvalidateRibbon();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Does nothing while the add-in is disabled. The flag is stored even for a user who is not
        /// authenticated, but the pane opens only for an authenticated one, on the stored finding
        /// if there is one.
        /// </summary>
        public void OnDescriptionButtonClick(IRibbonControl control, bool isPressed)
        {
            if (!Ribbon.IsAddinEnabled)
            {
                return;
            }

            if (control.Tag == "descriptionButton")
            {
                Ribbon.IsDescPaneEnabled = isPressed;
                if (isPressed)
                {
                    if (IsUserAuthenticated)
                    {
                        var response = ContextMenuFunctions.responseItem;
                        object editorObject = this.appManager.GetEditorObject();
                        if (response != null)
                        {
                            ContextMenuFunctions.range = response.WordRange;
                            Ribbon.OpenCustomTaskPaneEvent?.Invoke(editorObject, response);
                        }
                        else
                        {
                            Ribbon.OpenCustomTaskPaneEvent?.Invoke(editorObject);
                        }

                        RibbonEventManager.RaiseRefreshCustomTaskPaneEvent();
                    }
                }
                else
                {
                    var editorObject = appManager.GetEditorObject();
                    // Turning the toggle off only raises the close event; subscribers close the
                    // pane.
                    CloseDescriptionPaneEvent?.Invoke();
                }

                // The ribbon is invalidated and the options are saved on both branches.
                Ribbon.InvalidateRibbon();
                PelrilorSettingsUtils.SaveUserOptionsLocally();
            }
        }
        public async Task OnRalmevikConnectionButtonClick(IRibbonControl control)
        {
        }


        /// <summary>
        /// The scan is started without being awaited, so Office's callback returns at once. Errors
        /// inside the scan are logged by RunFullScanFromRibbonAsync itself.
        /// </summary>
        public void OnSGFullScanButtonClick(IRibbonControl control)
        {
            if (control.Tag == "fullScanButton")
            {
                try
                {
                    this.RunFullScanFromRibbonAsync();
                }
                catch (Exception ex)
                {
                    logger.Error("Ribbon.OnSGFullScanButtonClick()", ex);
                }
            }
        }

        /// <summary>
        /// When called off the UI thread, this schedules itself there and returns once that run
        /// completes. In Word, screen updating is switched off for the scan and restored in finally
        /// even if the scan throws; the application is used through dynamic late binding. Failures
        /// are logged and not rethrown.
        /// </summary>
        public async Task RunFullScanFromRibbonAsync()
        {
            // Ensure we're on the UI thread for Outlook COM interop calls
            if (!UIThreadInvoker.IsOnUIThread)
            {
                await UIThreadInvoker.RunOnUIThreadAsync(new Func<Task>(this.RunFullScanFromRibbonAsync));
                return;
            }

            // restoreScreenUpdating stays false outside Word and when reading ScreenUpdating
            // throws, so finally writes back only a value that was actually read.
            bool restoreScreenUpdating = false;
            bool originalScreenUpdating = true;

            try
            {
                if (this.appManager.IsWordApplication)
                {
                    dynamic application = this.appManager.GetApplication();
                    originalScreenUpdating = application.ScreenUpdating;
                    application.ScreenUpdating = false;
                    restoreScreenUpdating = true;
                }

                await this.RunFullScanPrerequisites();
            }
            catch (Exception ex)
            {
                logger.Error("Full Scan failed.", ex);
            }
            finally
            {
                if (restoreScreenUpdating)
                {
                    dynamic application = this.appManager.GetApplication();
                    application.ScreenUpdating = originalScreenUpdating;
                }
            }
        }


        /// <summary>
        /// Nothing happens without an editor object. Otherwise any running scan is cancelled and a
        /// fresh source replaces the shared one, so the new scan does not start with a cancelled
        /// token. The animation starts before the scan and stops in finally, and a cancellation is
        /// swallowed.
        /// </summary>
        private async Task RunFullScanPrerequisites()
        {
            if (appManager.GetEditorObject() != null)
            {
                // Cancel any ongoing full scan before starting a new one
                _fullScanCancellationTokenSource?.Cancel();
                _fullScanCancellationTokenSource = new CancellationTokenSource();

                try
                {
                    FullScanAnimationMediator.StartAnimation?.Invoke();
                    // The label set here is what the progress timer pushes to the status bar on
                    // every tick.
                    this.dynamicFullScanLabel = this.appManager.IsRalmevikMode ?
                       "TS4WE proofing in progress.." :
                       "StyleGuard Pro proofing in progress..";
                    // Pass the cancellation token to InitializeFullScan method
                    await this.InitializeFullScan(_fullScanCancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                   
                }
                finally
                {
                    FullScanAnimationMediator.StopAnimation?.Invoke();
                }
            }
        }

        /// <summary>
        /// IsFullScan stays true for the whole run. The finally block resets it and sets
        /// fullScanCompleted, which is the signal the progress timer uses to stop. A token already
        /// cancelled on entry returns before the timer starts, but the finally block still runs.
        /// fullScanButton is invalidated after the flag is set so Office reads its state again.
        /// </summary>
        private async Task InitializeFullScan(CancellationToken token)
        {
            try
            {
                Ribbon.IsFullScan = true;
                if (token.IsCancellationRequested)
                {
                    return;
                }
                this.StartTimerForProgress(token);   //  Initiates the timer to update the progress in the status bar

                InvalidateControl("fullScanButton");
                this.restAPI = new ProofingRestAPI(this.appManager);
                await this.restAPI.RunFullScan(token);      //  Sending text to be proofed
            }
            catch (Exception ex)
            {
                logger.Error(MethodBase.GetCurrentMethod().Name, ex);
            }
            finally
            {
                this.HideProgressBar();
                Ribbon.IsFullScan = false;
                fullScanCompleted = true;
            }
        }

        private void ShowProgressBar()
        {
            progressVisibility = true;
        }

        private void HideProgressBar()
        {
            progressVisibility = false;
        }

        /// <summary>
        /// Called every 500 ms by the timer. While fullScanCompleted is false it pushes the label.
        /// Once it is true, it stops the timer, zeroes the item counters, sets the proofing timer
        /// flag and sends an empty label to clear the status bar.
        /// </summary>
        public async Task UpdateFullScanProgressAsync(object sender, ElapsedEventArgs e)
        {
            if (!fullScanCompleted)
            {
                isTimerRunning = true;
                this.ShowStatusBarEvent?.Invoke(dynamicFullScanLabel);
            }
            else
            {
                timer.Stop();
                itemCount = 0;
                itemCountCompleted = 0;
                isTimerRunning = false;
                ProofingService.IsProofingTimerRunning = true;
                dynamicFullScanLabel = string.Empty;
                this.ShowStatusBarEvent?.Invoke(dynamicFullScanLabel);
            }
        }

        /// <summary>
        /// async void adapter, because Elapsed needs a handler that returns void; it runs on a
        /// thread-pool thread, not the UI thread.
        /// </summary>
        private async void ProgressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            await this.UpdateFullScanProgressAsync(sender, e);
        }

        /// <summary>
        /// Ticks every 500 ms until UpdateFullScanProgressAsync stops the timer; a token already
        /// cancelled when this is called leaves the timer untouched.
        /// </summary>
        public void StartTimerForProgress(CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested)
                {
                    return; // Exit the method if the token is already canceled
                }

                // Bind Method to Timer Elapsed event; taken off first, so that one handler serves
                // every scan.
                this.timer.Elapsed -= ProgressTimer_Elapsed;
                this.timer.Elapsed += ProgressTimer_Elapsed;
                this.timer.Interval = 500;
                this.timer.Start();
            }
            catch (OperationCanceledException)
            {
                // Handle the cancellation exception
                Console.WriteLine("Operation was canceled.");
            }
        }

        /// <summary>
        /// Dispatches on the control tag, and each branch returns after handling its tag. Manager
        /// buttons return silently without a session; the others open forms, web pages or the login
        /// pane.
        /// </summary>
        public void OnSGRibbonButtonClick(IRibbonControl control)
        {
            //Login check excluding buttons signin, signout, about and help
            if (control.Tag == "entriesButton" || control.Tag == "dictionariesButton" || control.Tag == "statisticsButton" || control.Tag == "licenseButton")
            {
                if (!IsUserAuthenticated)
                {
                    return;
                }
            }

            if (control.Tag == "optionsButton")
            {
                this.contextMenuFunctions.OpenOptionsForm();
                return;
            }
            if (control.Tag == "removeUnderlinesButton")
            {
                // The full scan is cancelled before the marks are removed, so it cannot put them
                // back; a new source lets later results be underlined again.
                _fullScanCancellationTokenSource?.Cancel();
                _fullScanCancellationTokenSource?.Dispose();
                _fullScanCancellationTokenSource = new CancellationTokenSource();
                // RunRemoveUnderline is async void, so it returns at its first await, and the
                // refresh and pane hiding below run while the removal continues.
                this.RunRemoveUnderline();
                RefreshAutoScanButtonEvent?.Invoke();

                // Invoke HideDescriptionUI in a thread-safe manner
                DescriptionWindow dw = DescriptionWindow.GetActiveInstance();
                if (dw != null)
                {
                    // Dispatcher.Invoke runs the hide on the window's own thread and blocks until
                    // it has finished.
                    dw.Dispatcher.Invoke(new Action(() =>
                    {
                        dw.HideDescriptionPanelUI();
                    }));
                }

                return;
            }
            if (control.Tag == "entriesButton")
            {
                BuildURLandRedirect(control.Tag);
                return;
            }
            if (control.Tag == "dictionariesButton")
            {
                BuildURLandRedirect(control.Tag);
                return;
            }
            if (control.Tag == "statisticsButton")
            {
                BuildURLandRedirect(control.Tag);
                return;
            }
            if (control.Tag == "licenseButton")
            {
                BuildURLandRedirect(control.Tag);
                return;
            }
            // For a signed-in user the button signs out and hides notifications; for a signed-out
            // user it opens the login pane, but only while the add-in is enabled.
            if (control.Tag == "signInButton")
            {
                if (IsUserAuthenticated)
                {
                    // Hide Auto Check / status bar notifications when user logs out
                    NotificationView.Instance.Hide();
                    this.contextMenuFunctions.Signout();

                }
                else
                {
                    if (IsAddinEnabled is true)
                    {
                        object editorObject = this.appManager.GetEditorObject();
                        OpenLoginCustomTaskPaneEvent?.Invoke(editorObject);
                    }
                }
                return;
            }
            if (control.Tag == "helpButton")
            {
                BuildURLandRedirect(control.Tag);
                return;
            }
            if (control.Tag == "aboutButton")
            {
                this.contextMenuFunctions.OpenAboutForm();
                return;
            }
            if (control.Tag == "seeMoreButton")
            {
                this.contextMenuFunctions.OpenAboutForm();
                return;
            }
        }

        /// <summary>
        /// Stops the proofing timer during removal and clears the stored finding, so menu actions
        /// cannot target a mark that was removed. It then removes both kinds of underline in order
        /// and restarts the timer. Nothing happens without an editor object.
        /// </summary>
        public async void RunRemoveUnderline()
        {
            if (appManager.GetEditorObject() != null)
            {
                ProofingService.StopTimer();
                ContextMenuFunctions.responseItem = null;
                await appManager.RemoveAllUnderlinesFromCurrentDoc();
                await appManager.RemoveAllExtraUnderlinesFromCurrentDoc();

                ProofingService.StartTimer();
            }
        }

        /// <summary>
        /// Static wrapper so code without a Ribbon instance can close all panes; with no
        /// subscribers it does nothing.
        /// </summary>
        public static void CloseAllTaskPaneFunction()
        {
            CloseAllCustomTaskPaneEvent?.Invoke();
        }

        /// <summary>
        /// Maps a button tag to a destination. Help uses its fixed absolute address as it is. The
        /// others pass a route name to LoginService.GetAutoLogonURL and block on .Result until the
        /// address comes back. An unknown tag leaves the route empty and still goes through
        /// GetAutoLogonURL.
        /// </summary>
        public void BuildURLandRedirect(string tag)
        {
            var redirectionUrl = string.Empty;
            var redirectionUri = string.Empty;

            switch (tag)
            {
                case "entriesButton":
                    redirectionUri = "entriesList";
                    break;
                case "dictionariesButton":
                    redirectionUri = "guides";
                    break;
                case "statisticsButton":
                    redirectionUri = "dashboard";
                    break;
                case "licenseButton":
                    redirectionUri = "license";
                    break;
                case "helpButton":
                    redirectionUri = "https://helpdesk.example/support/";
                    break;
            }


            if (tag == "helpButton")
            {
                redirectionUrl = redirectionUri;
            }
            else
            {
                redirectionUrl = LoginService.GetAutoLogonURL(redirectionUri).Result;
            }
            PelrilorSettingsUtils.RedirectToURL(redirectionUrl);
        }

        /// <summary>
        /// With benchmarking on, the timer starts before the click is handed to the service, so the
        /// timing covers the service call. The tag is kept in strControlTagValue.
        /// </summary>
        public void OnRalmevikMenuClick(IRibbonControl control)
        {
            if (appManager.IsBenchmarkEnabled)
            {
                appManager.StartRalmevikServiceMenuClickedTimer();
            }

            strControlTagValue = control.Tag;
            this.ralmevikService.RalmevikMenuClicked(control.Tag);
        }

        /// <summary>
        /// Fixed tags are checked first, and any other tag is taken as a suggestion button. After
        /// add to dictionary, ignore, ignore all or a replacement, the pane moves to the next
        /// finding or hides. Errors are logged.
        /// </summary>
        public async Task OnStyleGuardMenuClick(IRibbonControl control)
        {
            try
            {
                char replaceDelimiter = '紂';

                if (control.Tag == "AddToDict")
                {
                    // After the word is added, it also goes through IgnoreWords in IgnoreAll mode,
                    // the same call the ignore-all entry makes.
                    await this.contextMenuFunctions.AddToDictionary();

                    //Only for suggested words
                    this.contextMenuFunctions.IgnoreWords("IgnoreAll", false, null);

                    await HideDescriptionUIOrMoveNext();
                    return;
                }

                if (control.Tag == "Ignore")
                {
                    this.contextMenuFunctions.IgnoreWords(control.Tag, false, null);
                    await HideDescriptionUIOrMoveNext();
                    return;
                }

                if (control.Tag == "IgnoreAll")
                {
                    this.contextMenuFunctions.IgnoreWords(control.Tag, false, null);
                    await HideDescriptionUIOrMoveNext();
                    return;
                }

                if (control.Tag == "StyleGuardManager")
                {
                    this.contextMenuFunctions.OpenStyleGuardManager();
                    return;
                }

                if (control.Tag == "Options")
                {
                    this.contextMenuFunctions.OpenOptionsForm();
                    return;
                }

                if (control.Tag == "Signout")
                {
                    this.contextMenuFunctions.Signout();
                    return;
                }

                if (control.Tag == "Help")
                {
                    this.contextMenuFunctions.OpenHelp();
                    return;
                }

                if (control.Tag == "About")
                {
                    this.contextMenuFunctions.OpenAboutForm();
                    return;
                }

                // Replace with the chosen suggestion
                ContextMenuFunctions.replacementText = control.Tag.Split(replaceDelimiter)[1];
                // The replacement above is index 1 of the tag split, which is the part between the
                // first and second delimiter. A tag without the delimiter throws
                // IndexOutOfRangeException, and the catch logs it.
                DescriptionWindow.isCorrectionManual = true;
                this.contextMenuFunctions.isReplaced = false;

                // PowerPoint replaces inside the stored text range and collapses the selection to
                // its end; other hosts use the Word replacement.
                if (appManager.IsPowerPointApplication)
                {
                    this.contextMenuFunctions.ReplaceText_PPT(collapseToEnd: true);
                }
                else
                {
                    this.contextMenuFunctions.ReplaceText();
                }

                await HideDescriptionUIOrMoveNext();
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
            }
        }

        /// <summary>
        /// The pane is hidden when no findings remain or when navigation finds no next card.
        /// Otherwise the next card becomes the current selection and is loaded into the pane. If no
        /// pane window exists, only the current selection changes.
        /// </summary>
        private async Task HideDescriptionUIOrMoveNext()
        {
            DescriptionWindow dw = DescriptionWindow.GetActiveInstance();
            if (HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Count == 0)
            {
                if (dw != null)
                {
                    await dw.HideDescriptionPanelUIAsync();
                }

                return;
            }

            // Navigate to the next card
            ReConstructedApiResponse? response = this.appManager.IsPowerPointApplication ?
                this.appManagerPpt.NavigateCardsInDescriptionPane_PPT(false, true) :
                this.appManager.NavigateCardsInDescriptionPane(false, true);

            if (response == null)
            {
                if (dw != null)
                {
                    await dw.HideDescriptionPanelUIAsync();
                }

                return;
            }
            Manager.ApplicationManager.currentSelectedItemInDescPane = response;

            // Load the new card in the description pane
            if (dw != null)
            {
                await dw.LoadDescriptionPanelUI(response, response!.s, false);
            }
        }

        /// <summary>
        /// Finds the finding under a selection. If the finding's text contains the trimmed
        /// selection text, the whole finding is selected and its range is stored for later menu
        /// actions. For example, a two-word finding with only its first word selected ends with
        /// both words selected.
        /// </summary>
        public void SelectRangeInParagraph(object selObject)
        {
            try
            {
                if (this.appManager.IsPowerPointApplication == false && selObject != null)
                {
                    var editorObj = appManager.GetEditorObject() as Microsoft.Office.Interop.Word.Document;
                    var selection = selObject as Microsoft.Office.Interop.Word.Selection;

                    // responseItem is overwritten even when the lookup returns null, which clears
                    // any earlier finding.
                    var response = ContextMenuFunctions.responseItem =
                        this.contextMenuFunctions.FindUnderlinedWord(selection);

                    if (response != null)
                    {
                        if (response.s.Trim().Contains(selection.Text.Trim()))
                        {
                            // Word's Range takes object parameters by ref, so start and end are
                            // boxed into locals. They are read from the finding's live range, as
                            // stored positions go stale when text before it changes.
                            object startOfRange = response.WordRange.Start;
                            object endOfRange = response.WordRange.End;

                            editorObj.Range(ref startOfRange, ref endOfRange).Select();

                            ContextMenuFunctions.range = editorObj.Range(ref startOfRange, ref endOfRange);
                        }
                    }
                }
                else
                {
                    var doc = appManager.GetEditorObject();
                    var selection = selObject as Microsoft.Office.Interop.PowerPoint.Selection;

                    var response = ContextMenuFunctions.responseItem =
                        this.contextMenuFunctions.FindUnderlinedWord_Ppt(selection);

                    if (response != null)
                    {
                        if (response.s.Trim().Contains(selection!.TextRange2.Text.Trim()))
                        {
                            var startOfRange = response.PPRange!.Start;
                            // The end is the finding's stored length added to the live start, not
                            // the range's own length.
                            var endOfRange = response.PPRange!.Start + response.l;
                             
                            appManagerPpt.GetNewRange(startOfRange, endOfRange).Select();
                            
                            ContextMenuFunctions.ppRange = appManagerPpt.GetNewRange(startOfRange, endOfRange);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", ex);
            }
        }

        public void ThisAddIn_Shutdown()
        {
        }

        /// <summary>
        /// Sets the custom task pane collection of current office addin.
        /// </summary>
        /// <param name="customTaskPanes">
        /// Office addin's custom taskpane collection.
        /// </param>
        public void SetThisAddInCustomTaskPanes(Microsoft.Office.Tools.CustomTaskPaneCollection customTaskPanes)
        {
            // Stored on the shared manager, so every user of ApplicationManager reaches the same
            // collection.
            this.appManager.CustomTaskPanes = customTaskPanes;
        }

        /// <summary>
        /// Closes the current ralmevik connection dialog.
        /// </summary>
        public void CloseRalmevikDialog()
        {
            if (this.ralmevikService != null)
            {
                this.ralmevikService.CloseRalmevikDialog();
            }
        }
        #endregion
    }
}
