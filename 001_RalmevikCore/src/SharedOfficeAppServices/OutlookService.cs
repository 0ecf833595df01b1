/*
 * Tracks one Outlook custom task pane per editing window and switches it between a sign-in view
 * and a findings view as the sign-in state changes. Each Inspector gets a generated key through a
 * weak table, and a null inspector maps to the shared "ActiveExplorer" key. The key indexes the
 * static _taskPanes dictionary, which every instance and the static members share. The constructor
 * subscribes to ribbon and login events and then runs UserLogin. Those events lead to
 * CreateTaskPaneForDocument and ToggleCustomTaskPaneVisibility, which move themselves onto the UI
 * thread through UIThreadInvoker and replace any pane whose view doesn't match
 * IsUserAuthenticated. Removal hides a pane, drops it from _taskPanes and raises
 * RemoveCustomTaskPaneEvent.
 */
using log4net;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Ralmevik.Core.Login;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;
using ProofingAPIResponseProperties = Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Utils;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;
using Exception = System.Exception;

namespace Ralmevik.Core.SharedOfficeAppServices
{
    public partial class OutlookService
    {
        /// <summary>
        /// Singleton that turns an inspector into its editor object and supplies localized pane
        /// titles and the dev-mode flag.
        /// </summary>
        private readonly ApplicationManager appManager;
        private static readonly ILog logger = LogManager.GetLogger(typeof(OutlookService));
        /// <summary>
        /// Maps a GetDocumentKey result to the pane for that window, hosting either a LoginWindow
        /// or a DescriptionWindow. Dictionary is not synchronized, and most writers reach it only
        /// after moving to the UI thread.
        /// </summary>
        public static readonly Dictionary<string, CustomTaskPane> _taskPanes = new Dictionary<string, CustomTaskPane>();
        #region OutlookAPIs
        /// <summary>
        /// Set by every constructor call and read by the static DescPanelVisibility, which has no
        /// instance field to use.
        /// </summary>
        public static Microsoft.Office.Interop.Outlook.Application OutlookApp { get; set; }
        /// <summary>
        /// Instance copy of the Outlook application used to find the active window and explorer. A
        /// null value makes GetActiveInspectorSafe return null.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.Application app;
        private readonly IAddInContext _context;
        /// <summary>
        /// Collection that CreateTaskPaneForDocument adds new panes to, taken from the add-in
        /// context at construction.
        /// </summary>
        private readonly CustomTaskPaneCollection _ctpCollection;
        /// <summary>
        /// The last constructed instance's collection, for the static members.
        /// </summary>
        private static CustomTaskPaneCollection taskPaneCollection;
        /// <summary>
        /// Set only by the constructor, so Ribbon_CloseLoginCustomTaskPaneEvent looks up the
        /// inspector that was active at construction, not the current one. Several methods declare
        /// a local of the same name that hides this field.
        /// </summary>
        public static Inspector currentInspector;
        /// <summary>
        /// Read again on every access, so the result can change between two checks inside one
        /// method. When OfficeAuthSession is enabled, holding an access token counts as signed in;
        /// otherwise the stored settings flag decides.
        /// </summary>
        public static bool IsUserAuthenticated
        {
            get
            {
                return OfficeAuthSession.IsEnabled
                    ? OfficeAuthSession.HasAccessToken
                    : PelrilorSettingsUtils.isUserLoggedIn;
            }

        }
        public static Document InlineResponseDoc { get; set; }
        /// <summary>
        /// Shared across instances; GetMessageKey passes each mail and its EntryID here to obtain a
        /// key.
        /// </summary>
        private static readonly OutlookMessageIdentity messageIdentities = new OutlookMessageIdentity();
        private sealed class PaneIdentity
        {
            /// <summary>
            /// A fresh key per instance, "Inspector-" followed by the 32 hex digits of the "N" GUID
            /// format.
            /// </summary>
            public readonly string Key = "Inspector-" + Guid.NewGuid().ToString("N");
        }
        /// <summary>
        /// Attaches a PaneIdentity to each Inspector object without keeping the Inspector alive.
        /// The key stays stable for as long as the same Inspector object is passed in, and the
        /// entry goes away when that object is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Inspector, PaneIdentity> inspectorPaneKeys
            = new ConditionalWeakTable<Inspector, PaneIdentity>();

