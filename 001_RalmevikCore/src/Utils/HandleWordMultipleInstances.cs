/*
 * Keeps per-document state in static dictionaries so one add-in process can track several open
 * Word documents, presentations or Outlook items at once: proofing responses, ignored words, a
 * cursor position, a paragraph count and the latest document text. Callers store entries under a
 * key they pass in, usually one built by GenerateUniqueKey. Every getter instead rebuilds the key
 * from the editor object that ApplicationManager reports as current. A value is therefore found
 * only if it was stored under the same key the active editor yields now. The dictionaries are
 * plain static fields with no locking, shared by all callers.
 */
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Task = System.Threading.Tasks.Task;

namespace Ralmevik.Core.Utils
{
    public static class HandleWordMultipleInstances
    {
        /// <summary>
        /// Public and mutable, so code elsewhere can read or replace it directly; each list keeps
        /// items in insertion order and may hold duplicates.
        /// </summary>
        public static Dictionary<string, List<ReConstructedApiResponse>> _globalAPIResponseDictionary = new Dictionary<string, List<ReConstructedApiResponse>>();
        /// <summary>
        /// Appends to the key's list, or creates a one-item list the first time a key is seen; a
        /// null key reaches Dictionary.Add and throws ArgumentNullException.
        /// </summary>
        public static async Task AddToGlobalApiResponseDictionary(string key, ReConstructedApiResponse item)
        {
            if (_globalAPIResponseDictionary.Count > 0 && _globalAPIResponseDictionary.TryGetValue(key, out var apiResponseList))
            {
                apiResponseList.Add(item);
            }
            else
            {
                _globalAPIResponseDictionary.Add(key, new List<ReConstructedApiResponse>() { item });
            }
        }

        /// <summary>
        /// Empties the list but keeps the key, so later adds reuse the same list object, and a
        /// caller still holding it from the getter sees it empty. An unknown key only writes a
        /// console message.
        /// </summary>
        public static async Task ClearGlobalApiResponseDictionary(string key)
        {
            if (_globalAPIResponseDictionary.Count > 0 && _globalAPIResponseDictionary.TryGetValue(key, out var apiResponseList))
            {
                apiResponseList.Clear();
            }
            else
            {
                await Console.Out.WriteLineAsync("Clearing globallist unsuccessful!");
            }
        }

        /// <summary>
        /// Unlike the clear methods, a missing key throws KeyNotFoundException here; a known key
        /// whose list lacks the item is left unchanged, because the false result of List.Remove is
        /// ignored.
        /// </summary>
        public static async Task RemoveFromGlobalApiResponseDictionary(string key, ReConstructedApiResponse item)
        {
            if (_globalAPIResponseDictionary.Count > 0 && _globalAPIResponseDictionary.TryGetValue(key, out var apiResponseList))
            {
                apiResponseList.Remove(item);
            }
            else
            {
                throw new KeyNotFoundException("Deleting item from globallist unsuccessful!");
            }
        }

        public static List<ReConstructedApiResponse> GetGlobalApiResponseFromDictionary()
        {
            var currentDoc = ApplicationManager.GetInstance().GetEditorObject();
            // The pattern "is string editorKey" also rejects a null key, so TryGetValue never
            // receives null. The method returns the live list rather than a copy, so a caller's
            // changes go straight into the dictionary.
            if (currentDoc != null &&
                    (_globalAPIResponseDictionary.Count > 0 && GenerateUniqueKey(currentDoc) is string editorKey && _globalAPIResponseDictionary.TryGetValue(editorKey, out var apiResponseList)))
            {
                return apiResponseList;
            }
            return null;
        }

        /// <summary>
        /// Same shape as the response dictionary, but additions pass a duplicate check, so each
        /// document's list holds each ignored occurrence at most once.
        /// </summary>
        public static Dictionary<string, List<ReConstructedApiResponse>> _globalIgnoredWordsDictionary = new Dictionary<string, List<ReConstructedApiResponse>>();
        public static async Task AddToGlobalIgnoredWordsDictionary(string key, ReConstructedApiResponse item)
        {
            if (_globalIgnoredWordsDictionary.Count > 0 && _globalIgnoredWordsDictionary.TryGetValue(key, out var apiResponseList))
            {
                // Two items count as the same when occurance.e, WordRange.Start and s all match.
                // For example, a new item with the same s and the same range start as a stored
                // item, but a different occurance.e, is still added. WordRange is read on every
                // stored item during the check.
                if (!apiResponseList.Any(x => x.occurance.e == item.occurance.e && x.WordRange.Start == item.WordRange.Start && x.s == item.s))
                {
                    apiResponseList.Add(item);
                }
            }
            else
            {
                _globalIgnoredWordsDictionary.Add(key, new List<ReConstructedApiResponse>() { item });
            }
        }

        /// <summary>
        /// Returns the live list, or null when no editor is active, no key can be built or nothing
        /// was stored for it.
        /// </summary>
        public static List<ReConstructedApiResponse> GetGlobalIgnoredWordsFromDictionary()
        {
            var currentDoc = ApplicationManager.GetInstance().GetEditorObject();
            if (currentDoc != null &&
                    (_globalIgnoredWordsDictionary.Count > 0 && GenerateUniqueKey(currentDoc) is string editorKey && _globalIgnoredWordsDictionary.TryGetValue(editorKey, out var apiResponseList)))
            {
                return apiResponseList;
            }
            return null;
        }

