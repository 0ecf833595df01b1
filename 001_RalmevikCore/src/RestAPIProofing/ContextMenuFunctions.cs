/*
 * Builds the right-click menu entries for a proofing finding and carries out the menu's actions in
 * Word and PowerPoint: replacing the flagged text, ignoring it, adding it to the server
 * dictionary, and opening options, help, about and sign-out. Findings live in the shared registry
 * returned by HandleMultipleInstances.GetGlobalApiResponseFromDictionary(). They are matched to
 * the selection by paragraph number (occurance.e) and by range overlap. The static fields range,
 * ppRange, replacementText and responseItem carry state from menu building to the replace step:
 * the menu builders store the range and finding, and ReplaceText or ReplaceText_PPT read them once
 * replacementText has been assigned, which this class never does itself. Accept, ignore and
 * add-to-dictionary each clear underlines and drop the matching cards from the registry. Ignore
 * and add-to-dictionary then wait three seconds before returning.
 */
using log4net;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Word;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Ralmevik.Core.Login;
using Ralmevik.Core.Manager;
using Ralmevik.Core.OptionsForm;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.Resources;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Utils;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Document = Microsoft.Office.Interop.Word.Document;
using Hyperlink = Microsoft.Office.Interop.Word.Hyperlink;
using MessageBox = System.Windows.Forms.MessageBox;
using Options = Ralmevik.Core.OptionsForm.Options;
using Range = Microsoft.Office.Interop.Word.Range;
using Selection = Microsoft.Office.Interop.Word.Selection;
using Task = System.Threading.Tasks.Task;
using Window = System.Windows.Window;

namespace Ralmevik.Core.RestAPIProofing
{
    /// <summary>
    /// One instance serves one menu action. The static fields are shared across all instances,
    /// while isReplaced belongs to the instance.
    /// </summary>
    public class ContextMenuFunctions
    {
        /// <summary>
        /// Both managers are process-wide singletons fetched in the constructor. appManager also
        /// answers which host application is running, and several methods read that flag to choose
        /// between the Word and PowerPoint paths.
        /// </summary>
        private readonly ApplicationManager appManager;
        private readonly ApplicationManagerPpt appManagerPpt;
        private static readonly ILog logger = LogManager.GetLogger(typeof(ContextMenuFunctions));
        /// <summary>
        /// Static gate consulted before writing the "finding no longer matches" warnings in
        /// ReplaceText and ResolveWordIgnoreItem. ShouldLog decides for each finding whether the
        /// warning is written again.
        /// </summary>
        private static readonly FindingWarningGate staleCorrectionWarnings = new FindingWarningGate();

        /// <summary>
        /// Word range of the selection, captured when the menu is built. ReplaceText edits this
        /// range, then collapses and selects it.
        /// </summary>
        public static Range range;
        /// <summary>
        /// PowerPoint text range of the finding, taken from the card while the menu is built.
        /// ReplaceText_PPT reads it, then points it at the newly inserted characters.
        /// </summary>
        public static Microsoft.Office.Core.TextRange2 ppRange;
        /// <summary>
        /// Never assigned in this class. While it is null, both replace methods return without
        /// touching the document.
        /// </summary>
        public static string replacementText;
        /// <summary>
        /// The finding the menu and replace steps act on. It is set by the PowerPoint menu builder
        /// and by the Word ignore path. The resolvers fall back to it when no card matches the
        /// selection.
        /// </summary>
        public static ReConstructedApiResponse responseItem;

        /// <summary>
        /// Write-only through BuildVersion. It is read only when the About caption is composed.
        /// </summary>
        private static string buildVersion;

        private ProofingService proofingService;
        private WordWindowManager _wordWindowManager;

        public static string BuildVersion { set => buildVersion = value; }
        /// <summary>
        /// Set to true after a successful replacement, and both replace methods return early when
        /// it is true. Nothing here resets it, so each instance replaces text at most once.
        /// </summary>
        public bool isReplaced { get; set; }

        /// <summary>
        /// Win32 lookup of a top-level window by class name. It returns IntPtr.Zero when no window
        /// matches, and GetOfficeWindowHandle relies on that value meaning "no owner".
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public ContextMenuFunctions()
        {
            appManager = ApplicationManager.GetInstance();
            appManagerPpt = ApplicationManagerPpt.GetInstance();
        }

