/*
 * Keeps one task pane per Word window: a login pane while the user is not authenticated and a
 * description pane once they are. Panes are stored in the static _taskPanes, keyed by GetPaneKey,
 * so every instance sees the same map. The constructor routes login, ribbon and ribbon-manager
 * events into ToggleCustomTaskPaneVisibility, which shows, replaces or builds a pane through
 * CreateTaskPaneForDocument. Authentication is read from OfficeAuthSession when it is enabled and
 * from the stored login flag otherwise. Whenever a pane leaves the map, RemoveCustomTaskPaneEvent
 * is raised so listeners can release it.
 */
using log4net;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Ralmevik.Core.Login;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Utils;
using Ralmevik.Core.Resources;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;

namespace Ralmevik.Core.SharedOfficeAppServices
{
    public partial class WordService
    {
        /// <summary>
        /// Taken from the ApplicationManager singleton in the constructor; supplies the active
        /// document, language strings and the Word application.
        /// </summary>
        private ApplicationManager appManager;

        /// <summary>
        /// Keys by window handle, so panes belong to a Word window rather than to a document
        /// object; for example, handle 1234 gives "WordWindow:1234". The key is null when the
        /// document is null or has no window, and callers treat null as nothing to do.
        /// </summary>
        public static string GetPaneKey(Document document)
        {
            Window window = GetPaneWindow(document);
            return window != null ? "WordWindow:" + window.Hwnd.ToString() : null;
        }

        private static readonly ILog logger = LogManager.GetLogger(typeof(WordService));
        /// <summary>
        /// Raised with the pane that was just removed from _taskPanes.
        /// </summary>
        public static event RemoveCustomTaskPaneEventHandler RemoveCustomTaskPaneEvent;
        /// <summary>
        /// Static, and reassigned by each constructor call from the application manager's current
        /// application object.
        /// </summary>
        private static Microsoft.Office.Interop.Word.Application app;
        private readonly IAddInContext _context;
        private readonly CustomTaskPaneCollection _ctpCollection;
        /// <summary>
        /// Panes keyed by GetPaneKey, shared by every WordService instance.
        /// </summary>
        public static readonly Dictionary<string, CustomTaskPane> _taskPanes = new Dictionary<string, CustomTaskPane>();

        /// <summary>
        /// The document's active window, which its pane is added to; null when the document has no
        /// window.
        /// </summary>
        private static Window GetPaneWindow(Document document)
        {
            return document != null && document.Windows.Count > 0 ? document.ActiveWindow : null;
        }

        /// <summary>
        /// Event wiring must be in place before UserLogin runs, since the first pane may be created
        /// from that call.
        /// </summary>
        public WordService(IAddInContext context)
        {
            appManager = ApplicationManager.GetInstance();
            _context = context;
            app = appManager.GetApplication() as Microsoft.Office.Interop.Word.Application;
            _ctpCollection = _context.TaskPaneCollection;

            LoginWindow.OpenCustomTaskPaneEvent += Ribbon_OpenCustomTaskPaneEvent;
            LoginWindow.CloseLoginCustomTaskPaneEvent += Ribbon_CloseLoginCustomTaskPaneEvent;
            Ribbon.CloseAllCustomTaskPaneEvent += Ribbon_CloseAllPanesOnDisablingStyleGuard;
            Ribbon.OpenCustomTaskPaneEvent += Ribbon_OpenCustomTaskPaneEvent;
            Ribbon.CloseDescriptionPaneEvent += Ribbon_CloseDescriptionTaskPaneEvent;
            // Removing before adding keeps this instance's handler subscribed at most once.
            RibbonEventManager.OpenCustomTaskPaneEvent -= REM_OpenCustomTaskPaneHandler;
            RibbonEventManager.OpenCustomTaskPaneEvent += REM_OpenCustomTaskPaneHandler;
            RibbonEventManager.RefreshCustomTaskPaneEvent += Ribbon_OpenCustomTaskPaneEvent;
            Ribbon.OpenLoginCustomTaskPaneEvent += Ribbon_OpenLoginCustomTaskPaneEvent;

            UserLogin();
        }

