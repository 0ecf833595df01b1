/*
 * Starts partial proofing after an edit in Word, Outlook or PowerPoint, and clears proofing
 * underlines from ranges that are no longer reported. InitializePartialScan reads the clipboard to
 * decide whether the edit was a paste. It widens the edited range to whole paragraphs or shapes
 * and passes it to ProofingRestAPI with a freshly linked cancellation source. The proofing timer
 * is stopped before that call and restarted afterwards. The underline removers compare stored
 * responses against new ones by paragraph index, or clear every stored item for a document. Shared
 * state lives in Ribbon.IsPartialScan, Ribbon._fullScanCancellationTokenSource,
 * ProofingRestAPI.isNewParagraph and the per-document response dictionary in
 * HandleMultipleInstances.
 */
using HtmlAgilityPack;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Ralmevik.Core.RestAPIProofing;
using Office = Microsoft.Office.Core;
using Word = Microsoft.Office.Interop.Word;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        /// <summary>
        /// The range may be a Word.Range, a TextRange2 or a ShapeRange; any other type leaves all
        /// ranges null and changedText empty. The paragraph numbers are 1-based indices. Exceptions
        /// are logged and never rethrown, so the returned task always completes normally.
        /// </summary>
        public async Task InitializePartialScan(
            object range,
            int oldParaNum,
            int newParaNum,
            List<Entities.PptParagraphInfo> pastedParagraphs = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            try

            {
                // Returning here still runs the finally block, which resets IsPartialScan; the
                // timer is not restarted because the caller's token is cancelled.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var restAPI = new Ralmevik.Core.RestAPIProofing.ProofingRestAPI(this);
                // Starts as the caller's token and is replaced by the linked source's token once a
                // branch commits to scanning.
                var scanToken = cancellationToken;

                // Extract the range (either Word Range OR PowerPoint Presentation)
                Word.Range wordRange = null;
                Office.TextRange2 pptRange = null;
                Microsoft.Office.Interop.PowerPoint.ShapeRange pptShapeRange = null;
                Word.Range adjustedWordRange = null;
                Office.TextRange2 adjustedPptRange = null;
                string changedText = string.Empty;

                if (range is Word.Range wRange)
                {
                    wordRange = wRange;
                    changedText = wRange.Text;
                }
                else if (range is Office.TextRange2 textRange2)
                {
                    // PowerPoint TextRange2 - extract text directly
                    pptRange = textRange2;
                    changedText = textRange2.Text;
                    logger.Info($"Detected TextRange2 with text length: {changedText.Length}");
                }
                else if (range is Microsoft.Office.Interop.PowerPoint.ShapeRange shapeRange)
                {
                    // PowerPoint ShapeRange - extract text from all shapes
                    pptShapeRange = shapeRange;
                    var textBuilder = new System.Text.StringBuilder();

                    // PowerPoint collections are 1-based, so the loop runs from 1 to Count
                    // inclusive.
                    for (int i = 1; i <= shapeRange.Count; i++)
                    {
                        try
                        {
                            var shape = shapeRange[i];
                            if (shape.HasTextFrame == Office.MsoTriState.msoTrue)
                            {
                                if (shape.TextFrame2?.HasText == Office.MsoTriState.msoTrue)
                                {
                                    // A break is added only between shapes, so shapes with text
                                    // "A" and "B" give "A", a newline, then "B", with no leading
                                    // break.
                                    if (textBuilder.Length > 0)
                                    {
                                        textBuilder.AppendLine(); // Add line break between shapes
                                    }

                                    textBuilder.Append(shape.TextFrame2.TextRange.Text);
                                }
                            }
                        }
                        catch { /* Skip shapes we can't read */ }
                    }

                    changedText = textBuilder.ToString();
                }

                // An empty or whitespace clipboard leaves IsPartialScan with whatever value it
                // already had, because the block below is skipped.
                var clipboardText = GetClipboardText();

                if (!string.IsNullOrWhiteSpace(clipboardText))
                {
                    // This is an ordinal, case-sensitive containment test on trimmed text;
                    // clipboard "hello" and changed text "say hello there" count as a paste.
                    bool isPaste = changedText.Trim().Contains(clipboardText.Trim());
                    // The change counts as large when it is longer than 100 characters or contains
                    // any carriage return or line feed.
                    bool isLargeChange = changedText.Length > 100 || changedText.Contains("\r") || changedText.Contains("\n");

                    if (isPaste)
                    {
                        Ribbon.IsPartialScan = true;
                        logger.Debug("Paste detected → clipboard text matches pasted range.");
                    }
                    else if (isLargeChange)
                    {
                        Ribbon.IsPartialScan = true;
                        logger.Debug("Paste detected → large or multi-paragraph insertion.");
                    }
                    else
                    {
                        Ribbon.IsPartialScan = false;
                        logger.Debug("No paste detected → small text change, treat as typing.");
                    }
                }

                // Extended proofing is used only when both the configuration and the login allow it
                Ralmevik.Core.Utils.PelrilorSettingsUtils.ReEvaluateExtendedProofingAfterLogin();
                // Both settings calls run before ShouldUseExtendedProofing is read in the Word
                // branch below.
                Ralmevik.Core.Utils.PelrilorSettingsUtils.EnforceExtendedProofingRules();


                // WORD FLOW
                if (!IsPowerPointApplication)
                {
                    // Word / Outlook
                    var wordDoc = GetEditorObject(null) as Word.Document;
                    // With no Word document nothing is proofed; the finally block still clears the
                    // flag and restarts the timer.
                    if (wordDoc == null)
                    {
                        return;
                    }

                    // Word proofs only when the edit was classed as a paste and the range is a
                    // Word.Range; otherwise control falls through to the finally block without a
                    // proofing call.
                    if (Ribbon.IsPartialScan && wordRange != null)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        // Stop any currently running proofing timer and mark as new paragraph
                        Ralmevik.Core.RestAPIProofing.ProofingService.StopTimer();
                        // This static flag is set before the REST call, so the call sees the edit
                        // as a new paragraph.
                        Ralmevik.Core.RestAPIProofing.ProofingRestAPI.isNewParagraph = true;

                        // Cancel any ongoing proofing operations
                        Ribbon._fullScanCancellationTokenSource?.Cancel();

                        // Create a new linked CancellationTokenSource to link external and internal cancellations
                        Ribbon._fullScanCancellationTokenSource = cancellationToken.CanBeCanceled
                            ? System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
                            : new System.Threading.CancellationTokenSource();

                        // The new source is linked, so this token is cancelled when the caller
                        // cancels or when a later call cancels this source at the line above.
                        scanToken = Ribbon._fullScanCancellationTokenSource.Token;

                        // Word: extend range to match partial scan paragraph range
                        try
                        {
                            var paraCount = wordDoc.Paragraphs.Count;
                            // Clamping keeps both indices inside the document. With 10 paragraphs,
                            // 0 becomes 1 and 12 becomes 10. With no paragraphs the value becomes
                            // 0, the indexer throws, and the catch leaves adjustedWordRange null.
                            // The clamped oldParaNum is the value passed to the REST call.
                            oldParaNum = Math.Min(Math.Max(1, oldParaNum), paraCount);
                            newParaNum = Math.Min(Math.Max(1, newParaNum), paraCount);

                            // Spans from the start of the old paragraph to the end of the new one,
                            // so the whole edited block is proofed.
                            adjustedWordRange = wordDoc.Range(
                                wordDoc.Paragraphs[oldParaNum].Range.Start,
                                wordDoc.Paragraphs[newParaNum].Range.End);
                        }
                        catch (Exception ex)
                        {
                            // On failure adjustedWordRange stays null and the original edited
                            // range is sent instead.
                            logger.Error($"Word adjusted range failed: {ex}");
                        }

                        // Advanced Proofing Setting
                        string advancedProofing = Utils.PelrilorSettingsUtils.ShouldUseExtendedProofing() ? "15" : "1"; // advanced proofing set to :"15" when extended proofing is allowed else "1"

                        // Sends the widened range when it exists and otherwise the edited range.
                        await restAPI.RunRalmevikProofingRestAPI(
                            Ralmevik.Core.RestAPIProofing.ProofingRestAPI.ProfileId,
                            Ralmevik.Core.RestAPIProofing.ProofingRestAPI.ProfileLangCode,
                            advancedProofing,
                            scanToken,
                            adjustedWordRange ?? wordRange,
                            oldParaNum);
                        // Returning here skips the rest of the method; the finally block restarts
                        // the timer.
                        return;
                    }
                }
                else
                {
                    // PowerPoint partial scan: enhance pptRange to full paragraph
                    Ralmevik.Core.RestAPIProofing.ProofingService.StopTimer();
                    // Unlike the Word branch, PowerPoint stops the timer and replaces the
                    // cancellation source whether or not IsPartialScan is set.
                    Ralmevik.Core.RestAPIProofing.ProofingRestAPI.isNewParagraph = true;

                    Ribbon._fullScanCancellationTokenSource?.Cancel();
                    Ribbon._fullScanCancellationTokenSource = cancellationToken.CanBeCanceled
                        ? System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
                        : new System.Threading.CancellationTokenSource();

                    scanToken = Ribbon._fullScanCancellationTokenSource.Token;

                    // PPT: EXPAND SELECTION → adjustedPptRange (only if we have a TextRange2/selection)
                    try
                    {
                        // Sources are tried in order: pasted paragraphs, then a ShapeRange, then
                        // the single selected shape. The first two return after their call.
                        if (pastedParagraphs != null && pastedParagraphs.Count > 0)
                        {
                            logger.Debug($"Partial scan on pasted slides. Paragraphs={pastedParagraphs.Count}");

                            // adjustedPptRange stays null → OK because we pass pasted paragraphs
                            await restAPI.RunStyleGuardProofingRestAPI_PPT(
                                ProofingRestAPI.ProfileId,
                                ProofingRestAPI.ProfileLangCode,
                                ProofingRestAPI.ServiceId,
                                scanToken,
                                pastedRange: null,         // no shape range anymore
                                oldParaNum: 0,
                                pastedParagraphs: pastedParagraphs);

                            return;
                        }


                        // A ShapeRange is sent whole with paragraph number 0.
                        if (pptShapeRange != null)
                        {
                            logger.Debug($"Partial scan on ShapeRange ({pptShapeRange.Count} shapes)");

                            await restAPI.RunStyleGuardProofingRestAPI_PPT(
                                ProofingRestAPI.ProfileId,
                                ProofingRestAPI.ProfileLangCode,
                                ProofingRestAPI.ServiceId,
                                scanToken,
                                pptShapeRange,
                                0);

                            return;
                        }

                        // Fallback: use selection TextRange (single shape)
                        if (pptRange != null && Ribbon.IsPartialScan)
                        {
                            Microsoft.Office.Interop.PowerPoint.Shape shape = null;
                            try
                            {
                                // Late binding through dynamic; any failure in the selection chain
                                // leaves shape null, and the original range is used.
                                dynamic application = GetApplication();
                                shape = application?.ActiveWindow?.Selection?.ShapeRange?[1];
                            }
                            catch { /* ignore if not available */ }

                            if (shape != null && shape.HasTextFrame == Office.MsoTriState.msoTrue && shape.TextFrame2 != null)
                            {
                                adjustedPptRange = shape.TextFrame2.TextRange;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from either earlier proofing call is also caught here, and
                        // execution then continues to the call below.
                        logger.Error($"PPT adjusted range failed: {ex}");
                    }

                    // Sends the whole-frame range if one was found, otherwise the edited
                    // TextRange2, which is null when the range was not a TextRange2.
                    await restAPI.RunStyleGuardProofingRestAPI_PPT(
                        ProofingRestAPI.ProfileId,
                        ProofingRestAPI.ProfileLangCode,
                        ProofingRestAPI.ServiceId,
                        scanToken,
                        pastedRange: adjustedPptRange ?? pptRange,
                        oldParaNum: oldParaNum,
                        pastedParagraphs: null);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; callers awaiting this task never see an exception.
                logger.Error($"InitializePartialScan failed: {ex}");
            }
            finally
            {
                // Runs on every exit path, so the flag never stays set after a scan.
                Ribbon.IsPartialScan = false;

                // Only the caller's original token is checked here; cancellation of the linked
                // source by a later call does not stop the timer from restarting.
                if (!cancellationToken.IsCancellationRequested)
                {
                    Ralmevik.Core.RestAPIProofing.ProofingService.StartTimer();
                }
            }
        }

        /// <summary>
        /// Reads text from a dedicated STA thread, because the WPF Clipboard class requires a
        /// single-threaded apartment. The caller blocks in Join until the read finishes. Any
        /// exception, or a clipboard holding no text, gives an empty string.
        /// </summary>
        public string GetClipboardText()
        {
            string result = string.Empty;

            var clipboardThread = new System.Threading.Thread(() =>
            {
                try
                {
                    if (System.Windows.Clipboard.ContainsText())
                    {
                        // The lambda captures result; it is written on the worker thread and read
                        // only after Join, so the value is complete when returned.
                        result = System.Windows.Clipboard.GetText();
                    }
                }
                catch { }
            });

            clipboardThread.SetApartmentState(System.Threading.ApartmentState.STA);
            clipboardThread.Start();
            clipboardThread.Join();

            return result;
        }

        /// <summary>
        /// Joins every HTML text node into one string and appends the separator after each piece
        /// that ends in a letter. For "&lt;p&gt;Hello&lt;/p&gt;&lt;p&gt;World!&lt;/p&gt;" the
        /// result is "Hello. World!", because "World!" ends in punctuation and gets no separator.
        /// On failure the error is logged and whatever was built so far is returned.
        /// </summary>
        public StringBuilder ParseHTML_PTags(string html, string separator = ". ")
        {
            var sb = new StringBuilder();
            try
            {
                var htmlDoc = new HtmlDocument();
                htmlDoc.LoadHtml(html);
                var node = htmlDoc.DocumentNode;

                // When the HTML has no text nodes, SelectNodes returns null and the loop throws;
                // the catch logs it and the empty builder is returned.
                foreach (var item in node.SelectNodes("//text()"))
                {
                    // Whitespace-only and single-character nodes, such as line breaks between
                    // tags, are copied as they are with no separator.
                    if (string.IsNullOrWhiteSpace(item.InnerText) || item.InnerText.Length == 1)
                    {
                        sb.Append(item.InnerText);
                        continue;
                    }

                    // The last character after trailing whitespace is tested, but the untrimmed
                    // text is appended, so "Hello " becomes "Hello . ". The earlier whitespace
                    // check means the trimmed text here is never empty.
                    if (char.IsLetter(item.InnerText.TrimEnd()[item.InnerText.TrimEnd().Length - 1]))
                    {
                        sb.Append(item.InnerText + separator);
                    }
                    else
                    {
                        sb.Append(item.InnerText ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                // The logged name is built by reflection from the declaring type and method.
                logger.Error(MethodInfo.GetCurrentMethod().DeclaringType?.Name + "." +
                                   MethodInfo.GetCurrentMethod().Name + "()", ex);
            }
            return sb;
        }

        /// <summary>
        /// Packs red into the low byte, green into the next and blue into the third, the layout the
        /// Win32 RGB macro uses. For example, (0,0,255) gives 16711680. Components are not masked,
        /// so (256,0,0) gives 256, the same value as (0,1,0).
        /// </summary>
        public int RGB(int red, int green, int blue)
        {
            return (red + (green << 8) + (blue << 16));
        }

        /// <summary>
        /// For paragraph e, builds the set of spans the new response still reports, then removes
        /// every stored item in that paragraph that the new response no longer reports. Underlines
        /// are cleared only when no active span overlaps the item. It returns quietly when
        /// cancelled or when globalList is null.
        /// </summary>
        internal void RemoveUnderlinesFromCurrentPara(List<RestAPIProofing.ProofingAPIResponseProperties.ReConstructedApiResponse> globalList, Login.APIResponseProperties.StatusHttpResponse.F[] newResponseList, int e = 0, System.Threading.CancellationToken token = default)
        {
            try
            {
                if (token.IsCancellationRequested || globalList == null)
                {
                    return;
                }

                var editorObject = GetEditorObject(null);
                // Keys have the form start:end:t:s and are compared ignoring case; the same format
                // is rebuilt for stored items below.
                var activeSpans = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var activeSpanRanges = new List<Tuple<int, int>>();

                if (newResponseList != null)
                {
                    for (var fIdx = 0; fIdx < newResponseList.Length; fIdx++)
                    {
                        var f = newResponseList[fIdx];
                        if (f?.occurrences == null || f.occurrences.Length == 0)
                        {
                            continue;
                        }

                for (var occIdx = 0; occIdx < f.occurrences.Length; occIdx++)
                {
                    var occ = f.occurrences[occIdx];
                    // Only occurrences that belong to paragraph e are kept.
                    if (occ == null || occ.e != e)
                    {
                        continue;
                    }

                            var paraOffset = 0;
                            var wordDoc = editorObject as Word.Document;
                            // In Word the paragraph-relative offset p becomes a document offset.
                            // If paragraph 3 starts at 120, p is 5 and l is 4, the span is 125 to
                            // 129. Outside Word, or when e is out of range, p is used unchanged.
                            if (wordDoc != null && e > 0 && e <= wordDoc.Paragraphs.Count)
                            {
                                paraOffset = wordDoc.Paragraphs[e].Range.Start;
                            }

                            var itemStart = paraOffset + occ.p;
                            var length = f.l;
                            var itemEnd = itemStart + length;
                            // In Outlook the span comes from WordTextOffsetMapper instead. An
                            // occurrence it cannot map is left out of the active set, so stored
                            // items at that spot are removed.
                            if (IsOutlookApplication)
                            {
                                var currentDoc = editorObject as Word.Document;
                                if (currentDoc != null)
                                {
                                    if (e <= 0 || e > currentDoc.Paragraphs.Count)
                                    {
                                        continue;
                                    }

                                    var paragraphRange = currentDoc.Paragraphs[e].Range;
                                    var mappedRange = Core.Utils.WordTextOffsetMapper.TryMap(paragraphRange, occ.p, length, f.s);
                                    if (mappedRange == null)
                                    {
                                        continue;
                                    }

                                    itemStart = mappedRange.Start;
                                    itemEnd = mappedRange.End;
                                }
                            }

                            activeSpans.Add($"{itemStart}:{itemEnd}:{f.t}:{f.s}");
                            // Zero-length spans go into the key set but not the overlap list, so
                            // they never protect another item's underline.
                            if (length > 0)
                            {
                                activeSpanRanges.Add(Tuple.Create(itemStart, itemEnd));
                            }
                        }
                    }
                }

                var itemsToRemove = new List<RestAPIProofing.ProofingAPIResponseProperties.ReConstructedApiResponse>();
                for (var i = 0; i < globalList.Count; i++)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    var item = globalList[i];
                    if (item?.occurance == null || item.occurance.e != e)
                    {
                        continue;
                    }

                    // The live WordRange position is used when present; otherwise the stored
                    // offset p plus length l.
                    var itemStart = item.WordRange?.Start ?? item.occurance.p;
                    var itemEnd = item.WordRange?.End ?? itemStart + item.l;
                    var spanKey = $"{itemStart}:{itemEnd}:{item.t}:{item.s}";
                    // An exact key match means the issue is still reported, so the item and its
                    // underline stay.
                    if (activeSpans.Contains(spanKey))
                    {
                        continue;
                    }

                    // Tests whether half-open spans intersect: 10 to 15 overlaps 14 to 20 but not
                    // 15 to 20. An overlapped item is still removed from the list, but its
                    // underline is kept for the active issue.
                    var hasOverlappingSpan = activeSpanRanges.Any(span => span.Item1 < itemEnd && span.Item2 > itemStart);
                    try
                    {
                        if (editorObject is Word.Document && item.WordRange != null)
                        {
                            var doc = (Word.Document)editorObject;
                            var start = item.WordRange.Start;
                            var end = item.WordRange.End;
                            // The underline is cleared only for a non-empty range that lies within
                            // the document content.
                            if (start >= 0 && end > start && end <= doc.Content.End)
                            {
                                if (!hasOverlappingSpan)
                                {
                                    item.WordRange.Font.Underline = Word.WdUnderline.wdUnderlineNone;
                                }
                            }
                        }
                        else if (editorObject is Microsoft.Office.Interop.PowerPoint.Presentation && item.PPRange != null && !hasOverlappingSpan)
                        {
                            item.PPRange.Font.UnderlineStyle = Office.MsoTextUnderlineType.msoNoUnderline;
                        }

                        // The item is queued for removal even when its underline was left alone.
                        itemsToRemove.Add(item);

                        // If the pane is showing the removed item, the pane is refreshed.
                        if (currentSelectedItemInDescPane == item)
                        {
                            Core.Utils.RibbonEventManager.RaiseRefreshCustomTaskPaneEvent(null);
                        }
                    }
                    catch
                    {
                        // Ignore failures while trying to clear outdated underlines
                    }
                }

                if (itemsToRemove.Count > 0)
                {
                    // Removal happens after the indexed loop, so the list is not changed while it
                    // is being walked.
                    var removalSet = new HashSet<RestAPIProofing.ProofingAPIResponseProperties.ReConstructedApiResponse>(itemsToRemove);
                    globalList.RemoveAll(removalSet.Contains);
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Operation was canceled.");
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                logger.Error("RemoveUnderlinesFromCurrentPara: COM object deleted " + ex);
            }
            catch (NullReferenceException ex)
            {
                logger.Error("RemoveUnderlinesFromCurrentPara: " + ex);
            }
        }

        /// <summary>
        /// Walks paragraph indices in Word, or shape indices in PowerPoint, from 1 to the count. It
        /// clears the underline of each listed item whose e matches the index. Items whose e falls
        /// outside that range are left alone, and itemList itself is not changed.
        /// </summary>
        public void RemoveIgnoredUnderlinesFromCurrentDoc(List<RestAPIProofing.ProofingAPIResponseProperties.ReConstructedApiResponse> itemList)
        {
            try
            {
                var isPowerPoint = IsPowerPointApplication;
                var paraOrShapeCount = 0;
                if (isPowerPoint)
                {
                    paraOrShapeCount = ApplicationManagerPpt.GetInstance().GetCountOfShapes_PPT();
                }
                else
                {
                    // A null document throws here, and the NullReferenceException catch logs it.
                    paraOrShapeCount = GetDocument(null).Paragraphs.Count;
                }

                for (var i = 1; i <= paraOrShapeCount; i++)
                {
                    // The whole list is filtered again for each index, so the work grows with the
                    // count times the list size. An item with a null occurance throws and ends the
                    // walk.
                    var needToRemoveItemList = itemList.Where(x => x.occurance.e == i).ToList();
                    for (var j = 0; j < needToRemoveItemList.Count; j++)
                    {
                        if (isPowerPoint)
                        {
                            if (needToRemoveItemList[j].PPRange != null)
                            {
                                needToRemoveItemList[j].PPRange.Font.UnderlineStyle = Office.MsoTextUnderlineType.msoNoUnderline;
                            }
                        }
                        else
                        {
                            if (!(needToRemoveItemList[j].WordRange == null))
                            {
                                needToRemoveItemList[j].WordRange.Font.Underline = Word.WdUnderline.wdUnderlineNone;
                            }
                        }
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                logger.Error("ApplicationManager.RemoveUnderlines: " + ex);
            }
        }

        /// <summary>
        /// PowerPoint clears through the stored presentation items. Word first requires a document
        /// with at least one paragraph.
        /// </summary>
        public async Task RemoveAllUnderlinesFromCurrentDoc()
        {
            try
            {
                if (IsPowerPointApplication)
                {
                    // If the editor object is not a Presentation, the cast throws and the outer
                    // catch logs it.
                    var presentation = (Microsoft.Office.Interop.PowerPoint.Presentation)GetEditorObject(null);
                    if (presentation == null)
                    {
                        logger.Debug("RemoveAllUnderlinesFromCurrentDoc: No active PowerPoint presentation found");
                        return;
                    }

                    await RemoveAllUnderlinesFromPresentation(presentation);
                    return;
                }

                var wordDocument = GetDocument(null);
                if (wordDocument == null || wordDocument.Paragraphs.Count <= 0)
                {
                    return;
                }

                // This call is used for every Word document, not only Outlook ones.
                var styleGuardRemoved = RemoveStyleGuardUnderlinesFromOutlookDocument(wordDocument);
                if (styleGuardRemoved > 0)
                {
                    logger.Debug($"RemoveAllUnderlinesFromCurrentDoc: Cleared {styleGuardRemoved} StyleGuard span(s) via WordUnderlineGuard.");
                }
            }
            catch (Exception ex)
            {
                logger?.Error("ApplicationManager.RemoveAllUnderlinesFromCurrentDoc: " + ex);
            }
        }

        /// <summary>
        /// Clears underlines through WordUnderlineGuard.ClearAll inside a WordUndoScope, which is
        /// disposed on return or exception. It then empties the stored response dictionary for the
        /// document's key. It returns the cleared count, or 0 for a null document or any failure.
        /// </summary>
        public int RemoveStyleGuardUnderlinesFromOutlookDocument(Word.Document document)
        {
            if (document == null)
            {
                return 0;
            }

            try
            {
                using (new Core.Utils.WordUndoScope(document, "StyleGuard clear proofing"))
                {
                    var selection = Core.Utils.WordEditorSelection.FromDocument(document, preferSaved: true);
                    var removed = Core.Utils.WordUnderlineGuard.ClearAll(document, selection);

                    var key = Core.Utils.HandleMultipleInstances.GenerateUniqueKey(document);
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        // Blocks on the asynchronous clear, so the dictionary is empty before the
                        // count is returned. GetResult rethrows the original exception into the
                        // catch below.
                        Core.Utils.HandleMultipleInstances.ClearGlobalApiResponseDictionary(key).GetAwaiter().GetResult();
                    }

                    return removed;
                }
            }
            catch (Exception ex)
            {
                logger.Error("RemoveStyleGuardUnderlinesFromOutlookDocument failed.", ex);
                return 0;
            }
        }

        /// <summary>
        /// Removes StyleGuard proofing underlines from all shapes in the presentation.
        /// Preserves user-applied manual underlines.
        /// </summary>
        public async Task RemoveAllUnderlinesFromPresentation(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
        {
            try
            {
                if (presentation == null)
                {
                    return;
                }

                var key = Ralmevik.Core.Utils.HandleMultipleInstances.GenerateUniqueKey(presentation);
                // Without a key there is nothing to look up, and nothing is cleared.
                if (key == null)
                {
                    return;
                }

                var gList = Core.Utils.HandleMultipleInstances.GetGlobalApiResponseFromDictionary(key);
                // An empty or missing list returns early, so the dictionary is not cleared in that
                // case.
                if (gList == null || gList.Count == 0)
                {
                    return;
                }

                foreach (var item in gList)
                {
                    try
                    {
                        // Only ranges that IsAlreadyUnderlinedByStyleGuard reports are changed. A
                        // failure on one item is logged and the loop moves on.
                        if (item.PPRange != null && IsAlreadyUnderlinedByStyleGuard(item.PPRange))
                        {
                            item.PPRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoNoUnderline;
                        }
                    }
                    catch (Exception ex2)
                    {
                        logger.Error($"Failed removing underline (per-presentation): {ex2}");
                    }
                }

                // The stored responses are dropped after every item has been tried, including
                // items that failed.
                await Core.Utils.HandleMultipleInstances.ClearGlobalApiResponseDictionary(key);
            }
            catch (Exception ex)
            {
                logger.Error($"RemoveAllUnderlinesFromPresentation failed: {ex}");
            }
        }


        /// <summary>
        /// Passes a new empty list, so no underline is changed; the call only reads the paragraph
        /// or shape count.
        /// </summary>
        public async Task RemoveAllExtraUnderlinesFromCurrentDoc()
        {
            try
            {
                var itemList = new List<RestAPIProofing.ProofingAPIResponseProperties.ReConstructedApiResponse>();
                RemoveIgnoredUnderlinesFromCurrentDoc(itemList);
            }
            catch (NullReferenceException ex)
            {
                logger.Error("ApplicationManager.RemoveUnderlines: " + ex);
            }
        }
    }
}
