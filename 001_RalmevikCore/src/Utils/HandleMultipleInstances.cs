/*
 * Keeps per-document state in static dictionaries keyed by the string from GenerateUniqueKey: API
 * responses, ignored entries, document text, cursor position, paragraph, shape and slide counts.
 * Writers take the key from the caller. Most readers instead resolve the active editor through
 * ApplicationManager.GetEditorObject(null) and derive the key themselves, so both sides must reach
 * the same GenerateUniqueKey result for a document. Only the cursor-position map goes through
 * _tempCurposLock. The async methods never await on their main path, so their updates are done
 * before the returned task is seen.
 */
using log4net;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.SharedOfficeAppServices;
using Exception = System.Exception;

namespace Ralmevik.Core.Utils
{
    public static class HandleMultipleInstances
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(HandleMultipleInstances));
        /// <summary>
        /// Last cursor position per document key, overwritten on each update and read back by
        /// Get_TempCurposDictionary.
        /// </summary>
        private static Dictionary<string, int> _tempCurposDictionary = new Dictionary<string, int>();

        // Guards _tempCurposDictionary; OnTextChanged handlers update it concurrently.
        private static readonly object _tempCurposLock = new object();
        /// <summary>
        /// Paragraph count per document key. ClearTempParaCountDictionary sets the value to 0 and
        /// keeps the key.
        /// </summary>
        private static Dictionary<string, int> _tempParaCountDictionary = new Dictionary<string, int>();
        /// <summary>
        /// Last stored text per document key. A missing key reads back as an empty string.
        /// </summary>
        private static Dictionary<string, string> _tempEachDocumentText = new Dictionary<string, string>();

        /// <summary>
        /// Each key maps to one list that the getters hand out by reference, so a caller that edits
        /// a returned list changes the stored entry.
        /// </summary>
        public static Dictionary<string, List<ReConstructedApiResponse>> _globalAPIResponseDictionary = new Dictionary<string, List<ReConstructedApiResponse>>();

        /// <summary>
        /// Recreates the dictionary if the field was set to null, creates the list for a new key,
        /// then appends. No duplicate check is made, so adding the same item twice stores it twice.
        /// </summary>
        public static async Task AddToGlobalApiResponseDictionary(string key, ReConstructedApiResponse item)
        {
            if (_globalAPIResponseDictionary == null)
            {
                _globalAPIResponseDictionary = new Dictionary<string, List<ReConstructedApiResponse>>();
            }

            if (!_globalAPIResponseDictionary.TryGetValue(key, out var responseList))
            {
                responseList = new List<ReConstructedApiResponse>();
                _globalAPIResponseDictionary[key] = responseList;
            }

            responseList.Add(item);
        }
        /// <summary>
        /// Empties the key's list but keeps the key. Compare RemoveGlobalApiResponseDictionary,
        /// which drops the key. A missing key only writes a console message.
        /// </summary>
        public static async Task ClearGlobalApiResponseDictionary(string key)
        {
            if (_globalAPIResponseDictionary.Count > 0 && _globalAPIResponseDictionary.TryGetValue(key, out var valuelist))
            {
                valuelist.Clear();
            }
            else
            {
                await Console.Out.WriteLineAsync("Clearing globallist unsuccessful!");
            }
        }

        /// <summary>
        /// Unlike the Clear methods, this throws KeyNotFoundException when the key is missing or
        /// the dictionary is empty. List.Remove drops only the first item equal to the one passed
        /// in.
        /// </summary>
        public static async Task RemoveFromGlobalApiResponseDictionary(string key, ReConstructedApiResponse item)
        {
            if (_globalAPIResponseDictionary.Count > 0 && _globalAPIResponseDictionary.TryGetValue(key, out var valuelist))
            {
                valuelist.Remove(item);

                // Check if the list is empty for the given key
                if (valuelist.Count == 0)
                {
                     // Runs only when this removal empties the list. For example, removing the
                     // last of one item hides the description panel, while removing one of three
                     // leaves it shown.
                     await DescriptionWindow.GetActiveInstance().HideDescriptionPanelUIAsync();
                }
            }
            else
            {
                throw new KeyNotFoundException("Deleting item from globallist unsuccessful!");
            }
        }

        /// <summary>
        /// Uses the active editor's key. A miss returns a new empty list that is not stored, so
        /// adding to it changes nothing in the dictionary.
        /// </summary>
        public static List<ReConstructedApiResponse> GetGlobalApiResponseFromDictionary()
        {
            var appManager = ApplicationManager.GetInstance();
            var editorObj = appManager.GetEditorObject(null);
            if (editorObj != null && _globalAPIResponseDictionary.Count > 0 && GenerateUniqueKey(editorObj) is string editorKey && _globalAPIResponseDictionary.TryGetValue(editorKey, out var valuelist))
            {
                return valuelist;
            }

            return new List<ReConstructedApiResponse>();
        }

        /// <summary>
        /// A null key, an empty dictionary and an unknown key all give a fresh, unstored empty
        /// list.
        /// </summary>
        public static List<ReConstructedApiResponse> GetGlobalApiResponseFromDictionary(string key)
        {
            if (key != null && _globalAPIResponseDictionary.Count > 0 && _globalAPIResponseDictionary.TryGetValue(key, out var valuelist))
            {
                return valuelist;
            }

            return new List<ReConstructedApiResponse>();
        }

        // Ignored-words registry: the entries the user has ignored, keyed by document key.
        private static Dictionary<string, List<ReConstructedApiResponse>> _globalIgnoredWordsDictionary = new Dictionary<string, List<ReConstructedApiResponse>>();

        /// <summary>
        /// The first item for a key creates the list directly. Later items are compared with the
        /// existing entries before being appended.
        /// </summary>
        public static async Task AddToGlobalIgnoredWordsDictionary(string key, ReConstructedApiResponse item)
        {
            if (_globalIgnoredWordsDictionary.Count > 0 && _globalIgnoredWordsDictionary.TryGetValue(key, out var valuelist))
            {
                // Two entries match when occurance.e and s are equal and so is their location. In
                // PowerPoint the location is slide, shape, paragraph in shape and occurance.p.
                // Elsewhere it is WordRange.Start, and a null range on either side never matches.
                // Example: an existing entry with s "foo" at WordRange.Start 120 blocks a new
                // "foo" at 120 but not one at 121.
                bool isPpt = ApplicationManager.GetInstance().IsPowerPointApplication;
                // Skip if an equivalent entry already exists, so the list does not
                // collect duplicates of the same ignored entry.
                if (!valuelist.Any(x =>
                        x.occurance.e == item.occurance.e &&
                        x.s == item.s &&
                        (isPpt
                            ? x.SlideIndex == item.SlideIndex && x.ShapeId == item.ShapeId && x.ParagraphIndexInShape == item.ParagraphIndexInShape && x.occurance.p == item.occurance.p
                            : x.WordRange != null && item.WordRange != null && x.WordRange.Start == item.WordRange.Start)))
                {
                    valuelist.Add(item);
                }
            }
            else
            {
                _globalIgnoredWordsDictionary.Add(key, new List<ReConstructedApiResponse>() { item });
            }
        }
        /// <summary>
        /// Returns null rather than an empty list when there is no active editor or entry, so
        /// callers must check for null.
        /// </summary>
        public static List<ReConstructedApiResponse> GetGlobalIgnoredWordsFromDictionary()
        {
            var appManager = ApplicationManager.GetInstance();
            var editorObj = appManager.GetEditorObject(null);
            if (editorObj != null && _globalIgnoredWordsDictionary.Count > 0 && GenerateUniqueKey(editorObj) is string editorKey && _globalIgnoredWordsDictionary.TryGetValue(editorKey, out var valuelist))
            {
                return valuelist;
            }

            return null;
        }

        /// <summary>
        /// Empties the list for the key but keeps the key. A missing key only writes a console
        /// message.
        /// </summary>
        public static async Task ClearGlobalIgnoredWordsDictionary(string key)
        {
            if (_globalIgnoredWordsDictionary.Count > 0 && _globalIgnoredWordsDictionary.TryGetValue(key, out var valuelist))
            {
                valuelist.Clear();
            }
            else
            {
                await Console.Out.WriteLineAsync("Clearing globallist unsuccessful!");
            }
        }
        /// <summary>
        /// Acts as an upsert. The Count check only short-circuits the lookup, and the indexer or
        /// Add then stores the new text.
        /// </summary>
        public static async Task AddTo_TempEachDocumentTextDictionary(string key, string text)
        {
            if (_tempEachDocumentText.Count > 0 && _tempEachDocumentText.TryGetValue(key, out var existingText))
            {
                _tempEachDocumentText[key] = text;
            }
            else
            {
                _tempEachDocumentText.Add(key, text);
            }
        }
        public static string Get_TempEachDocumentTextDictionary()
        {
            var appManager = ApplicationManager.GetInstance();
            var editorObj = appManager.GetEditorObject(null);
            // Called even when editorObj is null. No type test matches null, so the key is null
            // and the method returns an empty string.
            var key = GenerateUniqueKey(editorObj);
            if (editorObj != null && key != null && _tempEachDocumentText.Count > 0 && _tempEachDocumentText.TryGetValue(key, out var text))
            {
                return text;
            }

            return "";
        }

        /// <summary>
        /// A blank or whitespace key is logged and ignored rather than stored.
        /// </summary>
        public static async Task AddTo_TempCurposDictionary(string key, int curpos)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                logger.Debug("Skipping cursor-position update because the editor document key is unavailable.");
                return;
            }

            // The per-key dictionary itself is shared across the OnTextChanged
            // async void handlers, which run concurrently on the Office thread's
            // message-filter. Two simultaneous ".Add()" calls on the same
            // Dictionary can race on its internal bucket array and stall the
            // thread in Dictionary<K,V>.set_Item. A single global lock here just
            // serializes the write — contention is minimal since it's a tiny
            // keyed assignment, and every caller is already on a background task
            // so a brief wait does not block the UI.
            lock (_tempCurposLock)
            {
                _tempCurposDictionary[key] = curpos;
            }
        }
        /// <summary>
        /// Returns the stored position for the active document. Otherwise it returns 1 in
        /// PowerPoint and 0 elsewhere, so a Word document with no entry yields 0 and a presentation
        /// yields 1. An ArgumentNullException on the way also yields 1.
        /// </summary>
        public static int Get_TempCurposDictionary()
        {
            try
            {
                var appManager = ApplicationManager.GetInstance();
                var editorObj = appManager.GetEditorObject(null);
                // Skips key generation without an editor, leaving key null so the lookup is
                // bypassed.
                var key = editorObj == null ? null : GenerateUniqueKey(editorObj);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    lock (_tempCurposLock)
                    {
                        if (_tempCurposDictionary.TryGetValue(key, out var curpos))
                        {
                            return curpos; 
                        }
                    }
                }

                return ApplicationManager.GetInstance().IsPowerPointApplication ? 1 : 0;
            }
            catch (ArgumentNullException)
            {
                return 1;
            }
        }
        /// <summary>
        /// Upsert: an existing key is overwritten and a new key is added.
        /// </summary>
        public static async Task AddTo_TempParaCountDictionary(string key, int paraCount)
        {
            if (_tempParaCountDictionary.Count > 0 && _tempParaCountDictionary.TryGetValue(key, out var existingParaCount))
            {
                _tempParaCountDictionary[key] = paraCount;
            }
            else
            {
                _tempParaCountDictionary.Add(key, paraCount);
            }
        }
        /// <summary>
        /// 0 when there is no active editor or no count stored for its key.
        /// </summary>
        public static int Get_TempParaCountDictionary()
        {
            var appManager = ApplicationManager.GetInstance();
            var editorObj = appManager.GetEditorObject(null);
            if (editorObj != null && _tempParaCountDictionary.Count > 0 && GenerateUniqueKey(editorObj) is string editorKey && _tempParaCountDictionary.TryGetValue(editorKey, out var count))
            {
                return count;
            }
            return 0;
        }
        /// <summary>
        /// Resets an existing count to 0 instead of removing the key. A missing key only writes a
        /// console message.
        /// </summary>
        public static async Task ClearTempParaCountDictionary(string key)
        {
            if (_tempParaCountDictionary.Count > 0 && _tempParaCountDictionary.TryGetValue(key, out var existingParaCount))
            {
                _tempParaCountDictionary[key] = 0;
            }
            else
            {
                await Console.Out.WriteLineAsync("Clearing TempParaCount unsuccessful!");
            }
        }
        /// <summary>
        /// Drops the whole key and its list. A null or empty key returns without logging.
        /// </summary>
        public static async Task RemoveGlobalApiResponseDictionary(string key)
        {
            if (string.IsNullOrEmpty(key)) return;

            if (_globalAPIResponseDictionary.Count > 0 && _globalAPIResponseDictionary.ContainsKey(key))
            {
                _globalAPIResponseDictionary.Remove(key);
                logger.Info($"Removed API response dictionary entry for key: {key}");
            }
            else
            {
                logger.Info($"No API response dictionary entry found for key: {key}");
            }
        }

        #region TempShapeCountDictionary (PowerPoint)
        /// <summary>
        /// Shape count per PowerPoint document key.
        /// </summary>
        private static readonly Dictionary<string, int> _tempShapeCountDictionary = new Dictionary<string, int>();

        /// <summary>
        /// Null or empty keys are ignored. Otherwise the indexer overwrites any earlier count.
        /// </summary>
        public static void AddTo_TempShapeCountDictionary(string documentKey, int shapeCount)
        {
            if (!string.IsNullOrEmpty(documentKey))
                _tempShapeCountDictionary[documentKey] = shapeCount;
        }

        /// <summary>
        /// 0 for a null or empty key, for a missing key, and for any exception.
        /// </summary>
        public static int Get_TempShapeCountDictionary(string documentKey)
        {
            try
            {
                if (string.IsNullOrEmpty(documentKey)) return 0;
                return _tempShapeCountDictionary.TryGetValue(documentKey, out var count) ? count : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// No null check here, so a null key makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static bool Contains_TempShapeCountDictionary(string key)
        {
            return _tempShapeCountDictionary.ContainsKey(key);
        }

        // TempSlideCountDictionary — tracks slide counts per presentation for big deck detection
        private static readonly Dictionary<string, int> _tempSlideCountDictionary = new Dictionary<string, int>();

        /// <summary>
        /// 0 when the key is absent. A null key throws ArgumentNullException from TryGetValue.
        /// </summary>
        public static int Get_TempSlideCountDictionary(string key)
        {
            return _tempSlideCountDictionary.TryGetValue(key, out var count) ? count : 0;
        }

        public static bool Contains_TempSlideCountDictionary(string key)
        {
            return _tempSlideCountDictionary.ContainsKey(key);
        }

        /// <summary>
        /// Overwrites any earlier count for the key.
        /// </summary>
        public static void AddTo_TempSlideCountDictionary(string key, int count)
        {
            _tempSlideCountDictionary[key] = count;
        }

        #endregion

        /// <summary>
        /// Maps an editor object to its document key. A MailItem uses OutlookService.GetMessageKey.
        /// Appointment, contact, task, meeting and note items use their EntryID. A Word document
        /// uses its name, or the active compose mail's key under Outlook. A PowerPoint presentation
        /// uses FullName or Name. Any other object, including null, and any exception give null.
        /// </summary>
        public static string GenerateUniqueKey(object editorObj)
        {
            try
            {
                string docKey = null;

                // Outlook email: key by the message key.
                if (editorObj is MailItem mailForKey)
                {
                    docKey = OutlookService.GetMessageKey(mailForKey);
                }
                // Outlook calendar item: key by EntryID (stable per appointment)
                else if (editorObj is AppointmentItem apptForKey) { docKey = apptForKey.EntryID; }
                // Outlook contact item: key by EntryID (stable per contact)
                else if (editorObj is ContactItem contactForKey) { docKey = contactForKey.EntryID; }
                // Outlook task item: key by EntryID (stable per task)
                else if (editorObj is TaskItem taskForKey) { docKey = taskForKey.EntryID; }
                // Outlook meeting item: key by EntryID (stable per meeting)
                else if (editorObj is MeetingItem meetingForKey) { docKey = meetingForKey.EntryID; }
                // Outlook note item: key by EntryID (stable per note)
                else if (editorObj is NoteItem noteForKey) { docKey = noteForKey.EntryID; }
                else if (editorObj is Microsoft.Office.Interop.Word.Document wordDocObj)
                {
                    var appManager = ApplicationManager.GetInstance();
                    // With Outlook as host, the active compose mail is tried before the document's
                    // own name.
                    if (appManager.IsOutlookApplication)
                    {
                        // Prefer the compose message's key over the document name, so
                        // content addressing the same message always resolves to the same key.
                        try
                        {
                            var mail = appManager.GetActiveComposeMailItem();
                            if (mail != null)
                            {
                                // Returns at once, bypassing the name-based key below.
                                return OutlookService.GetMessageKey(mail);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure here is only printed, and the Word document's name is used
                            // instead.
                            Console.WriteLine("GenerateUniqueKey(Outlook doc) EntryID fallback: " + ex.Message);
                        }
                    }
                    // FullName is used when not null, otherwise Name.
                    docKey = wordDocObj.FullName ?? wordDocObj.Name;
                }
                else if (editorObj is Microsoft.Office.Interop.PowerPoint.Presentation pptPresentation) { docKey = pptPresentation.FullName ?? pptPresentation.Name; }
                
                // Still null when editorObj matched none of the types above.
                return docKey;
            }
            catch (Exception ex)
            {
                Console.WriteLine("No document is active. " + ex.Message);
            }
            return null;
        }
    }
}