        /// <summary>
        /// An enabled OfficeAuthSession decides by token presence alone; otherwise the stored login
        /// flag decides.
        /// </summary>
        private static bool IsUserAuthenticated =>
            OfficeAuthSession.IsEnabled ? OfficeAuthSession.HasAccessToken
                                        : PelrilorSettingsUtils.isUserLoggedIn;

        /// <summary>
        /// Unauthenticated users get the login pane toggled, or a new pane if none exists. For
        /// authenticated users, an existing description pane is shown and loaded with the response.
        /// Any other pane is dropped and rebuilt, then this method runs once more to load it. The
        /// second pass ends because it finds a description pane.
        /// </summary>
        public void ToggleCustomTaskPaneVisibility(Document document, ReConstructedApiResponse response = null)
        {
            if (!Ribbon.IsAddinEnabled)
                return;

            string paneKey = GetPaneKey(document);
            if (paneKey == null)
                return;

            if (!IsUserAuthenticated)
            {
                if (document != null && _taskPanes.TryGetValue(paneKey, out CustomTaskPane loginPane))
                {
                    WpfHostControl wpf = loginPane.Control as WpfHostControl;
                    if (wpf?.HostedElement is LoginWindow)
                    {
                        loginPane.Visible = !loginPane.Visible;
                    }
                    else
                    {
                        CreateTaskPaneForDocument(document);
                    }
                }
                else
                {
                    CreateTaskPaneForDocument(document);
                }

                Ribbon.InvalidateControl("descriptionButton");
                return;
            }

            if (_taskPanes.TryGetValue(paneKey, out CustomTaskPane pane))
            {
                var wpfHostControl = pane.Control as WpfHostControl;

                if (wpfHostControl != null && wpfHostControl.HostedElement is DescriptionWindow descWindow)
                {
                    pane.Visible = true;
                    Ribbon.IsDescPaneEnabled = true;
                    Ribbon.InvalidateControl("descriptionButton");

                    // response.s supplies the selected text, which is empty when no response is
                    // given.
                    string selectedText = response?.s ?? string.Empty;

                    if (response != null)
                    {
                        // These are set only when a response exists, so a call without one keeps
                        // the earlier item and range.
                        ContextMenuFunctions.responseItem = response;
                        ContextMenuFunctions.range = response.WordRange;
                    }
                    // The last argument is true only when a response was passed.
                    descWindow.LoadDescriptionPanelUI(response, selectedText, response != null);
                    return;
                }
            }

            // Reached while authenticated when the window has no description pane. An old pane,
            // for example a login pane, must leave the map first because CreateTaskPaneForDocument
            // skips keys that are already present.
            if (_taskPanes.TryGetValue(paneKey, out var existingPane))
            {
                _taskPanes.Remove(paneKey);
                RemoveCustomTaskPaneEvent?.Invoke(existingPane);
            }
            CreateTaskPaneForDocument(document);

            // The recursive call runs only if creation actually produced a description pane, so a
            // failed creation does not loop.
            if (_taskPanes.TryGetValue(paneKey, out var createdPane)
                && GetHostedControl<DescriptionWindow>(createdPane) != null)
            {
                ToggleCustomTaskPaneVisibility(document, response);
            }
        }

        /// <summary>
        /// Returns false when there is no active document, no pane for its window, or a pane that
        /// is not a description pane; otherwise asks the description window.
        /// </summary>
        public static bool DescPanelVisibility()
        {
            Document document = Ralmevik.Core.Manager.ApplicationManager.GetInstance().GetEditorObject(null) as Document;
            if (document == null)
                return false;

            bool descPanelVisibility = false;
            string paneKey = GetPaneKey(document);
            if (_taskPanes.TryGetValue(paneKey, out CustomTaskPane pane))
            {
                WpfHostControl wpfHostControl = pane.Control as WpfHostControl;
                if (wpfHostControl != null && wpfHostControl.HostedElement is DescriptionWindow descWindow)
                {
                    descPanelVisibility = descWindow.GetDescriptionPanelVisibility(descWindow);
                }
            }
            return descPanelVisibility;
        }

