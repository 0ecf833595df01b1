/*
 * Keeps proofing task panes and findings in step with the Outlook message editors that are open,
 * both inline replies in the explorer and popped-out Inspector windows. Inline-response open and
 * close events bump a shared generation counter; the deferred cleanup and pop-out detection
 * started on close compare their captured generation with it, so a newer event makes stale work
 * stand down. Inspector activation builds the pane once Word exposes an editable document, and
 * otherwise starts a single retry loop of 250 ms steps. Inspector close first marks the window as
 * closing, then after a delay detaches its handlers and drops its cached keys and per-document
 * state. Word selection changes are marshalled to the UI thread, where the document text is
 * compared with the text last seen for its key to drop stale findings, show the finding under the
 * caret and queue rescans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Office.Interop.Outlook;
using Ralmevik.Core;
using Ralmevik.Core.Login;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.SharedOfficeAppServices;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Utils;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using ThisAddInOutlook = StyleGuardProOutlook.ThisAddIn;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Action = System.Action;
using Exception = System.Exception;
using Task = System.Threading.Tasks.Task;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;
using Document = Microsoft.Office.Interop.Word.Document;
using Selection = Microsoft.Office.Interop.Word.Selection;

public partial class ExplorerWrapper
{

    /// <summary>
    /// Explorer whose active inline response is read when logging state and when resolving the mail
    /// that owns a selected inline document.
    /// </summary>
    private Microsoft.Office.Interop.Outlook.Explorer explorer;
    private Microsoft.Office.Interop.Outlook.ExplorerEvents_10_Event explorerEvents;
    private Microsoft.Office.Interop.Word.ApplicationEvents4_WindowSelectionChangeEventHandler windowSelectionChangeHandler;
    private Microsoft.Office.Interop.Word.ApplicationEvents4_WindowBeforeRightClickEventHandler windowBeforeRightClickHandler;
    private Microsoft.Office.Interop.Outlook.Inspectors inspectors;
    private Application outlookApp;
    /// <summary>
    /// Inspectors whose pane is known to exist. Membership ends both retry loops; it is cleared
    /// when the Inspector closes, or when activation finds the pane has gone.
    /// </summary>
    private readonly HashSet<Inspector> initializedInspectors = new HashSet<Inspector>();
    /// <summary>
    /// Inspectors between Inspector.Close and the deferred cleanup. Selection events, retries and
    /// pop-out detection skip them. Reactivating the window removes the mark.
    /// </summary>
    private readonly HashSet<Inspector> closingInspectors = new HashSet<Inspector>();
    /// <summary>
    /// The exact delegate attached to each Inspector, kept so that cleanup can detach that same
    /// delegate. Presence in this map is also how the retry and pop-out code tell that an Inspector
    /// is tracked.
    /// </summary>
    private readonly Dictionary<Inspector, InspectorEvents_10_ActivateEventHandler> inspectorActivationHandlers = new Dictionary<Inspector, InspectorEvents_10_ActivateEventHandler>();
    private readonly Dictionary<Inspector, InspectorEvents_10_CloseEventHandler> inspectorCloseHandlers = new Dictionary<Inspector, InspectorEvents_10_CloseEventHandler>();
    /// <summary>
    /// Inspectors with a retry loop running. HashSet.Add returns false for an Inspector already
    /// here, which keeps the number of loops per Inspector to one.
    /// </summary>
    private readonly HashSet<Inspector> pendingInspectorInitialization = new HashSet<Inspector>();
    private Ralmevik.Core.Login.LoginWindow loginWindow;
    private WordApplication wordApp;
    /// <summary>
    /// Each read reassigns the private field to the shared OutlookService dictionary, so callers
    /// that add or remove through this property change the shared map.
    /// </summary>
    public Dictionary<String, CustomTaskPane> TaskPanes
    {
        get
        {
            return _taskPanes = OutlookService._taskPanes;
        }
    }
    private Microsoft.Office.Tools.CustomTaskPane customTaskPane;
    private static Ralmevik.Core.Login.LoginService loginService;
    private Ralmevik.Core.RestAPIProofing.ProofingRestAPI restAPI;
    private Ralmevik.Core.RestAPIProofing.HandleGlobalList handleGlobalList;
    private Dictionary<object, Document> _itemDocumentMap;
    private static readonly ILog logger = LogManager.GetLogger(typeof(ExplorerWrapper));
    private Dictionary<string, CustomTaskPane> _taskPanes;
    /// <summary>
    /// Cancellation source for the latest selection-change pass. It is replaced on every selection
    /// event, and an inline close cancels whichever one is current at that moment.
    /// </summary>
    private System.Threading.CancellationTokenSource _cts;
    private bool _initialized;
    private bool _isHandlingRightClick;
    /// <summary>
    /// Set while findings are invalidated and underlines repaired. Any selection event raised
    /// during that work returns at once instead of running again.
    /// </summary>
    private bool _isInvalidatingFindings;
    /// <summary>
    /// Bumped with Interlocked by every inline-response open and close. Deferred work captures the
    /// value and reads it back with Volatile.Read to learn whether a newer event has replaced it.
    /// </summary>
    private int _inlineResponseLifecycleGeneration;
    /// <summary>
    /// Editor of the inline reply that is closing. Selection events on it are ignored until the
    /// next inline response clears this field.
    /// </summary>
    private Document _closingInlineResponseDocument;
    /// <summary>
    /// Message key of the current inline reply, set when the reply opens. Close takes it to clear
    /// that message's state and to find its popped-out Inspector, then resets it so the state is
    /// cleared once.
    /// </summary>
    private string _inlineResponseDocumentKey;
    /// <summary>
    /// Whole document text seen at the last selection event, per response key. A difference from
    /// the current text signals an edit.
    /// </summary>
    private readonly Dictionary<string, string> _lastSelectionEventText = new Dictionary<string, string>();
    /// <summary>
    /// Cached document keys under the Outlook item. Lookups try this map before the Inspector map.
    /// </summary>
    private readonly Dictionary<object, string> _itemDocumentKeys = new Dictionary<object, string>();
    private readonly Dictionary<Inspector, string> _inspectorDocumentKeys = new Dictionary<Inspector, string>();
    private readonly Dictionary<Inspector, Document> inspectorDocs = new Dictionary<Inspector, Document>();
    /// <summary>
    /// Static, so it is shared by every instance: the finding most recently shown for each response
    /// key. It is removed when the caret leaves all findings.
    /// </summary>
    private static readonly Dictionary<string, Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties.ReConstructedApiResponse> _selectedItemPerDocument = new Dictionary<string, Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties.ReConstructedApiResponse>();
    private void Explorer_Activate()
    {
        if (logger.IsDebugEnabled)
            logger.Debug("[OutlookInlineLifecycle] Explorer.Activate " + GetInlineResponseState());
    }

    private void Explorer_Deactivate()
    {
        if (logger.IsDebugEnabled)
            logger.Debug("[OutlookInlineLifecycle] Explorer.Deactivate " + GetInlineResponseState());
    }

    /// <summary>
    /// Each COM probe has its own try, so a property that throws leaves its flag false and the log
    /// line is still built. The inline editor is read only after an inline response is seen.
    /// </summary>
    private string GetInlineResponseState()
    {
        bool inlineResponse = false;
        bool inlineEditor = false;
        bool activeInspector = false;
        try { inlineResponse = explorer?.ActiveInlineResponse != null; }
        catch (COMException) { }
        if (inlineResponse)
        {
            try { inlineEditor = explorer.ActiveInlineResponseWordEditor != null; }
            catch (COMException) { }
        }
        try { activeInspector = outlookApp?.ActiveInspector() != null; }
        catch (COMException) { }
        return $"thread={Thread.CurrentThread.ManagedThreadId}, inlineResponse={inlineResponse}, inlineEditor={inlineEditor}, cachedInlineEditor={OutlookService.InlineResponseDoc != null}, activeInspector={activeInspector}";
    }

    /// <summary>
    /// Two parts run independently. The pooled task sets up the login service and the global list,
    /// and writes a three-part Major.Minor.Build string to BuildVersion. The UI-thread part writes
    /// the full version string to the same property, so the value left at the end depends on which
    /// part finishes last.
    /// </summary>
    private void InitializeHeavy()
    {
        // Heavy initialization that can run in background
        _ = Task.Run(() =>
        {
            loginService = Ralmevik.Core.Login.LoginService.Instance;
            handleGlobalList = new Ralmevik.Core.RestAPIProofing.HandleGlobalList();
            var version = ApplicationManager.version = Assembly.GetExecutingAssembly().GetName().Version;

            ContextMenuFunctions.BuildVersion = $"{version.Major}.{version.Minor}.{version.Build}";
        });

        // UI-specific code that must run on the main thread
        UIThreadInvoker.RunOnUIThread(new Action(async () =>
        {
            ContextMenuFunctions.BuildVersion = $"{Assembly.GetExecutingAssembly().GetName().Version}";
            await PelrilorSettingsUtils.GetDisplayType();
        }));

    }

    /// <summary>
    /// Takes the pane out of the add-in's CustomTaskPanes collection only. The shared TaskPanes
    /// dictionary keeps its entry.
    /// </summary>
    private void RemoveCustomTaskPanes(CustomTaskPane taskPane)
    {
        StyleGuardProOutlook.Globals.ThisAddIn.CustomTaskPanes.Remove(taskPane);
    }
    /// <summary>
    /// Walks every tracked pane. The notification is hidden only on panes whose WPF host holds a
    /// DescriptionWindow; other panes are skipped.
    /// </summary>
    private void OnNotificationDismissed()
    {
        foreach (var taskPane in TaskPanes.Values)
        {
            if (taskPane.Control is WpfHostControl wpfControl
                && wpfControl.HostedElement is DescriptionWindow descWindow)
            {
                descWindow.HideNotificationWindow();
            }
        }
    }
    /// <summary>
    /// The order of steps matters. The generation is bumped before anything else so older deferred
    /// work sees a mismatch. The editor is remembered as closing before InlineResponseDoc is
    /// cleared, so late selection events from it are dropped. The key is read and then nulled, so a
    /// second close has nothing to clear.
    /// </summary>
    private void ActiveExplorer_InlineResponseClose()
    {
        var closeGeneration = Interlocked.Increment(ref _inlineResponseLifecycleGeneration);
        // Captured before anything can replace _cts, so both this cancel and the later deferred
        // cancel hit the closing reply's scan and not one started afterwards.
        var scanToCancel = _cts;
        _closingInlineResponseDocument = OutlookService.InlineResponseDoc;
        scanToCancel?.Cancel();
        OutlookService.InlineResponseDoc = null;
        ContextMenuFunctions.responseItem = null;
        ContextMenuFunctions.range = null;
        var mailKey = _inlineResponseDocumentKey;
        _inlineResponseDocumentKey = null;
        // With a null key only the asynchronous part starts, and it returns at once without
        // touching any dictionary.
        ClearGlobalStateForDocument(mailKey);
        logger.Info($"[OutlookInlineLifecycle] Explorer.InlineResponseClose; generation={closeGeneration}, cachedDocumentKeyAvailable={!string.IsNullOrEmpty(mailKey)}.");

        // Cleanup and pop-out detection run after a short delay so Outlook can finish
        // closing the inline response first.
        _ = CleanupClosedInlineResponseAsync(closeGeneration, mailKey, scanToCancel);
        // Neither task is awaited. Both run at the same time and each compares closeGeneration
        // independently.
        _ = InitializePoppedOutInspectorAsync(closeGeneration, mailKey);
    }

    /// <summary>
    /// Polls every 250 ms for up to 20 attempts, about five seconds, for the Inspector that shows
    /// the mail just popped out of the inline reply. An attempt with no active Inspector, or with a
    /// different mail, simply waits for the next round. Polling stops on shutdown, on a newer
    /// lifecycle event, on a closing Inspector, or once the Inspector is initialized.
    /// </summary>
    private async Task InitializePoppedOutInspectorAsync(int closeGeneration, string mailKey)
    {
        // With no key, no Inspector can be matched to the closed reply.
        if (string.IsNullOrEmpty(mailKey)) return;

        for (var attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(250).ConfigureAwait(false);
            if (ProofingService.IsShuttingDown) return;

            // Written inside the UI-thread delegate and read after RunOnUIThread returns, to
            // decide whether polling ends.
            var finished = false;
            UIThreadInvoker.RunOnUIThread(() =>
            {
                if (ProofingService.IsShuttingDown || closeGeneration != Volatile.Read(ref _inlineResponseLifecycleGeneration))
                {
                    finished = true;
                    return;
                }
                try
                {
                    var activeInspector = outlookApp.ActiveInspector();
                    if (activeInspector == null) return;
                    if (closingInspectors.Contains(activeInspector))
                    {
                        finished = true;
                        return;
                    }

                    // Only take over the Inspector that holds the mail that was just popped out.
                    var mailItem = activeInspector.CurrentItem as MailItem;
                    if (mailItem == null || !string.Equals(OutlookService.GetMessageKey(mailItem), mailKey, StringComparison.Ordinal)) return;
                    // An Inspector with no recorded activation handler goes through
                    // Inspectors_NewInspector first. This is the same map the retry loop uses to
                    // decide that an Inspector is tracked.
                    if (!inspectorActivationHandlers.ContainsKey(activeInspector)) Inspectors_NewInspector(activeInspector);
                    Inspector_Activate(activeInspector);
                    // Polling ends only when activation actually produced an initialized pane;
                    // otherwise the next attempt tries again.
                    finished = initializedInspectors.Contains(activeInspector);
                }
                catch (COMException) { }
            });
            if (finished) return;
        }
    }

    /// <summary>
    /// A new generation makes any pending close cleanup and pop-out polling stand down. The closing
    /// document and the key are reset, so the key is set again only if this reply's editor is
    /// found.
    /// </summary>
    private void InlineResponseHandler_InlineResponse(object Item)
    {
        try
        {
            Interlocked.Increment(ref _inlineResponseLifecycleGeneration);
            _closingInlineResponseDocument = null;
            _inlineResponseDocumentKey = null;
            if (logger.IsDebugEnabled)
                logger.Debug($"[OutlookInlineLifecycle] Explorer.InlineResponse received itemType={Item?.GetType().Name}, {GetInlineResponseState()}");
            RunIfOpenNewEditor();
            UserLogin();
            // Mail events, the pane and Word subscriptions are set up only for a MailItem with an
            // authenticated user. Other items get only the ribbon refresh and the pane toggle
            // below.
            if (Item is MailItem mailItem && OutlookService.IsUserAuthenticated)
            {
                EventsOn_CloseSend(mailItem);
                EventsOn_ReplyForward(mailItem);
                ToDoOn_NewWordEditor();
                // The editor comes from the explorer's active inline response rather than from the
                // item passed in.
                OutlookService.InlineResponseDoc = outlookApp.ActiveExplorer().ActiveInlineResponseWordEditor as Document;
                if (OutlookService.InlineResponseDoc != null)
                {
                    CacheDocumentKey(mailItem, null, OutlookService.InlineResponseDoc);
                    // With a null Inspector and this document equal to InlineResponseDoc, the key
                    // comes from the explorer's inline MailItem. When that cannot be resolved, it
                    // falls back to GenerateUniqueKey for the document.
                    _inlineResponseDocumentKey = GetResponseKeyForSelection(OutlookService.InlineResponseDoc, null);
                    SubscribeToWordEventsForDocument(OutlookService.InlineResponseDoc);
                }
                if (logger.IsDebugEnabled)
                    logger.Debug($"[OutlookInlineLifecycle] Inline response initialized {GetInlineResponseState()}");
            }

            _ = InvalidateRibbonAfterDelayAsync(500);

            // When an Inspector is current its editor is used; otherwise the app manager's editor
            // object is used. In that case the Inspector passed in is null.
            if (OutlookService.currentInspector != null)
                _outlookService.ToggleCustomTaskPaneVisibility(OutlookService.currentInspector.WordEditor as Document, null, OutlookService.currentInspector);
            else
                _outlookService.ToggleCustomTaskPaneVisibility(appManager.GetEditorObject() as Document, null, OutlookService.currentInspector);

        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            Ribbon.InvalidateRibbon();
        }

    }
    /// <summary>
    /// Waits 350 ms, then on the UI thread removes the "ActiveExplorer" pane and syncs the
    /// description-button state. If the generation moved on, nothing is touched. Example: a close
    /// bumps the counter to 5 and a new reply 200 ms later makes it 6; the check at 350 ms sees 5 ≠
    /// 6 and keeps the new reply's pane.
    /// </summary>
    private async Task CleanupClosedInlineResponseAsync(int closeGeneration, string closedDocumentKey, System.Threading.CancellationTokenSource scanToCancel)
    {
        try
        {
            await Task.Delay(350).ConfigureAwait(false);
            UIThreadInvoker.RunOnUIThread(() =>
            {
                if (closeGeneration != Volatile.Read(ref _inlineResponseLifecycleGeneration))
                {
                    logger.Info($"[OutlookInlineLifecycle] Deferred inline-response cleanup cancelled by a newer lifecycle event; generation={closeGeneration}.");
                    return;
                }
                // Cancels the same scan that the close already cancelled. Errors are logged so
                // that the pane removal still runs.
                try { scanToCancel?.Cancel(); }
                catch (Exception ex) { logger.Warn($"[OutlookInlineLifecycle] Could not cancel the closing response scan; generation={closeGeneration}.", ex); }
                logger.Debug($"[OutlookInlineLifecycle] Removing inline-response task panes; generation={closeGeneration}.");
                _outlookService?.RemoveTaskPaneForKey("ActiveExplorer");
                Ribbon.IsDescPaneEnabled = OutlookService.DescPanelVisibility();
                Ribbon.InvalidateControl("descriptionButton");
                Ribbon.InvalidateControl("styleGuardTab");
                logger.Info($"[OutlookInlineLifecycle] Closed inline response cleanup completed; generation={closeGeneration}.");
            });
        }
        catch (Exception ex)
        {
            logger.Error($"[OutlookInlineLifecycle] Deferred inline-response cleanup failed; generation={closeGeneration}.", ex);
        }
    }

    /// <summary>
    /// ConfigureAwait(false) resumes on a pool thread, so the ribbon call is sent back to the UI
    /// thread.
    /// </summary>
    private async Task InvalidateRibbonAfterDelayAsync(int delayMilliseconds)
    {
        await Task.Delay(delayMilliseconds).ConfigureAwait(false);
        UIThreadInvoker.RunOnUIThread(() => Ribbon.InvalidateControl("styleGuardTab"));
    }

    /// <summary>
    /// async void: the inline-response handler does not wait for it, and its try/catch does not see
    /// exceptions thrown after the await.
    /// </summary>
    private async void RunIfOpenNewEditor()
    {
        Ralmevik.Core.RestAPIProofing.ContextMenuFunctions.BuildVersion = $"{Assembly.GetExecutingAssembly().GetName().Version}";
        await PelrilorSettingsUtils.GetDisplayType();
    }
    /// <summary>
    /// Marks the Inspector current and refreshes login state. When the user is authenticated and no
    /// pane exists, it creates one once Word exposes an editable document. Sent mail is skipped; an
    /// editor that is not ready schedules a bounded retry. The Inspector counts as initialized only
    /// when HasDescriptionTaskPane confirms the pane afterwards.
    /// </summary>
    private void Inspector_Activate(Inspector inspector)
    {
        try
        {
            // Reactivation cancels a close mark, so the selection handler stops ignoring this
            // window.
            closingInspectors.Remove(inspector);
            OutlookService.currentInspector = inspector;

            UserLogin(inspector);
            // Outlook can deactivate an individually opened message without closing it.
            // Clearing only the activation guard preserves that message's StyleGuard pane
            // while still allowing reactivation to recover a panel removed by document changes.
            if (!_outlookService.HasDescriptionTaskPane(inspector))
                initializedInspectors.Remove(inspector);

            if (OutlookService.IsUserAuthenticated)
            {
                if (!initializedInspectors.Contains(inspector) || !_outlookService.HasDescriptionTaskPane(inspector))
                {
                    // Sent messages get no StyleGuard pane.
                    if (inspector.CurrentItem is MailItem sentMail && sentMail.Sent)
                    {
                        logger.Debug("Skipping Task Pane initialization for a sent/read Outlook message.");
                        return;
                    }

                    // Wait until Outlook exposes the Word editor before creating the pane.
                    if (inspector.WordEditor is not Document documentCandidate)
                    {
                        logger.Debug("Inspector activated before its Word editor was available; scheduling a bounded initialization retry.");
                        ScheduleInspectorInitializationRetry(inspector);
                        return;
                    }

                    // A Document can exist without being editable yet; this waits for the app
                    // manager to report an open document for this Inspector.
                    if (!appManager.AreAnyDocumentsOpen(inspector))
                    {
                        logger.Debug("Inspector has no editable Word document; deferring Task Pane initialization.");
                        ScheduleInspectorInitializationRetry(inspector);
                        return;
                    }

                    OutlookService.currentInspector = inspector;
                    // The key is cached before the pane is built, so a later Inspector.Close can
                    // still find it.
                    CacheDocumentKey(inspector.CurrentItem, inspector, documentCandidate);
                    ToDoOn_NewWordEditor(inspector);

                    // The inspectorDocs entry marks an Inspector whose Word events are already
                    // subscribed, so repeated activations do not subscribe twice.
                    if (!inspectorDocs.ContainsKey(inspector))
                    {
                        SubscribeToWordEvents(inspector);
                    }
                    // Success is measured by whether the pane now exists, not by the calls above
                    // returning.
                    if (_outlookService.HasDescriptionTaskPane(inspector))
                    {
                        initializedInspectors.Add(inspector);
                        pendingInspectorInitialization.Remove(inspector);
                    }
                    else
                    {
                        ScheduleInspectorInitializationRetry(inspector);
                    }
                }
            }

            _ = InvalidateRibbonAfterDelayAsync(500);
        }
        catch (COMException ex) when (!initializedInspectors.Contains(inspector))
        {
            logger.Debug("Inspector editor is not ready during activation; scheduling initialization retry.", ex);
            ScheduleInspectorInitializationRetry(inspector);
        }
        catch (Exception ex)
        {
            logger.Error("Outlook Inspector activation failed.", ex);
            Ribbon.InvalidateRibbon();
        }
    }

    private void ScheduleInspectorInitializationRetry(Inspector inspector)
    {
        // Null Inspectors and Inspectors that already have a loop running return here.
        if (inspector == null || !pendingInspectorInitialization.Add(inspector)) return;
        _ = RetryInspectorInitializationAsync(inspector);
    }

    /// <summary>
    /// Up to 20 attempts, 250 ms apart. An attempt acts only while this Inspector is Outlook's
    /// active Inspector with a Word Document, and then reruns Inspector_Activate. That call may ask
    /// for another retry, but Add returns false because the Inspector is still pending, so no
    /// second loop starts. The loop stops when cleanup removed the Inspector, when it is
    /// initialized, closing or untracked, or on shutdown.
    /// </summary>
    private async Task RetryInspectorInitializationAsync(Inspector inspector)
    {
        for (var attempt = 1; attempt <= 20; attempt++)
        {
            await Task.Delay(250).ConfigureAwait(false);
            if (ProofingService.IsShuttingDown) return;

            var finished = false;
            try
            {
                UIThreadInvoker.RunOnUIThread(() =>
                {
                    if (ProofingService.IsShuttingDown || !pendingInspectorInitialization.Contains(inspector) || initializedInspectors.Contains(inspector) || closingInspectors.Contains(inspector) || !inspectorActivationHandlers.ContainsKey(inspector))
                    {
                        pendingInspectorInitialization.Remove(inspector);
                        finished = true;
                        return;
                    }
                    try
                    {
                        var currentInspector = outlookApp.ActiveInspector();
                        if (currentInspector == null || !currentInspector.Equals(inspector)) return;
                        if (inspector.WordEditor is Document)
                        {
                            Inspector_Activate(inspector);
                            finished = initializedInspectors.Contains(inspector);
                        }
                    }
                    catch (COMException) { }
                });
                if (finished) return;
            }
            catch (Exception ex)
            {
                logger.Debug("Inspector initialization retry could not access Outlook's UI thread.", ex);
                return;
            }
        }

        // Clearing the pending mark after the window ends lets a later activation start a fresh
        // loop.
        UIThreadInvoker.RunOnUIThread(() => pendingInspectorInitialization.Remove(inspector));
        logger.Debug("Inspector pane initialization retry window ended without creating a compose pane.");
    }

    /// <summary>
    /// With the default null Inspector, the app manager's current editor is used, as on the
    /// inline-reply path.
    /// </summary>
    private void ToDoOn_NewWordEditor(Inspector inspector = null)
    {
        Ribbon.InvalidateControl("autoScanButton");

        if (appManager.AreAnyDocumentsOpen(inspector))
        {
            UIThreadInvoker.RunOnUIThread(() =>
                {
                    _outlookService.CreateTaskPaneForDocument(appManager.GetEditorObject(inspector) as Document, inspector);

                });
        }
    }

    private void MailItem_ReplyOrForward(object Response, ref bool Cancel)
    {
    }

    /// <summary>
    /// Runs only when the editor is a Word Document. The map entry lets GetInspectorForDocument
    /// resolve selections and stops Inspector_Activate from subscribing again.
    /// </summary>
    public void SubscribeToWordEvents(Inspector inspector)
    {
        try
        {
            if (inspector?.WordEditor is Document docEditor)
            {
                SubscribeToWordEventsForDocument(docEditor);

                // Track this document by Outlook Inspector.
                inspectorDocs[inspector] = docEditor;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("SubscribeToWordEvents error: " + ex.Message);
        }
    }
    /// <summary>
    /// Uses the Inspector's editor. With no Inspector document, it falls back to the explorer's
    /// inline reply editor. Cancel is never set, and failures are only logged, so sending goes
    /// ahead either way.
    /// </summary>
    public void MailItem_Send(object item, Inspector inspector, ref bool Cancel)
    {
        // Remove StyleGuard underlines so they do not reach the sent message.
        try
        {
            var document = inspector?.WordEditor as Document;
            if (document == null)
            {
                try
                {
                    var activeExplorer = outlookApp?.ActiveExplorer();
                    if (activeExplorer?.ActiveInlineResponse != null)
                        document = activeExplorer.ActiveInlineResponseWordEditor as Document;
                }
                catch (COMException) { }
            }
            // Yields a count of 0 when the app manager is null.
            var removed = appManager?.RemoveStyleGuardUnderlinesFromOutlookDocument(document) ?? 0;
            logger.Info($"[OutlookEditorLifecycle] Item.Send removed {removed} StyleGuard underline(s) from the outgoing message.");
        }
        catch (Exception ex)
        {
            logger.Error("[OutlookEditorLifecycle] Item.Send StyleGuard underline cleanup failed.", ex);
        }
    }
    public void MailItem_Close(object item, Inspector inspector, ref bool Cancel)
    {
        // Cleanup runs when the Inspector closes, not here.
        logger.Debug("[OutlookEditorLifecycle] Item.Close received; waiting for the Inspector.Close event before cleanup.");
    }

    /// <summary>
    /// The window is marked closing at once, so selection events and retries ignore it during the
    /// 250 ms before cleanup.
    /// </summary>
    private void Inspector_Close(Inspector inspector)
    {
        if (inspector == null)
            return;
        closingInspectors.Add(inspector);

        // The item is read while the Inspector still holds it, so the key cached under the item
        // is dropped with the Inspector's.
        object closingItem = null;
        try { closingItem = inspector.CurrentItem; }
        catch (Exception ex) { logger.Debug("Could not read the closing Inspector's item.", ex); }

        // Defer the cleanup until Outlook has finished closing the Inspector.
        var inspectorDocKey = GetCachedDocumentKey(closingItem, inspector);
        logger.Info($"[OutlookEditorLifecycle] Inspector.Close received; deferred cleanup scheduled for documentKey='{inspectorDocKey}'.");
        CleanupClosingInspectorAfterCloseAsync(closingItem, inspector, inspectorDocKey);
    }

    /// <summary>
    /// The 250 ms delay lets Outlook finish closing; nothing runs if the add-in started shutting
    /// down meanwhile.
    /// </summary>
    private async Task CleanupClosingInspectorAfterCloseAsync(object item, Inspector inspector, string docKey)
    {
        await Task.Delay(250).ConfigureAwait(false);
        if (ProofingService.IsShuttingDown) return;
        UIThreadInvoker.RunOnUIThread(() => CleanupClosingEditor(item, inspector, docKey));
    }

    /// <summary>
    /// Dropping the Inspector from the pending and initialized sets first makes any retry loop end
    /// at its next check. Both handlers are then detached, and the close mark is removed last.
    /// After that, shared document state, the pane, both key caches and the editor mapping are
    /// released.
    /// </summary>
    private void CleanupClosingEditor(object item, Inspector inspector, string docKey)
    {
        // Skip cleanup while the add-in is shutting down.
        if (ProofingService.IsShuttingDown)
        {
            return;
        }

        try
        {
            if (inspector != null)
            {
                pendingInspectorInitialization.Remove(inspector);
                initializedInspectors.Remove(inspector);
                // Detach the per-Inspector activation and close handlers.
                if (inspectorActivationHandlers.TryGetValue(inspector, out var activationHandler))
                {
                    // ComAwareEventInfo detaches the exact delegate stored for this Inspector. A
                    // detach that throws is logged, and the map entry is still removed.
                    try { new System.Runtime.InteropServices.ComAwareEventInfo(typeof(Microsoft.Office.Interop.Outlook.InspectorEvents_10_Event), "Activate").RemoveEventHandler(inspector, activationHandler); }
                    catch (Exception ex) { logger.Debug("Could not detach the closing Inspector activation handler.", ex); }
                    inspectorActivationHandlers.Remove(inspector);
                }
                if (inspectorCloseHandlers.TryGetValue(inspector, out var closeHandler))
                {
                    try { new System.Runtime.InteropServices.ComAwareEventInfo(typeof(Microsoft.Office.Interop.Outlook.InspectorEvents_10_Event), "Close").RemoveEventHandler(inspector, closeHandler); }
                    catch (Exception ex) { logger.Debug("Could not detach the closing Inspector close handler.", ex); }
                    inspectorCloseHandlers.Remove(inspector);
                }
                closingInspectors.Remove(inspector);
            }

            // Uses the key captured at close time, since the caches may no longer resolve it.
            ClearGlobalStateForDocument(docKey);

            UIThreadInvoker.RunOnUIThread(() => Ribbon.InvalidateControl("styleGuardTab"));

            // Remove the task pane that belongs to this Inspector.
            if (inspector != null)
            {
                _outlookService.RemoveTaskPaneForInspector(inspector);
            }

            // Clear caches for this item
            if (item != null)
            {
                _itemDocumentKeys.Remove(item);
            }

            // Clear Inspector references
            if (inspector != null)
            {
                inspectorDocs.Remove(inspector);
                _inspectorDocumentKeys.Remove(inspector);
            }

            // Clear current inspector if it's the one that closed
            if (inspector != null && OutlookService.currentInspector == inspector)
            {
                OutlookService.currentInspector = null;
            }
        }
        catch (Exception ex)
        {
            logger.Error("CleanupClosingEditor error", ex);
        }


    }

    /// <summary>
    /// The synchronous part removes the last-seen text. The shared dictionaries are cleared without
    /// waiting, and that task logs its own failures.
    /// </summary>
    private void ClearGlobalStateForDocument(string docKey)
    {
        // The text last seen for the editor goes with it, so a reopened mail is not compared
        // against it.
        if (!string.IsNullOrEmpty(docKey))
            _lastSelectionEventText.Remove(docKey);
        _ = ClearGlobalStateForDocumentSafelyAsync(docKey);
    }

    private async Task ClearGlobalStateForDocumentSafelyAsync(string docKey)
    {
        try
        {
            await ClearGlobalStateForDocumentAsync(docKey);
        }
        catch (Exception ex)
        {
            logger.Error("Failed to clear managed Outlook editor state.", ex);
        }
    }

    /// <summary>
    /// The four stores are cleared one after another, and the document text entry is reset to an
    /// empty string rather than removed.
    /// </summary>
    private async Task ClearGlobalStateForDocumentAsync(string docKey)
    {
        if (string.IsNullOrEmpty(docKey)) return;

        await HandleMultipleInstances.RemoveGlobalApiResponseDictionary(docKey);
        await HandleMultipleInstances.ClearGlobalIgnoredWordsDictionary(docKey);
        await HandleMultipleInstances.ClearTempParaCountDictionary(docKey);
        await HandleMultipleInstances.AddTo_TempEachDocumentTextDictionary(docKey, string.Empty);
    }

    /// <summary>
    /// The key is resolved in this order: a MailItem's message key, then the document's FullName or
    /// Name for other items, then OutlookService.GetDocumentKey for the Inspector. A MailItem with
    /// an empty message key skips the document name, so with no Inspector nothing is cached. A
    /// resolved key is stored under both the item and the Inspector.
    /// </summary>
    private void CacheDocumentKey(object item, Inspector inspector, Document document = null)
    {
        try
        {
            var docKey = item is MailItem mailItem
                ? OutlookService.GetMessageKey(mailItem)
                : document?.FullName ?? document?.Name;
            if (string.IsNullOrEmpty(docKey) && inspector != null)
                docKey = OutlookService.GetDocumentKey(inspector);
            if (!string.IsNullOrEmpty(docKey))
            {
                if (item != null)
                {
                    // Keep the key under the actual Outlook item, not just the transient
                    // Inspector, so the item still resolves to the same task pane.
                    _itemDocumentKeys[item] = docKey;
                }
                if (inspector != null)
                {
                    _inspectorDocumentKeys[inspector] = docKey;
                }
            }
        }
        catch (Exception ex)
        {
            logger.Debug("CacheDocumentKey failed.", ex);
        }
    }

    /// <summary>
    /// Returns the item's key when cached, then the Inspector's, and null when neither is found.
    /// </summary>
    private string GetCachedDocumentKey(object item, Inspector inspector)
    {
        if (item != null && _itemDocumentKeys.TryGetValue(item, out var cachedItemKey))
        {
            return cachedItemKey;
        }
        if (inspector != null && _inspectorDocumentKeys.TryGetValue(inspector, out string cachedInspectorKey))
        {
            return cachedInspectorKey;
        }
        return null;
    }
    /// <summary>
    /// Three outcomes: add-in disabled turns the group off; enabled but signed out turns the
    /// buttons off; enabled and signed in turns both on.
    /// </summary>
    public void UserLogin(Inspector inspector = null)
    {
        Ribbon.InvalidateControl("styleGuardTab");
        if (Ribbon.IsAddinEnabled)
        {
            if (!OutlookService.IsUserAuthenticated)
            {
                Ribbon.isRibbonBtn_EnabledBasedOnLogin = false;
                return;
            }
            else
            {
                Ribbon.isRibbonBtn_EnabledBasedOnLogin = true;
                Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = true;
            }
        }
        else
        {
            Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = false;
        }
    }

    /// <summary>
    /// The continuation runs only for faulted work, since NotOnRanToCompletion together with
    /// NotOnCanceled leaves just Faulted, and it logs that exception.
    /// </summary>
    private void Application_WindowSelectionChange(Microsoft.Office.Interop.Word.Selection selection)
    {
        // Keep the COM event callback passive and perform the Word/AddIn work on Outlook's UI thread.
        _ = UIThreadInvoker.RunOnUIThreadAsync(() => Application_WindowSelectionChangeAsync(selection)).ContinueWith(
            task => logger.Error("Outlook selection-change dispatch failed.", task.Exception),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task Application_WindowSelectionChangeAsync(Microsoft.Office.Interop.Word.Selection selection)
    {
        if (selection == null || _isInvalidatingFindings || ProofingService.IsShuttingDown) return;

        try
        {
            if (!Ribbon.IsAddinEnabled || !OutlookService.IsUserAuthenticated) return;

            var selectionRange = selection.Range;
            var selectionStart = selection.Start;
            var document = selection.Document;
            // Only the document the app manager treats as current is handled; selection events
            // from other editors are ignored.
            if (!ReferenceEquals(document, appManager.GetDocument())) return;

            var inspectorForDocument = GetInspectorForDocument(document);
            if ((inspectorForDocument != null && closingInspectors.Contains(inspectorForDocument)) ||
                (document != null && ReferenceEquals(document, _closingInlineResponseDocument)))
                return;

            var responseKey = GetResponseKeyForSelection(document, inspectorForDocument);
            if (document == null || string.IsNullOrEmpty(responseKey)) return;

            // The first event for a key has no previous text, so invalidation runs but no bulk
            // span is computed. Example: "abc" stored and "abXc" now gives textChanged true and a
            // span from the diff.
            var documentText = document.Content.Text ?? string.Empty;
            var previousText = _lastSelectionEventText.TryGetValue(responseKey, out var cachedText) ? cachedText : null;
            var textChanged = previousText != null && !string.Equals(previousText, documentText, StringComparison.Ordinal);
            _lastSelectionEventText[responseKey] = documentText;
            if (textChanged || previousText == null)
            {
                _isInvalidatingFindings = true;
                try
                {
                    // Remove findings that the text change has invalidated.
                    foreach (var invalidated in appManager.InvalidateChangedWordFindings(document, responseKey))
                        _outlookService.InvalidateFindingInTaskPane(invalidated, inspectorForDocument);
                    appManager.RepairWordUnderlineBoundaries(document, responseKey);
                }
                finally { _isInvalidatingFindings = false; }
            }

            // A span needs a previous text to diff against, so the first event for a key never
            // queues a paragraph scan.
            var bulkEditSpan = textChanged
                ? WordParagraphProofingState.GetBulkEditSpan(previousText, documentText)
                : null;

            // The previous pass's token is cancelled. The new token is checked before the caret is
            // stored, so an inline close that cancels _cts in the meantime stops the store.
            _cts?.Cancel();
            _cts = new System.Threading.CancellationTokenSource();
            var token = _cts.Token;

            if (document == null)
            {
                var activeInstance = DescriptionWindow.GetActiveInstance();
                if (activeInstance != null)
                {
                    activeInstance.Dispatcher.Invoke(() =>
                    {
                        activeInstance.HideDescriptionPanelUI();
                    });
                }
            }

            // Show the managed finding for the current caret from the tracked findings.
            if (document != null)
            {
                try
                {
                    // Among findings for this key that match the selection, the shortest range
                    // wins. Example: caret at 13 inside findings 10–20 and 12–15 has lengths 10
                    // and 3, so 12–15 is chosen.
                    var selectedResponse = HandleMultipleInstances.GetGlobalApiResponseFromDictionary(responseKey)
                        .Where(x => appManager.IsSelectionMatch(x, selectionRange))
                        .OrderBy(x => x.WordRange.End - x.WordRange.Start)
                        .FirstOrDefault();
                    if (selectedResponse != null)
                    {
                        ContextMenuFunctions.range = selectedResponse.WordRange;
                        ContextMenuFunctions.responseItem = selectedResponse;
                        ApplicationManager.currentSelectedItemInDescPane = selectedResponse;
                        _selectedItemPerDocument[responseKey] = selectedResponse;
                        _outlookService.ShowFindingInTaskPane(document, selectedResponse, inspectorForDocument);
                    }
                    else
                    {
                        _selectedItemPerDocument.Remove(responseKey);
                    }
                }
                catch (Exception ex) { logger.Debug("Could not resolve the selected Outlook proofing finding.", ex); }
            }

            // Autoscan is treated as on when no saved options exist.
            if (bulkEditSpan != null && (PelrilorSettingsUtils.SavedUserOptions?.AutoScan ?? true))
                ProofingService.GetInstance().QueueOutlookParagraphScope(document, bulkEditSpan.Item1, bulkEditSpan.Item2);

            // The caret is not stored when its position equals the single value returned by
            // Get_TempCurposDictionary.
            if (token.IsCancellationRequested ||
                (inspectorForDocument != null && closingInspectors.Contains(inspectorForDocument)) ||
                (document != null && ReferenceEquals(document, _closingInlineResponseDocument)) ||
                selectionStart == HandleMultipleInstances.Get_TempCurposDictionary()) return;

            // Stored under GenerateUniqueKey for the document, not under the mail-based response
            // key.
            await HandleMultipleInstances.AddTo_TempCurposDictionary(
                HandleMultipleInstances.GenerateUniqueKey(document), selectionStart);
        }
        catch (System.OperationCanceledException) { }
        catch (COMException ex) { logger.Debug("Outlook selection changed while its editor was closing.", ex); }
        catch (Exception ex) { logger.Error("Outlook selection-change handler failed safely.", ex); }
    }

    /// <summary>
    /// Returns null for the inline editor. Otherwise it matches tracked editors by reference or COM
    /// Equals, skipping entries that throw, then tries the current Inspector.
    /// </summary>
    private Inspector GetInspectorForDocument(Document document)
    {
        if (document == null || ReferenceEquals(document, OutlookService.InlineResponseDoc)) return null;
        foreach (var pair in inspectorDocs)
        {
            try { if (ReferenceEquals(pair.Value, document) || pair.Value.Equals(document)) return pair.Key; }
            catch (Exception ex) { logger.Debug("Could not compare Outlook editor documents while resolving selection context.", ex); }
        }

        // A freshly opened editor may not be tracked yet; compare with the current Inspector.
        try
        {
            var activeInspector = OutlookService.currentInspector;
            if (activeInspector?.WordEditor is Document active && (ReferenceEquals(active, document) || active.Equals(document)))
                return activeInspector;
        }
        catch (Exception ex) { logger.Debug("Could not compare the active Inspector document with the selected editor.", ex); }

        return null;
    }

    /// <summary>
    /// A mail key wins: first the Inspector's item, then the explorer's inline MailItem when the
    /// document is the inline editor. Otherwise the document's generated key is used.
    /// </summary>
    private string GetResponseKeyForSelection(Document document, Inspector inspector)
    {
        try
        {
            MailItem mailItem = inspector?.CurrentItem as MailItem;
            if (mailItem == null && IsSameDocument(document, OutlookService.InlineResponseDoc))
                mailItem = explorer?.ActiveInlineResponse as MailItem;
            if (mailItem != null)
                return OutlookService.GetMessageKey(mailItem);
        }
        catch (Exception ex) { logger.Debug("Could not resolve the selected Outlook document's owning mail item.", ex); }

        return HandleMultipleInstances.GenerateUniqueKey(document);
    }

    /// <summary>
    /// Null on either side, or an exception from the COM Equals call, counts as different
    /// documents.
    /// </summary>
    private static bool IsSameDocument(Document left, Document right)
    {
        if (left == null || right == null) return false;
        try { return ReferenceEquals(left, right) || left.Equals(right); }
        catch { return false; }
    }

    /// <summary>
    /// Waits three seconds. Cancelling the token makes Task.Delay throw TaskCanceledException,
    /// which ends the wait quietly. The description panel is hidden when no underline from the
    /// add-in remains.
    /// </summary>
    private async Task DebouncedScanAsync(Document doc, CancellationToken token)
    {
        try
        {
            await Task.Delay(3000, token);

            if (token.IsCancellationRequested)
                return;

            if (!appManager.ContainsStyleGuardUnderline(doc)) await DescriptionWindow.GetActiveInstance().HideDescriptionPanelUIAsync();
        }
        catch (TaskCanceledException)
        {
            // Expected when debounced
        }
    }

    /// <summary>
    /// A reentrancy guard ignores nested calls. The range is selected only for a signed-in user
    /// when the selection is underlined in one of four RGB colours built with appManager.RGB.
    /// Cancel is never set, so Word's own menu still opens.
    /// </summary>
    public void WordApp_WindowBeforeRightClick(Selection Sel, ref bool Cancel)
    {
        if (_isHandlingRightClick)
        {
            return;
        }

        try
        {
            _isHandlingRightClick = true;

            var selectedRange = Sel.Range;
            if (PelrilorSettingsUtils.UserId != null && selectedRange.Font.Underline != Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineNone)
            {
                if ((int)selectedRange.Font.UnderlineColor == appManager.RGB(239, 0, 24) || (int)selectedRange.Font.UnderlineColor == appManager.RGB(0, 128, 0) || (int)selectedRange.Font.UnderlineColor == appManager.RGB(244, 162, 41) || (int)selectedRange.Font.UnderlineColor == appManager.RGB(128, 0, 128))
                {
                    ThisAddInOutlook.ribbon.SelectRangeInParagraph(Sel);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
        finally
        {
            _isHandlingRightClick = false;
        }
    }
    /// <summary>
    /// True only when a document is open and its text is empty or whitespace after Trim.
    /// </summary>
    private bool CheckIfDocumentEmpty()
    {
        if (appManager.AreAnyDocumentsOpen() && appManager.GetDocument().Content.Text.Trim() == string.Empty)
            return true;
        return false;
    }

    /// <summary>
    /// Mirrors the visibility of the current Inspector's pane onto the ribbon button. Nothing
    /// happens when there is no Inspector editor or no pane under its key.
    /// </summary>
    private void DescriptionPane_VisibleChanged(object sender, EventArgs e)
    {
        if ((object)OutlookService.currentInspector?.WordEditor != null &&
            TaskPanes.TryGetValue(Ralmevik.Core.Utils.HandleMultipleInstances.GenerateUniqueKey((object)OutlookService.currentInspector.WordEditor), out CustomTaskPane taskPane))
        {
            Ribbon.IsDescPaneEnabled = taskPane.Visible;
            Ribbon.InvalidateControl("descriptionButton");
        }
    }

    /// <summary>
    /// Hiding the login pane while the add-in is enabled and the user is already authenticated
    /// tells OutlookService to close it.
    /// </summary>
    private void CustomTaskPane_VisibleChanged(object sender, EventArgs e)
    {
        if (sender is CustomTaskPane { Control: LoginPane } && Ribbon.IsAddinEnabled && !(sender as CustomTaskPane).Visible && OutlookService.IsUserAuthenticated)
            _outlookService.Ribbon_CloseLoginCustomTaskPaneEvent();
    }
    /// <summary>
    /// Handles only the first map entry. The break is required because removing from a Dictionary
    /// during foreach would make the next MoveNext throw.
    /// </summary>
    private void Item_Close(ref bool Cancel)
    {
        foreach (var itemAndDocument in _itemDocumentMap)
        {
            var item = itemAndDocument.Key;
            var doc = itemAndDocument.Value;

            if (TaskPanes.TryGetValue(HandleMultipleInstances.GenerateUniqueKey(doc), out var taskPane))
            {
                StyleGuardProOutlook.Globals.ThisAddIn.CustomTaskPanes.Remove(taskPane);
                TaskPanes.Remove(HandleMultipleInstances.GenerateUniqueKey(doc));
            }
            _itemDocumentMap.Remove(item);
            break;
        }
    }

    /// <summary>
    /// Requires a visible pane for the active Inspector, a signed-in user, an underlined selection,
    /// and a finding whose text contains the selection's first word and whose range covers the
    /// selection. Example: finding 100–108 covers selection 102–105, but not 102–110, since 108
    /// &lt; 110.
    /// </summary>
    private void OnSelectionChange(Microsoft.Office.Interop.Word.Selection selection)
    {
        Microsoft.Office.Interop.Outlook.Inspector inspector = addIn.Application.ActiveInspector();
        // An inline reply has no Inspector, and no Inspector's pane to follow the selection.
        if (inspector == null)
            return;
        var doc = (inspector.WordEditor as Document);

        if (TaskPanes.TryGetValue(HandleMultipleInstances.GenerateUniqueKey(doc), out var currentTaskPane) &&
            OutlookService.IsUserAuthenticated && currentTaskPane != null && currentTaskPane.Visible &&
            selection.Range.Font.Underline != Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineNone &&
            HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Any(x => x.s.Contains(selection.Range.Words[1].Text.TrimEnd()) && x.WordRange.Start <= selection.Range.Start
            && !(x.WordRange.End < selection.Range.End)))
        {

            // Any above has already proved a match, so FirstOrDefault returns a finding here.
            var selectedResponse = HandleMultipleInstances.GetGlobalApiResponseFromDictionary()
                .Where(x => x.s.Contains(selection.Range.Words[1].Text.TrimEnd()) && x.WordRange.Start <= selection.Range.Start && !(x.WordRange.End < selection.Range.End)).FirstOrDefault();
            if (currentTaskPane.Visible)
            {
                selectedResponse.WordRange.Select();
                Ralmevik.Core.RestAPIProofing.ContextMenuFunctions.range = selectedResponse.WordRange;
                _outlookService.ToggleCustomTaskPaneVisibility(selection.Document, selectedResponse, inspector);
            }
        }
    }

}