        /// <summary>
        /// Empties the list but keeps the key; an unknown key only writes a console message and
        /// does not throw.
        /// </summary>
        public static async Task ClearGlobalIgnoredWordsDictionary(string key)
        {
            if (_globalIgnoredWordsDictionary.Count > 0 && _globalIgnoredWordsDictionary.TryGetValue(key, out var apiResponseList))
            {
                apiResponseList.Clear();
            }
            else
            {
                await Console.Out.WriteLineAsync("Clearing globallist unsuccessful!");
            }
        }

        /// <summary>
        /// Holds one int per document key; each add overwrites it, so only the latest position is
        /// kept.
        /// </summary>
        private static Dictionary<string, int> _tempCurposDictionary = new Dictionary<string, int>();
        /// <summary>
        /// Both branches leave the key mapped to curpos; existingCurpos is not read.
        /// </summary>
        public static async Task AddTo_TempCurposDictionary(string key, int curpos)
        {
            if (_tempCurposDictionary.Count > 0 && _tempCurposDictionary.TryGetValue(key, out var existingCurpos))
            {
                _tempCurposDictionary[key] = curpos;
            }
            else
            {
                _tempCurposDictionary.Add(key, curpos);
            }
        }

        public static int Get_TempCurposDictionary()
        {
            var currentDoc = ApplicationManager.GetInstance().GetEditorObject();
            if (currentDoc != null &&
                    (_tempCurposDictionary.Count > 0 && GenerateUniqueKey(currentDoc) is string editorKey && _tempCurposDictionary.TryGetValue(editorKey, out var curpos)))
            {
                return curpos;
            }

            // Fallback when nothing is stored for the active editor: a presentation starts from 1,
            // any other editor from 0.
            if (ApplicationManager.GetInstance().IsPowerPointApplication)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Latest paragraph count per document key, replaced on every add.
        /// </summary>
        private static Dictionary<string, int> _tempParaCountDictionary = new Dictionary<string, int>();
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

        public static int Get_TempParaCountDictionary()
        {
            var currentDoc = ApplicationManager.GetInstance().GetEditorObject();
            if (currentDoc != null &&
                    (_tempParaCountDictionary.Count > 0 && GenerateUniqueKey(currentDoc) is string editorKey && _tempParaCountDictionary.TryGetValue(editorKey, out var paraCount)))
            {
                return paraCount;
            }

            // One result of 0 covers three cases: no active editor, no key, and no stored count.
            // Callers cannot tell these apart from a stored count of 0.
            return 0;
        }

        /// <summary>
        /// Latest text per document key; each add replaces the whole string rather than appending
        /// to it.
        /// </summary>
        private static Dictionary<string, string> _tempEachDocumentText = new Dictionary<string, string>();
        public static async Task AddTo_TempEachDocumentTextDictionary(string key, string text)
        {
            if (_tempEachDocumentText.Count > 0 && _tempEachDocumentText.TryGetValue(key, out string existingText))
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
            var currentDoc = ApplicationManager.GetInstance().GetEditorObject();
            if (currentDoc != null &&
                    (_tempEachDocumentText.Count > 0 && GenerateUniqueKey(currentDoc) is string editorKey && _tempEachDocumentText.TryGetValue(editorKey, out var text)))
            {
                return text;
            }

            // Returns an empty string rather than null when nothing is found, so callers can use
            // the result without a null check.
            return "";
        }

        /// <summary>
        /// Builds the dictionary key for an editor object: Outlook items use EntryID, Word
        /// documents and presentations use FullName. Any other type, or a COM call that throws,
        /// yields null; a null key makes the Add calls in this class throw ArgumentNullException,
        /// and the getters find nothing for it.
        /// </summary>
        public static string GenerateUniqueKey(object editorObj)
        {
            // The type checks run in a fixed order and the first match wins. Reading EntryID or
            // FullName is a COM call, and any exception it throws is caught below and becomes a
            // null key.
            string key;
            try
            {
                MailItem mailItem;
                AppointmentItem appointmentItem;
                ContactItem contactItem;
                TaskItem taskItem;
                MeetingItem meetingItem;
                NoteItem noteItem;
                Document doc;
                Presentation presentation;

                // Each 'as' cast yields null for a non-matching type, so control falls through to
                // the next branch.
                if ((mailItem = editorObj as MailItem) != null)
                {
                    key = mailItem.EntryID;
                }
                else if ((appointmentItem = editorObj as AppointmentItem) != null)
                {
                    key = appointmentItem.EntryID;
                }
                else if ((contactItem = editorObj as ContactItem) != null)
                {
                    key = contactItem.EntryID;
                }
                else if ((taskItem = editorObj as TaskItem) != null)
                {
                    key = taskItem.EntryID;
                }
                else if ((meetingItem = editorObj as MeetingItem) != null)
                {
                    key = meetingItem.EntryID;
                }
                else if ((noteItem = editorObj as NoteItem) != null)
                {
                    key = noteItem.EntryID;
                }
                else if ((doc = editorObj as Document) != null)
                {
                    // The key follows FullName, so if the file is saved under a new name, entries
                    // stored under the old key are no longer found by the getters.
                    key = doc.FullName;
                }
                else if ((presentation = editorObj as Presentation) != null)
                {
                    key = presentation.FullName;
                }
                else
                {
                    key = null;
                }
            }
            catch (System.Exception e)
            {
                // Writes the exception message and returns null instead of rethrowing, so callers
                // get the same result as for an unsupported type.
                Console.WriteLine("No document is active. " + e.Message);
                key = null;
            }

            return key;
        }
    }
}