        /// <summary>
        /// Holds keys whose panes are being built on this instance. A call for the same key that
        /// arrives during construction returns early.
        /// </summary>
        private readonly HashSet<string> creatingPanes = new HashSet<string>();

        /// <summary>
        /// Does nothing when the add-in is disabled, the document has no window, or the window
        /// already has a pane. Otherwise it adds a description pane or a login pane depending on
        /// authentication.
        /// </summary>
        public void CreateTaskPaneForDocument(Document document)
        {
            if (!Ribbon.IsAddinEnabled)
                return;

            string paneKey = GetPaneKey(document);
            if (paneKey == null)
                return;

            if (_taskPanes.ContainsKey(paneKey))
                return;

            if (!creatingPanes.Add(paneKey))
                return;

            try
            {
                CustomTaskPane ctp;
                if (IsUserAuthenticated)
                {
                    var descriptionWindow = new DescriptionWindow();
                    var wpfHost = new WpfHostControl(descriptionWindow);

                    // A dev-mode flag selects a fixed title; otherwise the title is the language
                    // string, with a literal used when that lookup returns null.
                    ctp = _ctpCollection.Add(
                        wpfHost,
                        appManager.IsStyleGuardDevMode
                            ? "StyleGuard Dev"
                            : appManager.GetLanguageStringValue("general.longSystemName") ?? "StyleGuard Pro",
                        GetPaneWindow(document));

                    ctp.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                    ctp.Width = PelrilorSettingsUtils.GetScreenWidth();

                    _taskPanes[paneKey] = ctp;
                    // The chained assignment marks the description pane as enabled on the ribbon
                    // and shows the pane.
                    ctp.Visible = Ribbon.IsDescPaneEnabled = true;
                    // Subscribing after the pane is shown keeps the first display from triggering
                    // the handler.
                    ctp.VisibleChanged += DescriptionWindow_VisibleChanged;

                    DescriptionWindow.RegisterInstance(descriptionWindow);
                }
                else
                {
                    var login = new LoginWindow();
                    var loginHost = new LoginPane(login);

                    ctp = _ctpCollection.Add(
                        loginHost,
                        appManager.GetLanguageStringValue("loginDialog.title") ?? "Login",
                        GetPaneWindow(document)
                    );
                    ctp.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                    ctp.Visible = true;
                    // The handler is also attached after the first show, so only later visibility
                    // changes reach it.
                    ctp.VisibleChanged += LoginPane_VisibleChanged;
                }

                if (paneKey != null) _taskPanes[paneKey] = ctp;
            }
            catch (COMException ex)
            {
                logger.Error("CreateTaskPaneForDocument COM error", ex);
            }
            catch (Exception ex)
            {
                logger.Error("CreateTaskPaneForDocument general error", ex);
            }
            finally
            {
                // Releasing the key even after an exception lets a later call try again.
                creatingPanes.Remove(paneKey);
            }
        }