        /// <summary>
        /// Returns null for a null mail. If reading EntryID throws a COMException, the key is asked
        /// for with a null entry id instead of failing.
        /// </summary>
        public static string GetMessageKey(MailItem mail)
        {
            if (mail == null)
                return null;

            string entryId = null;
            try
            {
                entryId = mail.EntryID;
            }
            catch (COMException)
            {
            }
            return messageIdentities.GetKey(mail, entryId);
        }
        #endregion
        /// <summary>
        /// Initializes a new instance of the <see cref="OutlookService"/> class.
        /// </summary>
        public OutlookService(IAddInContext context, Microsoft.Office.Interop.Outlook.Application outlookApp, Inspector activeInspector)
        {
            // Field setup comes before the event hookups and UserLogin, because both use app,
            // appManager and _ctpCollection.
            appManager = ApplicationManager.GetInstance();
            _context = context;
            app = outlookApp;
            OutlookApp = outlookApp;
            currentInspector = activeInspector;
            _ctpCollection = _context.TaskPaneCollection;
            taskPaneCollection = _ctpCollection;
            // These events are reached through their types, so each constructed instance adds its
            // own handlers and every live instance reacts to each event.
            LoginWindow.OpenCustomTaskPaneEvent += Ribbon_OpenCustomTaskPaneEvent;
            LoginWindow.CloseLoginCustomTaskPaneEvent += Ribbon_CloseLoginCustomTaskPaneEvent;
            Ribbon.OpenLoginCustomTaskPaneEvent += Ribbon_OpenLoginCustomTaskPaneEvent;
            RibbonEventManager.RefreshCustomTaskPaneEvent += Ribbon_OpenCustomTaskPaneEvent;
            Ribbon.CloseDescriptionPaneEvent += Ribbon_CloseDescriptionTaskPaneEvent;
            Ribbon.OpenCustomTaskPaneEvent += Ribbon_OpenCustomTaskPaneEvent;
            Ribbon.CloseAllCustomTaskPaneEvent += Ribbon_CloseAllPanesOnDisablingStyleGuard;
            // Removing before adding keeps this instance from holding the same handler twice, even
            // if this code runs again for the same object.
            RibbonEventManager.OpenCustomTaskPaneEvent -= REM_OpenCustomTaskPaneHandler;
            RibbonEventManager.OpenCustomTaskPaneEvent += REM_OpenCustomTaskPaneHandler;
            // Runs once the fields and handlers are set, so the correct pane for the active window
            // is shown at start-up.
            UserLogin();
        }

        private void Ribbon_OpenLoginCustomTaskPaneEvent(object editorObj)
        {
            // Off the UI thread the method re-queues itself on the UI thread and returns. If the
            // invoker was never initialized, the request is logged and dropped.
            if (!UIThreadInvoker.IsOnUIThread)
            {
                if (!UIThreadInvoker.IsInitialized)
                {
                    logger.Error("Ribbon_OpenLoginCustomTaskPaneEvent skipped because UIThreadInvoker is not initialized.");
                    return;
                }
                UIThreadInvoker.RunOnUIThread(() =>
                {
                    Ribbon_OpenLoginCustomTaskPaneEvent(editorObj);
                });
                return;
            }

            var inspector = GetActiveInspectorSafe();
            // Prefers the document passed with the event and falls back to the editor of the
            // active inspector.
            var document = editorObj as Document ?? appManager.GetEditorObject(inspector) as Document;
            logger.Debug($"{nameof(Ribbon_OpenLoginCustomTaskPaneEvent)} received Ribbon request; " +
                $"inspectorAvailable={inspector != null}, documentAvailable={IsDocumentAvailable(document)}.");
            ToggleCustomTaskPaneVisibility(document, inspector: inspector);
        }
        public static event RemoveCustomTaskPaneEventHandler RemoveCustomTaskPaneEvent;
        /// <summary>
        /// The work is always queued through RunOnUIThread, even on the UI thread. editorObj is
        /// ignored, and the document is resolved again from the window active when the queued work
        /// runs.
        /// </summary>
        private void Ribbon_OpenCustomTaskPaneEvent(object editorObj,
            ProofingAPIResponseProperties.ReConstructedApiResponse response)
        {
            if (!UIThreadInvoker.IsOnUIThread && !UIThreadInvoker.IsInitialized)
            {
                logger.Error("Ribbon_OpenCustomTaskPaneEvent skipped because UIThreadInvoker is not initialized.");
                return;
            }
            UIThreadInvoker.RunOnUIThread(() =>
            {
                var inspector = GetActiveInspectorSafe();
                Document document = appManager.GetEditorObject(inspector) as Document;
                // Signed-in toggling needs a live document, so a closed or released editor ends
                // the request here.
                if (!IsDocumentAvailable(document))
                {
                    logger.Debug($"{nameof(Ribbon_OpenCustomTaskPaneEvent)} skipped because the Outlook document is no longer available.");
                    return;
                }
                ToggleCustomTaskPaneVisibility(document, response, inspector);
            });
        }

        /// <summary>
        /// Only hides a description pane and leaves it in _taskPanes, so a later toggle can show it
        /// again. Login panes under the same key are not touched.
        /// </summary>
        private void Ribbon_CloseDescriptionTaskPaneEvent()
        {
            var currentInspector = GetActiveInspectorSafe();
            string docKey = GetDocumentKey(currentInspector);

            if (_taskPanes.TryGetValue(docKey, out var taskPane))
            {
                if (IsDescriptionWindow(taskPane))
                {
                    taskPane.Visible = false;
                }
            }
        }

