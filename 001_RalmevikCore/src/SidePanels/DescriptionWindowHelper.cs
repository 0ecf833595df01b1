using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;
using ReConstructedApiResponse = Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties.ReConstructedApiResponse;

namespace Ralmevik.Core.SidePanels
{
    /// <summary>
    /// Builds the parts of a finding's card in the side pane: the struck-through finding, the
    /// correction labels, the source, the card's colours and the action buttons. The labels of the
    /// buttons are the localized texts that DescriptionWindow's click handlers compare against.
    /// </summary>
    public class DescriptionWindowHelper
    {
        ApplicationManager appManager = ApplicationManager.GetInstance();

        /// <summary>
        /// The label of a suggestion, with whitespace that differs from the finding made visible.
        /// </summary>
        public string FormatCorrection(ReConstructedApiResponse response, string suggestion)
        {
            return WhitespaceDisplayFormatter.Format(suggestion, new[] { response.s }, response.t, AsciiSpaceSymbol, UnicodeSpaceSymbol);
        }

        /// <summary>
        /// The finding's text, with whitespace that the suggestions replace made visible.
        /// </summary>
        public string FormatSource(ReConstructedApiResponse response, string source)
        {
            return WhitespaceDisplayFormatter.Format(source, PelrilorSettingsUtils.GetStringArrayFromResponse(response.c), response.t, AsciiSpaceSymbol, UnicodeSpaceSymbol);
        }

        /// <summary>
        /// One space is "[space]", two "[double space]", more repeat "[space]", as the older side
        /// panel showed them.
        /// </summary>
        static string AsciiSpaceSymbol(int count) => count == 2 ? "[double space]" : string.Concat(Enumerable.Repeat("[space]", count));

        static string UnicodeSpaceSymbol(int codePoint) => $"[U+{codePoint:X4}]";

        /// <summary>
        /// Ignore All when the finding occurs more than once in the document, else Ignore; Add to
        /// My Style for an unknown word.
        /// </summary>
        public List<CanvasButtonItem> GetCanvasButtonsForResponse(ReConstructedApiResponse response, DescriptionWindow window)
        {
            var buttons = new List<CanvasButtonItem>();
            if (IsRepeated(response))
                buttons.Add(new CanvasButtonItem { Label = appManager.GetLanguageStringValue("clientDialog.ignoreAll") ?? "Ignore All", Tooltip = $"Ignore all occurrences of '{response.s}'" });
            else
                buttons.Add(new CanvasButtonItem { Label = appManager.GetLanguageStringValue("clientDialog.ignore") ?? "Ignore", Tooltip = $"Ignore '{response.s}'" });
            if (response.t == (int)EngineSuggestionType.Unknown)
                buttons.Add(new CanvasButtonItem { Label = appManager.GetLanguageStringValue("addDialog.title") ?? "Add to My Style", Tooltip = $"Add '{response.s}' to My Style" });
            return buttons;
        }

        /// <summary>
        /// What the card's buttons leave out: Ignore This when they offer Ignore All, Add to My
        /// Style when they don't offer it; About always.
        /// </summary>
        public List<MoreOptionItem> LoadMoreOptionsPopup(ReConstructedApiResponse response)
        {
            var items = new List<MoreOptionItem>();
            if (IsRepeated(response))
                items.Add(new MoreOptionItem { Label = appManager.GetLanguageStringValue("clientDialog.contextMenu.ignore") ?? "Ignore This", Tooltip = $"Ignore this occurrence of '{response.s}'" });
            if (response.t != (int)EngineSuggestionType.Unknown)
                items.Add(new MoreOptionItem { Label = appManager.GetLanguageStringValue("addDialog.title") ?? "Add to My Style", Tooltip = $"Add '{response.s}' to My Style" });
            items.Add(new MoreOptionItem { Label = appManager.GetLanguageStringValue("popupMenu.about") ?? "About", Tooltip = "About " + (appManager.GetLanguageStringValue("general.longSystemName") ?? "StyleGuard Pro") });
            return items;
        }