        /// <summary>
        /// Appends ribbon context-menu XML for the current finding to contextMenuMenuXML and
        /// returns the same builder. buttonXML is used as a format string with five arguments:
        /// button index, id prefix, separator, escaped suggestion and escaped label. PowerPoint is
        /// handed off to its own builder. In Word nothing is added unless the selected text
        /// contains the finding's text s, and on an exception the method returns null.
        /// </summary>
        public StringBuilder ShowSuggestionsInContextMenu(StringBuilder contextMenuMenuXML, string buttonXML, char separator)
        {
            if (appManager.IsPowerPointApplication)
            {
                return ShowSuggestionsInContextMenu_PPT(contextMenuMenuXML, buttonXML, separator);
            }

            try
            {
                Selection selection = appManager.GetDocument().Application.Selection;
                // Both sides are trimmed, so leading or trailing spaces in the selection or in s
                // do not prevent a match. responseItem is not set here and must already hold the
                // finding.
                if (responseItem != null && selection.Text.Trim().Contains(responseItem.s.Trim()))
                {
                    // Stored in the static field so that ReplaceText later edits exactly the span
                    // the user right-clicked.
                    range = selection.Range;

                    // Button indices start at 1 and increase by one for each suggestion appended,
                    // across the hyperlink loop as well.
                    int count = 1;

                    // Suggestions are listed when t is not 5. When t is 6 they are listed only if
                    // b is non-empty, not "0", and ends in "85".
                    if ((responseItem.t == (int)EngineSuggestionType.Protection && !string.IsNullOrEmpty(responseItem.b) && responseItem.b != "0" && responseItem.b.EndsWith("85")) || responseItem.t != (int)Enums.ErrorType.UnknownWord)
                    {
                        // The raw suggestion field c is split into separate suggestions by the
                        // settings helper. An empty result adds no buttons.
                        var suggestions = PelrilorSettingsUtils.GetStringArrayFromResponse(responseItem.c);
                        // When the selection contains a link, each label shows the whole selection
                        // text with the finding replaced, rather than the correction alone.
                        if (selection.Hyperlinks.Count > 0)
                        {
                            foreach (Hyperlink link in selection.Hyperlinks)
                            {
                                // The selection text is split around the escaped finding text.
                                // Example: selection "see teh link" with s "teh" gives "see " and
                                // " link", so the label becomes "see " + formatted correction + "
                                // link". Buttons are added only when exactly two parts result,
                                // which means s occurs exactly once.
                                string[] selectionParts = Regex.Split(selection.Range.Text, Regex.Escape(responseItem.s));
                                var linkRange = link.Range;
                                if (selectionParts.Count() == 2)
                                {
                                    foreach (string suggestion in suggestions)
                                    {
                                        string btnlabel = selectionParts[0] + new DescriptionWindowHelper().FormatCorrection(responseItem, suggestion) + selectionParts[1];
                                        // SecurityElement.Escape replaces &, <, >, " and ' with
                                        // XML entities, so a suggestion or label cannot break the
                                        // attribute it is placed in.
                                        contextMenuMenuXML.AppendFormat(buttonXML, count, "styleguardeMenuItem", separator, SecurityElement.Escape(suggestion), SecurityElement.Escape(btnlabel));
                                        count++;
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (string suggestion in suggestions)
                            {
                                string btnlabel = new DescriptionWindowHelper().FormatCorrection(responseItem, suggestion);
                                contextMenuMenuXML.AppendFormat(buttonXML, count, "styleguardeMenuItem", separator, SecurityElement.Escape(suggestion), SecurityElement.Escape(btnlabel));
                                count++;
                            }
                        }
                    }
                    // i holds the finding's description. When it is present, a disabled button
                    // showing it is added below the suggestions.
                    if (!string.IsNullOrEmpty(responseItem.i))
                    {
                        string btnlabel = "";
                        StringBuilder strBuilder = appManager.ParseHTML_PTags(responseItem.i, ". ");
                        // The first alternative matches a tag or "&nbsp;". The second matches a
                        // period that is not directly preceded by another period.
                        string pattern = "(<[^>]+>|&nbsp;)|(?<!\\.)\\.";
                        // The evaluator returns every match unchanged except "&nbsp;", which
                        // becomes a space. Runs of two or more whitespace characters are then
                        // collapsed to one.
                        btnlabel = Regex.Replace(Regex.Replace(strBuilder.ToString(), pattern, m => m.Value == "&nbsp;" ? " " : m.Value), "\\s{2,}", " ");
                        // The emptiness check is made on the parsed text, not on the cleaned
                        // label, so a description made only of tags still yields a button.
                        if (!string.IsNullOrEmpty(strBuilder.ToString()))
                        {
                            // Labels longer than 40 characters are cut to their first 37
                            // characters plus "...", which gives 40 characters in all. They are
                            // then placed in a split button with a "see more" entry. Example: a
                            // 55-character description shows characters 0 to 36 followed by "...".
                            if (btnlabel.Length > 40)
                            {
                                // buttonXML is overwritten with a template that has only the {0}
                                // label slot. The callbacks it names (GetButtonImages,
                                // GetButtonLabel, OnSeeMoreClick) are resolved by the ribbon by
                                // name.
                                buttonXML = @"<splitButton id=""descSplitButton"">
                                        <button id=""nonClickableButton"" label=""{0}"" enabled=""false""/>
                                        <menu id=""seemore"">
                                        <button id=""seeMoreButton"" tag=""SeeMore"" getImage=""GetButtonImages"" getLabel=""GetButtonLabel"" enabled=""true"" onAction=""OnSeeMoreClick"" />
                                        </menu>
                                      </splitButton>";
                                contextMenuMenuXML.AppendFormat(buttonXML, SecurityElement.Escape(btnlabel.Substring(0, 37) + "..."));
                            }
                            else
                            {
                                buttonXML = @"<button id=""nonClickableButton"" label=""{0}"" enabled=""false""/>";
                                contextMenuMenuXML.AppendFormat(buttonXML, SecurityElement.Escape(btnlabel));
                            }
                        }
                    }
                }
                // Returned even when nothing was appended, for example when there is no finding or
                // the selection does not contain s.
                return contextMenuMenuXML;
            }
            catch (Exception e)
            {
                // The log entry is labelled "Class.Method()" through reflection on the current
                // method.
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                return null;
            }
        }

        /// <summary>
        /// PowerPoint version of the menu builder. It picks the finding from the selection itself,
        /// makes it the shared responseItem and ppRange, and then appends the same suggestion and
        /// description buttons. Labels here are never composed with surrounding link text.
        /// </summary>
        private StringBuilder ShowSuggestionsInContextMenu_PPT(StringBuilder contextMenuMenuXML, string buttonXML, char separator)
        {
            try
            {
                var presentation = appManagerPpt.GetPresentation();
                if (presentation == null)
                {
                    // No open presentation, or a selection that is not text, leaves the menu
                    // unchanged rather than returning null.
                    return contextMenuMenuXML;
                }

                var selection = presentation.Application?.ActiveWindow?.Selection;
                if (selection == null || selection.Type != PpSelectionType.ppSelectionText)
                {
                    return contextMenuMenuXML;
                }

                // Each TaskPane window renders its own card, so the context
                // menu must build from the card whose editor range the
                // current selection is inside.
                var item = ResolveCurrentPptItem(selection);
                if (item == null)
                {
                    return contextMenuMenuXML;
                }

                // Overwrites the shared finding, so a later ReplaceText_PPT or ignore acts on the
                // card under this selection.
                responseItem = item;

                // If the chosen card has no editor range, ppRange keeps whatever range an earlier
                // menu build stored.
                if (item.PPRange != null)
                {
                    ppRange = item.PPRange;
                }

                int count = 1;

                // Same listing rule as in the Word builder. The ending is tested by taking the
                // last two characters of b.
                if ((item.t == (int)EngineSuggestionType.Protection && item.b != "" && item.b != "0" && item.b.Substring(item.b.Length - 2) == "85") || item.t != (int)Enums.ErrorType.UnknownWord)
                {
                    var suggestions = PelrilorSettingsUtils.GetStringArrayFromResponse(item.c);
                    foreach (string suggestion in suggestions)
                    {
                        string btnlabel = new DescriptionWindowHelper().FormatCorrection(item, suggestion);
                        contextMenuMenuXML.AppendFormat(buttonXML, count, "styleguardeMenuItem", separator, SecurityElement.Escape(suggestion), SecurityElement.Escape(btnlabel));
                        count++;
                    }
                }

                // The description button is built exactly as in the Word path, including the
                // 40-character limit and the truncation to 37 characters plus "...".
                if (!string.IsNullOrEmpty(item.i))
                {
                    var strBuilder = appManager.ParseHTML_PTags(item.i, ". ");
                    string pattern = "(<[^>]+>|&nbsp;)|(?<!\\.)\\.";
                    string btnlabel = Regex.Replace(Regex.Replace(strBuilder.ToString(), pattern, m => m.Value == "&nbsp;" ? " " : m.Value), "\\s{2,}", " ");
                    if (!string.IsNullOrEmpty(strBuilder.ToString()))
                    {
                        if (btnlabel.Length > 40)
                        {
                            buttonXML = @"<splitButton id=""descSplitButton"">
                                        <button id=""nonClickableButton"" label=""{0}"" enabled=""false""/>
                                        <menu id=""seemore"">
                                        <button id=""seeMoreButton"" tag=""SeeMore"" getImage=""GetButtonImages"" getLabel=""GetButtonLabel"" enabled=""true"" onAction=""OnSeeMoreClick"" />
                                        </menu>
                                      </splitButton>";
                            contextMenuMenuXML.AppendFormat(buttonXML, SecurityElement.Escape(btnlabel.Substring(0, 37) + "..."));
                        }
                        else
                        {
                            buttonXML = @"<button id=""nonClickableButton"" label=""{0}"" enabled=""false""/>";
                            contextMenuMenuXML.AppendFormat(buttonXML, SecurityElement.Escape(btnlabel));
                        }
                    }
                }

                return contextMenuMenuXML;
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                // Unlike the Word builder, a failure returns the builder as it stood, so the menu
                // can still open with whatever was appended before the error.
                return contextMenuMenuXML;
            }
        }

        /// <summary>
        /// Finds the registry finding under a Word selection. It first narrows the selection to a
        /// target word and a copy of its range, called duplicateRange, then matches on paragraph
        /// number and range overlap. When the word sits in a hyperlink, the found finding's
        /// WordRange may be widened in place so that it spans the linked text. Returns null when
        /// nothing matches or an error occurs.
        /// </summary>
        public ReConstructedApiResponse FindUnderlinedWord(Selection selection)
        {
            try
            {
                ReConstructedApiResponse? itemResponse = null;
                Document doc = appManager.GetDocument();
                string targetText = string.Empty;
                string hyperlinkTitle = string.Empty;
                Range selectionRange;
                Range hyperlinkRange = null;

                // duplicateRange starts out as the selection's range and is narrowed below. Each
                // registry lookup compares its Start against the findings' ranges.
                var duplicateRange = selection.Range;

                // If the selection has underline and the presence of hyper link in the range of text
                if (selection != null && !selection.Words[1].Text.Trim().Equals(string.Empty))
                {
                    if (selection.Hyperlinks.Count > 0)
                    {
                        foreach (Hyperlink hyperlink in selection.Hyperlinks)
                        {
                            hyperlinkRange = hyperlink.Range;
                            hyperlinkTitle = hyperlink.TextToDisplay;
                            // A selection strictly inside a link is matched to the link word that
                            // contains it. End - 1 drops the word's last character. Example: a
                            // word occupying positions 10 to 14 with a trailing space gives
                            // duplicateRange 10 to 13.
                            if (selection.Range.Start > hyperlinkRange.Start && selection.Range.End < hyperlinkRange.End)
                            {
                                foreach (Range word in hyperlinkRange.Words)
                                {
                                    if (selection.Range.Start >= word.Start && selection.Range.End <= word.End)
                                    {
                                        targetText = word.Text.Trim();
                                        duplicateRange.SetRange(word.Start, (word.End - 1));
                                        break;
                                    }
                                }
                            }
                            else if (selection.Range.Start == hyperlinkRange.Start && selection.Range.End == hyperlinkRange.End)
                            {
                                targetText = selection.Text;
                            }
                        }
                    }
                    else
                    {
                        // Without links the target is the first selected word, again without its
                        // final character, so a trailing space is not part of the compared range.
                        targetText = selection.Words[1].Text;
                        duplicateRange.Start = selection.Words[1].Start;
                        duplicateRange.End = selection.Words[1].End - 1;
                    }
                }

                selectionRange = selection.Range;
                // Registry items record their paragraph number in occurance.e, and every lookup
                // below filters on it.
                int paraNumber = appManager.GetParagraphNumberFromSelection(selectionRange);

                // A selection of a single space can only belong to a finding whose text contains a
                // space. The finding's range must start at or before the character just before the
                // selection end and must not end before that end.
                if (selection.Text == " ")
                {
                    itemResponse = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Where(i => i.occurance.e == paraNumber && i.s.Contains(" ") && ((i.WordRange.Start <= (selection.Range.End - 1)) && !(i.WordRange.End < selection.Range.End))).FirstOrDefault();
                }
                else if (!targetText.Any(char.IsLetter))
                {
                    itemResponse = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Where(i => i.occurance.e == paraNumber && ((i.WordRange.Start - 1 <= duplicateRange.Start) && !(i.WordRange.End < duplicateRange.Start))).FirstOrDefault();

                    if (itemResponse == null)
                    {
                        itemResponse = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Where(i => i.occurance.e == paraNumber && ((i.WordRange.Start <= duplicateRange.Start) && !(i.WordRange.End < duplicateRange.Start))).FirstOrDefault();
                    }
                }
                else
                {
                    // Lettered targets must appear inside the finding's text, compared after
                    // trailing whitespace is trimmed. The finding's range must also cover
                    // duplicateRange.Start. The first match in registry order wins.
                    itemResponse = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Where(i => i.occurance.e == paraNumber && i.s.Contains(targetText.TrimEnd()) && ((i.WordRange.Start <= duplicateRange.Start) && !(i.WordRange.End < duplicateRange.Start))).FirstOrDefault();
                    // hyperlinkTitle comes from the last link visited in the loop above. Splitting
                    // it on spaces gives its first and last words for the widening checks.
                    string[] targetTitleSplitBySpace = hyperlinkTitle.Split(' ');

                    //Find Word to add to dictionary
                    if (hyperlinkRange != null)
                    {
                        // The finding contains the link title's first word but is not the whole
                        // title, so its range is widened. If the finding begins with a different
                        // word, it keeps its start and ends at the later of the link end and its
                        // own end. Example: finding 100 to 108 with the link ending at 112 becomes
                        // 100 to 112.
                        if (itemResponse != null && itemResponse.s != hyperlinkTitle && itemResponse.s.Contains(targetTitleSplitBySpace[0]))
                        {
                            int start = 0;
                            int end = 0;
                            var findingFirstWord = itemResponse.s.Split(' ')[0];
                            if (findingFirstWord != targetTitleSplitBySpace[0])
                            {
                                start = itemResponse.WordRange.Start;
                                end = hyperlinkRange.End > itemResponse.WordRange.End ? hyperlinkRange.End : itemResponse.WordRange.End;
                            }
                            else
                            {
                                // When the first words agree, the start is set to the start of the
                                // range returned by Next() minus the length of s, and the end
                                // stays where it was.
                                start = itemResponse.WordRange.Next().Start - itemResponse.s.Length;
                                end = itemResponse.WordRange.End;
                            }

                            // SetRange changes the WordRange object held by the registry item
                            // itself, so later lookups and ReplaceText see the widened span.
                            itemResponse.WordRange.SetRange(start, end);
                        }
                        else if (itemResponse != null && itemResponse.s != hyperlinkTitle && itemResponse.s.Contains(targetTitleSplitBySpace[targetTitleSplitBySpace.Count() - 1]))
                        {
                            if (hyperlinkRange.End == itemResponse.WordRange.End || (hyperlinkRange.End - 1) == itemResponse.WordRange.End)
                            {
                                int start = itemResponse.WordRange.Start;
                                int end = hyperlinkRange.End != itemResponse.WordRange.End ? itemResponse.WordRange.End - 1 : itemResponse.WordRange.End;
                                itemResponse.WordRange.SetRange(start, end);
                            }
                            else
                            {
                                int start = duplicateRange.Start;
                                int end = itemResponse.WordRange.End;
                                itemResponse.WordRange.SetRange(start, end);
                            }
                        }
                    }
                }
                return itemResponse;
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                return null;
            }
        }

        /// <summary>
        /// PowerPoint counterpart of FindUnderlinedWord. Links are taken from the selection's slide
        /// and matched to selected words by their display text, ignoring case, because there are no
        /// link ranges to compare. Matching uses the character offsets of TextRange2. Widening
        /// assigns a new range object to the item's PPRange instead of moving the existing one.
        /// </summary>
        public ReConstructedApiResponse FindUnderlinedWord_Ppt(Microsoft.Office.Interop.PowerPoint.Selection selection)
        {
            try
            {
                ReConstructedApiResponse? itemResponse = null;
                var app = appManager.GetEditorObject();
                string targetText = string.Empty;
                Microsoft.Office.Core.TextRange2 duplicateRange;

                string hyperlinkTitle = string.Empty;
                // Defaults to the whole selected text range until a link word or the first word
                // narrows it.
                duplicateRange = selection.TextRange2;

                // If the selection has underline and the presence of hyper link in the range of text
                if (selection != null && !selection.TextRange2.get_Words(1).Text.Trim().Equals(string.Empty))
                {
                    var slide = appManagerPpt.GetSlideFromSelection(selection);
                    if (slide != null && slide.Hyperlinks.Count > 0)
                    {
                        foreach (Microsoft.Office.Interop.PowerPoint.Hyperlink hyperlink in slide.Hyperlinks)
                        {
                            // Each word of the selection is compared with the current link's
                            // display text after trimming. The break only leaves this inner loop,
                            // so a later link that also matches a word overwrites the result.
                            foreach (Microsoft.Office.Core.TextRange2 word in selection.TextRange2.get_Words(-1))
                            {
                                if (word.Text.Trim().Equals(hyperlink.TextToDisplay, StringComparison.OrdinalIgnoreCase))
                                {
                                    hyperlinkTitle = hyperlink.TextToDisplay;
                                    targetText = word.Text.Trim();
                                    // The new range runs from the word's start to start + length -
                                    // 1. Example: a word starting at 5 with length 4, such as "teh
                                    // ", gives GetNewRange(5, 8).
                                    duplicateRange = appManagerPpt.GetNewRange(word.Start, word.Start + word.Length - 1);
                                    break;
                                }
                            }
                        }
                    }
                    // A slide whose links match no word of the selection is read as one without links.
                    if (string.IsNullOrEmpty(targetText))
                    {
                        targetText = selection.TextRange2.get_Words(1).Text;
                        duplicateRange = appManagerPpt.GetNewRange(selection.TextRange2.get_Words(1).Start, selection.TextRange2.get_Words(1).Start + selection.TextRange2.get_Words(1).Length - 1);
                    }
                }


                // Paragraph number for the occurance.e filter, taken from the selected text range.
                int paraNumber = appManagerPpt.GetParagraphNumberFromSelection_PPT(selection.TextRange2);

                if (selection.TextRange2.Text == " ")
                {
                    // Same rule as the Word single-space case. A finding's end is computed as
                    // PPRange.Start + PPRange.Length.
                    itemResponse = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Where(i => i.occurance.e == paraNumber && i.s.Contains(" ") && ((i.PPRange.Start <= (selection.TextRange2.Start + selection.TextRange2.Length - 1)) && !(i.PPRange.Start + i.PPRange.Length < selection.TextRange2.Start + selection.TextRange2.Length))).FirstOrDefault();
                }
                else
                {
                    // Unlike the Word version, there is no separate branch for targets without
                    // letters. Every non-space selection is matched by text containment and range
                    // overlap.
                    itemResponse = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Where(i => i.occurance.e == paraNumber && i.s.Contains(targetText.TrimEnd()) && ((i.PPRange.Start <= duplicateRange.Start) && !(i.PPRange.Start + i.PPRange.Length < duplicateRange.Start))).FirstOrDefault();

                    string[] targetTitleSplitBySpace = hyperlinkTitle.Split(' ');
                    //Find Word to add to dictionary
                    if (!string.IsNullOrEmpty(hyperlinkTitle))
                    {
                        if (itemResponse != null && itemResponse.s != hyperlinkTitle && itemResponse.s.Contains(targetTitleSplitBySpace[0]))
                        {
                            int start = 0;
                            int end = 0;
                            var responsePPRange = itemResponse.PPRange;
                            if (itemResponse.s.Split(' ')[0] != targetTitleSplitBySpace[0])
                            {
                                start = responsePPRange.Start;
                                // If the first words differ, the end becomes the larger of start +
                                // title length and start + range length. Example: start 30, title
                                // length 12 and range length 8 give end 42.
                                end = responsePPRange.Start + hyperlinkTitle.Length > responsePPRange.Start + responsePPRange.Length ? responsePPRange.Start + hyperlinkTitle.Length : responsePPRange.Start + responsePPRange.Length;
                            }
                            else
                            {
                                // If the first words agree, the start moves back by the number of
                                // leading whitespace characters in s. Example: s "  teh" moves the
                                // start back by 2.
                                start = responsePPRange.Start - (itemResponse.s.Length - itemResponse.s.TrimStart().Length);
                                end = responsePPRange.Start + responsePPRange.Length;
                            }

                            itemResponse.PPRange = appManagerPpt.GetNewRange(start, end);

                        }
                        else if (itemResponse != null && itemResponse.s != hyperlinkTitle && itemResponse.s.Contains(targetTitleSplitBySpace[targetTitleSplitBySpace.Count() - 1]))
                        {
                            var responsePPRange = itemResponse.PPRange;
                            // The title ends with s, either as it stands or without its final
                            // character. The end is pulled back by one unless the title and s have
                            // the same length. Otherwise the range is stretched back to
                            // duplicateRange.Start.
                            if (hyperlinkTitle.EndsWith(itemResponse.s) || hyperlinkTitle.Substring(0, hyperlinkTitle.Length - 1).EndsWith(itemResponse.s))
                            {
                                int start = responsePPRange.Start;
                                int end = hyperlinkTitle.Length != itemResponse.s.Length ? responsePPRange.Start + responsePPRange.Length - 1 : responsePPRange.Start + responsePPRange.Length;
                                itemResponse.PPRange = appManagerPpt.GetNewRange(start, end);
                            }
                            else
                            {
                                int start = duplicateRange.Start;
                                int end = itemResponse.PPRange.Start + itemResponse.PPRange.Length;
                                itemResponse.PPRange = appManagerPpt.GetNewRange(start, end);
                            }
                        }
                    }
                }
                return itemResponse;
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                return null;
            }
        }

        /// <summary>
        /// Returns true at the first word whose underline is anything but none. A mixed underline
        /// reports a value other than none, so it also counts as underlined.
        /// </summary>
        private bool IsUnderlined(Range range)
        {
            foreach (Range word in range.Words)
            {
                if (word.Font.Underline != WdUnderline.wdUnderlineNone)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts the suggestion in Word. It checks that the stored range still holds the finding,
        /// then opens one undo scope in which it removes the card, clears the underline and writes
        /// replacementText. Afterwards it collapses the range to its end and selects it, and sets
        /// isReplaced. Errors are logged, and isReplaced stays false on failure.
        /// </summary>
        public void ReplaceText()
        {
            try
            {
                // As for PowerPoint, there is nothing to do without a suggestion, and a second
                // replacement on the same instance is refused.
                if (replacementText == null || isReplaced)
                {
                    return;
                }

                // The stored range must still lie on the current card's text. Otherwise the card is
                // stale and the document is left alone.
                if (!WordEditorSelection.MatchesFinding(responseItem?.WordRange, responseItem?.s, range))
                {
                    // The warning is written only when the gate allows it for this finding. The
                    // replacement is skipped either way.
                    if (staleCorrectionWarnings.ShouldLog(responseItem))
                    {
                        logger.Warn("Skipped replacement because the finding no longer matches its editor range.");
                    }
                    return;
                }

                // The card, its underline and the edit form one undo step.
                using (new WordUndoScope(range.Document, "StyleGuard replace"))
                {
                    // As for PowerPoint, a failure dropping the card is only logged and the
                    // replacement goes ahead.
                    try
                    {
                        appManager.RemoveItemFromGlobalListAndBookmarks(responseItem);
                    }
                    catch (Exception ex)
                    {
                        // Failures from the registry or bookmark removal are only logged. The edit
                        // still runs inside the same undo scope.
                        logger.Error(ex);
                    }

                    // The underline is cleared before the edit, so the new text does not take it.
                    range.Font.Underline = WdUnderline.wdUnderlineNone;
                    // Setting Text over a whole link's display text would drop the link.
                    Hyperlink link = range.Hyperlinks.Cast<Hyperlink>().FirstOrDefault(x => x.Range.Start == range.Start && x.Range.End == range.End);
                    if (link != null)
                    {
                        link.TextToDisplay = replacementText;
                    }
                    else
                    {
                        range.Text = replacementText;
                    }
                }

                // The caret is left after the new text.
                object direction = WdCollapseDirection.wdCollapseEnd;
                // Collapsing happens after the undo scope has closed, so only the card removal,
                // the underline change and the text edit form the undo step.
                range.Collapse(ref direction);
                range.Select();

                // Set only when every step above succeeded. An exception jumps to the catch and
                // leaves the flag unchanged.
                isReplaced = true;
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
            }
        }

        /// <summary>
        /// Accepts the suggestion in PowerPoint. It captures formatting, link data and offsets,
        /// removes the accepted cards, shifts later cards' offsets by the length change, replaces
        /// the text, and restores formatting and the link. collapseToEnd leaves a caret after the
        /// new text instead of selecting it. The finally block runs on every exit, early returns
        /// included, and refreshes the task pane when it shows this suggestion.
        /// </summary>
        public void ReplaceText_PPT(bool collapseToEnd = false)
        {
            try
            {
                // None of these early returns sets isReplaced. Each of them still passes through
                // the finally block.
                if (replacementText == null)
                {
                    return;
                }

                var presentation = appManagerPpt.GetPresentation();
                if (presentation == null || ppRange == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(ppRange.Text))
                {
                    return;
                }

                if (isReplaced)
                {
                    return;
                }

                var selection = presentation.Application.ActiveWindow.Selection;

                // Offsets are copied out before editing, because ppRange is replaced later.
                // shapeLocalEnd is exclusive: a range at 10 with length 6 has its end at 16.
                int shapeLocalStart = ppRange.Start;
                int shapeLocalEnd = ppRange.Start + ppRange.Length;
                int textToReplaceLength = ppRange.Length;

                // The replaced text's formatting is captured now and reapplied to the new
                // characters once they are inserted.
                PptFontState textState = PptFontState.Capture(ppRange);

                // The finding's paragraph is preferred. The global index derived from the
                // selection is used only when there is no finding or occurrence.
                int paraNum = responseItem?.occurance?.e ?? appManagerPpt.GetGlobalParagraphIndexFromSelection_PPT(selection);
                // Use the active editor range's owning shape first.
                var shape = appManagerPpt.GetShapeFromTextRange(ppRange)
                            ?? appManagerPpt.GetCurrentShapeFromSelection(selection)
                            ?? appManagerPpt.GetParagraphByGlobalIndex(paraNum)?.Shape;

                // 1. Capture formatting from cards in this shape
                var relatedItems = Ralmevik.Core.Utils.HandleMultipleInstances
                    .GetGlobalApiResponseFromDictionary()
                    .Where(i => i.occurance.e == paraNum && i.PPRange != null)
                    .Select(i => new { Start = i.PPRange.Start, Length = i.PPRange.Length, State = PptFontState.Capture(i.PPRange) })
                    .ToList();

                // Link details are read before the old text is deleted, so they can be reapplied
                // to the new characters afterwards. fontColor stays -1 when there is no link or
                // the read fails.
                var hyperlink = appManagerPpt.GetHyperlinkOnRange(shape, shapeLocalStart, textToReplaceLength);

                string? link = null;
                string? subAddress = null;
                string? screenTip = null;
                int fontColor = -1;

                if (hyperlink != null)
                {
                    try
                    {
                        link = hyperlink.Address;
                        subAddress = hyperlink.SubAddress;
                        screenTip = hyperlink.ScreenTip;
                        fontColor = appManagerPpt.GetRangeFontColorRgb(shape, shapeLocalStart, textToReplaceLength);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }
                }

                // 2. Remove the accepted item and clear its underline
                try
                {
                    // Only cards whose length matches the replaced span, whose s occurs in the
                    // replaced text and whose range covers it are removed, so overlapping cards of
                    // other lengths and the same word elsewhere in the shape survive.
                    var itemsToRemove = Ralmevik.Core.Utils.HandleMultipleInstances
                        .GetGlobalApiResponseFromDictionary()
                        .Where(i => i.occurance.e == paraNum
                                    && i.PPRange != null
                                    && ppRange.Text.Contains(i.s)
                                    && textToReplaceLength == i.s.Length
                                    && ((i.PPRange.Start <= shapeLocalStart)
                                        && !(i.PPRange.Start + i.PPRange.Length < shapeLocalEnd)))
                        .ToList();

                    // The underline is cleared and the range selected only when the replaced text
                    // equals s exactly. The local selection is re-read because Select changes it.
                    // Every matched card is removed from the registry under the presentation's
                    // key.
                    foreach (var item in itemsToRemove)
                    {
                        if (ppRange.Text == item.s)
                        {
                            item.PPRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoNoUnderline;
                            item.PPRange.Select();
                            selection = presentation.Application.ActiveWindow.Selection;
                        }
                        HandleMultipleInstances.RemoveFromGlobalApiResponseDictionary(
                            HandleMultipleInstances.GenerateUniqueKey(presentation),
                            item);
                    }
                }
                catch (System.Exception ex)
                {
                    // Failures while removing cards go to the console error stream, and the
                    // replacement continues.
                    System.Console.Error.WriteLine(ex.Message);
                }

                // Change in text length caused by the replacement. Example: replacing "colour" (6
                // characters) with "color" (5) gives -1.
                int delta = replacementText.Length - textToReplaceLength;

                // Defer only zones owned by the same editor paragraph
                int paragraphLocalEnd = responseItem?.EndOfRange ?? int.MaxValue;
                // Cards in the same paragraph whose offset p is at or past the finding's
                // EndOfRange are shifted by delta, so their stored offsets follow the text. With
                // no finding the limit is int.MaxValue and nothing moves. Example: p 40 with delta
                // -1 becomes 39.
                foreach (var other

                     in Ralmevik.Core.Utils.HandleMultipleInstances
                         .GetGlobalApiResponseFromDictionary()
                         .Where(i => i.occurance.e == paraNum && i.occurance.p >= paragraphLocalEnd)
                         .ToList())
                {
                    other.occurance.p += delta;
                    other.EndOfRange += delta;
                }

                // 3. Replace text
                ppRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoNoUnderline;
                // The new text is inserted after the old and then the old characters are deleted,
                // so the new text ends up starting at shapeLocalStart. Example: "colour" at 10
                // gains "color" at 16, and deleting 6 characters from 10 moves "color" back to 10.
                ppRange.InsertAfter(replacementText);
                if (shape != null)
                {
                    shape.TextFrame2?.TextRange?.get_Characters(shapeLocalStart, textToReplaceLength)?.Delete();
                }

                // ppRange now refers to the inserted characters, or to null when no shape was
                // resolved.
                ppRange = shape != null ? shape.TextFrame2?.TextRange?.get_Characters(shapeLocalStart, replacementText.Length) : null;

                textState.RestoreTo(ppRange);

                // 4. Restore formatting on other cards in this shape
                foreach (var item in relatedItems)
                {
                    // Overlap uses half-open spans. Cards entirely after the edit move by delta,
                    // cards before it keep their start, and overlapping cards get no restored
                    // formatting. Example: a card at 30 with the edit ending at 16 and delta -1 is
                    // restored at 29.
                    int otherEnd = item.Start + item.Length;
                    bool overlaps = item.Start < shapeLocalEnd && otherEnd > shapeLocalStart;

                    if (!overlaps)
                    {
                        int newStart = item.Start >= shapeLocalEnd ? item.Start + delta : item.Start;

                        var newRange = shape != null ? shape.TextFrame2?.TextRange?.get_Characters(newStart, item.Length) : null;

                        item.State.RestoreTo(newRange);
                    }
                }

                // Re-apply hyperlink
                if (hyperlink != null)
                {
                    // The saved address, sub-address, screen tip and colour are applied to the new
                    // characters only.
                    appManagerPpt.ApplyHyperlinkToRange(shape, shapeLocalStart, replacementText.Length, link, subAddress, screenTip, fontColor);
                }

                try
                {
                    // The replaced range may refer to a temporary browser-zoom
                    // object; collapse selection through the live source shape.
                    if (collapseToEnd)
                    {
                        var liveShape = appManagerPpt.GetShapeFromTextRange(ppRange) ?? shape;
                        // The position just past the new text. A zero-length Characters range
                        // there places the caret without selecting anything.
                        int endOfReplaced = ppRange.Start + ppRange.Length;
                        if (liveShape != null)
                        {
                            liveShape.TextFrame.TextRange.Characters(endOfReplaced, 0).Select();
                        }
                        else
                        {
                            ppRange.Select();
                        }
                    }
                    else
                    {
                        ppRange.Select();
                    }
                }
                catch (System.Exception selEx)
                {
                    // A failed selection is logged at info level, and the replacement still counts
                    // as done.
                    logger.Info("Selecting replaced PPT range failed. " + selEx.Message);
                }

                // Reached only when no exception escaped the steps above.
                isReplaced = true;
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
            }
            finally
            {
                // Refresh the TaskPane so it stops showing the accepted card.
                if (ApplicationManager.currentSelectedItemInDescPane?.c == replacementText)
                {
                    // Raised only when the suggestion text c of the finding shown in the pane
                    // equals replacementText.
                    RibbonEventManager.RaiseRefreshCustomTaskPaneEvent(null);
                }
            }
        }

        /// <summary>
        /// Returns the finding card whose PowerPoint editor range contains
        /// the current selection, so every TaskPane window acts on its own
        /// displayed card. Falls back to <see cref="responseItem"/> when no
        /// single card matches (multi-cell selections or pre-layout state).
        /// </summary>
        private ReConstructedApiResponse ResolveCurrentPptItem(Microsoft.Office.Interop.PowerPoint.Selection selection)
        {
            try
            {
                if (selection != null && selection.Type == PpSelectionType.ppSelectionText)
                {
                    var selectedRange = selection.TextRange2;
                    if (selectedRange != null)
                    {
                        int selStart = selectedRange.Start;
                        // selEnd is exclusive. Example: a selection starting at 12 with length 2
                        // ends at 14.
                        int selEnd = selectedRange.Start + selectedRange.Length;

                        int selShapeId = -1;
                        // If the shape id cannot be read it stays -1, and then only a card
                        // recorded with shape id -1 could match.
                        try { selShapeId = selection.ShapeRange[1].Id; } catch { }
                        // Shape ids are unique only within a slide.
                        int selSlideIndex = appManagerPpt.GetSlideFromSelection(selection)?.SlideIndex ?? -1;
                        // The card must belong to the same shape and slide, start at or before the
                        // selection and reach at least selEnd. Example: a card at 10 with length 5
                        // (end 15) matches the selection 12 to 14 but not 12 to 17.
                        var item = HandleMultipleInstances
                            .GetGlobalApiResponseFromDictionary()
                            .FirstOrDefault(i => i.PPRange != null
                                && i.ShapeId == selShapeId && i.SlideIndex == selSlideIndex
                                && i.PPRange.Start <= selStart
                                && !(i.PPRange.Start + i.PPRange.Length < selEnd));
                        if (item != null)
                        {
                            return item;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and falls through to the shared finding rather than
                // returning null.
                logger.Warn("ResolveCurrentPptItem failed; falling back to the current card.", ex);
            }

            return responseItem;
        }

        /// <summary>
        /// Resolves the Word dictionary instance which actually owns the
        /// current editor range. The card-built shared range can point at the
        /// same visible text while belonging to an older timer document; that
        /// older range cannot be collapsed, deleted, or selected again.
        /// </summary>
        private ReConstructedApiResponse ResolveWordIgnoreItem(
            Document document,
            Selection selection,
            ReConstructedApiResponse cardFinding)
        {
            var registry = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();
            // Candidates in order of priority: the card passed in, then the first registry item
            // whose range covers the selection, then the shared finding.
            var resolved = cardFinding ?? registry.FirstOrDefault(i => i?.WordRange != null
                && i.WordRange.Start <= selection.Start
                && !(i.WordRange.End < selection.End))
                ?? responseItem;

            // Null is returned when the candidate has no range or is no longer in the registry, so
            // callers ignore nothing.
            if (resolved?.WordRange == null || !registry.Contains(resolved))
            {
                return null;
            }

            // The candidate is rejected when its range belongs to a different Document object, or
            // when its text no longer equals s by ordinal comparison.
            if (!ReferenceEquals(resolved.WordRange.Document, document)
                || !string.Equals(resolved.WordRange.Text, resolved.s, StringComparison.Ordinal))
            {
                if (staleCorrectionWarnings.ShouldLog(resolved))
                {
                    logger.Warn("Skipped Ignore because the finding no longer matches its editor range.");
                }
                return null;
            }

            return resolved;
        }

        /// <summary>
        /// Ignores Words which the user does not want the api to check again
        /// </summary>
        /// <param name="tag">tag to determine IgnoreSame Or IgnoreWarning</param>
        public async void IgnoreWords(string tag, bool isWarning = false, ReConstructedApiResponse cardFinding = null)
        {
            try
            {
                if (appManager.IsPowerPointApplication)
                {
                    // PowerPoint path
                    var editorObject = appManager.GetEditorObject();
                    if (editorObject is Presentation presentation)
                    {
                        // Determine the finding for the currently selected
                        // shape — each TaskPane window renders its own card,
                        // so always prefer this window's own selection over
                        // the shared/stale responseItem.
                        var selection = presentation.Application.ActiveWindow.Selection;
                        var item = ResolveCurrentPptItem(selection);
                        // The key is the card's range text with trailing whitespace trimmed, or
                        // its s when there is no range text. Cards are then matched on s being
                        // equal to that key.
                        string targetText = item?.PPRange?.Text?.TrimEnd() ?? item?.s;

                        // Find ALL items to remove BEFORE we start changing selection.
                        // Selection.Unselect() fires OnEditorObjectActivated which may
                        // rebuild the dictionary — we must complete our removal first.
                        string? key = targetText ?? item?.s;
                        // Every card in the registry with that text is collected, not only the one
                        // under the selection.
                        var itemsToRemove = HandleMultipleInstances.GetGlobalApiResponseFromDictionary()
                            .Where(i => i.s == key)
                            .ToList();

                        // Remove underline from each card's actual range.
                        foreach (var spellItem in itemsToRemove)
                        {
                            // Only underlines that the add-in itself applied are cleared. Other
                            // underlining in the range is left alone.
                            if (spellItem.PPRange != null && appManager.IsAlreadyUnderlinedByStyleGuard(spellItem.PPRange))
                            {
                                spellItem.PPRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoNoUnderline;
                            }
                            // Recorded as ignored, so later results leave it out.
                            await HandleMultipleInstances.AddToGlobalIgnoredWordsDictionary(
                                HandleMultipleInstances.GenerateUniqueKey(presentation),
                                spellItem);
                            // Each card is recorded as ignored before it is removed, and each call
                            // is awaited in turn.
                            await HandleMultipleInstances.RemoveFromGlobalApiResponseDictionary(
                                HandleMultipleInstances.GenerateUniqueKey(presentation),
                                spellItem);
                        }

                        // Clear the current editor selection and remain in that editor.
                        if (selection.Type == PpSelectionType.ppSelectionText)
                        {
                            presentation.Application.ActiveWindow.Selection.Unselect();
                        }

                        // Wait a bit for the document to update and the OnEditorObjectActivated listener to fire and stabilize.
                        await Task.Delay(TimeSpan.FromSeconds(3));
                    }
                }
                else
                {
                    var document = appManager.GetDocument();
                    // In Word the finding must still be live in this document. When it is not, the
                    // method returns without changing the document or the registry.
                    var resolvedResponse = ResolveWordIgnoreItem(
                        document,
                        appManager.GetDocument().Application.Selection,
                        cardFinding);
                    if (resolvedResponse == null)
                    {
                        return;
                    }
                    // Updates the shared finding so that later menu actions see the one that was
                    // ignored.
                    responseItem = resolvedResponse;

                    var itemsToRemove = HandleMultipleInstances.GetGlobalApiResponseFromDictionary()
                        .Where(i => i.s == resolvedResponse.s)
                        .ToList();

                    foreach (var item in itemsToRemove)
                    {
                        // Unlike the PowerPoint path, the underline is cleared without checking
                        // who applied it.
                        item.WordRange.Font.Underline = WdUnderline.wdUnderlineNone;
                        await HandleMultipleInstances.AddToGlobalIgnoredWordsDictionary(
                            HandleMultipleInstances.GenerateUniqueKey(appManager.GetEditorObject()),
                            item);
                        await HandleMultipleInstances.RemoveFromGlobalApiResponseDictionary(
                            HandleMultipleInstances.GenerateUniqueKey(appManager.GetEditorObject()),
                            item);
                    }

                    // Add a delay before action required cards appear again so the deletion has time to be updated
                    await Task.Delay(TimeSpan.FromSeconds(3));
                }
            }
            catch (TaskCanceledException ex)
            {
                // Both service-failure handlers call the settings helper so it can react to the
                // failed request.
                logger.Error("HTTP request timed out.", ex);
                PelrilorSettingsUtils.HandleServiceRequestFailure();
            }
            catch (HttpRequestException e)
            {
                PelrilorSettingsUtils.HandleServiceRequestFailure();
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                System.Console.WriteLine("HttpRequestException: " + e.Message);
            }
        }

        /// <summary>
        /// Used to add the item selected by the user in a session to Ignore
        /// </summary>
        /// <returns></returns>
        public async Task AddToDictionary()
        {
            try
            {
                // The profile id is appended to the endpoint path for both hosts.
                string profileId = ProofingRestAPI.ProfileId;
                var application = appManager.GetApplication();

                if (appManager.IsPowerPointApplication && appManager.GetEditorObject() is Presentation presentation)
                {
                    // PowerPoint path
                    var selection = presentation.Application.ActiveWindow.Selection;
                    var item = ResolveCurrentPptItem(selection);
                    string targetText = item?.PPRange?.Text?.TrimEnd() ?? item?.s;

                    // An empty target sends nothing and removes nothing.
                    if (string.IsNullOrEmpty(targetText))
                    {
                        return;
                    }

                    // A fresh client per call with a 10-second timeout. A timeout arrives as
                    // TaskCanceledException and is handled by the first catch.
                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.Timeout = TimeSpan.FromSeconds(10);
                        // Address built as server address + "api/suggestEntry/" + profile id,
                        // followed by the suffix from the parameter mapper.
                        string baseUrl = PelrilorSettingsUtils.GetDefaultServerAddress() + "api/suggestEntry/" + profileId;
                        HttpRequestMessage requestMessage;

                        // Always use the PPT-specific add API format.
                        string dictionaryUrl = ApiParametersMapper.MappingAddTiDictionaryAPIParams(appManager, application);
                        var content = ApiParametersMapper.MappingAddToDictionary_ToBeAddedItem_PPT(targetText);
                        requestMessage = new HttpRequestMessage(HttpMethod.Post, baseUrl + dictionaryUrl);
                        requestMessage.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json");

                        await HttpLoggingUtils.LogPostRequestAsync(logger, "AddToDictionary", requestMessage);

                        // The awaits resume on the caller's (UI) thread, since the code after them
                        // touches Office objects.
                        HttpResponseMessage response = await OfficeAuthSession.SendProtectedAsync(requestMessage, httpClient);
                        await HttpLoggingUtils.ReadAndLogPostResponseAsync(logger, "AddToDictionary", requestMessage, response);

                        // requestMessage is cleared before the client is disposed at the end of
                        // the using block.
                        requestMessage = null;
                    }

                    // Remove underline from matching items and drop them from the registry.
                    string token = item?.s ?? targetText;
                    // Here the card's s is used as the key first and the trimmed range text only
                    // as a fallback, the reverse of IgnoreWords.
                    var itemsToRemove = HandleMultipleInstances.GetGlobalApiResponseFromDictionary()
                        .Where(spellItem => spellItem.s == token)
                        .ToList();

                    foreach (var spellItem in itemsToRemove)
                    {
                        if (spellItem.PPRange != null && appManager.IsAlreadyUnderlinedByStyleGuard(spellItem.PPRange))
                        {
                            spellItem.PPRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoNoUnderline;
                        }
                        await HandleMultipleInstances.RemoveFromGlobalApiResponseDictionary(
                            HandleMultipleInstances.GenerateUniqueKey(presentation),
                            spellItem);
                    }

                    // Clear editor selection and keep the correction editor
                    // active after completing the Ignore request.
                    if (selection.Type == PpSelectionType.ppSelectionText)
                    {
                        presentation.Application.ActiveWindow.Selection.Unselect();
                    }

                    // Wait a bit for the document to update and stabilize.
                    await Task.Delay(TimeSpan.FromSeconds(3));
                }
                else
                {
                    // The Word request body is built from the selection as it stands before the
                    // request.
                    var selectionRange = appManager.GetDocument().Application.Selection.Range;

                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.Timeout = TimeSpan.FromSeconds(10);
                        string baseUrl = PelrilorSettingsUtils.GetDefaultServerAddress() + "api/suggestEntry/" + profileId;
                        HttpRequestMessage requestMessage;

                        string dictionaryUrl = ApiParametersMapper.MappingAddTiDictionaryAPIParams(appManager, application);

                        var content = ApiParametersMapper.MappingAddToDictionary_ToBeAddedItem(selectionRange, appManager);
                        requestMessage = new HttpRequestMessage(HttpMethod.Post, baseUrl + dictionaryUrl);
                        requestMessage.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/json");

                        await HttpLoggingUtils.LogPostRequestAsync(logger, "AddToDictionary", requestMessage);

                        HttpResponseMessage responseMessage = await OfficeAuthSession.SendProtectedAsync(requestMessage, httpClient);
                        await HttpLoggingUtils.ReadAndLogPostResponseAsync(logger, "AddToDictionary", requestMessage, responseMessage);

                        requestMessage = null;
                    }

                    // Re-read the current selection after the request
                    selectionRange = appManager.GetDocument().Application.Selection.Range;
                    // If no card covers the selection, response is null, nothing is removed and
                    // the selection is still collapsed.
                    var response = HandleMultipleInstances.GetGlobalApiResponseFromDictionary()
                        .Where(i => i.WordRange.Start <= selectionRange.Start && !(i.WordRange.End < selectionRange.End))
                        .FirstOrDefault();

                    // With no covering card the condition is false for every item, so the list is
                    // empty.
                    var itemsToRemove = HandleMultipleInstances.GetGlobalApiResponseFromDictionary()
                        .Where(i => response != null && i.s == response.s)
                        .ToList();

                    foreach (var item in itemsToRemove)
                    {
                        item.WordRange.Font.Underline = WdUnderline.wdUnderlineNone;
                        await HandleMultipleInstances.RemoveFromGlobalApiResponseDictionary(
                            HandleMultipleInstances.GenerateUniqueKey(appManager.GetEditorObject()),
                            item);
                    }

                    // After removing the underline, collapse the selection to prevent 'existing selection appear' 
                    object direction = WdCollapseDirection.wdCollapseEnd;
                    // The freshly read range is collapsed to its end and selected.
                    selectionRange.Collapse(ref direction);
                    selectionRange.Select();

                    // Add a delay before action required cards appear again so the deletion has time to be updated
                    await Task.Delay(TimeSpan.FromSeconds(3));
                }
            }
            catch (TaskCanceledException ex)
            {
                logger.Error("HTTP request timed out.", ex);
                PelrilorSettingsUtils.HandleServiceRequestFailure();
            }
            catch (HttpRequestException e)
            {
                PelrilorSettingsUtils.HandleServiceRequestFailure();
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
                System.Console.WriteLine("HttpRequestException: " + e.Message);
            }
        }

        /// <summary>
        /// Removes one card matching the current selection from the registry. In Word it is the
        /// first card whose range covers the selection. In PowerPoint the card must have the
        /// selected text as s, the shape number as occurance.e, and the selection's offset within
        /// the shape text as occurance.p. Example: shape text starting at 1 and selection starting
        /// at 11 need p = 10.
        /// </summary>
        private void RemoveItemFromGlobalResponseList()
        {
            ReConstructedApiResponse? itemResponse = null;
            if (!appManager.IsPowerPointApplication)
            {
                var document = appManager.GetDocument();
                var selectionRange = document.Application.Selection.Range;
                itemResponse = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Where(x => x.WordRange.Start <= selectionRange.Start && !(x.WordRange.End < selectionRange.End)).FirstOrDefault();
            }
            else
            {
                var presentation = appManagerPpt.GetPresentation();
                var selection = presentation.Application.ActiveWindow.Selection;

                int shapeNum = appManagerPpt.GetParagraphNumberFromSelection_PPT(selection.TextRange2);
                var currentParaStartRange = appManagerPpt.GetShapeByZOrderPosition(shapeNum).TextFrame2.TextRange.Start;
                itemResponse = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().Where(i => i.s == selection.TextRange2.Text && i.occurance.e == shapeNum && i.occurance.p == (selection.TextRange2.Start - currentParaStartRange)).FirstOrDefault();
            }
            // The removal is keyed by the editor object's unique key. It is called even when no
            // card matched.
            HandleMultipleInstances.RemoveFromGlobalApiResponseDictionary(HandleMultipleInstances.GenerateUniqueKey(appManager.GetEditorObject()), itemResponse);
        }

        /// <summary>
        /// Opens the server base address with the shell's default handler. Failures are logged.
        /// </summary>
        internal void OpenStyleGuardManager()
        {
            string uri = PelrilorSettingsUtils.GetBaseServerAddress();

            try
            {
                // since the URL could be non http(s) based, we set useshellexecute to true
                Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
            }
        }

        internal void OpenHelp()
        {
            // Either of the two mode flags selects the first address, and otherwise the second is
            // used.
            string uri = (appManager.IsStyleGuardMode || appManager.IsStyleGuardDevMode) ? "https://support-portal.example/support/" : "https://help-center.example/faq/";

            try
            {
                // since the URL could be non http(s) based, we set useshellexecute to true
                Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
            }
            catch (Exception e)
            {
                logger.Error(MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + MethodBase.GetCurrentMethod().Name + "()", e);
            }
        }

        /// <summary>
        /// Shows the options control in a modal WPF window of 400 by 300 that stays on top and
        /// cannot be resized. The Office frame window becomes its owner when it can be found, and
        /// the call returns only after the dialog closes.
        /// </summary>
        public void OpenOptionsForm()
        {
            // Destroy any existing selection to avoid underline issues
            appManager.ClearSelection();

            var content = new OptionsForm.Options();

            // The title falls back to "Options" when the language lookup returns null.
            var dialog = new System.Windows.Window
            {
                Title = appManager.GetLanguageStringValue("sidebarExtension.proofingOptionsMenu") ?? "Options",
                Content = content,
                Width = 400,
                Height = 300,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true
            };

            // Make the Office window the owner of the WPF dialog
            IntPtr hwnd = GetOfficeWindowHandle();
            if (hwnd != IntPtr.Zero)
            {
                var wpfHelper = new System.Windows.Interop.WindowInteropHelper(dialog);
                // The owner must be set before ShowDialog. With a zero handle the dialog opens
                // without an owner.
                wpfHelper.Owner = hwnd;
            }

            // The window manager is kept in a field, so it stays referenced for as long as this
            // instance lives.
            _wordWindowManager = new WordWindowManager(dialog, hwnd);
            dialog.Icon = DescriptionWindow.ConvertBitmapToImageSource(Ralmevik.Core.Resources.ImageResource.sg_16_white_bg);

            dialog.ShowDialog();
        }

        /// <summary>
        /// Gets the handle of the Office application window.
        /// </summary>
        /// <returns> Window Handle Safely </returns>
        public IntPtr GetOfficeWindowHandle()
        {
            IntPtr officeWindowHandle = IntPtr.Zero;

            try
            {
                var applicationManager = ApplicationManager.GetInstance();

                if (applicationManager.IsWordApplication)
                {
                    officeWindowHandle = FindWindow("OpusApp", null);
                }
                else if (applicationManager.IsPowerPointApplication)
                {
                    officeWindowHandle = FindWindow("PPTFrameClass", null);
                }
                else if (applicationManager.IsOutlookApplication)
                {
                    officeWindowHandle = FindWindow("rctrl_renwnd32", null);
                }
            }
            catch (Exception e)
            {
                logger.Error(string.Format("GetOfficeWindowHandle failed: {0}", e));
            }

            return officeWindowHandle;
        }

        internal void OpenAboutForm()
        {
            string message = appManager.GetLanguageStringValue("aboutDialog.copyright");
            if (message == null)
            {
                message = StringResource.STYLEGUARD_ABOUT_INFORMATION;
            }

            // Caption is the long system name, or the short one when the lookup is null, followed
            // by " Version: " and buildVersion. A build version that was never set leaves the
            // caption ending in "Version: ".
            string caption = (appManager.GetLanguageStringValue("general.longSystemName")
                              ?? appManager.GetShortSystemName()) + " Version: " + buildVersion;

            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Signs the user out when either the token session holds an access token or all four
        /// stored user fields are set. A failed remote logout is logged and the local sign-out
        /// still runs. async void, so callers cannot await it.
        /// </summary>
        internal async void Signout()
        {
            if ((OfficeAuthSession.IsEnabled && OfficeAuthSession.HasAccessToken)
                || ((PelrilorSettingsUtils.UserId != null
                     && PelrilorSettingsUtils.EmailAddress != null
                     && PelrilorSettingsUtils.FirstName != null
                     && PelrilorSettingsUtils.LastName != null)))
            {
                if (OfficeAuthSession.IsEnabled)
                {
                    try
                    {
                        await OfficeAuthSession.LogoutAsync();
                    }
                    catch (Exception e)
                    {
                        logger.Error("Office token logout failed; continuing with local sign-out.", e);
                    }
                }

                // The reset touches the ribbon, the task panes and document underlines, so it runs
                // through the UI-thread invoker. Login details are cleared first, then the
                // proofing timer is stopped, the panes closed, the ribbon refreshed and the
                // underlines removed.
                UIThreadInvoker.RunOnUIThread(() =>
                {
                    appManager.ClearPelrilorLoginDetails();
                    PelrilorSettingsUtils.Set_IsUserLoggedIn();
                    ProofingService.IsProofingTimerRunning = false;
                    Ribbon.isRibbonBtn_EnabledBasedOnLogin = false;
                    Ribbon.IsDescPaneEnabled = false;
                    Ribbon.IsAddinEnabled = true;
                    ProofingService.StopTimer();
                    Ribbon.CloseAllTaskPaneFunction();
                    Ribbon.InvalidateRibbon();
                    appManager.RemoveAllUnderlinesFromCurrentDoc();
                });
            }
        }
    }
}
