/*
 * Builds paragraph-level JSON requests from Word, Outlook or PowerPoint text, maps a selection
 * back to a paragraph number, and picks the next or previous stored response item. GetJsonFromText
 * gets its paragraphs from GetParagraphArray, which either reads the whole editor object or splits
 * a pasted range, then numbers them according to which of its three modes applies.
 * GetResponseItemForDescPanel sorts the shared response list by start position and steps through
 * it with wrap-around. Change checks compare current text with a cache held by
 * HandleMultipleInstances, and only IsDocTextChanged_Update writes to that cache.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Login;
using Ralmevik.Core.Login.APIParameterProperties;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.Utils;
using log4net;
using Ralmevik.Core.Manager;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        /// <summary>
        /// Modes are tested in order: a nonzero oldParaNum_PastedInto wins, then paraNum -1 sends
        /// the whole array, otherwise only paragraph paraNum is sent. Example:
        /// oldParaNum_PastedInto 4 with a three-entry array gives Ids 4, 5 and 6 for entries 0, 1
        /// and 2. Every text has "%22" turned back into a double quote before serialization.
        /// </summary>
        public string GetJsonFromText(string texts, int paraNum = -1, int oldParaNum_PastedInto = 0, object pastedRange = null)
        {
            string[] paragraphArray = GetParagraphArray(pastedRange);

            // Only replace the paragraph at paraNum if we're not processing a multi-selection
            if (pastedRange == null && paraNum != -1)
            {
                // paraNum is 1-based, so it must lie between 1 and the array length for this index
                // to be valid.
                paragraphArray[paraNum - 1] = texts;
            }

            var paragraphTextInputs = new List<AnalyseApiTextInputParams>();

            // Because this test comes first, a paste also carrying a paraNum is still numbered
            // from the paste point.
            if (oldParaNum_PastedInto != 0)
            {
                // Scenario 2: Multi-paragraph paste
                for (int i = oldParaNum_PastedInto, j = 0; i < oldParaNum_PastedInto + paragraphArray.Length; i++, j++)
                {
                    paragraphTextInputs.Add(new AnalyseApiTextInputParams
                    {
                        Id = i,
                        Text = Regex.Replace(paragraphArray[j], "%22", "\"")
                    });
                }
            }
            else if (paraNum == -1)
            {
                // Scenario 3: Entire document processing
                for (int i = 0; i < paragraphArray.Length; i++)
                {
                    paragraphTextInputs.Add(new AnalyseApiTextInputParams
                    {
                        Id = i + 1,
                        Text = Regex.Replace(paragraphArray[i], "%22", "\"")
                    });
                }
            }
            else
            {
                // Scenario 1: Single paragraph modification
                paragraphTextInputs.Add(new AnalyseApiTextInputParams
                {
                    Id = paraNum,
                    Text = Regex.Replace(paragraphArray[paraNum - 1], "%22", "\"")
                });
            }

            // The anonymous wrapper puts the list under a ParagraphTextInput property, which is
            // the shape serialized below with indentation.
            var requestBody = new
            {
                ParagraphTextInput = paragraphTextInputs
            };
            return JsonConvert.SerializeObject(requestBody, Formatting.Indented);
        }

        /// <summary>
        /// Word paragraphs are returned as raw Range.Text, still ending in the paragraph mark,
        /// unlike the pasted-range path, which normalizes. A non-Document editor object and any
        /// exception both give an empty array, so callers cannot tell failure from an empty
        /// document.
        /// </summary>
        public string[] GetParaGraphArrayFromObject()
        {
            try
            {
                if (!IsPowerPointApplication)
                {
                    var wordDocument = GetEditorObject() as Document;
                    if (wordDocument == null) { return Array.Empty<string>(); }

                    return wordDocument.Paragraphs.Cast<Microsoft.Office.Interop.Word.Paragraph>().Select(p => p.Range.Text).ToArray();
                }
                else
                {
                    return ApplicationManagerPpt.GetInstance().GetAllParagraphs().Select(p => p.ParagraphText).ToArray();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// The texts argument is not read. The number comes from the active document's selection
        /// start, taken through the Word application rather than GetEditorObject.
        /// </summary>
        public int GetParagraphNumberFromParaText(string texts)
        {
            Microsoft.Office.Interop.Word.Application app = GetApplication();

            Microsoft.Office.Interop.Word.Paragraphs paragraphs = app.ActiveDocument.Paragraphs;

            // Only the start is used, so a selection spanning several paragraphs maps to the one
            // it begins in.
            int selectionStart = app.Selection.Range.Start;
            int paraNumber;
            // A paragraph's end is exclusive: it is the next paragraph's start, so a position
            // there resolves to the later paragraph. If no paragraph matches, the loop ends at
            // Count + 1, and that value is returned.
            for (paraNumber = 1; paraNumber <= paragraphs.Count; paraNumber++)
            {
                int paragraphStart = paragraphs[paraNumber].Range.Start;
                int paragraphEnd = paragraphs[paraNumber].Range.End;

                if (paragraphStart <= selectionStart && selectionStart < paragraphEnd)
                {
                    break;
                }
            }
            return paraNumber;
        }
        /// <summary>
        /// Outside Outlook, paragraphs are counted from 1 until both the start and the following
        /// position fall inside a paragraph's inclusive Start..End. Example: paragraph 1 spans
        /// 0..10 and paragraph 2 spans 10..25. A start of 9 (next 10) gives 1, while a start of 10
        /// (next 11) fails paragraph 1 and gives 2. With no match the result is the paragraph
        /// count, a null range gives 0, and an exception returns the count reached so far.
        /// </summary>
        public int GetParagraphNumberFromSelection(Microsoft.Office.Interop.Word.Range selectionRange)
        {
            if (IsOutlookApplication)
            {
                return WordEditorSelection.ParagraphNumber(selectionRange);
            }

            int paraNumber = 0;
            Document document = GetEditorObject() as Document;

            //Start account for Hyperlinks
            if (selectionRange != null)
            {
                try
                {
                    int selectionStartPos = selectionRange.Start;
                    int nextCharPos = selectionRange.Start + 1;

                    foreach (Microsoft.Office.Interop.Word.Paragraph para in document.Paragraphs)
                    {
                        paraNumber++;
                        if (selectionStartPos >= para.Range.Start && selectionStartPos <= para.Range.End &&
                        nextCharPos >= para.Range.Start && nextCharPos <= para.Range.End)
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            return paraNumber;
        }

        public ReConstructedApiResponse GetResponseItemForDescPanel(Microsoft.Office.Interop.Word.Range selectionRange, bool isNext)
        {
            ReConstructedApiResponse selectedResponseItem = null;

            try
            {
                // Sorting by start makes list order match document order, which the index stepping
                // below relies on. The list is rebuilt on every call.
                List<ReConstructedApiResponse> globalList = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().OrderBy(x => x.WordRange.Start).ToList();

                if (globalList.Count == 0)
                {
                    return null;
                }

                int tolerance = 0;
                if (selectionRange.Hyperlinks.Count > 0)
                {
                    // When a hyperlink is selected, Word's Range can be inconsistent.
                    // It might report a slightly larger range than the actual error marker.
                    // We allow a small buffer (a few characters) to find a match.
                    tolerance = 5; 
                }

                // Find the index of the item whose range contains our selection.
                int selectionItemIndex = globalList.FindIndex(x => x.WordRange.Start <= selectionRange.Start && selectionRange.End <= x.WordRange.End + tolerance);
                bool found = (selectionItemIndex != -1);

                // If there was no match by complete containment, fall back to "first item starting after the selection".
                if (!found)
                {
                    // Without containment, the index becomes the first item starting after the
                    // selection, or Count when none does. Example: items start at 5, 20 and 40,
                    // and the selection sits at 25. The index becomes 2, so next returns the item
                    // at 40 and previous returns the item at 20. At 50 the index is 3, so next
                    // wraps to 5 and previous gives 40.
                    selectionItemIndex = globalList.FindIndex(x => x.WordRange.Start > selectionRange.End);
                    if (selectionItemIndex == -1)
                    {
                        selectionItemIndex = globalList.Count;
                    }
                }

                // Based on the direction and whether a match was found, determine which item to return.
                if (isNext)
                {
                    // When the current item is the last one, next wraps to the first.
                    if (found)
                    {
                        // We found the current error. Rounded Robin: Select the next one.
                        selectedResponseItem = (selectionItemIndex + 1 < globalList.Count) ? globalList[selectionItemIndex + 1] : globalList[0];
                    }
                    else
                    {
                        // A match was NOT found, we are between errors. Select the first one after the cursor.
                        selectedResponseItem = (selectionItemIndex < globalList.Count) ? globalList[selectionItemIndex] : globalList[0];
                    }
                }
                else // previous
                {
                    // In both branches previous takes index - 1, wrapping to the last item at 0.
                    // For a found item that is the one before it; otherwise it is the one before
                    // the first item after the cursor.
                    if (found)
                    {
                        // We found the current error. Select the one before it.
                        selectedResponseItem = (selectionItemIndex - 1 >= 0) ? globalList[selectionItemIndex - 1] : globalList[globalList.Count - 1];
                    }
                    else
                    {
                        // A match was NOT found. Select the last one before the cursor.
                        selectedResponseItem = (selectionItemIndex - 1 >= 0) ? globalList[selectionItemIndex - 1] : globalList[globalList.Count - 1];
                    }
                }

            }
            catch (InvalidOperationException ex)
            {
                // After a logged exception, the method falls through and returns null.
                logger.Error(ex.Message);
            }
            catch (Exception ex)
            {
                logger.Info(ex.Message);
            }

            // Null means the list was empty or an exception was caught.
            return selectedResponseItem;
        }

        /// <summary>
        /// One separator is chosen for the whole text. Because the "\r" test comes first, CRLF text
        /// is split on "\r" alone, leaving each later piece starting with "\n".
        /// NormalizeParagraphText trims that on the pasted-range path. Text with no break is split
        /// on the literal "%0d", so undivided text yields a one-element array.
        /// </summary>
        public string[] GetParaGraphArray_CustomWay(string texts)
        {
            try
            {
                string newLineChar = string.Empty;

                if (texts.Contains("\r"))
                {
                    newLineChar = "\r"; //only \r char
                }
                else if (texts.Contains("\r\n"))
                {
                    newLineChar = "\r\n";
                }
                else if (texts.Contains(Environment.NewLine))
                {
                    newLineChar = Environment.NewLine;
                }
                else
                {
                    newLineChar = "%0d";
                }

                return texts.Split(new string[] { newLineChar }, StringSplitOptions.None);
            }
            catch (Exception ex)
            {
                // Returns null on failure, for example when texts is null and Contains throws.
                Console.WriteLine(ex);
                return null;
            }
        }



        // Helper method to handle paragraph array retrieval based on selection
        public string[] GetParagraphArray(object pastedRange)
        {
            string[] paragraphArray;
            
            // A null range selects the whole-document read, which keeps raw paragraph text. A
            // non-null range goes through normalization instead.
            if (pastedRange == null)
            {
                // Read directly from Word object to ensure sync
                paragraphArray = GetParaGraphArrayFromObject();
            }
            else
            {
                paragraphArray = GetParagraphArrayFromPastedRange(pastedRange);
            }

            return paragraphArray;
        }

        // Handles multi-paragraph text
        public string[] GetParagraphArrayFromPastedRange(object pastedRange)
        {
            try
            {
                if (IsWordApplication || IsOutlookApplication)
                {
                    // For Word, we can work directly with the Range object.
                    Microsoft.Office.Interop.Word.Range wordRange = pastedRange as Microsoft.Office.Interop.Word.Range;
                    // If the cast fails, control falls through to the PowerPoint check and ends
                    // with an empty array.
                    if (wordRange != null)
                    {
                        // This is the reliable method for Word.
                        return wordRange.Paragraphs
                                  .Cast<Microsoft.Office.Interop.Word.Paragraph>()
                                  .Select(p => NormalizeParagraphText(p.Range.Text))
                                  .Where(t => t != null)
                                  .ToArray();
                    }
                }

                if (IsPowerPointApplication)
                {
                    // PowerPoint selection shapes often arrive wrapped in a COM wrapper (System.__ComObject).
                    // Cast safely when possible and otherwise invoke the Text property dynamically.
                    string pastedText = string.Empty;
                    // TextRange2 comes from Office Core and the legacy TextRange from the
                    // PowerPoint interop, so both range kinds are accepted before trying late
                    // binding.
                    if (pastedRange is TextRange2 textRange2)
                    {
                        pastedText = textRange2.Text;
                    }
                    else if (pastedRange is Microsoft.Office.Interop.PowerPoint.TextRange legacyTextRange)
                    {
                        pastedText = legacyTextRange.Text;
                    }
                    else if (pastedRange != null)
                    {
                        try
                        {
                            // Late binding reads Text from any COM object exposing it. Any failure
                            // leaves the text empty.
                            dynamic dynamicRange = pastedRange;
                            pastedText = dynamicRange.Text;
                        }
                        catch
                        {
                            pastedText = string.Empty;
                        }
                    }

                    // Empty text still yields one entry: splitting "" on "%0d" gives [""], which
                    // normalizes to [""].
                    return GetParaGraphArray_CustomWay(pastedText).Select(NormalizeParagraphText).ToArray();
                }

                return Array.Empty<string>();
            }
            catch (Exception ex)
            {
                logger.Error($"GetParagraphArrayFromPastedRange failed: {ex}");
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Null or whitespace-only input becomes an empty string. Otherwise every carriage return
        /// and vertical tab is removed, wherever it sits, before the ends are trimmed. Example:
        /// "Hello\vworld\r" becomes "Helloworld", with no space inserted.
        /// </summary>
        private string NormalizeParagraphText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return text.Replace("\r", string.Empty).Replace("\v", string.Empty).Trim();
        }


        /// <summary>
        /// For PowerPoint this sums shapes across all slides rather than paragraphs, so the value
        /// is comparable only within one application. Any other editor object gives 0.
        /// </summary>
        public int GetCountOfParaGraphs()
        {
            int count = 0;
            var editorDoc = GetEditorObject();
            if (editorDoc is Document document)
            {
                count = document.Paragraphs.Count;
            }
            else if (editorDoc is Microsoft.Office.Interop.PowerPoint.Presentation pptPresentation)
            {
                count = pptPresentation.Slides.Cast<Microsoft.Office.Interop.PowerPoint.Slide>().Sum(slide => slide.Shapes.Count);
            }
            return count;
        }

        /// <summary>
        /// Empty or whitespace text never counts as a change and never touches the cache. Otherwise
        /// a value that differs from the cached one returns true and records the text under the key
        /// generated for the current editor object.
        /// </summary>
        public bool IsDocTextChanged_Update(string currentTextContent)
        {
            bool isChanged = false;
            

            bool isTextContentEmpty = string.IsNullOrWhiteSpace(currentTextContent);

            var cachedTextContent = HandleMultipleInstances.Get_TempEachDocumentTextDictionary();

            // Outlook email needs to be considered per Draft mail so making temp_Cache field dictionary

            if (!isTextContentEmpty && cachedTextContent != currentTextContent)
            {
                // Blocking on the async add ensures the cache holds the new text before true is
                // returned. Any exception from the add propagates, since this method has no catch.
                HandleMultipleInstances.AddTo_TempEachDocumentTextDictionary(HandleMultipleInstances.GenerateUniqueKey(GetEditorObject()), currentTextContent).GetAwaiter().GetResult();
                isChanged = true;
            }

            return isChanged;
        }

        /// <summary>
        /// This runs the same comparison as IsDocTextChanged_Update but never writes, so it keeps
        /// returning true until the update variant records the text. Any exception gives false.
        /// </summary>
        public bool IsDocTextChanged(string currentTextContent)
        {
            try
            {
                bool isChanged = false;

                bool isTextContentEmpty = string.IsNullOrWhiteSpace(currentTextContent);

                var cachedTextContent = HandleMultipleInstances.Get_TempEachDocumentTextDictionary();

                // Outlook email needs to be considered per Draft mail so making temp_Cache field dictionary

                if (!isTextContentEmpty && cachedTextContent != currentTextContent)
                {
                    isChanged = true;
                }

                return isChanged;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }

        }

        /// <summary>
        /// A stored number of 0 means none is recorded and always counts as changed. Example:
        /// stored 3 and current 3 gives false, while stored 0 gives true even when current is 0.
        /// </summary>
        public bool IsParaChanged(int currentParaNum)
        {
            if (ProofingRestAPI.tempCurrentParaNum == 0 || ProofingRestAPI.tempCurrentParaNum != currentParaNum)
            {
                return true;
            }
            return false;
        }
    }
}
