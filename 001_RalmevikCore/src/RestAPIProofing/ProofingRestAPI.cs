/*
 * Proofs text in Word, Outlook and PowerPoint by posting paragraph or document text to a remote
 * text service, polling a status endpoint every 300 ms until the result is ready, and turning the
 * returned findings into underlined ranges held in a global finding list. Timer-driven work is
 * split into per-paragraph requests taken from per-document proofing states, while full scans,
 * pastes and caret requests go through RunTextServiceRestAPI or its PowerPoint counterpart, which
 * decide what text to send. Before a request, stored findings whose text was edited are removed;
 * after it, the response is dropped if the editor or text changed, old underlines in the affected
 * paragraphs are cleared, and new findings are merged into the global list under _dictLock. Static
 * fields such as the last sent text, the last paragraph number and the stop flags are shared by
 * every call and instance without locking.
 */
using log4net;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Login;
using Ralmevik.Core.Login.APIParameterProperties;
using Ralmevik.Core.Login.APIResponseProperties;
using AnalyseTextResponse = Ralmevik.Core.Login.APIResponseProperties.AnalyseTextHttpResponse.AnalyseTextResponse;
using static Ralmevik.Core.Login.APIResponseProperties.StatusHttpResponse;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIMapper;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Utils;
using PPText = Microsoft.Office.Core.TextRange2;
using Task = System.Threading.Tasks.Task;


namespace Ralmevik.Core.RestAPIProofing
{
    /// <summary>
    /// Each instance serves one application manager; instance fields carry per-document paragraph
    /// states and the timing of the caret paragraph's last change, while static fields hold the
    /// last sent text, the last status response, the profile settings and the stop flags for every
    /// instance and for both the Word/Outlook and PowerPoint paths.
    /// </summary>
    public class ProofingRestAPI
    {
        /// <summary>
        /// Used for Word and Outlook documents and for host checks such as IsWordApplication;
        /// PowerPoint paragraph lookups go through appManagerPpt instead.
        /// </summary>
        private readonly Manager.ApplicationManager appManager;
        private readonly Manager.ApplicationManagerPpt appManagerPpt;
        private Dictionary<int, int> dictParaCount;
        private static readonly ILog logger = LogManager.GetLogger(typeof(ProofingRestAPI));
        /// <summary>
        /// One client serves every text-service POST and status GET in the class, so its 10-second
        /// timeout bounds each HTTP call made through it, not a whole polling loop, which has its
        /// own 240-second limit.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        public static List<ReConstructedApiResponse> itemsToUnderlineList = new List<ReConstructedApiResponse>();
        /// <summary>
        /// Set from IsParaChanged on each caret-driven request; the next caret-driven request reads
        /// it first to decide whether to store the current document text, and the final-request
        /// check reads it to detect a move to another paragraph.
        /// </summary>
        public static bool isNewParagraph = false;
        /// <summary>
        /// Paragraph number of the last request that was sent; zero means none yet, and the caret
        /// path then seeds it with the current paragraph. When the caret moves elsewhere, this
        /// paragraph is the one that gets a final request.
        /// </summary>
        public static int tempCurrentParaNum = 0;
        /// <summary>
        /// Text of the last request that was sent, compared ordinally with the next candidate to
        /// detect a change. While it is empty, textChanged stays false; the request methods reseed
        /// it from the first paragraph only when it is null.
        /// </summary>
        public static string oldRangeText = "";
        public static Microsoft.Office.Interop.Word.Range adjustedDocRange = null;
        /// <summary>
        /// Holds the most recent status response from either entry path; each run overwrites it, so
        /// it reflects only the last request.
        /// </summary>
        private static StatusResponse statusAPIResponse;
        private static string profileId;
        private static string profileLangCode;
        private static string serviceId;
        /// <summary>
        /// Work is skipped while stopProofing is set unless doExtraWorkOnStopProofing is also set;
        /// every entry check and post-request check tests the two together.
        /// </summary>
        public static bool stopProofing = false;
        public static bool doExtraWorkOnStopProofing = false;
        /// <summary>
        /// Held while a response's findings are matched against and written into the global finding
        /// list, in both the Word/Outlook and the PowerPoint paths.
        /// </summary>
        private static readonly object _dictLock = new object();

        /// <summary>
        /// Incremented once per occurrence that passes the duplicate check during a full scan;
        /// nothing in this class resets it.
        /// </summary>
        public int responseItemCount;
        private int totalOccurenceCount;
        private DateTime startTime;

        /// <summary>
        /// Word states for all open documents share this one dictionary, so the key built in
        /// GetParagraphState starts with the document's unique key.
        /// </summary>
        private readonly Dictionary<string, WordParagraphProofingState> wordParagraphStates = new Dictionary<string, WordParagraphProofingState>();
        /// <summary>
        /// Outlook states are tied to each editor document object; the weak table does not keep the
        /// document alive, so an entry goes away once its document is collected.
        /// </summary>
        private readonly ConditionalWeakTable<Microsoft.Office.Interop.Word.Document, Dictionary<string, WordParagraphProofingState>> outlookParagraphStates = new ConditionalWeakTable<Microsoft.Office.Interop.Word.Document, Dictionary<string, WordParagraphProofingState>>();
        /// <summary>
        /// Per-document cache whose Read method takes the visible body text, the paragraph count
        /// and a fallback that produces the paragraph list.
        /// </summary>
        private readonly ConditionalWeakTable<Microsoft.Office.Interop.Word.Document, OutlookParagraphSnapshot> outlookSnapshots = new ConditionalWeakTable<Microsoft.Office.Interop.Word.Document, OutlookParagraphSnapshot>();
        /// <summary>
        /// PowerPoint states per presentation, each presentation holding one state per profile,
        /// language and extended-proofing combination.
        /// </summary>
        private readonly ConditionalWeakTable<Microsoft.Office.Interop.PowerPoint.Presentation, Dictionary<string, PowerPointParagraphProofingState>> powerPointParagraphStates = new ConditionalWeakTable<Microsoft.Office.Interop.PowerPoint.Presentation, Dictionary<string, PowerPointParagraphProofingState>>();

        /// <summary>
        /// Returns the state for this presentation and key, creating it on first use. The key joins
        /// profile, language and the extended-proofing flag, for example "p1:en:True", so switching
        /// any of the three yields a new state rather than reusing earlier work.
        /// </summary>
        private PowerPointParagraphProofingState GetPowerPointState(Microsoft.Office.Interop.PowerPoint.Presentation presentation, string profile, string language)
        {
            var documentStates = powerPointParagraphStates.GetOrCreateValue(presentation);
            var key = profile + ":" + language + ":" + PelrilorSettingsUtils.ShouldUseExtendedProofing();

            if (!documentStates.TryGetValue(key, out var state))
            {
                documentStates[key] = state = new PowerPointParagraphProofingState();
            }

            return state;
        }

        /// <summary>
        /// Builds the comparison form of the paragraphs: the identity is slide id, shape index and
        /// paragraph index joined by colons (slide 256, shape 2, paragraph 1 gives "256:2:1"), and
        /// trailing CR and LF are cut from the text so a paragraph mark does not count as a change;
        /// null text becomes empty.
        /// </summary>
        private static List<PowerPointParagraphProofingState.Paragraph> PowerPointSnapshot(List<PptParagraphInfo> paragraphs)
        {
            return paragraphs.Select(p => new PowerPointParagraphProofingState.Paragraph
            {
                Identity = p.SlideId + ":" + p.ShapeIndex + ":" + p.ParagraphIndexInShape,
                Text = (p.ParagraphText ?? string.Empty).TrimEnd('\r', '\n')
            }).ToList();
        }

        /// <summary>
        /// Works out the caret paragraph and caret offset, then asks the state which paragraphs
        /// need a request.
        /// </summary>
        private List<PowerPointParagraphProofingState.Request> GetPowerPointPending(Microsoft.Office.Interop.PowerPoint.Presentation presentation, List<PptParagraphInfo> paragraphs, PowerPointParagraphProofingState state)
        {
            var selection = presentation.Application.ActiveWindow?.Selection;
            // Zero stands for no current paragraph when there is no text selection.
            int currentParagraph = selection != null && selection.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionText
                ? appManagerPpt.GetGlobalParagraphIndexFromSelection_PPT(selection)
                : 0;
            // selection cannot be null here, because currentParagraph is above zero only when a
            // text selection was found; a non-empty selection is treated as having no caret.
            bool caretInParagraph = currentParagraph > 0 && currentParagraph <= paragraphs.Count && selection.TextRange2.Length == 0;
            // The caret offset is relative to the paragraph start: a caret at 57 in a paragraph
            // starting at 50 gives 7.
            int caretOffset = caretInParagraph ? selection.TextRange2.Start - paragraphs[currentParagraph - 1].ParagraphStart : 0;
            return state.GetPending(PowerPointSnapshot(paragraphs), currentParagraph, caretOffset, caretInParagraph, PelrilorSettingsUtils.ShouldUseExtendedProofing());
        }

        /// <summary>
        /// Only the call's effect on the presentation's state matters here, since the pending list
        /// it returns is dropped.
        /// </summary>
        public void ObservePowerPointParagraphs()
        {
            var presentation = appManagerPpt.GetPresentation();
            if (presentation == null)
            {
                return;
            }

            string dictionary = PelrilorSettingsUtils.SavedUserOptions?.Dictionary;
            // The profile part of the state key is the saved dictionary option when it is
            // non-empty, otherwise the static ProfileId.
            var state = GetPowerPointState(presentation, string.IsNullOrEmpty(dictionary) ? ProfileId : dictionary, ProfileLangCode);
            GetPowerPointPending(presentation, appManagerPpt.GetAllParagraphs(), state);
        }

        /// <summary>
        /// Time the caret paragraph's text was last seen to differ from _lastObservedParaText; the
        /// caret paths compare the time since then with a delay to decide whether the text is
        /// stable.
        /// </summary>
        private DateTime lastTextChangeTime = DateTime.MinValue;
        private string textChangedDocName = string.Empty;
        private string _lastObservedParaText = null;
        /// <summary>
        /// Paragraph whose final request was last sent on leaving it; stops a second final request
        /// for the same paragraph number.
        /// </summary>
        private int? _lastProofedParagraphNum = null;

        public ProofingRestAPI(Manager.ApplicationManager _appManager)
        {
            appManager = _appManager;
            appManagerPpt = ApplicationManagerPpt.GetInstance();
        }

        /// <summary>
        /// Routes a request: timer-driven Word or Outlook work with no full scan, partial scan or
        /// paste goes to the per-paragraph queue; other Outlook work runs on the UI thread; other
        /// Word work runs on the caller's context. RunFullScan clears the timer flag first, so a
        /// scan started there skips the queue route.
        /// </summary>
        public Task RunRalmevikProofingRestAPI(string profileId, string profileLangCode, string serviceId, CancellationToken token, object pastedRange = null, int oldParaNum = 0)
        {
            if ((appManager.IsWordApplication || appManager.IsOutlookApplication) && ProofingService.IsProofingTimerRunning && !Ribbon.IsFullScan && !Ribbon.IsPartialScan && pastedRange == null)
            {
                return UIThreadInvoker.RunOnUIThreadAsync(
                    () => RunPendingWordParagraphs(profileId, profileLangCode, token));
            }
            if (appManager.IsOutlookApplication)
            {
                return UIThreadInvoker.RunOnUIThreadAsync(
                    () => RunRalmevikProofingRestAPIOnCurrentContext(profileId, profileLangCode, serviceId, token, pastedRange, oldParaNum));
            }
            return RunRalmevikProofingRestAPIOnCurrentContext(profileId, profileLangCode, serviceId, token, pastedRange, oldParaNum);
        }

        /// <summary>
        /// Writes a debug timing line only in Outlook, only with debug logging on, and only when
        /// the phase took at least 100 ms.
        /// </summary>
        private void ReportSlowClientPhase(string phase, System.Diagnostics.Stopwatch watch)
        {
            if (!appManager.IsOutlookApplication || !logger.IsDebugEnabled || watch.ElapsedMilliseconds < 100)
            {
                return;
            }

            logger.Debug($"[OfficeProofingPerformance] phase={phase}; elapsedMs={watch.ElapsedMilliseconds}");
        }