        /// <summary>
        /// Looks up the active document's pane instead of using sender. It mirrors that pane's
        /// visibility into the ribbon flag, refreshes the button and saves the user options
        /// locally.
        /// </summary>
        private void DescriptionWindow_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                string paneKey = GetPaneKey(appManager.GetEditorObject(null) as Document);
                if (string.IsNullOrEmpty(paneKey))
                    return;
                if (_taskPanes.TryGetValue(paneKey, out CustomTaskPane pane) && GetHostedControl<DescriptionWindow>(pane) != null)
                {
                    Ribbon.IsDescPaneEnabled = pane.Visible;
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
        /// Acts only when a login pane is hidden while the add-in is enabled and the user has
        /// meanwhile authenticated.
        /// </summary>
        private void LoginPane_VisibleChanged(object sender, EventArgs e)
        {
            CustomTaskPane customTaskPane = sender as CustomTaskPane;
            if (customTaskPane?.Control is LoginPane && Ribbon.IsAddinEnabled
                && !customTaskPane.Visible)
            {
                if (IsUserAuthenticated)
                {
                    Ribbon_CloseLoginCustomTaskPaneEvent();
                }
            }
        }

        /// <summary>
        /// Only a visible login pane is affected: it is hidden, removed from the map and announced.
        /// Errors go to the console.
        /// </summary>
        public void Ribbon_CloseLoginCustomTaskPaneEvent()
        {
            try
            {
                string paneKey = GetPaneKey(appManager.GetEditorObject(null) as Document);
                if (_taskPanes.TryGetValue(paneKey, out CustomTaskPane pane) && GetHostedControl<LoginWindow>(pane) != null)
                {
                    if (pane.Visible)
                    {
                        pane.Visible = false;
                        _taskPanes.Remove(paneKey);
                        RemoveCustomTaskPaneEvent?.Invoke(pane);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error closing login pane: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks every pane in the collection and hides any login or description pane that is not a
        /// value in the given map. Nothing is removed from the collection.
        /// </summary>
        public void CloseAllPanesExceptInGlobalList(Dictionary<string, CustomTaskPane> taskPanes)
        {
            try
            {
                foreach (CustomTaskPane pane in _ctpCollection)
                {
                    if (!taskPanes.Values.Contains(pane))
                    {
                        if (GetHostedControl<DescriptionWindow>(pane) != null || GetHostedControl<LoginWindow>(pane) != null)
                        {
                            pane.Visible = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Work runs on the UI thread. The pane is created if it is missing. When the error flag is
        /// set, the error shows in the login view (unauthenticated) or the description view
        /// (authenticated). When the flag is clear, the description view's error is hidden.
        /// </summary>
        private void REM_OpenCustomTaskPaneHandler(object editorObj, ReConstructedApiResponse response = null)
        {
            var document = editorObj as Microsoft.Office.Interop.Word.Document;
            if (document == null)
                return;

            try
            {
                UIThreadInvoker.RunOnUIThread(() =>
                {
                    string paneKey = GetPaneKey(document);

                    if (!_taskPanes.TryGetValue(paneKey, out CustomTaskPane pane))
                    {
                        CreateTaskPaneForDocument(document);
                        // Looked up again because creation may have been skipped or failed, in
                        // which case pane stays null and the check below exits.
                        _taskPanes.TryGetValue(paneKey, out pane);
                    }

                    if (pane == null)
                        return;

                    // The early returns in this block leave only the lambda.
                    if (UserErrorMessageUtils.showErrorUserMessage)
                    {
                        if (!IsUserAuthenticated)
                        {
                            var loginView = GetHostedControl<LoginWindow>(pane);
                            if (loginView != null)
                            {
                                loginView.Show_Error_UserMessage();
                                pane.Visible = true;
                                return;
                            }
                        }
                        else
                        {
                            var descView = GetHostedControl<DescriptionWindow>(pane);
                            if (descView != null)
                            {
                                pane.Visible = true;
                                descView.Show_Error_UserMessage();
                                return;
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
                Console.WriteLine(ex.Message);
            }
        }

        private void Ribbon_OpenLoginCustomTaskPaneEvent(object editorObj)
        {
            ToggleCustomTaskPaneVisibility(editorObj as Document);
        }

        private void Ribbon_OpenCustomTaskPaneEvent(object editorObj, ReConstructedApiResponse response)
        {
            ToggleCustomTaskPaneVisibility(editorObj as Document, response);
        }

        /// <summary>
        /// Hides a description pane only; a login pane in the same window stays as it is.
        /// </summary>
        private void Ribbon_CloseDescriptionTaskPaneEvent()
        {
            Document document = appManager.GetEditorObject(null) as Document;
            if (document != null)
            {
                string paneKey = GetPaneKey(document);
                if (_taskPanes.TryGetValue(paneKey, out CustomTaskPane pane))
                {
                    if (!IsDescriptionWindow(pane))
                        return;
                    pane.Visible = false;
                }
            }
        }

        /// <summary>
        /// Refreshes the pane for the new document, then records the cursor position and paragraph
        /// count in HandleMultipleInstances. The add calls are not awaited, so this method returns
        /// without waiting for them.
        /// </summary>
        public void OpenDocument(Microsoft.Office.Interop.Word.Document doc)
        {
            UserLogin();
            Ribbon.InvalidateControl("autoScanButton");

            int cursorPosition = app.Selection.Start;
            int paraCount = appManager.GetCountOfParaGraphs();

            // The cursor is stored when the stored value is 0 or larger than the current position.
            // With 50 stored and the cursor at 20 it is stored; with 10 stored it is not.
            if (HandleMultipleInstances.Get_TempCurposDictionary() == 0 || HandleMultipleInstances.Get_TempCurposDictionary() > cursorPosition)
            {
                _ = HandleMultipleInstances.AddTo_TempCurposDictionary(HandleMultipleInstances.GenerateUniqueKey(doc), cursorPosition).GetAwaiter();
            }

            // The paragraph count is recorded only when the stored value is 0.
            if (HandleMultipleInstances.Get_TempParaCountDictionary() == 0)
            {
                _ = HandleMultipleInstances.AddTo_TempParaCountDictionary(HandleMultipleInstances.GenerateUniqueKey(doc), paraCount).GetAwaiter();
            }
        }

        /// <summary>
        /// Hides and announces each login or description pane.
        /// </summary>
        public void Ribbon_CloseAllPanesOnDisablingStyleGuard()
        {
            try
            {
                foreach (CustomTaskPane pane in _taskPanes.Values)
                {
                    if (_taskPanes.Values.Contains(pane))
                    {
                        if (IsDescriptionWindow(pane) || IsLoginWindow(pane))
                        {
                            pane.Visible = false;
                            RemoveCustomTaskPaneEvent.Invoke(pane);
                        }
                    }
                }
                // The map is cleared after the loop, because changing a dictionary while
                // enumerating it throws.
                _taskPanes.Clear();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Returns early when Word has no open documents or there is no active document. When the
        /// add-in is enabled, an unauthenticated user gets ribbon buttons disabled and the login
        /// pane toggled. An authenticated user whose window has no pane gets one through the
        /// toggle. Otherwise the ribbon flags are enabled and the existing pane is shown. When the
        /// add-in is disabled, only the ribbon group flag is cleared.
        /// </summary>
        public void UserLogin()
        {
            if (appManager.IsWordApplication && !appManager.AreAnyDocumentsOpen(null)) // If No Document open return
                return;

            Document document = appManager.GetEditorObject(null) as Document;
            if (document == null)
                return;

            if (Ribbon.IsAddinEnabled)
            {
                if (!(OfficeAuthSession.IsEnabled
                      ? OfficeAuthSession.HasAccessToken
                      : PelrilorSettingsUtils.isUserLoggedIn))
                {
                    Ribbon.isRibbonBtn_EnabledBasedOnLogin = false;
                    ToggleCustomTaskPaneVisibility(document);
                    return;
                }

                if (_taskPanes.Count == 0 || !_taskPanes.ContainsKey(GetPaneKey(document)))
                {
                    ToggleCustomTaskPaneVisibility(document);
                    return;
                }

                Ribbon.isRibbonBtn_EnabledBasedOnLogin = true;
                Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = true;
                _taskPanes[GetPaneKey(document)].Visible = true;
            }
            else
            {
                Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = false;
            }
        }

        /// <summary>
        /// Unwraps the element hosted in a WpfHostControl, or else casts the pane's control
        /// directly. Returns null for a null pane or a type that does not match.
        /// </summary>
        public T GetHostedControl<T>(CustomTaskPane pane) where T : class
        {
            WpfHostControl wpfHostControl = pane?.Control as WpfHostControl;
            if (wpfHostControl != null)
            {
                return wpfHostControl.HostedElement as T;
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

    }
}
