/*
 * Drives automatic proofing for the Office host. A shared System.Timers timer fires every 600 ms,
 * or every 100 ms for Word, Outlook and PowerPoint, and each tick is marshalled to the UI thread.
 * There it checks add-in state, login, the Auto Scan setting and text changes, then starts a
 * background scan guarded by a one-slot semaphore. That scan either runs the host-specific REST
 * proofing call using parameters already stored in ProofingRestAPI static fields, or first fetches
 * the user menu and parses those parameters from the first menu item's tag. A static cancellation
 * source marks shutdown, and BeginShutdown stops the timer and cancels pending work.
 */
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using Task = System.Threading.Tasks.Task;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Menu;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Utils;
using log4net;

namespace Ralmevik.Core.RestAPIProofing
{
    public class ProofingService
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(RalmevikServiceManager));
        private Ralmevik.Core.Manager.ApplicationManager appManager;
        private static RalmevikServiceManager ralmevikServiceManager = null;
        private static IList<RalmevikMenuItem> menuItems;
        private ApplicationManagerPpt appManagerPpt;
        private ProofingRestAPI proofingRestApi;
        private static UserMenuAPI userMenuAPI;
        private static ProofingService instance = null;
        /// <summary>
        /// Static, so every ProofingService shares this one timer; the 600 ms given here is
        /// replaced by the host-dependent interval in SetTimerAndRunProofingInLoop.
        /// </summary>
        private static Timer timer = new Timer(600);
        /// <summary>
        /// Only BeginShutdown cancels this source, so once it fires IsShuttingDown stays true; its
        /// token also cancels the idle debounce delay and timer-driven scans.
        /// </summary>
        private static readonly CancellationTokenSource shutdownCancellation =
            new CancellationTokenSource();
        private static bool isProofingTimerRunning = false;
        /// <summary>
        /// Set to 1 with Interlocked while a tick is being marshalled to the UI thread and back to
        /// 0 afterwards, so ticks arriving meanwhile are dropped rather than queued.
        /// </summary>
        private int timerDispatchPending;
        /// <summary>
        /// True once a scan has run for text that was unchanged at its tick; any tick that sees
        /// changed text clears it, and the ordinary timer uses it to avoid repeating idle scans.
        /// </summary>
        private bool functionRanAfterTextUnchanged;
        /// <summary>
        /// One-slot gate held for the whole background scan: taken with Wait(0) in the tick and
        /// released in that task's finally, so a CurrentCount of 0 means a scan is in flight.
        /// </summary>
        private readonly SemaphoreSlim _proofingGate = new SemaphoreSlim(1, 1);

        // Tracks the most recent time we observed the Office document text differ
        // from the previous tick. Used to debounce word-by-word typing: we only run
        // proofing 3 seconds after the user has fully stopped making text changes.
        private DateTime _lastTextChangeSeen = DateTime.MinValue;
        /// <summary>
        /// Example outside the paragraph workflow: a change seen at tick T scans at once; ticks
        /// from about T+0.6 s to T+3.0 s then return early, and the tick near T+3.6 s starts the
        /// idle scan, which waits another 1.5 s before proofing.
        /// </summary>
        private const double StabilitySeconds = 3.0;

        public static bool IsShuttingDown => shutdownCancellation.IsCancellationRequested;

        /// <summary>
        /// Stops every proofing producer before Office/COM or settings services are
        /// released.
        /// </summary>
        public static void BeginShutdown()
        {
            // Repeated calls return here, so cancellation and the stop steps run once.
            if (IsShuttingDown)
            {
                return;
            }

            // Cancelling first means any tick or scan already past its earlier checks sees
            // IsShuttingDown before the UI invoker and timer are stopped.
            shutdownCancellation.Cancel();
            UIThreadInvoker.Shutdown();
            StopTimer();
            // Also cancels a running full or partial scan, because those scans take their token
            // from this ribbon source instead of the shutdown token.
            Ribbon._fullScanCancellationTokenSource?.Cancel();
        }

        public static IList<RalmevikMenuItem> MenuItems
        {
            get
            {
                // During shutdown the cached list is returned without calling the menu service.
                if (IsShuttingDown)
                {
                    return menuItems;
                }

                // Only an existing but empty list triggers a fetch; a null list is returned as
                // null.
                if (menuItems?.Count == 0)
                {
                    // Task.Run moves the async call to the thread pool, so blocking on its result
                    // here does not wait on continuations that need the caller's synchronization
                    // context.
                    string userMenuContent = Task.Run(() => userMenuAPI.GetUserMenu()).GetAwaiter().GetResult();
                    ralmevikServiceManager = RalmevikServiceManager.GetInstance();
                    ralmevikServiceManager.ParseMenuResponseAndCreateMenuItems(userMenuContent);
                    menuItems = ralmevikServiceManager.MenuItems.ToList();
                    return menuItems;
                }

                return menuItems;
            }
            set
            {
                menuItems = value;
            }
        }

        public static bool IsProofingTimerRunning { get { return isProofingTimerRunning; } set { isProofingTimerRunning = value; } }

        /// <summary>
        /// Creates the shared instance on first use; that first call also starts the timer through
        /// the constructor.
        /// </summary>
        public static ProofingService GetInstance()
        {
            if (instance == null)
            {
                instance = new ProofingService();
            }
            return instance;
        }

        /// <summary>
        /// The managers must be assigned before SetTimerAndRunProofingInLoop, because the timer
        /// interval depends on the host type read from appManager.
        /// </summary>
        public ProofingService()
        {
            appManager = ApplicationManager.GetInstance();
            appManagerPpt = ApplicationManagerPpt.GetInstance();
            userMenuAPI = new UserMenuAPI(appManager);
            proofingRestApi = new ProofingRestAPI(appManager);
            SetTimerAndRunProofingInLoop();
        }

        /// <summary>
        /// Replaces menuItems with the parsed menu, resolves proofing parameters from the first
        /// item's Tag and runs a scan; with no items it returns before any parameter or timer state
        /// changes.
        /// </summary>
        public async Task GetProofingParams(string menuContent)
        {
            ralmevikServiceManager = RalmevikServiceManager.GetInstance();
            ralmevikServiceManager.ParseMenuResponseAndCreateMenuItems(menuContent);
            menuItems = ralmevikServiceManager.MenuItems.ToList();
            if (menuItems.Count == 0)
            {
                return;
            }
            await GetProofingAPIParamsValue(menuItems[0].Tag);
            // The ribbon button is invalidated only on the switch from stopped to running, so
            // Office re-reads its state once.
            if (isProofingTimerRunning == false)
            {
                IsProofingTimerRunning = true;
                Ribbon.InvalidateControl("autoScanButton");
            }
        }

        /// <summary>
        /// Hosts in this workflow skip the whole-text change detection and debouncing in the tick
        /// and get the 100 ms interval.
        /// </summary>
        private bool UsesParagraphWorkflow =>
            appManager.IsWordApplication || appManager.IsOutlookApplication ||
            appManager.IsPowerPointApplication;

        public void QueueOutlookParagraphScope(Document document, int start, int end)
        {
            proofingRestApi.QueueOutlookParagraphScope(document, start, end);
        }

        public void ObservePowerPointParagraphs()
        {
            proofingRestApi.ObservePowerPointParagraphs();
        }


        /// <summary>
        /// Elapsed is raised on a pool thread, so the cheap checks run here and the Office work is
        /// marshalled to the UI thread.
        /// </summary>
        private async void OnProofingTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Disabled after StopTimer, which stops ticks that were already queued when the timer
            // was stopped.
            if (IsShuttingDown || !timer.Enabled)
            {
                return;
            }
            if (!Ribbon.IsAddinEnabled)
            {
                return;
            }

            if (PelrilorSettingsUtils.SavedUserOptions?.AutoScan == false
                || _proofingGate.CurrentCount == 0)
            {
                return;
            }
            // Only one tick at a time may wait on the UI thread; if the flag is already 1, this
            // tick is dropped.
            if (Interlocked.CompareExchange(ref timerDispatchPending, 1, 0) != 0)
            {
                return;
            }
            try
            {
                await UIThreadInvoker.RunOnUIThreadAsync(() =>
                {
                    if (!IsShuttingDown)
                    {
                        // Checked again because shutdown can begin while the tick waits for the UI
                        // thread.
                        OnProofingTimerElapsedOnCurrentContext(sender, e);
                    }
                    return Task.CompletedTask;
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (
                IsShuttingDown || UIThreadInvoker.IsStopping)
            {
                // Shutdown or an Office task boundary cancelled the tick.
            }
            catch (COMException)
            {
                // The editor disappeared while the low-frequency tick was executing.
                logger.Debug("Office editor was unavailable during the proofing tick.");
            }
            catch (Exception tickException)
            {
                if (!IsShuttingDown)
                {
                    logger.Error("Office proofing tick failed.", tickException);
                }
            }
            finally
            {
                // Cleared on every exit, including exceptions, so a failed tick does not block all
                // later ones.
                Interlocked.Exchange(ref timerDispatchPending, 0);
            }
        }

        /// <summary>
        /// Decides on the UI thread whether this tick starts a scan. Outside the paragraph workflow
        /// it checks the Word or PowerPoint text for edits, applies the idle-run and debounce
        /// rules, takes the gate and starts the scan on a background task without awaiting it.
        /// </summary>
        private void OnProofingTimerElapsedOnCurrentContext(object sender, ElapsedEventArgs e)
        {
            if (IsShuttingDown || !timer.Enabled)
            {
                return;
            }
            if (_proofingGate.CurrentCount == 0)
            {
                // A proofing call is already in-flight.
                return;
            }
            if (PelrilorSettingsUtils.SavedUserOptions?.AutoScan == false)
            {
                // Auto Scan turned off via Settings dialog.
                return;
            }

            // Returns inside this try still reach the finally that resets isCorrectionManual, but
            // the early returns above it skip that reset.
            try
            {
                if (!Ribbon.IsAddinEnabled)
                {
                    return;
                }
                // With the Office auth session enabled, having an access token counts as logged
                // in; otherwise the saved settings flag decides.
                bool isUserLoggedIn = OfficeAuthSession.IsEnabled
                    ? OfficeAuthSession.HasAccessToken
                    : PelrilorSettingsUtils.isUserLoggedIn;
                if (!isUserLoggedIn)
                {
                    return;
                }

                // Detect document text change. The first time the timer fires after a
                // user edit we run proofing; subsequent ticks of the same edit batch
                // are skipped via the flag below.
                var editor = appManager.GetEditorObject();
                if (editor == null)
                {
                    return;
                }

                bool isTextChanged = false;
                // Text is read only outside the paragraph workflow, so for Word, Outlook and
                // PowerPoint isTextChanged stays false and the text-based checks below are
                // bypassed by their UsesParagraphWorkflow conditions.
                if (!UsesParagraphWorkflow && editor is Document document)
                {
                    var textContent = document.Content.Text;

                    // When a manual correction was just applied, the current text is also recorded
                    // under this document's key.
                    if (DescriptionWindow.isCorrectionManual)
                    {
                        HandleMultipleInstances.AddTo_TempEachDocumentTextDictionary(
                            HandleMultipleInstances.GenerateUniqueKey(document), textContent);
                    }
                    isTextChanged = appManager.IsDocTextChanged(textContent);
                }
                else if (!UsesParagraphWorkflow && editor is Presentation presentation)
                {
                    string textContent = appManagerPpt.GetPPTextContent();
                    if (DescriptionWindow.isCorrectionManual)
                    {
                        HandleMultipleInstances.AddTo_TempEachDocumentTextDictionary(
                            HandleMultipleInstances.GenerateUniqueKey(presentation), textContent);
                    }
                    isTextChanged = appManager.IsDocTextChanged(textContent);
                }

                // Track when we last saw a text change so we can debounce typing bursts.
                if (isTextChanged)
                {
                    // A new edit reopens the idle run and restarts the stability window; the
                    // changed tick itself is not debounced and goes straight on to a scan.
                    functionRanAfterTextUnchanged = false;
                    _lastTextChangeSeen = DateTime.Now;
                }

                if (functionRanAfterTextUnchanged
                    && !Ribbon.IsPartialScan
                    && !UsesParagraphWorkflow)
                {
                    // The idle-state update already ran once, and the ordinary
                    // Auto Scan timer does not repeat idle updates.
                    return;
                }

                // Document-text-state debounce for the ordinary Auto Scan timer:
                // skip ticks where the text has been stable for no more than
                // StabilitySeconds, unless a partial scan or a text change is
                // being processed.
                if (!isTextChanged && !Ribbon.IsPartialScan && !UsesParagraphWorkflow
                    && (DateTime.Now - _lastTextChangeSeen).TotalSeconds <= StabilitySeconds)
                {
                    return;
                }

                // Fire-and-forget the proofing work so the timer callback returns
                // immediately.
                if (!_proofingGate.Wait(0))
                {
                    // An automatic or user-requested scan is already in flight.
                    return;
                }
                // Wait(0) above takes the free slot without blocking, and the earlier CurrentCount
                // checks are only early exits; the slot belongs to this task and is released in
                // its finally, even when the scan fails or is cancelled.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (!isTextChanged && !UsesParagraphWorkflow)
                        {
                            // Idle-state scans wait a further 1.5 s; shutdown cancels this delay
                            // with an OperationCanceledException that the filter below swallows.
                            await Task.Delay(1500, shutdownCancellation.Token);
                        }
                        if (IsShuttingDown)
                        {
                            return;
                        }
                        // Once ProofingRestAPI holds a service and language, the scan runs
                        // directly; otherwise the parameters are fetched from the menu first.
                        if (!string.IsNullOrEmpty(ProofingRestAPI.ServiceId)
                            && !string.IsNullOrEmpty(ProofingRestAPI.ProfileLangCode))
                        {
                            await RunAutoScanProofing();
                        }
                        else
                        {
                            // Refresh the menu (which also re-sends proofing on the first call).
                            string menuContent = await userMenuAPI.GetUserMenu();
                            // GetUserMenu returns null on errors and an empty string on a
                            // non-success status; either result, or isProofingTimerRunning being
                            // false, ends this cycle without a scan.
                            if (string.IsNullOrEmpty(menuContent) || !isProofingTimerRunning)
                            {
                                return;
                            }
                            await GetProofingParams(menuContent);
                        }

                        // Only a run for unchanged text counts as the idle run; a run started by a
                        // change leaves the flag clear, so the idle run still follows.
                        if (!isTextChanged)
                        {
                            functionRanAfterTextUnchanged = true;
                        }
                    }
                    catch (OperationCanceledException) when (IsShuttingDown)
                    {
                        // Shutdown intentionally cancelled the scan/debounce.
                    }
                    catch (Exception ex)
                    {
                        if (!IsShuttingDown)
                        {
                            logger.Error("Auto Scan cycle failed.", ex);
                        }
                    }
                    finally
                    {
                        _proofingGate.Release();
                    }
                });
            }
            catch (COMException)
            {
                // The user is mid-edit (e.g. typing inside a table cell), so the Office
                // object is momentarily unavailable — skip this tick and try again on
                // the next one.
                logger.Debug("Office editor was temporarily unavailable during the proofing tick.");
            }
            finally
            {
                // Reset the one-shot flag set when the user applies a manual correction.
                DescriptionWindow.isCorrectionManual = false;
            }
        }

        public void SetTimerAndRunProofingInLoop()
        {
            // The host check reads appManager, so this method must run after the constructor has
            // assigned it; AutoReset keeps ticks coming until StopTimer.
            timer.Interval = UsesParagraphWorkflow ? 100 : 600;
            timer.Elapsed += OnProofingTimerElapsed;
            timer.AutoReset = true;
            timer.Start();
        }

        /// <summary>
        /// Fills the ProofingRestAPI profile, language and service fields from a menu tag and then
        /// runs a scan; any failure is logged and not rethrown.
        /// </summary>
        public async Task GetProofingAPIParamsValue(string menuData)
        {
            try
            {
                // Example: "profileId=P;profileLangCode=en;serviceId=S" yields those three pairs.
                // A part without '=' is dropped, splitting at the first '=' keeps any later ones
                // in the value, and a repeated key makes ToDictionary throw before any field is
                // set.
                var result = menuData.Split(';').Select(s => s.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim(), p => p[1].Trim());

                string dictionaryNameValue = PelrilorSettingsUtils.SavedUserOptions?.Dictionary;
                // A dictionary chosen in settings overrides the menu's profileId; a key missing
                // from the tag gives an empty string through Get.
                ProofingRestAPI.ProfileId = string.IsNullOrEmpty(dictionaryNameValue) ? Get("profileId") : dictionaryNameValue;
                ProofingRestAPI.ProfileLangCode = Get("profileLangCode");
                ProofingRestAPI.ServiceId = Get("serviceId");

                await RunAutoScanProofing();

                string Get(string key) => result.TryGetValue(key, out var v) ? v : string.Empty;
            }
            catch (Exception ex)
            {
                logger.Error("Auto Scan: resolving proofing parameters / running proofing failed.", ex);
            }
        }

        /// <summary>
        /// Entry point for the automatic "Auto Scan". Runs the proofing call for the
        /// active Office host on the UI thread.
        /// </summary>
        public async Task RunAutoScanProofing()
        {
            if (IsShuttingDown)
            {
                return;
            }

            // Marshals the whole scan, including its Office object model reads, onto the UI
            // thread.
            await UIThreadInvoker.RunOnUIThreadAsync(RunAutoScanProofingOnCurrentContext);
        }

        private async Task RunAutoScanProofingOnCurrentContext()
        {
            if (IsShuttingDown)
            {
                return;
            }
            try
            {
                if (!Ribbon.IsAddinEnabled)
                {
                    return;
                }
                if (appManager.CheckIsTextProtected())
                {
                    return;
                }

                if (PelrilorSettingsUtils.SavedUserOptions != null && !PelrilorSettingsUtils.SavedUserOptions.AutoScan)
                {
                    // Auto Scan turned off via Settings dialog.
                    return;
                }

                // Dictionary falls back to the profile from the menu response.
                string selectedDictionary = string.IsNullOrEmpty(
                        PelrilorSettingsUtils.SavedUserOptions?.Dictionary)
                    ? ProofingRestAPI.ProfileId
                    : PelrilorSettingsUtils.SavedUserOptions.Dictionary;

                // Re-evaluate Extended Proofing in case the user just logged in.
                PelrilorSettingsUtils.ReEvaluateExtendedProofingAfterLogin();
                // Extended Proofing is re-evaluated and its rules enforced before
                // ShouldUseExtendedProofing is read for the update parameter below.
                PelrilorSettingsUtils.EnforceExtendedProofingRules();

                // CancellationToken source for proofing
                var cancelToken = (Ribbon.IsFullScan || Ribbon.IsPartialScan)
                    ? Ribbon._fullScanCancellationTokenSource.Token
                    : shutdownCancellation.Token;


                // The tick's menu-refresh path checks this flag before sending proofing
                // parameters.
                IsProofingTimerRunning = true;

                if (appManager.IsWordApplication || appManager.IsOutlookApplication)
                {
                    // Full and partial scans always count as update events. A Word timer scan
                    // counts only when the selection's paragraph index is above 0 and that
                    // paragraph changed, and an Outlook timer scan never does, so it sends "1".
                    bool updateEvent = Ribbon.IsFullScan || Ribbon.IsPartialScan;
                    if (!updateEvent && appManager.IsWordApplication)
                    {
                        var document = appManager.GetDocument();
                        int paragraphIndex = appManager.GetParagraphNumberFromSelection(
                            document?.Application?.Selection?.Range);
                        updateEvent = paragraphIndex > 0
                            && appManager.IsParaChanged(paragraphIndex);
                    }
                    // update="15" when Extended Proofing is usable for an update
                    // event; otherwise update="1".
                    string updateParam = PelrilorSettingsUtils.ShouldUseExtendedProofing()
                                         && updateEvent
                        ? "15"
                        : "1";
                    await proofingRestApi.RunRalmevikProofingRestAPI(
                        selectedDictionary,
                        ProofingRestAPI.ProfileLangCode, updateParam, cancelToken, null);
                }
                else if (appManager.IsPowerPointApplication)
                {
                    await proofingRestApi.RunStyleGuardProofingRestAPI_PPT(
                        selectedDictionary,
                        ProofingRestAPI.ProfileLangCode, ProofingRestAPI.ServiceId,
                        cancelToken, null);
                }
                else
                {
                    // Every other host uses the serviceId decoded from the menu response.
                    await proofingRestApi.RunRalmevikProofingRestAPI(
                        selectedDictionary,
                        ProofingRestAPI.ProfileLangCode,
                        ProofingRestAPI.ServiceId, cancelToken, null);
                }
            }
            catch (OperationCanceledException) when (IsShuttingDown)
            {
                // Shutdown cancellation or an Office RPC stop reached the active scan.
            }
            catch (Exception ex)
            {
                if (!IsShuttingDown)
                {
                    logger.Error("Auto Scan: running proofing failed.", ex);
                }
            }
        }

        /// <summary>
        /// Clearing the ProofingRestAPI stop flags undoes what StopTimer set, so scans can proceed
        /// again.
        /// </summary>
        public static void StartTimer()
        {
            if (IsShuttingDown)
            {
                return;
            }
            timer.Start();
            isProofingTimerRunning = true;
            // Re-enable proofing after any full-scan cancellation.
            ProofingRestAPI.stopProofing = false;
            ProofingRestAPI.doExtraWorkOnStopProofing = false;
        }

        public static void StopTimer()
        {
            // Also called from BeginShutdown; besides stopping ticks, it sets the ProofingRestAPI
            // stop flags that StartTimer clears.
            timer.Stop();
            isProofingTimerRunning = false;
            ProofingRestAPI.stopProofing = true;
            ProofingRestAPI.doExtraWorkOnStopProofing = true;
        }
    }
}