        /// <summary>
        /// Timer-driven Word/Outlook pass: snapshot every paragraph, find the caret, ask the
        /// paragraph state which paragraphs need a request, then send them one request or batch at
        /// a time, awaiting each before the next. Each send rechecks license, cancellation, add-in
        /// state and the active document first.
        /// </summary>
        private async Task RunPendingWordParagraphs(string profileId, string language, CancellationToken token)
        {
            System.Collections.Generic.IList<string> paragraphs;
            OfficeLicensePane.Refresh();
            // A rejected license for this server and profile stops background work before the
            // document is read.
            if (OfficeLicenseState.IsRejected(PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
            {
                return;
            }

            var document = appManager.GetDocument();
            if (document == null || token.IsCancellationRequested)
            {
                return;
            }

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var state = GetParagraphState(document, profileId, language);

            // Reads paragraphs 1 to Count in order. Word's trailing paragraph mark and the
            // end-of-cell mark \a are cut so each text compares equal with the live texts checked
            // again before each send.
            Func<string[]> readParagraphs = () =>
            {
                var result = new List<string>();
                var documentParagraphs = document.Paragraphs;
                int paragraphCount = documentParagraphs.Count;
                for (int paragraphNum = 1; paragraphNum <= paragraphCount; paragraphNum++)
                {
                    Range range = documentParagraphs[paragraphNum].Range;
                    string text = range.Text;
                    // In Outlook, reading stops at the first paragraph that IsQuotedParagraph
                    // accepts, so that paragraph and all after it are left out of the snapshot.
                    if (appManager.IsOutlookApplication && OutlookBodyHelper.IsQuotedParagraph(text))
                    {
                        break;
                    }

                    // Mail merge, one-off breaks and similar Word-created paragraphs can
                    // report trailing spaces to Range.Text while returning fewer characters
                    // from Range.Characters. Read the exposed character set before telling
                    // the service that the paragraph changed.
                    result.Add((appManager.IsOutlookApplication
                        ? TextServiceAPIMapper.GetNormalizedWordRangeText(range)
                        : text).TrimEnd('\r', '\n', '\a'));
                }
                return result.ToArray();
            };

            // Outlook reads the visible body once and lets the per-document snapshot cache decide
            // whether the paragraph list must be rebuilt; its fallback tries a cheap split of the
            // body only when the full content text equals the visible text, and uses the
            // per-paragraph reader when that split is not possible or returns null.
            if (appManager.IsOutlookApplication)
            {
                string visibleBody = WordProofingTextReader.Read(document.Content);
                int paragraphCount = document.Paragraphs.Count;
                paragraphs = outlookSnapshots.GetOrCreateValue(document).Read(
                    visibleBody,
                    paragraphCount,
                    () => (string.Equals(document.Content.Text, visibleBody, StringComparison.Ordinal)
                        ? OutlookParagraphSnapshot.TryReadSimple(
                            visibleBody,
                            paragraphCount,
                            OutlookBodyHelper.IsQuotedParagraph,
                            WordTextOffsetMapper.NormalizeText)
                        : null) ?? readParagraphs());
            }
            else
            {
                paragraphs = readParagraphs();
            }

            ReportSlowClientPhase("paragraph_snapshot", stopwatch);
            stopwatch.Restart();

            // Without a selection there is no caret paragraph to take into account, so nothing is
            // queued.
            var selection = WordEditorSelection.FromDocument(document, appManager.IsOutlookApplication);
            if (selection == null) return;

            int currentParagraph = appManager.GetParagraphNumberFromSelection(selection.Range);
            // currentParagraph is 1-based; outside 1 to Count the caret paragraph text is empty.
            string currentParagraphText = currentParagraph > 0 && currentParagraph <= paragraphs.Count ? paragraphs[currentParagraph - 1] : string.Empty;
            // For a collapsed caret inside a known paragraph, the caret paragraph's text is
            // replaced by what GetCompletedText returns for the caret's offset within that
            // paragraph.
            if (selection.Start == selection.End && currentParagraph > 0 && currentParagraph <= paragraphs.Count)
            {
                // Offset in Word character positions: a caret at 130 in a paragraph starting at
                // 120 gives 10.
                int caretLocalStart = selection.Start - document.Paragraphs[currentParagraph].Range.Start;
                // Outlook snapshot texts are normalized, so the offset is recomputed as the length
                // of the normalized text from paragraph start to caret, keeping it aligned with
                // the snapshot string.
                if (appManager.IsOutlookApplication)
                {
                    caretLocalStart = TextServiceAPIMapper.GetNormalizedWordRangeText(document.Range(
                        document.Paragraphs[currentParagraph].Range.Start,
                        selection.Start)).Length;
                }
                currentParagraphText = WordParagraphProofingState.GetCompletedText(
                    currentParagraphText,
                    caretLocalStart);
            }

            var pending = state.GetPending(paragraphs, currentParagraph, PelrilorSettingsUtils.ShouldUseExtendedProofing(), currentParagraphText);
            ReportSlowClientPhase("caret_and_queue", stopwatch);

            // Word sends planned batches; Outlook, below, sends single paragraphs.
            if (appManager.IsWordApplication)
            {
                // Keep Word responsive: one independent request at a time. After each request,
                // wait for its in-memory response/underlining to complete before continuing.
                foreach (var batch in WordProofingBatch.Plan(pending))
                {
                    if (OfficeLicenseState.IsRejected(PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
                    {
                        return;
                    }

                    // Stops the whole pass when the token is canceled, the add-in is disabled,
                    // auto scan is switched off or another document has become active.
                    if (token.IsCancellationRequested || !Ribbon.IsAddinEnabled || PelrilorSettingsUtils.SavedUserOptions?.AutoScan == false || !ReferenceEquals(document, appManager.GetDocument()))
                    {
                        return;
                    }

                    // Only send paragraphs whose text still matches the snapshot.
                    var current = batch.Where(r => r.ParagraphNumber <= document.Paragraphs.Count && document.Paragraphs[r.ParagraphNumber].Range.Text.TrimEnd('\r', '\n', '\a') == paragraphs[r.ParagraphNumber - 1]).ToList();
                    if (current.Count == 0) continue;
                    // The first remaining request's service id is used for the whole batch, and
                    // the batch is passed as autoBatch so the request builder sends one entry per
                    // paragraph.
                    await RunRalmevikProofingRestAPIOnCurrentContext(profileId, language, current[0].ServiceId, token, paragraphState: state, autoBatch: current);
                }

                return;
            }

            // Outlook sends each pending paragraph on its own, with the same stop checks as the
            // Word loop except the auto-scan option.
            foreach (var request in pending)
            {
                if (OfficeLicenseState.IsRejected(PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
                {
                    return;
                }

                if (token.IsCancellationRequested || !Ribbon.IsAddinEnabled || !ReferenceEquals(document, appManager.GetDocument()))
                {
                    return;
                }

                // A paragraph number beyond the live count means paragraphs were deleted; that
                // request is skipped.
                if (request.ParagraphNumber > document.Paragraphs.Count)
                {
                    continue;
                }

                // Live text is normalized in Outlook before comparison, matching how the snapshot
                // was read; a mismatch skips this paragraph.
                if ((appManager.IsOutlookApplication
                    ? TextServiceAPIMapper.GetNormalizedWordRangeText(document.Paragraphs[request.ParagraphNumber].Range)
                    : document.Paragraphs[request.ParagraphNumber].Range.Text).TrimEnd('\r', '\n', '\a') != paragraphs[request.ParagraphNumber - 1]) continue;
                await RunRalmevikProofingRestAPIOnCurrentContext(profileId, language, request.ServiceId, token, paragraphState: state, autoParagraph: request);
            }
        }

        /// <summary>
        /// Finds or creates the paragraph state for a document, profile, language and
        /// extended-proofing combination. With document key k, profile p1, language en and extended
        /// proofing off, the key is "k:p1:en:False".
        /// </summary>
        private WordParagraphProofingState GetParagraphState(Microsoft.Office.Interop.Word.Document document, string profileId, string language)
        {
            var documentStates = appManager.IsOutlookApplication
                ? outlookParagraphStates.GetOrCreateValue(document)
                : wordParagraphStates;
            var key = HandleMultipleInstances.GenerateUniqueKey(document) + ":" + profileId + ":" + language + ":" + PelrilorSettingsUtils.ShouldUseExtendedProofing();
            if (!documentStates.TryGetValue(key, out var state))
            {
                documentStates[key] = state = new WordParagraphProofingState();
                // A new Outlook state starts with every existing paragraph passed to
                // MarkParagraphScope.
                if (appManager.IsOutlookApplication)
                {
                    for (int paragraph = 1; paragraph <= document.Paragraphs.Count; paragraph++)
                    {
                        state.MarkParagraphScope(paragraph);
                    }
                }
            }
            return state;
        }

        /// <summary>Preserve paragraph scope across a latency-sensitive Outlook host event.</summary>
        public void QueueOutlookParagraphScope(Microsoft.Office.Interop.Word.Document document, int start, int end)
        {
            if (!appManager.IsOutlookApplication || document == null)
            {
                return;
            }

            string dictionary = PelrilorSettingsUtils.SavedUserOptions?.Dictionary;
            var state = GetParagraphState(document, string.IsNullOrEmpty(dictionary) ? ProfileId : dictionary, ProfileLangCode);
            for (int paragraph = 1; paragraph <= document.Paragraphs.Count; paragraph++)
            {
                Range range = document.Paragraphs[paragraph].Range;
                if (range.Start <= end && range.End > start)
                {
                    state.MarkParagraphScope(paragraph);
                }
            }
        }

        /// <summary>
        /// Static, so every instance shares one value; methods that take a profileId parameter use
        /// the parameter instead of this property.
        /// </summary>
        public static string ProfileId
        {
            get { return profileId; }
            set { profileId = value; }
        }

        public static string ProfileLangCode
        {
            get { return profileLangCode; }
            set { profileLangCode = value; }
        }

        public static string ServiceId
        {
            get { return serviceId; }
            set { serviceId = value; }
        }

        /// <summary>
        /// Last status response stored by either entry path, shared by all instances.
        /// </summary>
        public static StatusResponse StatusAPIResponse
        {
            get { return statusAPIResponse; }
            set { statusAPIResponse = value; }
        }

        public Dictionary<int, int> DictParaCount
        {
            get { return dictParaCount; }
            set { dictParaCount = value; }
        }

        /// <summary>
        /// Turns the analyse-text body into a response and applies the license outcome. Null tells
        /// the caller to stop: either license handling took the result (and may have shown the
        /// expired-license pane) or there is no session id to poll. On success the server and
        /// profile pair is marked allowed and the license pane is refreshed on the UI thread unless
        /// Office is closing.
        /// </summary>
        private async Task<AnalyseTextResponse> ReadTextServiceResponseAsync(
            string responseBody,
            string profileId,
            bool manualRequest)
        {
            AnalyseTextResponse response =
                JsonConvert.DeserializeObject<AnalyseTextResponse>(responseBody);

            string server = PelrilorSettingsUtils.GetDefaultServerAddress();
            // A body that deserializes to null skips license handling and is then stopped by the
            // missing session id check below.
            if (response != null && await OfficeLicenseState.HandleResultAsync(
                server, profileId, response.result, manualRequest, () => ShowExpiredLicenseAsync(profileId)))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(response?.sessionId))
            {
                logger.Warn(
                    $"TextService returned HTTP success without a sessionId (result={response?.result}); skipping the invalid status request.");
                return null;
            }

            OfficeLicenseState.Allow(server, profileId);
            if (!ProofingService.IsShuttingDown)
            {
                await UIThreadInvoker.RunOnUIThreadAsync(() =>
                {
                    OfficeLicensePane.Refresh();
                    return Task.CompletedTask;
                });
            }

            return response;
        }

        /// <summary>
        /// Shutdown is checked before scheduling and again on the UI thread, because it can begin
        /// between the two.
        /// </summary>
        private Task ShowExpiredLicenseAsync(string rejectedProfile)
        {
            if (ProofingService.IsShuttingDown)
            {
                return Task.CompletedTask;
            }

            return UIThreadInvoker.RunOnUIThreadAsync(() =>
            {
                if (ProofingService.IsShuttingDown)
                {
                    return Task.CompletedTask;
                }

                // The callback given to the pane fetches a renewal URL and opens it; an empty URL
                // becomes an exception, which is logged and rethrown to whoever runs the callback.
                OfficeLicensePane.Show(appManager, rejectedProfile, async () =>
                {
                    try
                    {
                        string url = await LoginService.GetAutoLogonURL("license");
                        if (string.IsNullOrWhiteSpace(url))
                        {
                            throw new InvalidOperationException("Renewal navigation is unavailable.");
                        }

                        PelrilorSettingsUtils.RedirectToURL(url);
                    }
                    catch
                    {
                        logger.Warn("Unable to open license renewal.");
                        throw;
                    }
                });
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Two findings match when s and the occurrence's p and e are equal; a null argument never
        /// matches, while two findings that both lack an occurrence compare equal on those fields.
        /// </summary>
        private static bool IsSameResponse(ReConstructedApiResponse a, ReConstructedApiResponse b)
        {
            if (a == null || b == null) return false;
            return a.s == b.s &&
                   a.occurance?.p == b.occurance?.p &&
                   a.occurance?.e == b.occurance?.e;
        }

        /// <summary>
        /// Before a new request, drops stored findings whose live text was edited: a finding goes
        /// when its range text no longer equals s, or when a letter or digit now touches its first
        /// or last letter or digit, as when typing turns a flagged "teh" into "tehx". Underlines
        /// spreading past the finding are cleared, and the description pane is hidden or moved to
        /// the first remaining finding.
        /// </summary>
        private async Task RemoveUnderlines_If_DynamicRangesChanged(List<ReConstructedApiResponse> flaggedWords, CancellationToken token, int cardViewVersionAtRequestStart)
        {
            try
            {
                var document = appManager.GetDocument();
                // The loop runs over a copy, so removals from the global list during the loop do
                // not disturb the enumeration.
                List<ReConstructedApiResponse> flaggedWordsSnapshot = flaggedWords.ToList();
                bool removedCurrentlySelectedItem = false;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"[SG-RemoveUL] method entered. docNull={document == null}, flaggedCount={flaggedWords?.Count ?? -1}");
                }

                // A null or empty list or a missing document ends here with nothing removed.
                if (document == null || flaggedWords == null || flaggedWords.Count == 0)
                {
                    return;
                }

                foreach (var flagged in flaggedWordsSnapshot)
                {
                    if (token.IsCancellationRequested)
                        return;

                    var docRange = flagged.WordRange;
                    if (docRange == null)
                    {
                        logger.Debug("[SG-RemoveUL] Finding has no live range.");
                        continue;
                    }

                    // Reading the range of deleted text can throw; such findings are skipped
                    // rather than removed.
                    string rangeText;
                    try
                    {
                        rangeText = docRange.Text;
                    }
                    catch (Exception)
                    {
                        logger.Debug("[SG-RemoveUL] Finding range is no longer readable.");
                        continue;
                    }

                    if (string.IsNullOrEmpty(rangeText))
                    {
                        logger.Debug("[SG-RemoveUL] Finding range is empty.");
                        continue;
                    }

                    // Ordinal comparison, so a change only in letter case also counts as an edit.
                    bool textChanged = !rangeText.Equals(flagged.s, StringComparison.Ordinal);
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug($"[SG-RemoveUL] Finding range start={docRange.Start}, rangeChars={rangeText.Length}, sourceChars={flagged.s?.Length ?? 0}, textChanged={textChanged}, isSGUnderlined={appManager.IsAlreadyUnderlinedByStyleGuard(docRange)}");
                    }

                    bool hasFollowingLetterOrDigit = false;
                    bool hasPrecedingLetterOrDigit = false;
                    try
                    {
                        // One-character range just after the finding; it only counts when the
                        // finding's own last character is also a letter or digit, so punctuation
                        // next to a word does not trigger removal.
                        var nextCharRange = docRange.Duplicate;
                        nextCharRange.Start = docRange.End;
                        nextCharRange.End = docRange.End + 1;
                        if (char.IsLetterOrDigit(rangeText[rangeText.Length - 1]) &&
                            !string.IsNullOrEmpty(nextCharRange.Text) &&
                            char.IsLetterOrDigit(nextCharRange.Text[0]))
                        {
                            hasFollowingLetterOrDigit = true;
                        }

                        var prevCharRange = docRange.Duplicate;
                        prevCharRange.End = docRange.Start;
                        // At document position 0 the range is empty, its text is empty, and no
                        // preceding character is found.
                        prevCharRange.Start = Math.Max(0, docRange.Start - 1);
                        if (char.IsLetterOrDigit(rangeText[0]) && 
                            !string.IsNullOrEmpty(prevCharRange.Text) &&
                            char.IsLetterOrDigit(prevCharRange.Text[0]))
                        {
                            hasPrecedingLetterOrDigit = true;
                        }

                        // Extends underline clearing past the finding when its last character's
                        // underline continues into the following text.
                        if (textChanged || hasFollowingLetterOrDigit || hasPrecedingLetterOrDigit)
                        {
                            var findingLastChar = flagged.WordRange?.Characters.Last;
                            var nextChar = findingLastChar?.Next();

                            if (findingLastChar != null && nextChar != null)
                            {
                                FindAndRemoveUnderline(flagged, document, findingLastChar, nextChar);
                            }
                        }
                    }
                    catch { }

                    if (textChanged || hasFollowingLetterOrDigit || hasPrecedingLetterOrDigit)
                    {
                        // Preserve underline when overlapping another finding
                        bool hasOverlap = flaggedWordsSnapshot.Any(other =>
                        {
                            // Another finding protects the underline only if its range intersects
                            // this one and its own text is still unchanged; an unreadable range
                            // counts as no overlap.
                            if (other == flagged || other?.WordRange == null) return false;
                            try
                            {
                                return (docRange.Start < other.WordRange.End && docRange.End > other.WordRange.Start) &&
                                       string.Equals(other.WordRange.Text, other.s, StringComparison.Ordinal);
                            }
                            catch
                            {
                                return false;
                            }
                        });

                        if (!hasOverlap)
                        {
                            docRange.Font.Underline = WdUnderline.wdUnderlineNone;
                        }

                        // Also clear an underline on the character immediately following the finding.
                        try
                        {
                            var lastInnerChar = docRange.Characters.Last;
                            var immediateFollowing = lastInnerChar?.Next();
                            if (immediateFollowing != null &&
                                immediateFollowing.Font.Underline != WdUnderline.wdUnderlineNone)
                            {
                                immediateFollowing.Font.Underline = WdUnderline.wdUnderlineNone;
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore if range operations fail
                        }

                        // Remembers, by reference, whether the removed finding is the one shown in
                        // the description pane.
                        removedCurrentlySelectedItem = removedCurrentlySelectedItem ||
                            ReferenceEquals(ApplicationManager.currentSelectedItemInDescPane, flagged);
                        appManager.RemoveItemFromGlobalListAndBookmarks(flagged);
                    }
                }

                // Update the Description Window if the currently selected word was removed
                var remainingFindings = HandleMultipleInstances.GetGlobalApiResponseFromDictionary()
                    .Where(item => item?.WordRange != null && appManager.IsAlreadyUnderlinedByStyleGuard(item.WordRange))
                    .OrderBy(item => item.WordRange.Start)
                    .ToList();

                // Remaining findings are those still underlined by the add-in, ordered by start
                // position. The pane is only changed while CardViewVersion still equals the value
                // taken when this request began, so a card opened meanwhile is left alone.
                var descPane = DescriptionWindow.GetActiveInstance();
                if (remainingFindings.Count == 0)
                {
                    if (descPane != null && DescriptionWindow.CardViewVersion == cardViewVersionAtRequestStart)
                        await descPane.HideDescriptionPanelUIAsync(cardViewVersionAtRequestStart);
                    return;
                }

                if (removedCurrentlySelectedItem && descPane != null && DescriptionWindow.CardViewVersion == cardViewVersionAtRequestStart)
                {
                    // The earliest remaining finding in the document becomes the selected one.
                    var nextToSelect = remainingFindings[0];
                    ApplicationManager.currentSelectedItemInDescPane = nextToSelect;
                    await descPane.LoadDescriptionPanelUI(nextToSelect, nextToSelect.s, true);
                }
            }
            catch (Exception ex)
            {
                logger.Error(GetType().Name + ".RemoveUnderlines_If_DynamicRangesChanged()", ex);
            }
        }

        /// <summary>
        /// Walks forward from the character after a finding while each next character keeps the
        /// same non-none underline, then clears the underline from the finding's start through the
        /// last such character and removes the finding from the global dictionary. currentChar is
        /// the finding's last character and lastChar the one after it. Example: finding 10 to 13,
        /// characters 13 and 14 underlined alike, 15 not: the walk stops at 15, steps back to 14,
        /// and clears 10 to 15.
        /// </summary>
        private void FindAndRemoveUnderline(ReConstructedApiResponse correction, Microsoft.Office.Interop.Word.Document document, Microsoft.Office.Interop.Word.Range currentChar, Microsoft.Office.Interop.Word.Range lastChar)
        {
            var actionTaken = false;
            var dataFound = false;

            do
            {
                if (lastChar != null && lastChar.Font.Underline != WdUnderline.wdUnderlineNone && lastChar.Font.Underline == currentChar.Font.Underline)
                {
                    currentChar = lastChar;
                    lastChar = lastChar.Next();
                    actionTaken = true;
                    dataFound = true;
                }
                else
                {
                    actionTaken = false;
                    // A run that reaches the end of the document has no next character; its last
                    // character is then the current one.
                    lastChar = lastChar?.Previous() ?? currentChar;
                }
            }
            while (actionTaken);

            // Nothing is cleared when the very first following character did not match, since
            // dataFound then stays false.
            if (dataFound)
            {
                document.Range(correction.WordRange.Start, lastChar.End).Font.Underline = WdUnderline.wdUnderlineNone;
                HandleMultipleInstances.RemoveFromGlobalApiResponseDictionary(HandleMultipleInstances.GenerateUniqueKey(appManager.GetEditorObject()), correction);
                dataFound = false;
            }
        }

        /// <summary>
        /// Returns null when the global list already holds a finding with the same s, c and
        /// occurrence p and e; otherwise maps the occurrence through the Word or PowerPoint mapper.
        /// Mapping errors are logged and give null, which callers skip.
        /// </summary>
        async Task<ReConstructedApiResponse> AddItemToInMemoryResponseList(F item, Occurrence element, Microsoft.Office.Interop.Word.Document document, Microsoft.Office.Interop.Word.Range docRange, Paragraphs paragraphs, int paraStart, CancellationToken token, List<PptParagraphInfo> pastedParagraphs = null)
        {
            try
            {
                // Skip an occurrence that is already held at the same placement.
                var globalListForCheck = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();
                if (globalListForCheck != null && globalListForCheck.Count > 0)
                {
                    bool placementDuplicate = globalListForCheck.Any(i =>
                        i.s == item.s && i.c == item.c &&
                        i.occurance.p == element.p && i.occurance.e == element.e);
                    if (placementDuplicate) return null;
                }

                if (Ribbon.IsFullScan)
                {
                    // Counted before mapping, so an occurrence whose mapping returns null is still
                    // counted.
                    responseItemCount++;
                }

                return !appManager.IsPowerPointApplication
                    ? ReConstructedApiMapper.MappingReConstructedAPI(appManager, item, element, paragraphs, docRange, paraStart, token)
                    : ReConstructedApiMapper.MappingReConstructedAPI_PPT(appManager, appManagerPpt, item, element, pastedParagraphs);
            }
            catch (Exception ex)
            {
                logger.Error(GetType().Name + ".AddItemToInMemoryResponseList()", ex);

                return null;
            }
        }

        /// <summary>
        /// Picks the paragraphs whose old underlines must be reconciled with a response. A given
        /// Word range yields every paragraph strictly overlapping it (for a paste at 100 to 150,
        /// paragraphs 90 to 120 and 120 to 160 both qualify); otherwise the caret paragraph is used
        /// unless a full scan applies. A full scan adds the e value of every stored finding. Any
        /// failure falls back to the given paragraph.
        /// </summary>
        private List<int> GetParagraphsToReconcile(Microsoft.Office.Interop.Word.Document document, object requestedRange, int fallbackParagraphId, List<ReConstructedApiResponse> existingFindings)
        {
            var paragraphIds = new HashSet<int>();
            bool documentScanRequested = Ribbon.IsFullScan;
            try
            {
                if (requestedRange is Microsoft.Office.Interop.Word.Range requested)
                {
                    int rangeStart = requested.Start;
                    int rangeEnd = requested.End;
                    for (int paragraphId = 1; paragraphId <= document.Paragraphs.Count; paragraphId++)
                    {
                        var paragraph = document.Paragraphs[paragraphId].Range;
                        if (paragraph.Start < rangeEnd && paragraph.End > rangeStart)
                        {
                            paragraphIds.Add(paragraphId);
                        }
                    }
                    // A collapsed range overlaps nothing under the strict test (paragraph 90 to
                    // 120 against range 120 to 120 fails 120 > 120), so the caller's paragraph is
                    // used.
                    if (paragraphIds.Count == 0 && fallbackParagraphId > 0)
                    {
                        paragraphIds.Add(fallbackParagraphId);
                    }
                }
                else if (!documentScanRequested)
                {
                    var selection = WordEditorSelection.FromDocument(document, appManager.IsOutlookApplication);
                    if (selection == null) return paragraphIds.ToList();

                    var paragraphId = appManager.GetParagraphNumberFromSelection(selection?.Range);
                    if (paragraphId > 0)
                    {
                        var paragraphText = appManager.GetCurrentParagraphText(paragraphId);
                        // An Outlook caret paragraph containing CR or LF is treated like a full
                        // scan, matching the switch RunTextServiceRestAPI makes for such text.
                        documentScanRequested = appManager.IsOutlookApplication &&
                            paragraphText.IndexOfAny(new[] { '\r', '\n' }) >= 0;
                        if (!documentScanRequested) paragraphIds.Add(paragraphId);
                    }
                }

                if (documentScanRequested)
                {
                    foreach (var finding in existingFindings ?? new List<ReConstructedApiResponse>())
                    {
                        if (finding?.occurance?.e > 0) paragraphIds.Add(finding.occurance.e);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug("Could not determine the exact paragraphs to reconcile after proofing.", ex);
                if (fallbackParagraphId > 0)
                {
                    paragraphIds.Add(fallbackParagraphId);
                }
            }

            return paragraphIds.ToList();
        }

        /// <summary>
        /// Removes every tag with a non-greedy match and trims: "&lt;b&gt;word&lt;/b&gt; " becomes
        /// "word".
        /// </summary>
        private static string HtmlToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;

            return Regex.Replace(html, "<.*?>", string.Empty).Trim();
        }

        /// <summary>
        /// Sends one request for the paragraph the caret has just left, polls status and returns
        /// the result, or null on license rejection, blank text, HTTP failure, cancellation or a
        /// missing session. RunTextServiceRestAPI returns this result in place of proofing the
        /// current paragraph when it has findings.
        /// </summary>
        private async Task<StatusResponse> RunFinalParagraphProofing(
            Microsoft.Office.Interop.Word.Document document,
            string profileId,
            string profileLangCode,
            string serviceId,
            CancellationToken token,
            string paragraphText,
            int paraNum)
        {
            try
            {
                if (OfficeLicenseState.IsRejected(
                    PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(paragraphText)) return null;

                logger.Debug($"paraNum: {paraNum} || {paragraphText}");

                // Same replacements of "+" and "&text=" as every other request path in this class.
                var inputText = paragraphText.Replace("+", " ").Replace("&text=", "");

                var inputData = TextServiceAPIMapper.BuildTextServiceJson(
                    inputText,
                    profileId,
                    "",
                    PelrilorSettingsUtils.UserId,
                    appManager.GetDocument()?.FullName ?? appManager.GetDocument()?.Name,
                    paraNum,
                    0,
                    null
                );

                // With extended proofing on, service "15" replaces the caller's service id.
                serviceId = PelrilorSettingsUtils.ShouldUseExtendedProofing() ? "15" : serviceId;
                var apiUrl = PelrilorSettingsUtils.GetDefaultServerAddress() + @"api/textService/" + serviceId;

                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl)
                {
                    Content = new StringContent(inputData, Encoding.UTF8, "application/json")
                };

                try
                {
                    // In Outlook these three awaits do not resume on the captured context; in
                    // other hosts they do.
                    await HttpLoggingUtils.LogPostRequestAsync(logger, "RunFinalParagraphProofing", request).ConfigureAwait(!appManager.IsOutlookApplication);
                    var response = await OfficeAuthSession.SendProtectedAsync(request, _httpClient, token).ConfigureAwait(!appManager.IsOutlookApplication);

                    var responseString = await HttpLoggingUtils.ReadAndLogPostResponseAsync(logger, "RunFinalParagraphProofing", request, response).ConfigureAwait(!appManager.IsOutlookApplication);

                    if (!response.IsSuccessStatusCode)
                    {
                        logger.Warn($"Request to {request.RequestUri?.Authority ?? "unknown host"} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                        return null;
                    }

                    var analyseResponse = await ReadTextServiceResponseAsync(responseString, profileId, manualRequest: false);
                    if (analyseResponse == null) return null;

                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    StatusResponse statusAPIResponse;

                    // Polls every 300 ms until result is 1, a status call returns null, or 240
                    // seconds pass; on timeout the last incomplete response is still returned.
                    do
                    {
                        if (token.IsCancellationRequested) return null;
                        await Task.Delay(300, token);
                        if (token.IsCancellationRequested) return null;

                        statusAPIResponse = await RunStatusRestAPI(analyseResponse.sessionId, profileLangCode, token);
                    }
                    while (statusAPIResponse != null && (statusAPIResponse.result != 1 && sw.Elapsed < TimeSpan.FromSeconds(240)));

                    // Outlook occurrence e values are rewritten from the response's text ids, or
                    // set to this paragraph number when none apply.
                    if (appManager.IsOutlookApplication)
                    {
                        NormalizeOccurrenceParagraphIds(statusAPIResponse, paraNum);
                    }

                    logger.Debug($"Final proofing for paragraph #{paraNum} before new paragraph. Status: {response.StatusCode}");
                    return statusAPIResponse;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested || ProofingService.IsShuttingDown)
                {
                    return null;
                }
                catch (TaskCanceledException t)
                {
                    logger.Error("HTTP timeout or task canceled.", t);
                    // Only a cancellation whose token was not itself canceled is reported as a
                    // service failure.
                    if (!t.CancellationToken.IsCancellationRequested) PelrilorSettingsUtils.HandleServiceRequestFailure();
                }
            }
            catch (Exception ex)
            {
                logger.Error("RunFinalParagraphProofing failed", ex);
            }

            return null;
        }

        /// <summary>
        /// PowerPoint counterpart of RunFinalParagraphProofing: same request, polling and null
        /// results, but with no occurrence-id rewriting, every await off the captured context, and
        /// HTTP errors also reported as a service failure.
        /// </summary>
        private async Task<StatusResponse> RunFinalParagraphProofing_PPT(
    Microsoft.Office.Interop.PowerPoint.Presentation presentation,
    string profileId,
    string profileLangCode,
    string serviceId,
    CancellationToken token,
    string paragraphText,
    int paraNum)
        {
            try
            {
                if (OfficeLicenseState.IsRejected(
                    PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(paragraphText)) return null;

                logger.Debug($"PPT paraNum: {paraNum} || {paragraphText}");

                var inputText = paragraphText.Replace("+", " ").Replace("&text=", "");
                var inputData = TextServiceAPIMapper.BuildTextServiceJson(inputText, profileId, "", PelrilorSettingsUtils.UserId, presentation.FullName ?? presentation.Name, paraNum, 0, null);

                serviceId = PelrilorSettingsUtils.ShouldUseExtendedProofing() ? "15" : serviceId;
                var apiUrl = PelrilorSettingsUtils.GetDefaultServerAddress() + $"api/textService/{serviceId}";

                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl)
                {
                    Content = new StringContent(inputData, Encoding.UTF8, "application/json")
                };

                try
                {
                    await HttpLoggingUtils.LogPostRequestAsync(logger, "RunFinalParagraphProofing_PPT", request).ConfigureAwait(false);
                    var response = await OfficeAuthSession.SendProtectedAsync(request, _httpClient, token).ConfigureAwait(false);
                    var responseString = await HttpLoggingUtils.ReadAndLogPostResponseAsync(logger, "RunFinalParagraphProofing_PPT", request, response).ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        logger.Warn($"Request to {request.RequestUri?.Authority ?? "unknown host"} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                        return null;
                    }

                    var analyseResponse = await ReadTextServiceResponseAsync(responseString, profileId, manualRequest: false);
                    if (analyseResponse == null) return null;

                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    StatusResponse statusAPIResponse;

                    do
                    {
                        if (token.IsCancellationRequested) return null;
                        await Task.Delay(300, token);
                        if (token.IsCancellationRequested) return null;

                        statusAPIResponse = await RunStatusRestAPI(analyseResponse.sessionId, profileLangCode, token);
                    }
                    while (statusAPIResponse != null && (statusAPIResponse.result != 1 && sw.Elapsed < TimeSpan.FromSeconds(240)));

                    logger.Debug($"Final PPT proofing for paragraph #{paraNum}. Status: {response.StatusCode}");
                    return statusAPIResponse;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested || ProofingService.IsShuttingDown)
                {
                    return null;
                }
                catch (TaskCanceledException t)
                {
                    logger.Error("HTTP timeout or task canceled.", t);
                    if (!t.CancellationToken.IsCancellationRequested) PelrilorSettingsUtils.HandleServiceRequestFailure();
                }
                catch (HttpRequestException hre)
                {
                    logger.Error("HTTP error during analyseText request.", hre);
                    PelrilorSettingsUtils.HandleServiceRequestFailure();
                }
                catch (NullReferenceException nre)
                {
                    logger.Error("Null reference during analyseText.", nre);
                }
            }
            catch (Exception ex)
            {
                logger.Error("RunFinalParagraphProofing_PPT failed", ex);
            }

            return null;
        }



        /// <summary>
        /// Trims trailing CR, LF, space and tab, then cuts at the last space, tab or no-break
        /// space: "The quick bro" becomes "The quick". A single word, a separator at index 0, or a
        /// trailing no-break space (not trimmed, so it is the last character) leave the trimmed
        /// text unchanged.
        /// </summary>
        private static string RemoveLastWordSafely(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return input;

            input = input.TrimEnd('\r', '\n', ' ', '\t');

            int lastSpace = input.LastIndexOfAny(new char[] { ' ', '\t', '\u00A0' });

            if (lastSpace > 0 && lastSpace < input.Length - 1)
            {
                return input.Substring(0, lastSpace).TrimEnd();
            }

            return input;
        }

        /// <summary>
        /// True when the caret is collapsed and sits within or right after the paragraph's last
        /// word. The word starts after the last whitespace: in "Hello wor" it starts at 6, so caret
        /// offsets 6 to 9 count. Trailing whitespace is trimmed first, so after typing "Hello " a
        /// caret at 6 exceeds the length 5 and the word counts as finished. Any COM failure returns
        /// false, keeping the full text.
        /// </summary>
        private bool IsCaretInsideTrailingWord(
            Microsoft.Office.Interop.Word.Selection selection,
            int paragraphNumber,
            string paragraphText)
        {
            try
            {
                if (selection?.Range == null || selection.Range.Start != selection.Range.End || paragraphNumber <= 0)
                {
                    return false;
                }

                var paragraph = paragraphText?.TrimEnd('\r', '\n', ' ', '\t');
                if (string.IsNullOrEmpty(paragraph)) return false;

                int wordStart = paragraph.LastIndexOfAny(new[] { ' ', '\t', '\u00A0', '\r', '\n' }) + 1;
                // A paragraph ending in a no-break space has nothing after its last separator, so
                // there is no trailing word.
                if (wordStart >= paragraph.Length) return false;

                int paragraphStart = appManager.GetCurrentParagraphRange(paragraphNumber).Start;
                int caretOffset = selection.Range.Start - paragraphStart;
                return caretOffset >= wordStart && caretOffset <= paragraph.Length;
            }
            catch (Exception ex)
            {
                logger.Debug("Could not determine caret position for trailing-word stability check; preserving full paragraph text.", ex);
                return false;
            }
        }

        /// <summary>
        /// Rewrites the occurrence e values of an Outlook response. Text-id mapping is tried first;
        /// only when it changes nothing and a positive fallback is given does every occurrence get
        /// the fallback, so a full-document or batch request (fallback -1) keeps the values it
        /// received.
        /// </summary>
        private static void NormalizeOccurrenceParagraphIds(StatusResponse statusResponse, int fallbackParagraphId)
        {
            if (statusResponse?.f == null)
            {
                return;
            }

            if (TryNormalizeOccurrencesFromTextIds(statusResponse) || fallbackParagraphId <= 0)
            {
                return;
            }

            foreach (var item in statusResponse.f)
            {
                if (item?.occurrences == null)
                {
                    continue;
                }

                foreach (var occurrence in item.occurrences)
                {
                    if (occurrence != null)
                    {
                        occurrence.e = fallbackParagraphId;
                    }
                }
            }
        }

        /// <summary>
        /// Maps each 1-based position in translatedOriginalTexts to that text's id, ignoring ids of
        /// zero or below, and replaces any occurrence e equal to a mapped position: with ids 5 and
        /// 6, e = 2 becomes 6. If every id equals its position nothing would change, so false is
        /// returned and the caller may apply its fallback. The caller has already checked that f is
        /// non-null.
        /// </summary>
        private static bool TryNormalizeOccurrencesFromTextIds(StatusResponse statusResponse)
        {
            var textIdsByOrdinal = statusResponse?.translatedOriginalTexts?
                .Select((text, index) => new { Ordinal = index + 1, id = text.id })
                .Where(text => text.id > 0)
                .ToDictionary(text => text.Ordinal, text => text.id);

            if (textIdsByOrdinal == null ||
                textIdsByOrdinal.Count == 0 ||
                textIdsByOrdinal.All(text => text.Key == text.Value))
            {
                return false;
            }

            bool normalized = false;
            foreach (var item in statusResponse.f)
            {
                if (item?.occurrences == null)
                {
                    continue;
                }

                foreach (var occurrence in item.occurrences)
                {
                    if (occurrence != null && textIdsByOrdinal.TryGetValue(occurrence.e, out var textId))
                    {
                        occurrence.e = textId;
                        normalized = true;
                    }
                }
            }

            return normalized;
        }

        /// <summary>
        /// Escapes CR, LF and tab so a value stays on one log line, and keeps only the last max
        /// characters behind "...": a 200-character text keeps its final 120.
        /// </summary>
        private string SanitizeForLog(string s, int max = 120)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var escaped = s.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
            if (escaped.Length > max) return "..." + escaped.Substring(escaped.Length - max);
            return escaped;
        }

        /// <summary>
        /// One status poll: GET api/status/{sessionId} plus parameters built from the host
        /// application. Any failure returns null, which ends every polling loop; timeouts whose
        /// token was not canceled and HTTP errors are also reported through
        /// HandleServiceRequestFailure.
        /// </summary>
        private async Task<StatusResponse> RunStatusRestAPI(string sessionId, string profileLangCode, CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested) return null;

                var apiUrl = PelrilorSettingsUtils.GetDefaultServerAddress() + "api/status/" + sessionId;
                object application = appManager.GetApplication();
                // The cast to dynamic defers binding of MappingStatusParams to run time, using the
                // application object's actual type.
                string statusParams = ApiParametersMapper.MappingStatusParams(appManager, (dynamic)application, profileLangCode);

                var request = new HttpRequestMessage(HttpMethod.Get, apiUrl + statusParams);
                await HttpLoggingUtils.LogRequestAsync(logger, "RunStatusRestAPI", request).ConfigureAwait(false);
                var response = await OfficeAuthSession.SendProtectedAsync(request, _httpClient, token).ConfigureAwait(false);
                var responseString = await HttpLoggingUtils.ReadAndLogResponseAsync(logger, "RunStatusRestAPI", request, response).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"HTTP Error: {response.StatusCode}");
                    return null;
                }

                var statusResponse = JsonConvert.DeserializeObject<StatusResponse>(responseString);
                UserErrorMessageUtils.showErrorUserMessage = false;
                return statusResponse;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested || ProofingService.IsShuttingDown)
            {
                return null;
            }
            catch (TaskCanceledException t)
            {
                logger.Error("HTTP request timed out.", t);
                if (!t.CancellationToken.IsCancellationRequested) PelrilorSettingsUtils.HandleServiceRequestFailure();
                return null;
            }
            catch (HttpRequestException hre)
            {
                PelrilorSettingsUtils.HandleServiceRequestFailure();
                logger.Error(GetType().Name + ".RunStatusRestAPI()", hre);
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(GetType().Name + ".RunStatusRestAPI()", ex);
                return null;
            }
        }

        /// <summary>
        /// Chooses the text to send, decides whether to send it, posts it and polls for the result.
        /// Modes in priority order: a background batch, a background paragraph, a paste (sets the
        /// partial-scan flag), a full scan when the timer is off (sets the full-scan flag), or the
        /// caret paragraph. Returns null whenever nothing is sent or the request fails.
        /// </summary>
        public async Task<StatusResponse> RunTextServiceRestAPI(
            string profileId, string profileLangCode, string serviceId, CancellationToken token,
            object pastedRange = null, int oldParaNum_PastedInto = 0, WordParagraphProofingState.Request autoParagraph = null, List<WordParagraphProofingState.Request> autoBatch = null)
        {
            try
            {
                // Only a full scan not driven by background work is manual; a rejected license
                // blocks the other modes here, while a manual request still goes to the server and
                // passes manualRequest on to license handling.
                bool manualRequest = Ribbon.IsFullScan && autoParagraph == null && autoBatch == null;
                if (!manualRequest && OfficeLicenseState.IsRejected(
                    PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
                {
                    return null;
                }

                if (token.IsCancellationRequested || (stopProofing && !doExtraWorkOnStopProofing)) return null;

                var document = appManager.GetDocument();
                if (document == null) return null;

                var currentApp = appManager.GetApplication();
                var selection = WordEditorSelection.FromDocument(document, appManager.IsOutlookApplication);
                var currentText = document.Content.Text;
                string rangeText = string.Empty;
                string finalText = string.Empty;
                int paraNum = -1;
                bool shouldRunProofing = false;
                bool isSingleParagraphProofing = false;
                bool isFullDocumentProofing = false;
                bool isStable = false;
                StatusResponse statusResponse = null;

                // Seeds the last sent text from the first paragraph only when it is null.
                if (oldRangeText == null)
                    oldRangeText = document.Paragraphs[1].Range.Text;

                if (autoBatch != null)
                {
                    // Batch texts are joined with a line feed; the per-paragraph texts are also
                    // passed separately when the JSON is built below.
                    rangeText = string.Join("\n", autoBatch.Select(r => r.Text));
                    isStable = true;
                }
                else if (autoParagraph != null)
                {
                    paraNum = autoParagraph.ParagraphNumber;
                    rangeText = autoParagraph.Text;
                    isSingleParagraphProofing = true;
                    isStable = true;
                }
                else if (pastedRange != null)
                {
                    logger.Debug("Partial Scan detected → running proofing on pasted text only.");
                    rangeText = appManager.GetTexts(pastedRange).ToString();
                    // This flag, like IsFullScan below, makes shouldRunProofing true.
                    Ribbon.IsPartialScan = true;
                }
                else if (!ProofingService.IsProofingTimerRunning)
                {
                    rangeText = appManager.GetTexts(null).ToString();
                    Ribbon.IsFullScan = true;
                    logger.Debug("Full Scan detected → running proofing on entire document.");
                }
                else // Single-paragraph proofing
                {
                    // Caret mode: a paragraph number of 0 or less means no usable selection, and
                    // nothing is sent.
                    paraNum = appManager.GetParagraphNumberFromSelection(selection?.Range);
                    if (paraNum <= 0)
                    {
                        logger.Debug("Skipping proofing — invalid paragraph number (paraNum = -1).");
                        return null;
                    }

                    isSingleParagraphProofing = true;

                    // Stores the document text under the document's key when the previous call saw
                    // a new paragraph, or when nothing has been stored yet.
                    if (isNewParagraph)
                        await HandleMultipleInstances.AddTo_TempEachDocumentTextDictionary(HandleMultipleInstances.GenerateUniqueKey(document), currentText);

                    if (string.IsNullOrEmpty(HandleMultipleInstances.Get_TempEachDocumentTextDictionary()))
                        await HandleMultipleInstances.AddTo_TempEachDocumentTextDictionary(HandleMultipleInstances.GenerateUniqueKey(document), currentText);

                    if (tempCurrentParaNum == 0)
                        tempCurrentParaNum = paraNum;

                    // Updated here, then read by the final-request check below and by the next
                    // caret-driven call.
                    isNewParagraph = appManager.IsParaChanged(paraNum);
                    isFullDocumentProofing = Ribbon.IsFullScan;

                    rangeText = Ribbon.IsFullScan
                        ? document.Content.Text
                        : appManager.GetCurrentParagraphText(paraNum);

                    var paragraphText = rangeText ?? string.Empty;
                    if (!Ribbon.IsFullScan && appManager.IsOutlookApplication && paragraphText.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                    {
                        // A paragraph that spans line breaks is proofed through the
                        // full-document path.
                        isFullDocumentProofing = true;
                        rangeText = document.Content.Text;
                        paragraphText = rangeText ?? string.Empty;
                    }

                    // Restarts the stability timer only when the observed text differs, so
                    // repeated calls with unchanged text let the delay run out.
                    if (!string.Equals(_lastObservedParaText, paragraphText, StringComparison.Ordinal))
                    {
                        _lastObservedParaText = paragraphText;
                        lastTextChangeTime = DateTime.Now;
                        textChangedDocName = document.FullName;
                    }

                    if (!DescriptionWindow.isCorrectionManual)
                    {
                        double stabilityDelaySeconds = appManager.IsWordApplication ? 0.1 : 3;
                        isStable = isFullDocumentProofing ||
                            (DateTime.Now - lastTextChangeTime).TotalSeconds > stabilityDelaySeconds;
                        bool caretInTrailingWord = !isStable &&
                            !isFullDocumentProofing &&
                            IsCaretInsideTrailingWord(selection, paraNum, paragraphText);
                        finalText = caretInTrailingWord ? RemoveLastWordSafely(paragraphText) : paragraphText;
                    }
                    else
                    {
                        isStable = true;
                        finalText = paragraphText;
                    }

                    // On moving to another paragraph with text that differs from the last sent
                    // text, the paragraph left behind gets one final request, once per paragraph
                    // number. If that returns findings they are returned now and the current
                    // paragraph waits for a later call.
                    if (isNewParagraph && !string.IsNullOrEmpty(oldRangeText) && !string.Equals(oldRangeText, finalText, StringComparison.Ordinal))
                    {
                        if (tempCurrentParaNum != _lastProofedParagraphNum)
                        {
                            _lastProofedParagraphNum = tempCurrentParaNum;

                            var prevParaText = appManager.GetCurrentParagraphText(tempCurrentParaNum)?.TrimEnd('\r', '\n');
                            logger.Debug($"Detected new paragraph → running one last proofing for previous paragraph.");

                            var finalResult = await RunFinalParagraphProofing(document, profileId, profileLangCode, serviceId, token, prevParaText, tempCurrentParaNum);
                            // The final request may have met a rejected license, which stops this
                            // call as well.
                            if (OfficeLicenseState.IsRejected(
                                PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
                            {
                                return null;
                            }
                            if (finalResult?.f != null && finalResult.f.Count() > 0)
                            {
                                return finalResult;
                            }
                        }
                    }

                    rangeText = finalText;
                }

                if (!manualRequest && OfficeLicenseState.IsRejected(
                    PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
                {
                    return null;
                }
                // Blank text is never sent.
                if (string.IsNullOrWhiteSpace(rangeText))
                    return null;

                // An empty last sent text never counts as changed.
                var textChanged = !string.IsNullOrEmpty(oldRangeText) && !string.Equals(oldRangeText, rangeText, StringComparison.Ordinal);
                var isDocTextChanged = appManager.IsDocTextChanged(currentText);

                // Explicit modes always send. Under the timer the test reads ((unstable and new
                // paragraph) or text changed) or (stable and (document or text changed)), so
                // stable, unchanged text in an unchanged document is not sent again.
                shouldRunProofing =
                    autoBatch != null || autoParagraph != null ||
                    Ribbon.IsPartialScan || Ribbon.IsFullScan ||
                    (ProofingService.IsProofingTimerRunning &&
                        ((!isStable && isNewParagraph || textChanged) ||
                         (isStable && (isDocTextChanged || textChanged))));

                logger.Debug($"{Ribbon.IsPartialScan} || {Ribbon.IsFullScan} || ({ProofingService.IsProofingTimerRunning} && (({!isStable} && ({isNewParagraph} || {textChanged})) || ({isStable} && {isDocTextChanged})))");

                if (!shouldRunProofing)
                    return null;

                // Recorded before the request, so even a failed request makes this text the
                // comparison base for the next call.
                tempCurrentParaNum = paraNum;
                oldRangeText = rangeText;
                var inputText = rangeText.Replace("+", " ").Replace("&text=", "");
                string inputData = string.Empty;

                if (autoBatch != null)
                {
                    // The batch JSON carries one id and text entry per paragraph, with -1 as the
                    // active paragraph.
                    inputData = TextServiceAPIMapper.BuildTextServiceJson(inputText, profileId, "", PelrilorSettingsUtils.UserId, document.FullName ?? document.Name, -1, 0, null, null, autoBatch.Select(r => new AnalyseApiTextInputParams { Id = r.ParagraphNumber, Text = r.Text }).ToList());
                }
                else if (appManager.IsOutlookApplication)
                {
                    // A full-document Outlook request uses -1 as the active paragraph instead of a
                    // paragraph number.
                    int activeParagraphId = isFullDocumentProofing ? -1 : paraNum;
                    inputData = TextServiceAPIMapper.BuildTextServiceJson(
                        inputText,
                        profileId,
                        "",
                        PelrilorSettingsUtils.UserId,
                        document.FullName ?? document.Name,
                        activeParagraphId,
                        oldParaNum_PastedInto,
                        pastedRange);
                }
                else
                {
                    inputData = TextServiceAPIMapper.BuildTextServiceJson(
                        inputText,
                        profileId,
                        "",
                        PelrilorSettingsUtils.UserId,
                        appManager.GetDocument()?.FullName ?? appManager.GetDocument()?.Name,
                        paraNum,
                        oldParaNum_PastedInto,
                        pastedRange);
                }

                // Outlook requests other than background paragraphs always use "15" or "1"
                // according to the extended flag, ignoring the given id; hosts that are neither
                // Word nor Outlook switch to "15" only when extended; Word keeps the given id.
                if (appManager.IsOutlookApplication && autoParagraph == null)
                {
                    serviceId = PelrilorSettingsUtils.ShouldUseExtendedProofing() ? "15" : "1";
                }
                else if (!appManager.IsWordApplication && !appManager.IsOutlookApplication)
                {
                    serviceId = PelrilorSettingsUtils.ShouldUseExtendedProofing() ? "15" : serviceId;
                }

                var apiUrl = PelrilorSettingsUtils.GetDefaultServerAddress() + $"api/textService/{serviceId}";

                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl)
                {
                    Content = new StringContent(inputData, Encoding.UTF8, "application/json")
                };

                try
                {
                    var response = await OfficeAuthSession.SendProtectedAsync(request, _httpClient, token, logger, "RunTextServiceRestAPI");
                    var responseString = await HttpLoggingUtils.ReadAndLogPostResponseAsync(logger, "RunTextServiceRestAPI", request, response);

                    if (!response.IsSuccessStatusCode)
                    {
                        logger.Warn($"Request to {request.RequestUri?.Authority ?? "unknown host"} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                        return null;
                    }

                    var analyseResponse = await ReadTextServiceResponseAsync(responseString, profileId, manualRequest);
                    if (analyseResponse == null) return null;

                    var sw = System.Diagnostics.Stopwatch.StartNew();

                    // Same 300 ms poll, bounded at 240 s, as the other request paths.
                    do
                    {
                        if (token.IsCancellationRequested) return null;
                        await Task.Delay(300, token);
                        if (token.IsCancellationRequested) return null;

                        statusResponse = await RunStatusRestAPI(analyseResponse.sessionId, profileLangCode, token);
                    }
                    while (statusResponse != null && (statusResponse.result != 1 && sw.Elapsed < TimeSpan.FromSeconds(240)));

                    logger.Debug($"PROOF_DONE paraNum={paraNum} elapsed={sw.Elapsed.TotalSeconds:F1}s");

                    // Discard stale full-document output after the document has changed.
                    if (isFullDocumentProofing && ProofingService.IsProofingTimerRunning)
                    {
                        if (!string.Equals(document.Content?.Text, currentText, StringComparison.Ordinal))
                        {
                            logger.Debug("Discarding stale full-document Auto Scan response because the document changed while proofing was running.");
                            return null;
                        }
                    }
                }
                catch (TaskCanceledException) when (token.IsCancellationRequested || ProofingService.IsShuttingDown)
                {
                    logger.Debug("Proofing request canceled because its editor context changed or Office is closing.");
                    return null;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested || ProofingService.IsShuttingDown)
                {
                    return null;
                }
                catch (TaskCanceledException t)
                {
                    // Execution continues after logging, so statusResponse is whatever the last
                    // poll returned, possibly null.
                    logger.Error("HTTP timeout or task canceled.", t);
                    if (!t.CancellationToken.IsCancellationRequested) PelrilorSettingsUtils.HandleServiceRequestFailure();
                }
                catch (HttpRequestException hre)
                {
                    logger.Error("HTTP error during analyseText request.", hre);
                    PelrilorSettingsUtils.HandleServiceRequestFailure();
                }
                catch (NullReferenceException nre)
                {
                    logger.Error("Null reference during analyseText.", nre);
                }

                // Stores the document text read at the start, not the live text, when the manager
                // reports a change.
                if (appManager.IsDocTextChanged(currentText))
                    await HandleMultipleInstances.AddTo_TempEachDocumentTextDictionary(HandleMultipleInstances.GenerateUniqueKey(document), currentText);

                // A single background or caret paragraph request falls back to its paragraph
                // number; full-document and batch requests pass -1.
                if (appManager.IsOutlookApplication)
                {
                    NormalizeOccurrenceParagraphIds(
                        statusResponse,
                        isSingleParagraphProofing && !isFullDocumentProofing ? paraNum : -1);
                }

                return statusResponse;
            }
            catch (Exception ex)
            {
                logger.Error(GetType().Name + ".RunTextServiceRestAPI()", ex);
                return null;
            }
        }

        /// <summary>
        /// Applies one request's outcome to the document. It snapshots the text, removes findings
        /// whose text was edited, calls RunTextServiceRestAPI, then drops the response if the
        /// editor or the requested text changed meanwhile. An accepted response clears old
        /// underlines in the affected paragraphs, merges new findings into the global list,
        /// underlines them in one batch and marks background requests completed.
        /// </summary>
        private async Task RunRalmevikProofingRestAPIOnCurrentContext(
            string profileId, string profileLangCode, string serviceId, CancellationToken token,
            object pastedRange = null, int oldParaNum = 0, WordParagraphProofingState.Request autoParagraph = null, WordParagraphProofingState paragraphState = null, List<WordParagraphProofingState.Request> autoBatch = null)
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Captured first so the description pane is only touched when no newer card view
                // appeared during this run.
                int cardViewVersionAtRequestStart = DescriptionWindow.CardViewVersion;
                if (token.IsCancellationRequested || ProofingService.IsShuttingDown) return;

                var document = appManager.GetDocument();
                if (document == null || (stopProofing && !doExtraWorkOnStopProofing)) return;

                var documentSnapshot = document.Content?.Text?.Trim();
                if (string.IsNullOrWhiteSpace(documentSnapshot)) return;
                // Raw paragraph text, mark included, is kept to detect an edit to the background
                // paragraph during the request.
                string backgroundParagraphSnapshot = autoParagraph == null ? null : document.Paragraphs[autoParagraph.ParagraphNumber].Range.Text;
                int originalParagraphCount = document.Paragraphs.Count;
                // For each batch paragraph, its start position and raw text before the request,
                // later passed to WordProofingBatch.IsCurrent.
                var batchSnapshots = autoBatch?.ToDictionary(r => r.ParagraphNumber, r => Tuple.Create(document.Paragraphs[r.ParagraphNumber].Range.Start, document.Paragraphs[r.ParagraphNumber].Range.Text));
                if (appManager.IsWordApplication || appManager.IsOutlookApplication)
                    appManager.RepairWordUnderlineBoundaries(document);

                bool isDocTextChanged = appManager.IsDocTextChanged(documentSnapshot);
                var globalListAtStart = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();
                // Batch and single background requests reconcile exactly their own paragraphs;
                // other requests use GetParagraphsToReconcile.
                var paragraphsToReconcile = autoBatch == null
                    ? (autoParagraph == null
                        ? GetParagraphsToReconcile(document, pastedRange, oldParaNum, globalListAtStart)
                        : new List<int> { autoParagraph.ParagraphNumber })
                    : autoBatch.Select(r => r.ParagraphNumber).ToList();
                if (logger.IsDebugEnabled)
                {
                    logger.Debug($"[SG-RemoveUL] RunRalmevik entered. isOutlook={appManager.IsOutlookApplication}, docTextChanged={isDocTextChanged}, dictCount={globalListAtStart?.Count ?? -1}, contentLen={documentSnapshot.Length}");
                }
                if (isDocTextChanged)
                {
                    // Stale findings are removed before the request so their underlines do not
                    // survive into the merge.
                    await RemoveUnderlines_If_DynamicRangesChanged(globalListAtStart, token, cardViewVersionAtRequestStart);
                    if (token.IsCancellationRequested) return;
                }
                ReportSlowClientPhase("request_preparation", sw);

                StatusResponse statusResponse;
                if (pastedRange != null)
                {
                    // A partial scan proofs only the pasted text.
                    statusResponse = await RunTextServiceRestAPI(profileId, profileLangCode, serviceId, token, pastedRange, oldParaNum, null, null);
                }
                else
                {
                    statusResponse = await RunTextServiceRestAPI(profileId, profileLangCode, serviceId, token, autoParagraph: autoParagraph, autoBatch: autoBatch);
                }

                statusAPIResponse = statusResponse;
                sw.Restart();

                if (token.IsCancellationRequested || (stopProofing && !doExtraWorkOnStopProofing)) return;

                // Never apply a response after its requesting editor is no longer the active one.
                if ((appManager.IsOutlookApplication || autoBatch != null) &&
                    !ReferenceEquals(document, appManager.GetDocument())) return;

                if (statusAPIResponse == null) return;

                if (autoBatch != null)
                {
                    // Each batch paragraph is kept only if WordProofingBatch.IsCurrent accepts its
                    // old and new paragraph count, start and text; when none remain, nothing is
                    // applied.
                    autoBatch = autoBatch.Where(r => r.ParagraphNumber <= document.Paragraphs.Count && WordProofingBatch.IsCurrent(originalParagraphCount, document.Paragraphs.Count, batchSnapshots[r.ParagraphNumber].Item1, document.Paragraphs[r.ParagraphNumber].Range.Start, batchSnapshots[r.ParagraphNumber].Item2, document.Paragraphs[r.ParagraphNumber].Range.Text)).ToList();
                    if (autoBatch.Count == 0) return;
                    var validIds = new HashSet<int>(autoBatch.Select(r => r.ParagraphNumber));
                    paragraphsToReconcile = validIds.ToList();
                    // Keep only occurrences that belong to the paragraphs still current.
                    var findings = statusAPIResponse.f ?? System.Array.Empty<F>();
                    foreach (var item in findings)
                    {
                        // A finding with null occurrences stays null here and is then dropped by
                        // the Length > 0 filter.
                        item.occurrences = item.occurrences?.Where(o => validIds.Contains(o.e)).ToArray();
                    }
                    statusAPIResponse.f = statusAPIResponse.f?.Where(f => f.occurrences?.Length > 0).ToArray();
                }
                else if (autoParagraph == null
                    ? !string.Equals(documentSnapshot, document.Content.Text.Trim(), StringComparison.Ordinal)
                    : (autoParagraph.ParagraphNumber > document.Paragraphs.Count || !string.Equals(backgroundParagraphSnapshot, document.Paragraphs[autoParagraph.ParagraphNumber].Range.Text, StringComparison.Ordinal)))
                {
                    logger.Debug("Discarding stale proofing response because document text changed during the request.");
                    return;
                }

                // A completed response (result 1) with no findings still clears underlines in
                // every reconciled paragraph, passing an empty finding array, and marks background
                // work done if the token was not canceled.
                if ((statusAPIResponse?.f?.Count() ?? 0) <= 0)
                {
                    if (statusAPIResponse.result == 1 && !token.IsCancellationRequested)
                    {
                        foreach (var paraNum in paragraphsToReconcile)
                        {
                            appManager.RemoveUnderlinesFromCurrentPara(globalListAtStart, Array.Empty<F>(), paraNum, token);
                        }
                        if (autoParagraph != null)
                        {
                            paragraphState.MarkCompleted(autoParagraph);
                        }
                        if (autoBatch != null)
                        {
                            foreach (var request in autoBatch)
                            {
                                paragraphState.MarkCompleted(request);
                            }
                        }
                    }
                    ReportSlowClientPhase("result_application", sw);
                    return;
                }

                var docRange = document.Range();
                var paragraphs = document.Paragraphs;
                HandleMultipleInstances.GetGlobalApiResponseFromDictionary();

                // Old underlines are cleared for the reconciled paragraphs plus every paragraph
                // named by an occurrence e in the response.
                if (statusAPIResponse.result == 1 && !token.IsCancellationRequested)
                {
                    // Remove stale underlines for every paragraph represented by this response.
                    var responseParagraphs = statusAPIResponse.f
                        .Where(item => item?.occurrences != null)
                        .SelectMany(item => item.occurrences)
                        .Where(occurrence => occurrence != null)
                        .Select(occurrence => occurrence.e)
                        .Distinct();
                    foreach (var paraNum in paragraphsToReconcile.Union(responseParagraphs))
                    {
                        appManager.RemoveUnderlinesFromCurrentPara(
                            globalListAtStart, statusAPIResponse.f, paraNum, token);
                    }
                }

                // Snapshot the ignored-words dictionary once so per-item map-time rejection is O(1).
                var ignoredListForMapRejection = HandleMultipleInstances.GetGlobalIgnoredWordsFromDictionary();
                // Ignored findings are matched by the triple of occurrence e, range start and s.
                var ignoreSet = ignoredListForMapRejection?
                    .Select(i => (i.occurance.e, i.WordRange.Start, i.s))
                    .ToHashSet() ?? new HashSet<(int, int, string)>();

                // The key under which new findings are added: the presentation's key in
                // PowerPoint, otherwise the document's.
                string globalKey = appManager.IsPowerPointApplication
                    ? HandleMultipleInstances.GenerateUniqueKey(appManagerPpt.GetPresentation())
                    : HandleMultipleInstances.GenerateUniqueKey(document);
                // Paragraph objects and their start positions are cached per e, so several
                // occurrences in one paragraph cost one COM lookup each.
                var paragraphCache = new Dictionary<int, Paragraph>();
                var rangeCache = new Dictionary<int, int>();
                var mappedItems = new List<ReConstructedApiResponse>();

                var responseFindings = statusAPIResponse?.f;

                foreach (var item in responseFindings)
                {
                    foreach (var element in item.occurrences)
                    {
                        if (token.IsCancellationRequested) return;
                        try
                        {
                            if (!paragraphCache.TryGetValue(element.e, out var paragraph) && paragraphs.Count > 0)
                            {
                                paragraphCache[element.e] = paragraph = paragraphs[element.e];
                            }

                            if (!rangeCache.TryGetValue(element.e, out var paraStart))
                            {
                                rangeCache[element.e] = paraStart = paragraph.Range.Start;
                            }

                            var mapped = await AddItemToInMemoryResponseList(item, element, document, docRange, paragraphs, paraStart, token);

                            if (mapped == null) continue;

                            // Skip a result already marked "Ignore" at the same paragraph, start and text.
                            if (ignoreSet.Count > 0 &&
                                ignoreSet.Contains((mapped.occurance.e, mapped.WordRange.Start, item.s))) continue;

                            // Within the lock, a finding with the same start and end replaces the
                            // stored one in place; otherwise it is added, and the add is waited on
                            // synchronously because a lock body cannot contain await.
                            lock (_dictLock)
                            {
                                var existing = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();

                                // A finding at the same range replaces the stored one; otherwise it is added.
                                if (existing.Any(x => x.WordRange != null && mapped.WordRange != null &&
                                                      x.WordRange.Start == mapped.WordRange.Start &&
                                                      x.WordRange.End == mapped.WordRange.End))
                                {
                                    int idx = existing.FindIndex(x => x.WordRange != null &&
                                                                      mapped.WordRange != null &&
                                                                      x.WordRange.Start == mapped.WordRange.Start &&
                                                                      x.WordRange.End == mapped.WordRange.End);
                                    if (idx >= 0) existing[idx] = mapped;
                                }
                                else
                                {
                                    HandleMultipleInstances.AddToGlobalApiResponseDictionary(globalKey, mapped).Wait();
                                }
                            }

                            mappedItems.Add(mapped);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn($"Mapping failed for element {element?.p}", ex);
                        }
                    }
                }

                if (token.IsCancellationRequested) return;

                // Underlining happens once for all mapped findings after the merge.
                appManager.BatchUnderlineByParagraph(mappedItems, token);

                // Boundaries are repaired again after underlining, as they were before the
                // request.
                if (appManager.IsWordApplication || appManager.IsOutlookApplication)
                    appManager.RepairWordUnderlineBoundaries(document);

                // Background work is marked complete only for a completed result (1) and an
                // uncanceled token, so other outcomes leave it pending.
                if (autoParagraph != null && statusAPIResponse.result == 1 && !token.IsCancellationRequested)
                {
                    paragraphState.MarkCompleted(autoParagraph);
                }

                if (autoBatch != null && statusAPIResponse.result == 1 && !token.IsCancellationRequested)
                {
                    foreach (var request in autoBatch)
                    {
                        paragraphState.MarkCompleted(request);
                    }
                }

                ReportSlowClientPhase("result_application", sw);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                logger.Debug("Proofing canceled because its editor context changed.");
            }
            catch (System.Runtime.InteropServices.COMException ex) when (appManager.IsOutlookApplication && ex.ErrorCode == -2146822463)
            {
                // The Outlook editor was deleted after send/close.
                logger.Debug("Discarding proofing work for an Outlook editor that was deleted.");
            }
            catch (Exception ex)
            {
                logger.Error(GetType().Name + ".RunRalmevikProofingRestAPI()", ex);
            }
        }


        /// <summary>
        /// Clears all underlines, findings and ignored words for the current editor, re-evaluates
        /// extended proofing, and proofs the whole document through the entry point for the host.
        /// The timer flag is cleared during the scan so the request takes the full-scan branch,
        /// then set again. Uses the static profile, language and service id.
        /// </summary>
        public async Task RunFullScan(CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested) return;

                var editorObj = appManager.GetEditorObject();
                if (editorObj == null || ProofingService.IsShuttingDown) return;

                Ribbon.fullScanCompleted = false;

                ProofingService.IsProofingTimerRunning = false;
                
                // Clearing before the request keeps findings from before the scan out of the new
                // result set.
                await appManager.RemoveAllUnderlinesFromCurrentDoc();
                await HandleMultipleInstances.ClearGlobalApiResponseDictionary(HandleMultipleInstances.GenerateUniqueKey(editorObj));
                await HandleMultipleInstances.ClearGlobalIgnoredWordsDictionary(HandleMultipleInstances.GenerateUniqueKey(editorObj));

                // Re-resolve whether this user's preference allows extended proofing
                // before doing any work.
                PelrilorSettingsUtils.ReEvaluateExtendedProofingAfterLogin();
                PelrilorSettingsUtils.EnforceExtendedProofingRules();

                var extended_proofing = PelrilorSettingsUtils.ShouldUseExtendedProofing();
                if (!appManager.IsPowerPointApplication)
                {
                    await RunRalmevikProofingRestAPI(profileId, profileLangCode, serviceId, token);
                }
                else
                {
                    await RunStyleGuardProofingRestAPI_PPT(profileId, profileLangCode, serviceId, token);
                }

                Ribbon.fullScanCompleted = true;

                ProofingService.IsProofingTimerRunning = true;
            }
            catch (Exception ex)
            {
                logger.Error(MethodBase.GetCurrentMethod().Name, ex);
            }
        }

        /// <summary>
        /// PowerPoint counterpart of the edited-finding removal, limited to findings that contain a
        /// collapsed text caret. A finding is removed when its text changed or a letter or digit
        /// now touches it; underlines are cleared only where the add-in's underline check still
        /// reports them, then the findings leave the global list.
        /// </summary>
        private async Task RemoveUnderlines_If_DynamicRangesChanged_PPT(List<ReConstructedApiResponse> reConstructedApiResponses, CancellationToken token)
        {
            try
            {
                var presentation = appManagerPpt.GetPresentation();
                if (presentation == null || reConstructedApiResponses == null || reConstructedApiResponses.Count == 0) return;

                var selection = presentation.Application?.ActiveWindow?.Selection;
                // Runs only for a collapsed caret in text; a text selection or a shape selection
                // skips it.
                if (selection == null || selection.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionText || selection.TextRange2 == null || selection.TextRange2.Length != 0)
                    return;

                int currentCaret = selection.TextRange2.Start;

                var toRemove = new List<Microsoft.Office.Core.TextRange2>();
                var itemsToBeRemoved = new List<ReConstructedApiResponse>();

                foreach (var f in reConstructedApiResponses.ToList())
                {
                    if (token.IsCancellationRequested) return;
                    if (f.PPRange == null) continue;

                    int pStart;
                    int pEnd;
                    string text;
                    try
                    {
                        pStart = f.PPRange.Start;
                        // The end is exclusive: start 5 and length 3 cover characters 5, 6 and 7,
                        // so pEnd is 8.
                        pEnd = f.PPRange.Start + f.PPRange.Length;
                        text = f.PPRange.Text;
                    }
                    catch
                    {
                        continue;
                    }

                    // Only findings whose span contains the caret, end position included, are
                    // checked.
                    if (currentCaret >= pStart && currentCaret <= pEnd)
                    {
                        bool textChanged = !string.Equals(text, f.s, StringComparison.Ordinal);
                        if (textChanged)
                        {
                            toRemove.Add(f.PPRange);
                            if (!itemsToBeRemoved.Contains(f)) itemsToBeRemoved.Add(f);
                        }

                        var shapeTextRange = appManagerPpt.GetParagraphByGlobalIndex(f.occurance.e)?.Shape?.TextFrame2?.TextRange;
                        bool hasFollowingLetterOrDigit = false;
                        bool hasPrecedingLetterOrDigit = false;
                        // Neighbour checks need a valid last character (pEnd - 1 at least 1) and a
                        // next position within the shape text; with pEnd 8, character 7 is the
                        // finding's last and 8 the next.
                        if (shapeTextRange != null && pEnd - 1 >= 1 && pEnd <= shapeTextRange.Length)
                        {
                            var findingLastChar = shapeTextRange.get_Characters(pEnd - 1, 1);
                            var nextChar = shapeTextRange.get_Characters(pEnd, 1);

                            hasFollowingLetterOrDigit = text.Length > 0 && char.IsLetterOrDigit(text[text.Length - 1]) &&
                                !string.IsNullOrEmpty(nextChar.Text) && char.IsLetterOrDigit(nextChar.Text[0]);

                            // A finding starting at character 1 has no preceding character.
                            if (pStart > 1)
                            {
                                var prevChar = shapeTextRange.get_Characters(pStart - 1, 1);
                                hasPrecedingLetterOrDigit = text.Length > 0 && char.IsLetterOrDigit(text[0]) &&
                                    !string.IsNullOrEmpty(prevChar.Text) && char.IsLetterOrDigit(prevChar.Text[0]);
                            }

                            if (textChanged || hasFollowingLetterOrDigit || hasPrecedingLetterOrDigit)
                            {
                                FindAndRemoveUnderline_PPT(f, presentation, findingLastChar, nextChar, itemsToBeRemoved, toRemove);
                            }
                        }
                    }
                }

                foreach (var range in toRemove)
                {
                    if (appManager.IsAlreadyUnderlinedByStyleGuard(range))
                    {
                        range.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoNoUnderline;
                    }
                }

                // A finding can be queued twice, once for a text change and once for an extended
                // run, so duplicates are removed before deleting.
                var finalRemove = itemsToBeRemoved.Distinct().ToList();
                foreach (var item in finalRemove)
                {
                    appManager.RemoveItemFromGlobalListAndBookmarks(item);
                }
            }
            catch (Exception ex)
            {
                logger.Error($"RemoveUnderlines_If_DynamicRangesChanged_PPT failed.", ex);
            }
        }

        /// <summary>
        /// Walks right from the character after the finding while characters keep the finding's
        /// underline style and are not whitespace, then queues the span from the finding's start to
        /// the end of that run. Example: finding 5 to 7, characters 8 and 9 underlined alike, 10 a
        /// space: rightEnd is 10 and characters 5 to 9 are queued. No continuing run means nothing
        /// is queued.
        /// </summary>
        private void FindAndRemoveUnderline_PPT(
    ReConstructedApiResponse correction,
    Microsoft.Office.Interop.PowerPoint.Presentation presentation,
    Microsoft.Office.Core.TextRange2 findingLastChar,
    Microsoft.Office.Core.TextRange2 nextChar,
    List<ReConstructedApiResponse> itemsToBeRemoved,
    List<PPText> rangeToRemoveUnderlines)
        {
            try
            {
                if (correction?.PPRange == null || findingLastChar == null || nextChar == null) return;

                var underlineStyle = findingLastChar.Font.UnderlineStyle;
                if (underlineStyle == Microsoft.Office.Core.MsoTextUnderlineType.msoNoUnderline) return;

                var shapeTextRange = appManagerPpt.GetParagraphByGlobalIndex(correction.occurance.e)?.Shape?.TextFrame2?.TextRange;
                if (shapeTextRange == null) return;

                int? rightEnd = null;
                int i = nextChar.Start;
                while (i >= 1 && i <= shapeTextRange.Length)
                {
                    var ch = shapeTextRange.get_Characters(i, 1);
                    if ((ch.Font.UnderlineStyle == Microsoft.Office.Core.MsoTextUnderlineType.msoNoUnderline) ||
                        ch.Font.UnderlineStyle != underlineStyle || string.IsNullOrWhiteSpace(ch.Text))
                    {
                        break;
                    }
                    rightEnd = ch.Start + ch.Length;
                    i = ch.Start + ch.Length;
                }

                if (rightEnd == null) return;

                int startPos = correction.PPRange.Start;
                // The length is capped at the end of the shape text and never drops below 1.
                int len = Math.Max(1, Math.Min(rightEnd.Value, shapeTextRange.Length + 1) - startPos);

                var underlinedRun = shapeTextRange.get_Characters(startPos, len);
                rangeToRemoveUnderlines.Add(underlinedRun);

                if (!itemsToBeRemoved.Contains(correction)) itemsToBeRemoved.Add(correction);
            }
            catch (Exception ex)
            {
                logger.Error($"FindAndRemoveUnderline_PPT failed: {ex}");
            }
        }

        /// <summary>
        /// Routes PowerPoint work onto the UI thread: under the timer with no scan flags and no
        /// pasted range, pasted paragraphs are proofed directly and everything else goes through
        /// the per-paragraph queue; all other cases take the direct path.
        /// </summary>
        public Task RunStyleGuardProofingRestAPI_PPT(
    string profileId,
    string profileLangCode,
    string serviceId,
    CancellationToken token,
    object pastedRange = null,
    int oldParaNum = 0, List<PptParagraphInfo> pastedParagraphs = null)
        {
            if (ProofingService.IsProofingTimerRunning && !Ribbon.IsFullScan && !Ribbon.IsPartialScan && pastedRange == null)
            {
                if (pastedParagraphs != null && pastedParagraphs.Count > 0)
                {
                    return UIThreadInvoker.RunOnUIThreadAsync(
                        () => RunStyleGuardProofingRestAPI_PPTOnCurrentContext(
                            profileId, profileLangCode, serviceId, token,
                            pastedRange, oldParaNum, pastedParagraphs));
                }

                return UIThreadInvoker.RunOnUIThreadAsync(
                    () => RunPendingPowerPointParagraphs(profileId, profileLangCode, token));
            }

            return UIThreadInvoker.RunOnUIThreadAsync(
                () => RunStyleGuardProofingRestAPI_PPTOnCurrentContext(
                    profileId, profileLangCode, serviceId, token,
                    pastedRange, oldParaNum, pastedParagraphs));
        }

        /// <summary>
        /// Timer-driven PowerPoint pass: takes pending paragraph requests from the presentation's
        /// state and sends them one at a time, stopping on license rejection, cancellation, a
        /// disabled add-in, auto scan switched off or a different active presentation.
        /// </summary>
        private async Task RunPendingPowerPointParagraphs(string profileId, string language, CancellationToken token)
        {
            OfficeLicensePane.Refresh();
            if (OfficeLicenseState.IsRejected(PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
            {
                return;
            }

            var presentation = appManagerPpt.GetPresentation();
            if (presentation == null || token.IsCancellationRequested)
            {
                return;
            }

            var state = GetPowerPointState(presentation, profileId, language);
            var paragraphs = appManagerPpt.GetAllParagraphs();
            foreach (var request in GetPowerPointPending(presentation, paragraphs, state))
            {
                if (OfficeLicenseState.IsRejected(PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
                {
                    return;
                }

                if (token.IsCancellationRequested || !Ribbon.IsAddinEnabled || PelrilorSettingsUtils.SavedUserOptions?.AutoScan == false || !ReferenceEquals(presentation, appManagerPpt.GetPresentation()))
                {
                    return;
                }

                // Rebuild paragraph/caret state immediately before posting.
                if (!state.IsCurrent(request, PowerPointSnapshot(appManagerPpt.GetAllParagraphs()))) continue;
                // Each request carries its own service id in request.Work.
                await RunStyleGuardProofingRestAPI_PPTOnCurrentContext(profileId, language, request.Work.ServiceId, token, null, 0, null, autoParagraph: request, paragraphState: state);
            }
        }

        /// <summary>
        /// Applies one PowerPoint request: removes edited findings, fetches a response, drops it if
        /// the presentation, the background paragraph or the result is no longer valid, maps
        /// findings against the pasted or live paragraphs, merges them into the global list by
        /// nearest position and, when the text is unchanged, removes stored findings the response
        /// no longer reports.
        /// </summary>
        private async Task RunStyleGuardProofingRestAPI_PPTOnCurrentContext(
            string profileId,
            string profileLangCode,
            string serviceId,
            CancellationToken token,
            object pastedRange,
            int oldParaNum,
            List<PptParagraphInfo> pastedParagraphs,
            PowerPointParagraphProofingState.Request autoParagraph = null,
            PowerPointParagraphProofingState paragraphState = null)
        {
            try
            {
                if (token.IsCancellationRequested) return;

                Microsoft.Office.Interop.PowerPoint.Presentation presentation = appManagerPpt.GetPresentation();
                if (presentation == null || (stopProofing && !doExtraWorkOnStopProofing)) return;

                var presentationSnapshot = appManagerPpt.GetPPTextContent();
                if (string.IsNullOrWhiteSpace(presentationSnapshot)) return;

                if (appManager.IsDocTextChanged(presentationSnapshot))
                {
                    var itemsToCheckForRemoval = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();
                    await RemoveUnderlines_If_DynamicRangesChanged_PPT(itemsToCheckForRemoval, token);
                }

                // A background paragraph, a plain caret or full-scan request, and a paste each
                // call RunTextServiceRestAPI_PPT with a different set of arguments.
                statusAPIResponse = autoParagraph != null ? await RunTextServiceRestAPI_PPT(profileId, profileLangCode, serviceId, token, autoParagraph: autoParagraph)
                    : (pastedRange == null && (pastedParagraphs == null || pastedParagraphs.Count == 0))
                        ? await RunTextServiceRestAPI_PPT(profileId, profileLangCode, serviceId, token)
                        : await RunTextServiceRestAPI_PPT(profileId, profileLangCode, serviceId, token, pastedRange, oldParaNum, pastedParagraphs);

                if (token.IsCancellationRequested || (stopProofing && !doExtraWorkOnStopProofing)) return;
                if (!ReferenceEquals(presentation, appManagerPpt.GetPresentation())) return;
                var liveParagraphs = appManagerPpt.GetAllParagraphs();
                if (autoParagraph != null && !paragraphState.IsCurrent(autoParagraph, PowerPointSnapshot(liveParagraphs))) return;
                // Only a completed result (1) is applied; anything else leaves the global list and
                // the paragraph state untouched.
                if (statusAPIResponse == null || statusAPIResponse.result != 1) return;

                var globalList = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();
                string key = HandleMultipleInstances.GenerateUniqueKey(appManagerPpt.GetPresentation());

                // Pasted paragraphs are mapped against the snapshot supplied at call time.
                var paragraphSnapshot = pastedParagraphs != null && pastedParagraphs.Count > 0
                    ? pastedParagraphs
                    : liveParagraphs;

                // Ignored-words snapshot for map-time rejection.
                var ignoreSet = globalList?.Count > 0
                    ? HandleMultipleInstances.GetGlobalIgnoredWordsFromDictionary()?.Select(i => (i.SlideIndex, i.ShapeId, i.ParagraphIndexInShape, i.occurance.p, i.s)).ToHashSet() ?? new HashSet<(int, int, int, int, string)>()
                    : new HashSet<(int, int, int, int, string)>();

                var mappedItems = new List<ReConstructedApiResponse>();

                foreach (var item in statusAPIResponse.f ?? Array.Empty<F>())
                {
                    foreach (var element in item.occurrences)
                    {
                        if (token.IsCancellationRequested) return;

                        try
                        {
                            var mapped = await AddItemToInMemoryResponseList(item, element, null, null, null, 0, token, paragraphSnapshot);
                            if (mapped == null) continue;

                            // Skip if identical (slide, shape, paragraph, position, text) already marked Ignore.
                            if (ignoreSet.Count > 0 && ignoreSet.Contains((mapped.SlideIndex, mapped.ShapeId, mapped.ParagraphIndexInShape, mapped.occurance.p, item.s))) continue;

                            mappedItems.Add(mapped);
                        }
                        catch (Exception ex)
                        {
                            logger.Warn($"Mapping failed for element {element?.p}", ex);
                        }
                    }
                }

                if (token.IsCancellationRequested) return;

                // Stale removal needs the text to be unchanged since the request began; a
                // background paragraph was already checked with IsCurrent, so it counts as
                // unchanged.
                bool contentSame = autoParagraph != null || string.Equals(
                    presentationSnapshot,
                    appManagerPpt.GetPPTextContent(),
                    StringComparison.Ordinal);

                // Paragraphs to reconcile, each with the finding texts the response reported
                // there. The background paragraph, or every snapshot paragraph for a full scan or
                // paste, starts with an empty set, so all its stored findings count as stale
                // unless the response repeats their text.
                var validTextsByParagraph = new Dictionary<int, HashSet<string>>();
                if (autoParagraph != null)
                {
                    validTextsByParagraph[autoParagraph.Work.ParagraphNumber] = new HashSet<string>(StringComparer.Ordinal);
                }
                else if (Ribbon.IsFullScan || pastedParagraphs?.Count > 0)
                {
                    foreach (var para in paragraphSnapshot)
                    {
                        validTextsByParagraph[para.GlobalParagraphIndex] =
                            new HashSet<string>(StringComparer.Ordinal);
                    }
                }

                // Every paragraph named by an occurrence e is added too, collecting each finding's
                // non-empty s.
                foreach (var item in statusAPIResponse.f ?? Array.Empty<F>())
                {
                    if (item?.occurrences != null)
                    {
                        foreach (var o in item.occurrences)
                        {
                            if (!validTextsByParagraph.TryGetValue(o.e, out var set))
                            {
                                set = new HashSet<string>(StringComparer.Ordinal);
                                validTextsByParagraph[o.e] = set;
                            }

                            if (!string.IsNullOrEmpty(item.s)) set.Add(item.s);
                        }
                    }
                }

                lock (_dictLock)
                {
                    var existingItems = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();

                    foreach (var paraGroup in mappedItems.GroupBy(m => m.occurance.e))
                    {
                        // Within each paragraph, pair new and old findings of the same text by closest position.
                        var groupedNew = paraGroup.GroupBy(m => m.s).ToDictionary(
                            g => g.Key,
                            g => g.OrderBy(m => m.occurance.p).ToList()
                        );

                        var groupedOld = existingItems.Where(x => x.occurance.e == paraGroup.Key).GroupBy(x => x.s).ToDictionary(
                            g => g.Key,
                            g => g.ToList()
                        );

                        foreach (var wordGroup in groupedNew)
                        {
                            groupedOld.TryGetValue(wordGroup.Key, out var existingGroup);
                            var availableOld = existingGroup != null ? new List<ReConstructedApiResponse>(existingGroup) : new List<ReConstructedApiResponse>();

                            foreach (var mapped in wordGroup.Value)
                            {
                                ReConstructedApiResponse matchOld = null;
                                int minDist = int.MaxValue;

                                // Example: stored "teh" at p 10 and 40, new "teh" at 12: distances
                                // 2 and 28 pick the one at 10, which is replaced in place; the one
                                // at 40 stays, and is not stale because "teh" is still reported.
                                foreach (var oldItem in availableOld)
                                {
                                    int dist = Math.Abs(oldItem.occurance.p - mapped.occurance.p);
                                    if (dist < minDist)
                                    {
                                        minDist = dist;
                                        matchOld = oldItem;
                                    }
                                }

                                // An old finding matched once leaves availableOld, so two new
                                // findings never replace the same old one; unmatched new findings
                                // are added.
                                if (matchOld != null)
                                {
                                    int oldIndex = existingItems.IndexOf(matchOld);
                                    if (oldIndex >= 0) existingItems[oldIndex] = mapped;
                                    availableOld.Remove(matchOld);
                                }
                                else
                                {
                                    HandleMultipleInstances.AddToGlobalApiResponseDictionary(key, mapped).Wait();
                                }
                            }
                        }
                    }

                    // Stale findings in reconciled paragraphs are removed from the list; their
                    // underline is cleared only when the range still shows the finding's trimmed
                    // text and the add-in's underline check reports it.
                    if (contentSame)
                    {
                        foreach (var paraKv in validTextsByParagraph)
                        {
                            var existingItemsToRemove = existingItems.Where(x => x.occurance.e == paraKv.Key
                                                                              && !paraKv.Value.Contains(x.s)).ToList();

                            foreach (var staleItem in existingItemsToRemove)
                            {
                                try
                                {
                                    if (staleItem.PPRange != null)
                                    {
                                        bool textMatches = string.Equals(staleItem.PPRange.Text?.Trim(), (staleItem.s ?? string.Empty).Trim(), StringComparison.Ordinal);
                                        if (textMatches && appManager.IsAlreadyUnderlinedByStyleGuard(staleItem.PPRange))
                                        {
                                            staleItem.PPRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoNoUnderline;
                                        }
                                    }
                                }
                                catch { }
                                existingItems.Remove(staleItem);
                            }
                        }
                    }
                }

                if (token.IsCancellationRequested) return;

                appManagerPpt.BatchUnderlineByParagraph(mappedItems, token);

                // result was already required to be 1 above, so only cancellation keeps the
                // request from being marked done.
                if (autoParagraph != null && !token.IsCancellationRequested)
                {
                    paragraphState.MarkCompleted(autoParagraph);
                }
            }
            catch (Exception ex)
            {
                logger.Error(GetType().Name + ".RunStyleGuardProofingRestAPI_PPT()", ex);
            }
        }


        /// <summary>
        /// PowerPoint counterpart of RunTextServiceRestAPI. A paste can arrive as pasted paragraphs
        /// or as a shape range, which is expanded to paragraph infos and joined with newlines; the
        /// stability delay is always 3 s and an unstable caret paragraph always loses its last
        /// word; a paste made while shapes are selected is always sent; only background requests
        /// keep their own service id.
        /// </summary>
        public async Task<StatusResponse> RunTextServiceRestAPI_PPT(string profileId, string profileLangCode, string serviceId, CancellationToken token, object pastedRange = null, int oldParaNum_PastedInto = 0, List<PptParagraphInfo> pastedParagraphs = null, PowerPointParagraphProofingState.Request autoParagraph = null)
        {
            try
            {
                // Only a full scan not started by background work counts as manual, which lets it
                // pass the license check below.
                bool manualRequest = Ribbon.IsFullScan && autoParagraph == null;
                if (!manualRequest && OfficeLicenseState.IsRejected(
                    PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
                {
                    return null;
                }

                if (token.IsCancellationRequested || (stopProofing && !doExtraWorkOnStopProofing))
                    return null;

                var presentation = appManagerPpt.GetPresentation();
                if (presentation == null) return null;

                var currentApp = appManager.GetApplication();
                var selection = presentation.Application?.ActiveWindow?.Selection;
                var currentText = appManagerPpt.GetPPTextContent();

                string rangeText = string.Empty;
                string finalText = string.Empty;
                int paraNum = -1;
                bool shouldRunProofing = false;
                bool isFullDocumentProofing = false;
                bool isStable = false;
                StatusResponse statusResponse = null;

                // Seeds the last sent text from global paragraph 1 only when it is null.
                if (oldRangeText == null)
                    oldRangeText = appManagerPpt.GetParagraphByGlobalIndex(1)?.ParagraphText;

                if (autoParagraph != null)
                {
                    paraNum = autoParagraph.Work.ParagraphNumber;
                    rangeText = autoParagraph.Work.Text;
                    isStable = true;
                    shouldRunProofing = true;
                }
                else if (pastedRange != null || (pastedParagraphs != null && pastedParagraphs.Count > 0))
                {
                    Ribbon.IsPartialScan = true;
                    if (pastedParagraphs != null && pastedParagraphs.Count > 0)
                    {
                        // Blank paragraphs are left out of the joined text.
                        rangeText = string.Join(
                            Environment.NewLine,
                            pastedParagraphs.Select(p => p.ParagraphText).Where(t => !string.IsNullOrWhiteSpace(t)));
                        shouldRunProofing = true;
                    }
                    else if (pastedRange is Microsoft.Office.Interop.PowerPoint.ShapeRange pastedShapeRange)
                    {
                        pastedParagraphs = appManagerPpt.GetParagraphInfoFromShapeRange(pastedShapeRange);
                        if (pastedParagraphs == null || pastedParagraphs.Count == 0)
                            return null;
                        rangeText = string.Join(
                            Environment.NewLine,
                            pastedParagraphs.Select(p => p.ParagraphText).Where(t => !string.IsNullOrWhiteSpace(t)));
                        shouldRunProofing = true;
                    }
                    else
                    {
                        rangeText = appManager.GetTexts(pastedRange)?.ToString() ?? string.Empty;
                        shouldRunProofing = !string.IsNullOrWhiteSpace(rangeText);
                    }
                }
                else if (!ProofingService.IsProofingTimerRunning)
                {
                    Ribbon.IsFullScan = true;
                    rangeText = currentText;
                    shouldRunProofing = true;
                }
                else
                {
                    // Caret mode needs a text selection; reading TextRange2 can throw, and that
                    // also ends the call.
                    if (selection?.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionText) return null;
                    try { _ = selection.TextRange2; }
                    catch { return null; }

                    paraNum = appManagerPpt.GetGlobalParagraphIndexFromSelection_PPT(selection);
                    if (paraNum <= 0) return null;

                    rangeText = appManagerPpt.GetParagraphByGlobalIndex(paraNum)?.ParagraphText;
                    if (string.IsNullOrWhiteSpace(rangeText)) return null;

                    if (isNewParagraph)
                        await HandleMultipleInstances.AddTo_TempEachDocumentTextDictionary(HandleMultipleInstances.GenerateUniqueKey(presentation), currentText);

                    if (string.IsNullOrEmpty(HandleMultipleInstances.Get_TempEachDocumentTextDictionary()))
                        await HandleMultipleInstances.AddTo_TempEachDocumentTextDictionary(HandleMultipleInstances.GenerateUniqueKey(presentation), currentText);

                    if (tempCurrentParaNum == 0)
                        tempCurrentParaNum = paraNum;

                    isNewParagraph = appManager.IsParaChanged(paraNum);
                    isFullDocumentProofing = Ribbon.IsFullScan;

                    if (isFullDocumentProofing)
                    {
                        rangeText = currentText;
                    }

                    if (!string.Equals(_lastObservedParaText, rangeText, StringComparison.Ordinal))
                    {
                        _lastObservedParaText = rangeText;
                        lastTextChangeTime = DateTime.Now;
                        textChangedDocName = presentation.FullName;
                    }

                    if (!DescriptionWindow.isCorrectionManual)
                    {
                        // Unstable text always loses its last word here, wherever the caret is:
                        // "Quarterly res" changed 1 s ago is sent as "Quarterly".
                        isStable = isFullDocumentProofing ||
                                   (DateTime.Now - lastTextChangeTime).TotalSeconds > 3;
                        finalText = isStable ? rangeText : RemoveLastWordSafely(rangeText);
                    }
                    else
                    {
                        isStable = true;
                        finalText = rangeText;
                    }

                    // Same one-time final request for the paragraph left behind as in the Word
                    // path; findings from it are returned in place of this request.
                    if (isNewParagraph && !string.IsNullOrEmpty(oldRangeText) && !string.Equals(oldRangeText, finalText, StringComparison.Ordinal))
                    {
                        if (tempCurrentParaNum != _lastProofedParagraphNum)
                        {
                            _lastProofedParagraphNum = tempCurrentParaNum;

                            var prevParaText = appManagerPpt.GetParagraphByGlobalIndex(tempCurrentParaNum)?.ParagraphText?.TrimEnd('\r', '\n');
                            var finalResult = await RunFinalParagraphProofing_PPT(presentation, profileId, profileLangCode, serviceId, token, prevParaText, tempCurrentParaNum);

                            if (finalResult?.f != null && finalResult.f.Any())
                                return finalResult;
                        }
                    }

                    rangeText = finalText;
                }

                if (!manualRequest && OfficeLicenseState.IsRejected(
                    PelrilorSettingsUtils.GetDefaultServerAddress(), profileId))
                {
                    return null;
                }
                if (string.IsNullOrWhiteSpace(rangeText)) return null;

                // A paste made while shapes are selected is always sent, with -1 as the active
                // paragraph.
                bool pastedWithShapesSelected = pastedRange != null && selection?.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes;
                var textChanged = !string.IsNullOrEmpty(oldRangeText) && !string.Equals(oldRangeText, rangeText, StringComparison.Ordinal);
                var isDocTextChanged = appManager.IsDocTextChanged(currentText);

                if (pastedWithShapesSelected)
                    shouldRunProofing = true;
                else
                    shouldRunProofing = autoParagraph != null || Ribbon.IsPartialScan || Ribbon.IsFullScan ||
                        (ProofingService.IsProofingTimerRunning && ((!isStable && isNewParagraph || textChanged) || (isStable && (isDocTextChanged || textChanged))));

                logger.Debug($"PPT shouldRunProofing={shouldRunProofing} (partial={Ribbon.IsPartialScan}, full={Ribbon.IsFullScan}, timer={ProofingService.IsProofingTimerRunning}, stable={isStable}, newPara={isNewParagraph}, paraChanged={textChanged}, textChanged={isDocTextChanged})");

                if (!shouldRunProofing)
                    return null;

                tempCurrentParaNum = paraNum;
                oldRangeText = rangeText;

                var inputText = (rangeText ?? string.Empty).Replace("+", " ").Replace("&text=", "");
                string inputData;

                if (pastedWithShapesSelected)
                {
                    inputData = TextServiceAPIMapper.BuildTextServiceJson(inputText, profileId, "", PelrilorSettingsUtils.UserId, presentation.FullName ?? presentation.Name, -1, oldParaNum_PastedInto, pastedRange, pastedParagraphs);
                }
                else
                {
                    int activeParagraphId = isFullDocumentProofing ? -1 : paraNum;
                    inputData = TextServiceAPIMapper.BuildTextServiceJson(inputText, profileId, "", PelrilorSettingsUtils.UserId, presentation.FullName ?? presentation.Name, activeParagraphId, oldParaNum_PastedInto, pastedRange, pastedParagraphs);
                }
                logger.Debug($"Partial PPT Scan: Paragraphs={pastedParagraphs?.Count}");

                // Background requests keep the service id from their request; all others use "15"
                // or "1" according to the extended flag.
                if (autoParagraph == null)
                {
                    serviceId = PelrilorSettingsUtils.ShouldUseExtendedProofing() ? "15" : "1";
                }
                var apiUrl = PelrilorSettingsUtils.GetDefaultServerAddress() + $"api/textService/{serviceId}";

                var request = new HttpRequestMessage(HttpMethod.Post, apiUrl)
                {
                    Content = new StringContent(inputData, Encoding.UTF8, "application/json")
                };

                try
                {
                    await HttpLoggingUtils.LogPostRequestAsync(logger, "RunTextServiceRestAPI_PPT", request);

                    var response = await OfficeAuthSession.SendProtectedAsync(request, _httpClient, token);
                    var responseString = await HttpLoggingUtils.ReadAndLogPostResponseAsync(logger, "RunTextServiceRestAPI_PPT", request, response);

                    if (!response.IsSuccessStatusCode)
                    {
                        logger.Warn($"Request to {request.RequestUri?.Authority ?? "unknown host"} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                        return null;
                    }

                    var analyseResponse = await ReadTextServiceResponseAsync(responseString, profileId, manualRequest);
                    if (analyseResponse == null) return null;

                    var sw = System.Diagnostics.Stopwatch.StartNew();

                    do
                    {
                        if (token.IsCancellationRequested) return null;
                        await Task.Delay(300, token);
                        if (token.IsCancellationRequested) return null;

                        statusResponse = await RunStatusRestAPI(analyseResponse.sessionId, profileLangCode, token);
                    }
                    while (statusResponse != null && (statusResponse.result != 1 && sw.Elapsed < TimeSpan.FromSeconds(240)));

                    logger.Debug($"PROOF_DONE paraNum={paraNum} elapsed={sw.Elapsed.TotalSeconds:F1}s");

                    // Timer-driven full-presentation results are dropped if the presentation text
                    // changed during polling.
                    if (isFullDocumentProofing && ProofingService.IsProofingTimerRunning)
                    {
                        var latestText = appManagerPpt.GetPPTextContent();
                        if (!string.Equals(latestText, currentText, StringComparison.Ordinal))
                        {
                            logger.Debug("Discarding stale full-document Auto Scan response because the presentation changed while proofing was running.");
                            return null;
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested || ProofingService.IsShuttingDown)
                {
                    return null;
                }
                catch (TaskCanceledException t)
                {
                    logger.Error("HTTP timeout or task canceled.", t);
                    if (!t.CancellationToken.IsCancellationRequested) PelrilorSettingsUtils.HandleServiceRequestFailure();
                }
                catch (HttpRequestException hre)
                {
                    logger.Error("HTTP error during analyseText request.", hre);
                    PelrilorSettingsUtils.HandleServiceRequestFailure();
                }
                catch (NullReferenceException nre)
                {
                    logger.Error("Null reference during analyseText.", nre);
                }

                // As in the Word path, the text read at the start is stored when the manager
                // reports a change.
                if (appManager.IsDocTextChanged(currentText))
                    await HandleMultipleInstances.AddTo_TempEachDocumentTextDictionary(HandleMultipleInstances.GenerateUniqueKey(presentation), currentText);
                return statusResponse;
            }
            catch (Exception ex)
            {
                logger.Error(GetType().Name + ".RunTextServiceRestAPI_PPT()", ex);
                return null;
            }
        }
    }
}