        /// <summary>
        /// Shows the error message, or clears it, in the pane of the active window that matches the
        /// sign-in state, creating the pane first when there is none.
        /// </summary>
        private void REM_OpenCustomTaskPaneHandler(object editorObj, ReConstructedApiResponse response = null)
        {
            // Non-Document editors are dropped before any UI-thread work is queued.
            var document = editorObj as Document;
            if (document == null)
                return;

            try
            {
                UIThreadInvoker.RunOnUIThread(() =>
                {
                    var inspector = GetActiveInspectorSafe();
                    string docKey = GetDocumentKey(inspector);
                    // A missing pane is created and then looked up again. Creation can end without
                    // adding anything, for example when the add-in is disabled or the item is not
                    // editable, so pane can still be null.
                    if (!_taskPanes.TryGetValue(docKey, out var pane))
                    {
                        CreateTaskPaneForDocument(document, inspector);
                        _taskPanes.TryGetValue(docKey, out pane);
                    }
                    if (pane == null)
                        return;

                    // When an error is to be shown, the target view follows the sign-in state: the
                    // login view if signed out, the description view otherwise. When no error is
                    // to be shown, only a description view is updated; a login pane is left as it
                    // is.
                    if (UserErrorMessageUtils.showErrorUserMessage)
                    {
                        if (!IsUserAuthenticated)
                        {
                            var loginView = GetHostedControl<LoginWindow>(pane);
                            if (loginView != null)
                            {
                                loginView.Show_Error_UserMessage();
                                pane.Visible = true;
                            }
                        }
                        else
                        {
                            var descView = GetHostedControl<DescriptionWindow>(pane);
                            if (descView != null)
                            {
                                pane.Visible = true;
                                descView.Show_Error_UserMessage();
                            }
                        }
                    }
                    else
                    {
                        var descView = GetHostedControl<DescriptionWindow>(pane);
                        if (descView != null)
                        {
                            pane.Visible = true;
                            descView.Hide_Error_UserMessage();
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                logger.Error(nameof(REM_OpenCustomTaskPaneHandler), ex);
            }
        }

        /// <summary>
        /// Hides, forgets and announces every tracked pane, as RemoveTaskPaneForKey does for one.
        /// </summary>
        public void Ribbon_CloseAllPanesOnDisablingStyleGuard()
        {
            // Iterates over a copy of the keys because RemoveTaskPaneForKey deletes entries from
            // _taskPanes.
            foreach (string docKey in _taskPanes.Keys.ToList())
            {
                RemoveTaskPaneForKey(docKey);
            }
        }

        /// <summary>
        /// Creates a task pane for the current document if not already present.
        /// </summary>
        public void CreateTaskPaneForDocument(Document document, Inspector inspector = null)
        {
            // Logs the threading state on entry, since the checks below may skip creation for
            // thread reasons.
            logger.Debug($"{nameof(CreateTaskPaneForDocument)} entry thread={UIThreadInvoker.CurrentThreadId}, " +
                $"apt={UIThreadInvoker.CurrentApartmentState}, uiThread={UIThreadInvoker.UIThreadId}, " +
                $"uiInitialized={UIThreadInvoker.IsInitialized}, isOnUI={UIThreadInvoker.IsOnUIThread}");
            // Off the UI thread the call re-queues itself, or stops if the invoker is not
            // initialized.
            if (!UIThreadInvoker.IsOnUIThread)
            {
                if (!UIThreadInvoker.IsInitialized)
                {
                    logger.Error($"{nameof(CreateTaskPaneForDocument)} skipped because UIThreadInvoker is not initialized on an STA UI thread.");
                    return;
                }
                UIThreadInvoker.RunOnUIThread(() => CreateTaskPaneForDocument(document, inspector));
                return;
            }
            // Even on the UI thread, creation is refused on a non-STA thread, because WPF elements
            // can only be created on an STA thread.
            if (!UIThreadInvoker.IsCurrentThreadSta)
            {
                logger.Error($"{nameof(CreateTaskPaneForDocument)} skipped because current thread is not STA. " +
                    $"thread={UIThreadInvoker.CurrentThreadId}, apt={UIThreadInvoker.CurrentApartmentState}");
                return;
            }
            if (!Ribbon.IsAddinEnabled)
                return;
            // Only the signed-in path needs an editable item. A signed-out user can get a login
            // pane on read-only items or in the explorer.
            if (IsUserAuthenticated && !HasEditableTextContext(inspector))
            {
                logger.Debug($"{nameof(CreateTaskPaneForDocument)} skipped because the active Outlook item is not editable.");
                return;
            }
            var docKey = GetDocumentKey(inspector);
            if (string.IsNullOrEmpty(docKey)) return;
            // An existing pane is kept only when its view matches the sign-in state. For example,
            // a login pane found after sign-in fails IsDescriptionWindow, is removed and is
            // replaced by a description pane. A disposed or detached pane throws on access and is
            // replaced in the same way.
            if (_taskPanes.TryGetValue(docKey, out var existingPane))
            {
                try
                {
                    bool paneMatchesMode = IsUserAuthenticated
                        ? IsDescriptionWindow(existingPane)
                        : IsLoginWindow(existingPane);
                    if (paneMatchesMode)
                        return; // Already matches the current authentication state.
                }
                catch (ObjectDisposedException)
                {
                    // Stale reference; continue to recreate.
                }
                catch (COMException)
                {
                    // Stale reference; continue to recreate.
                }
                RemoveTaskPaneForKey(docKey);
            }
            try
            {
                CustomTaskPane taskPane;

                if (IsUserAuthenticated)
                {
                    if (!IsDocumentAvailable(document))
                    {
                        logger.Debug($"{nameof(CreateTaskPaneForDocument)} skipped because the Outlook document is no longer available.");
                        return;
                    }

                    if (!UIThreadInvoker.IsCurrentThreadSta)
                    {
                        logger.Error($"{nameof(CreateTaskPaneForDocument)} refused to create DescriptionWindow on non-STA thread={UIThreadInvoker.CurrentThreadId}, apt={UIThreadInvoker.CurrentApartmentState}");
                        return;
                    }

                    // The WPF view is wrapped in WpfHostControl, and GetHostedControl unwraps it
                    // later to identify the pane's view.
                    DescriptionWindow descriptionWindow = new DescriptionWindow();
                    var wpfControl = new WpfHostControl(descriptionWindow);

                    // Dev mode always uses a fixed title; otherwise the localized name is used,
                    // with a literal fallback when the lookup returns null.
                    taskPane = _ctpCollection.Add(wpfControl, (!appManager.IsStyleGuardDevMode
                        ? appManager.GetLanguageStringValue("general.longSystemName") ?? "StyleGuard Pro"
                        : "StyleGuard Dev"), inspector);

                    taskPane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                    taskPane.Width = PelrilorSettingsUtils.GetScreenWidth();

                    // The chained assignment shows the pane and records the ribbon's
                    // description-pane flag as on, but only when the inspector's editor is a Word
                    // document.
                    if (appManager.GetEditorObject(inspector) is Document)
                    {
                        taskPane.Visible = Ribbon.IsDescPaneEnabled = true;
                    }

                    // The VisibleChanged handler keeps the ribbon button and saved options in step
                    // with later user show and hide actions.
                    taskPane.VisibleChanged += DescriptionWindow_VisibleChanged;
                    DescriptionWindow.RegisterInstance(descriptionWindow);
                }
                else
                {

                    var loginWindow = new LoginWindow();
                    var wpfControl = new LoginPane(loginWindow);
                    // A saved refresh cookie without an access token means a silent session
                    // restore may sign the user in, so the login pane starts hidden to avoid a
                    // flash.
                    bool showAfterSessionRestore = OfficeAuthSession.HasPersistedRefreshCookie
                        && !OfficeAuthSession.HasAccessToken;

                    taskPane = _ctpCollection.Add(wpfControl, appManager.GetLanguageStringValue("loginDialog.title") ?? "Login", inspector);
                    taskPane.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                    taskPane.Visible = !showAfterSessionRestore;
                    taskPane.VisibleChanged += LoginPane_VisibleChanged;

                    if (showAfterSessionRestore)
                    {
                        var loginTaskPane = taskPane;
                        // If the restore fails, the pane is shown, but only if it is still the
                        // exact pane stored under this key. A pane that was replaced or removed
                        // meanwhile stays hidden. A successful restore changes nothing here.
                        loginWindow.SessionInitializationCompleted += initialized =>
                        {
                            if (initialized)
                            {
                                return;
                            }
                            UIThreadInvoker.RunOnUIThread(() =>
                            {
                                if (_taskPanes.TryGetValue(docKey, out var currentTaskPane)
                                    && ReferenceEquals(currentTaskPane, loginTaskPane))
                                {
                                    loginTaskPane.Visible = true;
                                }
                            });
                        };
                    }

                }

                // Stores the new pane under the key and overwrites any earlier entry. A creation
                // that throws stores nothing.
                if (docKey != null)
                    _taskPanes[docKey] = taskPane;
            }
            catch (COMException ex)
            {
                logger.Error("CreateTaskPaneForDocument COM error", ex);
            }
            catch (Exception ex)
            {
                logger.Error("CreateTaskPaneForDocument general error", ex);
            }
        }
        /// <summary>
        /// Reacts when a login pane is hidden while the user is already signed in. The Visible
        /// check in Ribbon_CloseLoginCustomTaskPaneEvent keeps the nested call from acting again
        /// when that method's own hiding raises this event once more.
        /// </summary>
        private void LoginPane_VisibleChanged(object sender, EventArgs e)
        {
            // Only handle login pane visibility when descriptionbox is enabled i.e. user is logged in
            if (sender is CustomTaskPane taskPane && taskPane.Control is LoginPane loginPane && Ribbon.IsAddinEnabled && !taskPane.Visible && IsUserAuthenticated)
            {
                Ribbon_CloseLoginCustomTaskPaneEvent();
            }
        }

        /// <summary>
        /// Ignores events from panes that are not the one stored for the active window. For the
        /// matching description pane it mirrors visibility into the ribbon flag, refreshes the
        /// button and saves the user options.
        /// </summary>
        private void DescriptionWindow_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                var currentInspector = GetActiveInspectorSafe();
                string docKey = GetDocumentKey(currentInspector);
                if (string.IsNullOrEmpty(docKey))
                    return;

                if (_taskPanes.TryGetValue(docKey, out var taskPane) && sender == taskPane && GetHostedControl<DescriptionWindow>(taskPane) != null)
                {
                    Ribbon.IsDescPaneEnabled = taskPane.Visible;
                    Ribbon.InvalidateControl("descriptionButton");
                    PelrilorSettingsUtils.SaveUserOptionsLocally();
                }
            }
            catch (COMException ex)
            {
                logger.Error("DescriptionWindow_VisibleChanged COMException", ex);
            }
            catch (Exception ex)
            {
                logger.Error("DescriptionWindow_VisibleChanged Exception", ex);
            }
        }

        /// <summary>
        /// Toggles the task pane visibility based on the current state.
        /// </summary>
        /// <param name="document">The editor document.</param>
        /// <param name="response">The API response.</param>
        public void ToggleCustomTaskPaneVisibility(Document document = null,
            ProofingAPIResponseProperties.ReConstructedApiResponse response = null, Inspector inspector = null)
        {
            // Re-queues itself on the UI thread when called from another thread, or drops the
            // request if the invoker is not initialized.
            if (!UIThreadInvoker.IsOnUIThread)
            {
                if (!UIThreadInvoker.IsInitialized)
                {
                    logger.Error($"{nameof(ToggleCustomTaskPaneVisibility)} skipped because UIThreadInvoker is not initialized.");
                    return;
                }
                UIThreadInvoker.RunOnUIThread(() => ToggleCustomTaskPaneVisibility(document, response, inspector));
                return;
            }
            if (!Ribbon.IsAddinEnabled)
                return;
            if (IsUserAuthenticated && !HasEditableTextContext(inspector))
            {
                logger.Debug($"{nameof(ToggleCustomTaskPaneVisibility)} skipped because the active Outlook item is not editable.");
                return;
            }
            var docKey = GetDocumentKey(inspector);
            if (string.IsNullOrEmpty(docKey))
                return;

            // Signed out: an existing login pane is simply shown. If showing it throws, the pane
            // is treated as stale, removed and recreated. A pane with any other view is removed
            // first so CreateTaskPaneForDocument builds a login pane.
            if (!IsUserAuthenticated)
            {
                // If login pane exists, just show it without toggling:
                if (_taskPanes.TryGetValue(docKey, out var existingLoginPane))
                {
                    if (GetHostedControl<LoginWindow>(existingLoginPane) != null)
                    {
                        try
                        {
                            existingLoginPane.Visible = true;
                            logger.Debug($"Login pane shown for Outlook context '{docKey}'.");
                            return;
                        }
                        catch (Exception ex)
                        {
                            logger.Debug($"Discarding stale login pane for Outlook context '{docKey}'.", ex);
                            RemoveTaskPaneForKey(docKey);
                        }
                    }
                    else
                    {
                        RemoveTaskPaneForKey(docKey);
                    }
                }
                CreateTaskPaneForDocument(document, inspector);
                Ribbon.InvalidateControl("descriptionButton");
                return;
            }
            // Signed in: the rest of the method needs a live document.
            if (!IsDocumentAvailable(document))
            {
                logger.Debug($"{nameof(ToggleCustomTaskPaneVisibility)} skipped because the Outlook document is no longer available.");
                return;
            }

            if (_taskPanes.TryGetValue(docKey, out var customTaskPane))
            {
                // Only a pane hosting DescriptionWindow is shown and loaded. Any other case falls
                // through to CreateTaskPaneForDocument, which replaces a mismatched pane.
                if (customTaskPane.Control is WpfHostControl wpfHostControl && wpfHostControl.HostedElement is DescriptionWindow descWindow)
                {
                    if (document != null)
                    {
                        customTaskPane.Visible = Ribbon.IsDescPaneEnabled = true;
                        Ribbon.InvalidateControl("descriptionButton");
                        // With no response the panel is loaded with empty text. A response is also
                        // published to ContextMenuFunctions together with its Word range.
                        string textToCheck = response?.s ?? string.Empty;
                        if (response != null)
                        {
                            ContextMenuFunctions.responseItem = response;
                            ContextMenuFunctions.range = response.WordRange;
                        }
                        descWindow.LoadDescriptionPanelUI(response, textToCheck, false);
                    }
                    else
                    {
                        customTaskPane.Visible = Ribbon.IsDescPaneEnabled = false;
                        Ribbon.InvalidateControl("descriptionButton");
                    }
                    return;
                }
            }
            CreateTaskPaneForDocument(document, inspector);
        }

        /// <summary>
        /// Does nothing when the inspector's window has no description pane. This method does not
        /// move to the UI thread itself.
        /// </summary>
        public void InvalidateFindingInTaskPane(ReConstructedApiResponse finding, Inspector inspector)
        {
            if (_taskPanes.TryGetValue(GetDocumentKey(inspector), out var customTaskPane) && GetHostedControl<DescriptionWindow>(customTaskPane) is DescriptionWindow descriptionWindow)
            {
                descriptionWindow.InvalidateDisplayedFinding(finding);
            }
        }

        public void ShowFindingInTaskPane(Document document,
            ProofingAPIResponseProperties.ReConstructedApiResponse response, Inspector inspector = null)
        {
            // Null arguments are rejected before any thread marshalling.
            if (document == null || response == null) return;

            if (!UIThreadInvoker.IsOnUIThread)
            {
                if (!UIThreadInvoker.IsInitialized)
                {
                    logger.Error($"{nameof(ShowFindingInTaskPane)} skipped because UIThreadInvoker is not initialized.");
                    return;
                }
                UIThreadInvoker.RunOnUIThread(() => ShowFindingInTaskPane(document, response, inspector));
                return;
            }

            var docKey = GetDocumentKey(inspector);

            if (!string.IsNullOrEmpty(docKey) && _taskPanes.TryGetValue(docKey, out var customTaskPane))
            {
                if (customTaskPane.Control is WpfHostControl wpfHostControl
                    && wpfHostControl.HostedElement is DescriptionWindow descWindow)
                {
                    // Matches the toggle path, and also records the response as the item currently
                    // selected in the pane. It passes true as the last argument where the toggle
                    // passes false.
                    customTaskPane.Visible = Ribbon.IsDescPaneEnabled = true;
                    Ribbon.InvalidateControl("descriptionButton");
                    ContextMenuFunctions.responseItem = response;
                    ContextMenuFunctions.range = response.WordRange;
                    ApplicationManager.currentSelectedItemInDescPane = response;
                    descWindow.LoadDescriptionPanelUI(response, response.s, true);
                    return;
                }
            }

            logger.Debug($"{nameof(ShowFindingInTaskPane)} did not find a DescriptionWindow for editor key '{docKey}'.");
            // Without a description pane, the toggle path takes over. That path loads the response
            // only into an existing description pane; otherwise it just creates one.
            ToggleCustomTaskPaneVisibility(document, response, inspector);
        }
        /// <summary>
        /// Closes the login task pane after a successful login.
        /// </summary>
        public void Ribbon_CloseLoginCustomTaskPaneEvent()
        {
            try
            {
                var document = appManager.GetEditorObject(null);


                //Close Login Window:
                var docKey = GetDocumentKey(currentInspector);
                if (_taskPanes.TryGetValue(docKey, out var customTaskPane))
                {
                    if (GetHostedControl<LoginWindow>(customTaskPane) != null)
                    {
                        // Acts only on a visible login pane. It hides the pane before removing it,
                        // so the VisibleChanged handler that fires in between still finds the pane
                        // but sees it as hidden.
                        if (customTaskPane.Visible)
                        {
                            customTaskPane.Visible = false;
                            _taskPanes.Remove(docKey);
                            RemoveCustomTaskPaneEvent?.Invoke(customTaskPane);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error closing login pane", ex);
            }
        }

        /// <summary>
        /// Removes all login task panes once a session has been restored.
        /// </summary>
        public static void CloseLoginTaskPanesAfterSessionRestore()
        {
            // Static, so it cannot use the instance helpers. Off the UI thread it re-queues
            // itself; if the invoker is not initialized it returns without logging.
            if (!UIThreadInvoker.IsOnUIThread)
            {
                if (UIThreadInvoker.IsInitialized)
                {
                    UIThreadInvoker.RunOnUIThread(CloseLoginTaskPanesAfterSessionRestore);
                }
                return;
            }

            // Works on a copy of the entries because it removes from _taskPanes while looping.
            foreach (var pair in _taskPanes.ToList())
            {
                var hostControl = pair.Value?.Control as WpfHostControl;
                if (hostControl?.HostedElement is LoginWindow)
                {
                    // Each pane is handled in its own try so one failure doesn't stop the others.
                    // The pane is removed from the collection of the last constructed instance,
                    // and RemoveCustomTaskPaneEvent is not raised here.
                    try
                    {
                        pair.Value.Visible = false;
                        _taskPanes.Remove(pair.Key);
                        taskPaneCollection?.Remove(pair.Value);
                        logger.Info($"Removed restored Outlook login pane for context '{pair.Key}'.");
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Could not remove restored Outlook login pane for context '{pair.Key}'.", ex);
                    }
                }
            }
        }

        public void RemoveTaskPaneForInspector(Inspector inspector)
        {
            if (!UIThreadInvoker.IsOnUIThread)
            {
                if (!UIThreadInvoker.IsInitialized)
                {
                    logger.Error($"{nameof(RemoveTaskPaneForInspector)} skipped because UIThreadInvoker is not initialized.");
                    return;
                }
                UIThreadInvoker.RunOnUIThread(() => RemoveTaskPaneForInspector(inspector));
                return;
            }
            try
            {
                var docKey = GetDocumentKey(inspector);
                if (string.IsNullOrEmpty(docKey))
                    return;

                if (_taskPanes.TryGetValue(docKey, out var customTaskPane))
                {
                    // The pane is hidden before it is removed. If hiding throws, the outer catch
                    // logs it and the entry stays in _taskPanes.
                    customTaskPane.Visible = false;
                    _taskPanes.Remove(docKey);
                    RemoveCustomTaskPaneEvent?.Invoke(customTaskPane);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"{nameof(RemoveTaskPaneForInspector)} error", ex);
            }
        }

        public bool HasDescriptionTaskPane(Inspector inspector)
        {
            string docKey = GetDocumentKey(inspector);
            // Reading the pane's Control is what reveals a disposed or detached pane. Such a pane
            // is dropped and the method reports no description pane.
            if (!_taskPanes.TryGetValue(docKey, out var customTaskPane))
                return false;

            try
            {
                return customTaskPane.Control is WpfHostControl wpfHostControl
                    && wpfHostControl.HostedElement is DescriptionWindow;
            }
            catch (ObjectDisposedException)
            {
                RemoveTaskPaneForKey(docKey);
                return false;
            }
            catch (COMException)
            {
                RemoveTaskPaneForKey(docKey);
                return false;
            }
        }

        /// <summary>
        /// Off the UI thread it re-queues itself, or drops the request if the invoker is not
        /// initialized.
        /// </summary>
        public void RemoveTaskPaneForKey(string docKey)
        {
            if (!UIThreadInvoker.IsOnUIThread)
            {
                if (!UIThreadInvoker.IsInitialized)
                {
                    logger.Error($"{nameof(RemoveTaskPaneForKey)} skipped because UIThreadInvoker is not initialized.");
                    return;
                }
                UIThreadInvoker.RunOnUIThread(() => RemoveTaskPaneForKey(docKey));
                return;
            }
            try
            {
                if (string.IsNullOrEmpty(docKey))
                    return;

                if (_taskPanes.TryGetValue(docKey, out var taskPane))
                {
                    // Removes the entry before hiding the pane, so a stale pane whose hide throws
                    // is still forgotten and still announced through RemoveCustomTaskPaneEvent.
                    _taskPanes.Remove(docKey);
                    try
                    {
                        taskPane.Visible = false;
                    }
                    catch (ObjectDisposedException)
                    {
                        // Task pane was already disposed; nothing to hide.
                    }
                    catch (COMException)
                    {
                        // Window detached; nothing to hide.
                    }
                    RemoveCustomTaskPaneEvent?.Invoke(taskPane);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"{nameof(RemoveTaskPaneForKey)} error", ex);
            }
        }
        public T GetHostedControl<T>(CustomTaskPane pane) where T : class
        {
            // Unwraps a WpfHostControl to its hosted element; any other control is cast directly.
            // A null pane, or a view of another type, gives null.
            if (pane?.Control is WpfHostControl host)
            {
                return host.HostedElement as T;
            }
            return pane?.Control as T;
        }
        private bool IsDescriptionWindow(CustomTaskPane pane)
        {
            return GetHostedControl<DescriptionWindow>(pane) != null;
        }
        private bool IsLoginWindow(CustomTaskPane pane)
        {
            return GetHostedControl<LoginWindow>(pane) != null;
        }

        private Inspector GetActiveInspectorSafe()
        {
            try
            {
                // The active window may be an Explorer, and the cast then gives null, which
                // GetDocumentKey maps to "ActiveExplorer". COM failures return null silently;
                // other errors are logged at debug level.
                return app?.ActiveWindow() as Inspector;
            }
            catch (COMException)
            {
                return null;
            }
            catch (Exception ex)
            {
                logger.Debug($"{nameof(GetActiveInspectorSafe)} failed.", ex);
                return null;
            }
        }

        private bool IsDocumentAvailable(Document document)
        {
            if (document == null)
                return false;
            try
            {
                // Reading a property of a closed or disconnected COM document throws, so a
                // successful read of Name stands for a live document.
                _ = document.Name;
                return true;
            }
            catch (COMException)
            {
                return false;
            }
            catch (Exception ex)
            {
                logger.Debug($"{nameof(IsDocumentAvailable)} failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Log users in when check for Login only.
        /// </summary>
        public void UserLogin()
        {
            // Syncs the ribbon flags with the sign-in state and then makes sure the active window
            // shows the matching pane.
            var inspector = GetActiveInspectorSafe();

            if (Ribbon.IsAddinEnabled)
            {
                Ribbon.isRibbonBtn_EnabledBasedOnLogin = IsUserAuthenticated;
                Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = IsUserAuthenticated;

                // Without an editable context, the pane stored under "ActiveExplorer" is removed
                // and the ribbon's description pane is marked off.
                if (!HasEditableTextContext(inspector))
                {
                    RemoveTaskPaneForKey("ActiveExplorer");
                    Ribbon.IsDescPaneEnabled = false;
                    Ribbon.InvalidateControl("descriptionButton");
                    return;
                }

                var doc = appManager.GetEditorObject(inspector) as Document;
                if (!IsDocumentAvailable(doc))
                    return;

                if (!IsUserAuthenticated)
                {
                    Ribbon.isRibbonBtn_EnabledBasedOnLogin = false;
                    ToggleCustomTaskPaneVisibility(doc, inspector: inspector);

                }
                else
                {
                    string docKey = GetDocumentKey(inspector);

                    // Signed in with no pane for this window: the toggle creates one. With an
                    // existing pane, that pane is shown whichever view it hosts.
                    if (string.IsNullOrEmpty(docKey) || !_taskPanes.ContainsKey(docKey))
                    {
                        ToggleCustomTaskPaneVisibility(doc, inspector: inspector);
                    }
                    else
                    {
                        Ribbon.isRibbonBtn_EnabledBasedOnLogin = true;
                        Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = true;
                        _taskPanes[docKey].Visible = true;
                    }
                }
            }
            else
            {
                // A disabled add-in only turns the ribbon group off; existing panes are left as
                // they are.
                Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = false;
            }
        }

        #region EditMode
        /// <summary>
        /// Bits tested against the value read in IsEditableMail. A mail counts as editable when the
        /// unsent bit is set and the submit bit is clear.
        /// </summary>
        private const int MessageFlagSubmit = 0x4;
        private const int MessageFlagUnsent = 0x8;

        public static bool IsEditableMail(MailItem mail)
        {
            if (mail == null)
                return false;

            try
            {
                // A sent mail is never editable, and the flags are not consulted in that case.
                if (mail.Sent)
                    return false;
                try
                {
                    int messageFlags = Convert.ToInt32(mail.PropertyAccessor.GetProperty(
                        "http://schemas.microsoft.com/mapi/proptag/0x0E070003"));
                    // Worked values: 0x8 masks to 0x8 and gives editable; 0xC (already submitted)
                    // masks to 0xC and gives not editable; 0x1 masks to 0 and gives not editable.
                    return (messageFlags & (MessageFlagSubmit | MessageFlagUnsent)) == MessageFlagUnsent;
                }
                catch (COMException)
                {
                    // If the flags property can't be read, a received year below 1900 or above
                    // 4000 is taken to mean the mail was never received, so it is treated as
                    // editable.
                    var receivedTime = mail.ReceivedTime;
                    return receivedTime.Year < 1900 || receivedTime.Year > 4000;
                }
            }
            catch (COMException)
            {
                return false;
            }
        }

        /// <summary>
        /// An inspector holding a mail needs a writable Word editor and an editable mail. An
        /// inspector holding any other item needs only a Word editor. With no inspector, the
        /// explorer must have an inline response whose editor is a Word document. Any exception
        /// gives false.
        /// </summary>
        private bool HasEditableTextContext(Inspector inspector)
        {
            try
            {
                if (inspector != null)
                {
                    MailItem mailItem = inspector.CurrentItem as MailItem;
                    if (mailItem != null)
                    {
                        if (inspector.WordEditor is Document wordEditor && !wordEditor.ReadOnly)
                            return IsEditableMail(mailItem);
                        return false;
                    }
                    return inspector.WordEditor is Document;
                }

                Explorer explorer = app?.ActiveExplorer();
                return explorer?.ActiveInlineResponse != null &&
                    explorer.ActiveInlineResponseWordEditor is Document;
            }
            catch (Exception ex)
            {
                logger.Debug($"{nameof(HasEditableTextContext)} could not establish an editable Outlook context.", ex);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Checks if the description
        /// pane is visible
        /// </summary>
        /// <returns>true if the description pane of the
        /// active window is visible</returns>
        public static bool DescPanelVisibility()
        {
            try
            {
                // Uses the static OutlookApp because this method is static. A null application
                // gives the "ActiveExplorer" key.
                string docKey = GetDocumentKey(OutlookApp?.ActiveWindow() as Inspector);
                // True only when the stored pane is visible and hosts a DescriptionWindow. A login
                // pane, or a hidden or missing pane, gives false.
                return _taskPanes.TryGetValue(docKey, out var customTaskPane)
                    && customTaskPane.Visible
                    && customTaskPane.Control is WpfHostControl wpfHostControl
                    && wpfHostControl.HostedElement is DescriptionWindow;
            }
            catch (COMException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
        /// <summary>
        /// Never returns null or empty. The first call for an Inspector creates its "Inspector-…"
        /// key, later calls for the same object return it again, and all calls with a null
        /// inspector share "ActiveExplorer".
        /// </summary>
        public static string GetDocumentKey(Inspector inspector)
            => inspector != null
                ? inspectorPaneKeys.GetValue(
                    inspector,
                    window => new PaneIdentity()).Key
                : "ActiveExplorer";
    }
}