        /// <summary>
        /// True when the document's findings hold another one like this (same text, type, code and
        /// suggestions).
        /// </summary>
        static bool IsRepeated(ReConstructedApiResponse response)
        {
            return HandleMultipleInstances.GetGlobalApiResponseFromDictionary()
                .Count(r => r.s == response.s && r.t == response.t && r.b == response.b && r.c == response.c) > 1;
        }

        /// <summary>
        /// The finding's text; when corrections are shown it is struck through in red, in black.
        /// </summary>
        public TextBlock BuildStyledTextBlock(ReConstructedApiResponse response, string text, bool showCorrections)
        {
            var run = new Run(showCorrections ? FormatSource(response, text) : text);
            if (showCorrections)
                run.TextDecorations = new TextDecorationCollection { new TextDecoration(TextDecorationLocation.Strikethrough, new Pen(Brushes.Red, 1), 0, TextDecorationUnit.FontRecommended, TextDecorationUnit.FontRecommended) };
            return new TextBlock(run);
        }

        /// <summary>
        /// Copies a Run of BuildStyledTextBlock, the only inlines it builds.
        /// </summary>
        public Inline CloneInline(Inline inline)
        {
            var run = (Run)inline;
            return new Run(run.Text) { TextDecorations = run.TextDecorations };
        }

        /// <summary>
        /// Shows the finding's source beside its text.
        /// </summary>
        public void ApplySourceCanvas(ReConstructedApiResponse response, DescriptionWindow window, Grid sourceGrid, string correctionType)
        {
            sourceGrid.Children.Clear();
            string sourceName = GetSourceName(response, correctionType);
            if (!string.IsNullOrEmpty(sourceName))
                sourceGrid.Children.Add(new TextBlock { Text = sourceName, Foreground = Brushes.Gray, Margin = new Thickness(6, 0, 0, 0) });
        }

        /// <summary>
        /// The source's name, else Unknown for an unknown word, Personal Style Guide for the
        /// user's dictionary, Usage (80), Synonyms (85) or Plain Language (90) for the language
        /// services, else Primary Dictionary.
        /// </summary>
        string GetSourceName(ReConstructedApiResponse response, string correctionType)
        {
            string sourceName = string.Empty;
            if (!string.IsNullOrEmpty(response.n))
                sourceName = response.n;
            else if (response.t == (int)EngineSuggestionType.Unknown)
                sourceName = "Unknown";
            else if (response.o == (int)EngineSuggestionSource.UserDictionary)
                sourceName = "Personal Style Guide";
            else if (response.o == (int)EngineSuggestionSource.ML)
            {
                if (correctionType == "80")
                    sourceName = appManager.GetLanguageStringValue("clientDialog.sourceUsage") ?? "Usage";
                else if (correctionType == "85")
                    sourceName = appManager.GetLanguageStringValue("clientDialog.sourceSynonyms") ?? "Synonyms";
                else if (correctionType == "90")
                    sourceName = appManager.GetLanguageStringValue("clientDialog.sourcePL") ?? "Plain Language";
            }
            else
                sourceName = "Primary Dictionary";
            return sourceName.Length > 0 ? "Source: " + sourceName : sourceName;
        }

        /// <summary>
        /// A red border for a protection finding other than usage (80) and synonyms (85), an
        /// orange one for an unknown word, none otherwise.
        /// </summary>
        public void ApplyCardStyle(ReConstructedApiResponse response, Border cardBorder, string correctionType)
        {
            string border = "Transparent", background = "#E8F5FF";
            if (response.t == (int)EngineSuggestionType.Protection && correctionType != "85" && correctionType != "80")
            {
                border = "#FF0000";
                background = "#D7E6F9";
            }
            else if (response.t == (int)EngineSuggestionType.Unknown)
            {
                border = "Orange";
                background = "#D7E6F9";
            }
            var converter = new BrushConverter();
            cardBorder.BorderBrush = (Brush)converter.ConvertFromString(border);
            cardBorder.Background = (Brush)converter.ConvertFromString(background);
        }
    }
}
