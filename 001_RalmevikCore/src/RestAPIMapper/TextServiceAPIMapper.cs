/*
 * Builds the indented JSON request body for the text analysis service. It first picks a list of
 * numbered paragraph items: queued items win, then an Outlook branch, then a PowerPoint branch,
 * and otherwise the paragraph array from ApplicationManager. It then wraps them with licence,
 * user, platform, parent-app and extension metadata. The Outlook and PowerPoint helpers share one
 * numbering scheme with the fallback branch: a pasted block starts at its old paragraph number, a
 * single edited paragraph keeps its own number, and a full pass counts from 1. When the
 * token-based auth session is on, the user id and email are left null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using Word = Microsoft.Office.Interop.Word;
using log4net;
using System.Linq;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Entities.TextServiceAPIModels;
using Ralmevik.Core.Login.APIParameterProperties;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;

namespace Ralmevik.Core.RestAPIMapper
{
    internal class TextServiceAPIMapper
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(TextServiceAPIMapper));

        public static string BuildTextServiceJson(string texts, string dictionaryId, string licenseKey, string userId, string documentName, 
            int paraNum = -1, 
            int oldParaNum_PastedInto = 0,
            object? pastedRange = null, 
            List<PptParagraphInfo>? pastedParagraphs = null, 
            List<AnalyseApiTextInputParams>? queuedTextItems = null)
        {
            ApplicationManager applicationManager = ApplicationManager.GetInstance();
            List<AnalyseApiTextInputParams> textItems;

            // Queued items are used exactly as given, with no quote replacement and no
            // renumbering.
            if (queuedTextItems != null)
            {
                textItems = queuedTextItems;
            }
            else if (applicationManager.IsOutlookApplication)
            {
                textItems = BuildOutlookTextItems(applicationManager.GetDocument(null), texts, paraNum, oldParaNum_PastedInto, pastedRange);
            }
            else if (applicationManager.IsPowerPointApplication)
            {
                // Pasted PowerPoint paragraphs are numbered by their GlobalParagraphIndex rather
                // than by position, and a null paragraph text becomes empty before each "%22" is
                // turned into a double quote.
                if (pastedParagraphs != null && pastedParagraphs.Count > 0)
                {
                    textItems = pastedParagraphs.Select(p => new AnalyseApiTextInputParams
                    {
                        Id = p.GlobalParagraphIndex,
                        Text = Regex.Replace(p.ParagraphText ?? string.Empty, "%22", "\"")
                    }).ToList();
                }
                else
                {
                    textItems = BuildPowerPointTextItems(texts, paraNum, oldParaNum_PastedInto, pastedRange);
                }

                logger.Debug($"Sending {textItems.Count} PPT paragraphs to API");
            }
            else
            {
                string[] paragraphTexts = applicationManager.GetParagraphArray(pastedRange);
                // paraNum is 1-based, so paraNum 3 overwrites slot 2 with the caller's text; it
                // must lie between 1 and the array length. With a pasted range the array already
                // holds the pasted text, so nothing is overwritten.
                if (pastedRange is null && paraNum != -1)
                {
                    paragraphTexts[paraNum - 1] = texts;
                }
                textItems = new List<AnalyseApiTextInputParams>();
                // A pasted block is numbered consecutively from the paragraph it was pasted into.
                // For example, three pasted paragraphs at old paragraph 5 get Ids 5, 6 and 7 from
                // slots 0, 1 and 2.
                if (oldParaNum_PastedInto != 0)
                {
                    var index = oldParaNum_PastedInto;
                    int itemsIndex = 0;
                    while (index < oldParaNum_PastedInto + paragraphTexts.Length)
                    {
                        textItems.Add(new AnalyseApiTextInputParams
                        {
                            Id = index,
                            Text = Regex.Replace(paragraphTexts[itemsIndex], "%22", "\"")
                        });
                        index++;
                        itemsIndex++;
                    }
                }
                else if (paraNum == -1)
                {
                    for (int i = 0; i < paragraphTexts.Length; i++)
                    {
                        textItems.Add(new AnalyseApiTextInputParams()
                        {
                            Id = i + 1,
                            Text = Regex.Replace(paragraphTexts[i], "%22", "\"")
                        });
                    }
                }
                else
                {
                    // Reads slot paraNum - 1, which the step above has already replaced with the
                    // caller's text when there is no pasted range.
                    textItems.Add(new AnalyseApiTextInputParams()
                    {
                        Id = paraNum,
                        Text = Regex.Replace(paragraphTexts[paraNum - 1], "%22", "\"")
                    });
                }
            }

            // IsTokenBasedAuth is either true or null, never false, and UserId and Email are only
            // filled when the session is off. Email falls back to the logged-in user's address
            // when no address is configured in settings.
            TextServiceRequest textData = new TextServiceRequest
            {
                IsTokenBasedAuth = OfficeAuthSession.IsEnabled ? true : (bool?)null,
                System = new SystemInfo
                {
                    LicenseKey = licenseKey,
                    UserId = OfficeAuthSession.IsEnabled ? null : userId,
                    Email = OfficeAuthSession.IsEnabled ? null : PelrilorSettingsUtils.EmailAddress ?? PelrilorSettingsUtils.LoggedInUser?.EmailAddress,
                    DocumentName = documentName,
                    Platform = new PlatformInfo
                    {
                        Id = 1,
                        Name = WindowsInfoHelper.GetFullWindowsName(),
                        Version = Environment.OSVersion.Version.ToString() //OS Version
                    },
                    ParentApp = new ParentAppInfo
                    {
                        Id = applicationManager.GetParentAppId(),
                        Version = applicationManager.GetApplication().Version
                    },
                    Extension = new ExtensionInfo
                    {
                        Name = applicationManager.GetExtensionName(),
                        Version = applicationManager.GetExtensionVersion()
                    }
                },
                Service = new ServiceInfo
                {
                    DictionaryId = dictionaryId,
                    NoProgressFeedback = false,
                    ExcludeTagsContent = string.Empty,
                    Texts = textItems
                }
            };

            return JsonConvert.SerializeObject(textData, Newtonsoft.Json.Formatting.Indented);

        }

        /// <summary>
        /// Gathers Outlook paragraphs in one of three ways: from a pasted Word range, as a single
        /// edited paragraph, or from the whole body up to the first quoted paragraph.
        /// </summary>
        private static List<AnalyseApiTextInputParams> BuildOutlookTextItems(Document? document, string texts, int paraNum, int oldParaNum_PastedInto, object? pastedRange)
        {
            var textItems = new List<AnalyseApiTextInputParams>();

            if (pastedRange is Word.Range range)
            {
                // An old paragraph number of 0 means there is none, so numbering starts at 1.
                // Empty paragraphs are kept as placeholders so that later Ids stay in step with
                // their positions.
                int nextId = oldParaNum_PastedInto == 0 ? 1 : oldParaNum_PastedInto;
                foreach (Word.Paragraph paragraph in range.Paragraphs)
                {
                    AddOutlookParagraph(textItems, nextId, GetNormalizedWordRangeText(paragraph.Range), preserveEmptyParagraph: true);
                    nextId++;
                }

                return textItems;
            }

            // A single paragraph is sent as given only when it holds no CR or LF; otherwise the
            // whole body is re-read. Whitespace-only text is dropped here, so the list can come
            // back empty.
            if (paraNum != -1 && !ContainsLineBreak(texts))
            {
                AddOutlookParagraph(textItems, paraNum, texts);
                return textItems;
            }

            if (document == null)
            {
                return textItems;
            }

            int index = 1;
            // Stops at the first paragraph that OutlookBodyHelper reports as quoted, so it and
            // everything after it are left out. The check uses the raw range text, not the
            // normalized text.
            foreach (Word.Paragraph paragraph in document.Paragraphs)
            {
                if (OutlookBodyHelper.IsQuotedParagraph(paragraph.Range.Text))
                {
                    break;
                }

                AddOutlookParagraph(textItems, index, GetNormalizedWordRangeText(paragraph.Range), preserveEmptyParagraph: true);
                index++;
            }

            return textItems;
        }

        /// <summary>
        /// Same numbering rules as the fallback branch in BuildTextServiceJson, but a single
        /// paragraph takes the caller's text directly instead of reading the array.
        /// </summary>
        private static List<AnalyseApiTextInputParams> BuildPowerPointTextItems(string texts, int paraNum, int oldParaNum_PastedInto, object? pastedRange)
        {
            var textItems = new List<AnalyseApiTextInputParams>();
            // A null paragraph array is treated as empty, so the loops below simply add nothing.
            string[] paragraphTexts = ApplicationManager.GetInstance().GetParagraphArray(pastedRange) ?? Array.Empty<string>();

            if (oldParaNum_PastedInto != 0)
            {
                // Both loop conditions stop after paragraphTexts.Length items; Ids run from
                // oldParaNum_PastedInto upward.
                for (int nextId = oldParaNum_PastedInto, itemsIndex = 0; nextId < oldParaNum_PastedInto + paragraphTexts.Length && itemsIndex < paragraphTexts.Length; nextId++, itemsIndex++)
                {
                    textItems.Add(new AnalyseApiTextInputParams
                    {
                        Id = nextId,
                        Text = NormalizePowerPointText(paragraphTexts[itemsIndex])
                    });
                }

                return textItems;
            }

            if (paraNum != -1)
            {
                textItems.Add(new AnalyseApiTextInputParams
                {
                    Id = paraNum,
                    Text = NormalizePowerPointText(texts)
                });

                return textItems;
            }

            for (int i = 0; i < paragraphTexts.Length; i++)
            {
                textItems.Add(new AnalyseApiTextInputParams
                {
                    Id = i + 1,
                    Text = NormalizePowerPointText(paragraphTexts[i])
                });
            }

            return textItems;
        }

        /// <summary>
        /// Whitespace-only PowerPoint text becomes an empty string but is still added. Outlook
        /// instead swaps in a placeholder character.
        /// </summary>
        private static string NormalizePowerPointText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return Regex.Replace(text, "%22", "\"");
        }

        private static bool ContainsLineBreak(string text)
        {
            // Either CR or LF counts as a break; null or empty text counts as having none.
            return !string.IsNullOrEmpty(text) && text.IndexOfAny(new[] { '\r', '\n' }) >= 0;
        }

        /// <summary>
        /// Other code can read Word ranges through this method and get the same normalized text. A
        /// null range yields an empty string.
        /// </summary>
        internal static string GetNormalizedWordRangeText(Word.Range range)
        {
            if (range == null)
            {
                return string.Empty;
            }

            return WordTextOffsetMapper.ReadNormalized(range);
        }

        /// <summary>
        /// Null text is treated as empty. Whitespace-only text is either skipped or replaced by one
        /// placeholder character, so the paragraph still holds its Id in the list.
        /// </summary>
        private static void AddOutlookParagraph(List<AnalyseApiTextInputParams> textItems, int id, string? text, bool preserveEmptyParagraph = false)
        {
            string normalizedText = text ?? string.Empty;

            if (string.IsNullOrWhiteSpace(normalizedText))
            {
                if (!preserveEmptyParagraph)
                {
                    return;
                }

                normalizedText = CharacterUtils.GetPlaceHolderChar().ToString();
            }

            textItems.Add(new AnalyseApiTextInputParams
            {
                Id = id,
                Text = normalizedText
            });
        }
    }
}
