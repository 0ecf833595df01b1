/*
 * Wraps the PowerPoint interop object model for the add-in. It finds the active presentation, its
 * shapes and their paragraphs, and turns paragraph or character positions into TextRange2 objects.
 * It also underlines ranges for response items and moves the selection between response cards.
 * GetAllParagraphs numbers every text paragraph from 1 across slides in slide order and shapes in
 * reading order. That GlobalParagraphIndex is what response items' occurance.e is compared with
 * when sorting, locating and navigating. One lazily created instance holds the ApplicationManager,
 * and navigation and batch underlining also read or write static state in ContextMenuFunctions and
 * Ribbon.
 */
using log4net;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Cursor = System.Windows.Forms.Cursor;
using HorizontalAlignment = Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Shapes = Microsoft.Office.Interop.PowerPoint.Shapes;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.Utils;
using System.Text;
using System.Collections;
using System.Windows.Controls;
using Ralmevik.Core.Entities;
using Ralmevik.Core.SidePanels;

namespace Ralmevik.Core.Manager
{
    /// <summary>
    /// PowerPoint-side counterpart used through GetInstance; every lookup starts again from
    /// GetPresentation, so no slide, shape or paragraph data is cached between calls.
    /// </summary>
    public class ApplicationManagerPpt
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ApplicationManagerPpt));
        /// <summary>
        /// ApplicationManager singleton, captured once in the constructor; it supplies the host
        /// Application object, the editor object, and the underline checks used when marking and
        /// navigating.
        /// </summary>
        private ApplicationManager appManager;
        /// <summary>
        /// Backing field for GetInstance; null until the first call creates it.
        /// </summary>
        private static ApplicationManagerPpt instance;

        /// <summary>
        /// Any instance, including the one from GetInstance, shares the same ApplicationManager
        /// singleton.
        /// </summary>
        public ApplicationManagerPpt()
        {
            appManager = ApplicationManager.GetInstance();
        }

        /// <summary>
        /// Creates the instance on first use and returns the same object afterwards; the null check
        /// and assignment have no locking around them.
        /// </summary>
        public static ApplicationManagerPpt GetInstance()
        {
            if (instance == null)
            {
                instance = new ApplicationManagerPpt();
            }

            return instance;
        }

        /// <summary>
        /// Returns the host's ActivePresentation or null; reading ActivePresentation with no
        /// presentation open throws, and that is logged here instead of reaching callers, so every
        /// caller below checks for null.
        /// </summary>
        public Presentation GetPresentation()
        {
            try
            {
                // The application is typed dynamic, so ActivePresentation is resolved at run time
                // and converted to Presentation on return.
                dynamic app = appManager.GetApplication();
                return app.ActivePresentation;               
            }
            catch (Exception ex)
            {
                logger.Error("Powerpoint presentation object error!", ex);
            }
            return null;
        }

        /// <summary>
        /// This function will give the paragraph number in which the selection is present
        /// Based on the paragraph index within the shape whose paragraph contains the selection start or end
        ///
        /// </summary>
        /// <param name="selectionRange">Selection range</param>
        /// <returns>Paragraph number (-1 if error occurs)</returns>
        public int GetParagraphNumberFromSelection_PPT(TextRange2 selectionRange)
        {
            // Return -1 if selection is null
            if (selectionRange == null)
            {
                return -1;
            }

            Presentation presentation = GetPresentation();
            // Return -1 if presentation object is null
            if (presentation == null)
            {
                return -1;
            }

            // The selection's offsets count within its own shape (the text range's frame's parent),
            // so only that shape is searched; shape ids repeat across slides.
            Shape selectionShape = selectionRange.Parent.Parent as Shape;

            // Iterate through all slides
            foreach (Slide slide in presentation.Slides)
            {
                // Iterate through all shapes in the slide
                foreach (Shape shape in slide.Shapes)
                {
                    // Process only shapes with text frames
                    if (shape.HasTextFrame != MsoTriState.msoTrue ||
                        shape.TextFrame2.HasText != MsoTriState.msoTrue)
                    {
                        continue;
                    }
                    // Skips every shape that is not the selection's own shape, matching both the
                    // shape Id and the owning slide's SlideID, because the same Id can appear on
                    // another slide.
                    if (selectionShape == null || shape.Id != selectionShape.Id || slide.SlideID != ((Slide)selectionShape.Parent).SlideID)
                    {
                        continue;
                    }

                    TextRange2 shapeRange = shape.TextFrame2.TextRange;
                    // Paragraphs[-1, -1] is the whole paragraph collection of the shape; its Count
                    // bounds the 1-based loop below.
                    int paraCountInShape = shapeRange.Paragraphs[-1, -1].Count;

                    // Iterate through paragraphs within the shape
                    for (int i = 1; i <= paraCountInShape; i++)
                    {
                        // A length of 1 is used here, unlike the -1 used elsewhere. Only paraCountInShape
                        // itself decides how many paragraphs are visited.
                        TextRange2 paraRange = shapeRange.Paragraphs[i, 1];
                        // End is Start + Length and both tests are inclusive, so a boundary
                        // position belongs to the earlier paragraph. Example: paragraph 1 at Start
                        // 1 with Length 6 gives end 7, and a selection starting at 7 returns 1
                        // before paragraph 2 (Start 7) is tested.
                        int paraStart = paraRange.Start;
                        int paraEnd = paraRange.Start + paraRange.Length;
                        int selectionStart = selectionRange.Start;
                        int selectionEnd = selectionRange.Start + selectionRange.Length;

                        // Check if selection start or end lies within this paragraph's bounds
                        if ((selectionStart >= paraStart && selectionStart <= paraEnd) ||
                            (selectionEnd >= paraStart && selectionEnd <= paraEnd))
                        {
                            return i;
                        }
                    }
                }
            }

            // Return -1 if no match found
            return -1;
        }
        /// <summary>
        /// Returns the total count of paragraphs in the entire presentation
        /// by iterating through all slides and all shapes containing text.
        /// </summary>
        /// <returns>Total paragraph count in the presentation</returns>
        public int GetPresentationParagraphCount()
        {
            Presentation presentation = GetPresentation();
            if (presentation == null)
            {
                return 0;
            }

            int totalParaCount = 0;

            // Iterate through all slides
            foreach (Slide slide in presentation.Slides)
            {
                // Iterate through all shapes in the slide
                foreach (Shape shape in slide.Shapes)
                {
                    // The try is per shape, so a shape whose text frame throws is logged and adds
                    // nothing, while the count still includes every other shape.
                    try
                    {
                        // Process only shapes with text frames
                        if (shape.HasTextFrame != MsoTriState.msoTrue ||
                            shape.TextFrame2.HasText != MsoTriState.msoTrue)
                        {
                            continue;
                        }

                        TextRange2 shapeRange = shape.TextFrame2.TextRange;
                        if (shapeRange != null)
                        {
                            int paraCountInShape = shapeRange.Paragraphs[-1, -1].Count;
                            totalParaCount += paraCountInShape;
                        }
                    }
                    catch (COMException comEx)
                    {
                        logger.Warn($"Error while counting paragraphs in shape '{shape.Name}'", comEx);
                        // Continue with other shapes
                    }
                    catch (Exception ex)
                    {
                        logger.Warn($"Unexpected error while counting paragraphs in shape '{shape.Name}'", ex);
                        // Continue with other shapes
                    }
                }
            }

            return totalParaCount;
        }


        /// <summary>
        /// Gets the current shape from the selection. Handles both shape selections and text selections within shapes.
        /// </summary>
        /// <param name="selection">The PowerPoint selection object</param>
        /// <returns>The current shape or null if not found</returns>
        public Shape GetCurrentShapeFromSelection(Selection selection)
        {
            if (selection == null)
            {
                return null;
            }

            // Handle shape selection
            if (selection.Type == PpSelectionType.ppSelectionShapes)
            {
                // For a multi-shape selection, only the first shape in the ShapeRange is returned.
                if (selection.ShapeRange.Count > 0)
                {
                    return selection.ShapeRange[1];
                }
            }
            // Handle text selection
            else if (selection.Type == PpSelectionType.ppSelectionText)
            {
                // Under the text selection branch, TextRange.Parent is the text frame, whose Parent
                // is the shape. When it is not a Shape, null is returned.
                Shape parentShape = selection.TextRange.Parent.Parent as Shape;
                if (parentShape != null)
                {
                    return parentShape;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the slide from the selection. Handles both shape and slide selections.
        /// </summary>
        /// <param name="selection">The PowerPoint selection object</param>
        /// <returns>The slide or null if not found</returns>
        public Slide GetSlideFromSelection(Selection selection)
        {
            if (selection == null)
            {
                return null;
            }

            // If we have a shape or text selection, get its shape's parent slide; ShapeRange
            // throws for a selection of slides or of nothing.
            if ((selection.Type == PpSelectionType.ppSelectionShapes || selection.Type == PpSelectionType.ppSelectionText)
                && selection.ShapeRange.Count > 0)
            {
                Shape selectedShape = selection.ShapeRange[1];
                return selectedShape.Parent;
            }
            // If we have a slide selection, return it directly
            else if (selection.SlideRange.Count > 0)
            {
                return selection.SlideRange[1];
            }

            return null;
        }

        /// <summary>
        /// Returns the Start of the text selection within its own text frame, or 1 when the
        /// selection is not text; it does not null-check the active window.
        /// </summary>
        public int GetPowerPointCursorPos()
        {
            dynamic app = appManager.GetApplication();
            Selection selection = app.ActiveWindow.Selection;
            int cursorPosition = 1;
            if (selection.Type == PpSelectionType.ppSelectionText)
            {
                cursorPosition = selection.TextRange2.Start;
            }

            return cursorPosition;
        }

        /// <summary>
        /// Builds the presentation text with one line per text-bearing shape, reading through the
        /// legacy TextFrame, and takes the presentation from ApplicationManager.GetEditorObject
        /// instead of GetPresentation.
        /// </summary>
        public string GetPPTextContent()
        {
            Presentation presentation = appManager.GetEditorObject(null) as Presentation;

            if (presentation != null)
            {
                StringBuilder allText = new StringBuilder();

                // Iterate through all slides
                foreach (Slide slide in presentation.Slides)
                {
                    // Iterate through all shapes in the slide
                    foreach (Shape shape in slide.Shapes)
                    {
                        // Check if the shape has a text frame and contains text
                        if (shape.HasTextFrame == MsoTriState.msoTrue &&
                            shape.TextFrame.HasText == MsoTriState.msoTrue)
                        {
                            // AppendLine adds a line break after each shape's text, so shape
                            // boundaries stay visible in the combined string.
                            allText.AppendLine(shape.TextFrame.TextRange.Text);
                        }
                    }
                }

                return allText.ToString();
            }
            else
            {
                Console.WriteLine("No presentation is currently open.");
                return string.Empty;
            }
        }

        /// <summary>
        /// ZOrderPosition counts within a single slide, so this returns the first shape with that
        /// position, scanning slides in order, and usually finds it on the first slide that has
        /// that many shapes.
        /// </summary>
        public Shape GetShapeByZOrderPosition(int zOrderPosition)
        {
            var presentation = GetPresentation();
            foreach (Slide slide in presentation.Slides)
            {
                foreach (Shape shape in slide.Shapes)
                {
                    // Shapes are compared in slide.Shapes order, which is also z-order; the first
                    // match ends the search.
                    if (shape.ZOrderPosition == zOrderPosition)
                    {
                        return shape;
                    }
                }
            }
            return null; // Not found
        }

        /// <summary>
        /// Maps a presentation-wide 1-based character position onto one shape's text by laying
        /// every non-empty text frame end to end in slide order and shape collection order (not
        /// reading order). Start and end are then made local to the shape that contains start,
        /// clamped to its length, and returned as a character range.
        /// </summary>
        public TextRange2 GetNewRange(int start, int end, int paraStart = -1)
        {
            try
            {
                Presentation presentation = GetPresentation();
                if (presentation == null)
                    return null;

                Shape targetShape = null;
                TextRange2 allRange = null;

                // Running total of the lengths of the text frames already passed; the current
                // shape's characters cover globalPosition + 1 up to globalPosition + Length.
                int globalPosition = 0;

                // Step 1: Find the shape and local range containing the target start position
                foreach (Slide slide in presentation.Slides)
                {
                    foreach (Shape shape in slide.Shapes)
                    {
                        try
                        {
                            if (shape.HasTextFrame != MsoTriState.msoTrue) continue;
                            if (shape.TextFrame2 == null) continue;

                            TextRange2 localRange = shape.TextFrame2.TextRange;
                            // Empty or unreadable frames are skipped before their length is added,
                            // so they take no space in the global numbering.
                            if (localRange == null || localRange.Length <= 0) continue;

                            int localGlobalStart = globalPosition + 1;
                            int localGlobalEnd = globalPosition + localRange.Length;

                            // Example: shape A has 10 characters and shape B has 20. A covers
                            // 1..10, so start 15 misses and globalPosition becomes 10. B covers
                            // 11..30, so start 15 and end 18 become local 5 and 8.
                            if (start >= localGlobalStart && start <= localGlobalEnd)
                            {
                                // Found the right shape and local TextRange
                                targetShape = shape;
                                allRange = localRange;

                                // Adjust only the global start to local start
                                start = start - globalPosition;
                                end = end - globalPosition;
                                // This break leaves only the shape loop; the check after it ends
                                // the slide loop too.
                                break;
                            }

                            globalPosition += localRange.Length;
                        }
                        catch { }
                    }
                    // Ends the slide scan once a shape is found, so globalPosition is not advanced
                    // past the matching shape.
                    if (targetShape != null) break;
                }

                if (targetShape == null || allRange == null)
                    return null;

                // Step 2: Ensure valid bounds in local TextRange
                start = Math.Max(1, start);
                // The clamps keep 1 <= start <= end <= length of the shape's text, so an end past
                // the shape's text is cut at the shape's last character instead of running into
                // the next shape.
                end = Math.Max(start, end);
                start = Math.Min(start, allRange.Length);
                end = Math.Min(end, allRange.Length);

                // Step 3: Compute chars to copy relative to start
                int charsToCopy = end - start;
                // Example: local start 5 and end 8 give 3 characters (5, 6 and 7), so end works as
                // exclusive. When start equals end after clamping, one character is still
                // returned.
                if (charsToCopy <= 0)
                    charsToCopy = 1;

                // Step 4: Extract the text range
                return allRange.get_Characters(start, charsToCopy);
            }
            catch (Exception ex)
            {
                logger.Error($"GetNewRange failed: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Returns characters of one paragraph of the shape from 0-based offsets within the
        /// paragraph, where startOffset is inclusive and endOffset exclusive.
        /// </summary>
        public TextRange2 GetNewRange(PptParagraphInfo paraInfo, int startOffset, int endOffset)
        {
            try
            {
                if (paraInfo?.Shape == null) return null;

                // ParagraphIndexInShape is the 1-based paragraph number inside the shape, as
                // GetAllParagraphs and the related builders record it.
                TextRange2 paraRange = paraInfo.Shape.TextFrame2.TextRange.Paragraphs[paraInfo.ParagraphIndexInShape, -1];
                if (paraRange == null) return null;

                startOffset = Math.Max(0, startOffset);
                // The end is cut at the paragraph length but kept at least one past the start.
                // Example: startOffset 3 and endOffset 7 in a 20-character paragraph give
                // characters 4 to 7 (count 4). An endOffset of 2 would still give 1 character.
                endOffset = Math.Max(startOffset + 1, Math.Min(paraRange.Length, endOffset));

                int count = endOffset - startOffset;
                // get_Characters is 1-based, hence the + 1 on the 0-based offset.
                return paraRange.get_Characters(startOffset + 1, count);
            }
            catch (Exception ex)
            {
                logger.Error($"GetNewRange failed: {ex}");
                return null;
            }
        }

        /// <summary>
        /// A TextRange2's Parent is its TextFrame2, whose Parent is the shape; either step failing
        /// the cast gives null.
        /// </summary>
        public Shape GetShapeFromTextRange(TextRange2 range)
        {
            try
            {
                // The null-conditional chain returns null for a null range or when either parent
                // is not of the expected type, without throwing.
                return (range?.Parent as TextFrame2)?.Parent as Shape;
            }
            catch(Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Reads through the legacy TextFrame object model, because the click action settings and
        /// hyperlink are reached from the older TextRange.
        /// </summary>
        public Hyperlink GetHyperlinkOnRange(Shape shape, int start, int length)
        {
            if (shape == null || length <= 0) return null;
            try
            {
                // Characters takes a 1-based start and a length, within this shape's text.
                var chars = shape.TextFrame.TextRange.Characters(start, length);
                if (chars == null) return null;

                // Only the mouse-click action is checked; a range whose click action is anything
                // other than a hyperlink gives null.
                var setting = chars.ActionSettings[PpMouseActivation.ppMouseClick];
                if (setting.Action == PpActionType.ppActionHyperlink)
                    return setting.Hyperlink;
            }
            catch(Exception ex)
            {
                logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the legacy font color of the characters, or -1 when there is no shape, the
        /// length is not positive, or the read fails. -1 is the "no color" value that
        /// RestoreRangeFontColorRgb ignores.
        /// </summary>
        public int GetRangeFontColorRgb(Shape shape, int start, int length)
        {
            if (shape == null || length <= 0) return -1;
            try
            {
                // The ?? -1 also covers a null Characters result.
                return shape.TextFrame.TextRange.Characters(start, length)?.Font.Color.RGB ?? -1;
            }
            catch(Exception ex)
            {
                logger.Error(ex);
                return -1;
            }
        }

        /// <summary>
        /// Prefers the TextRange2 fill color of the first character; if that read throws or gives a
        /// negative value, it falls back to the legacy color of the same Start and Length on the
        /// owning shape.
        /// </summary>
        public int GetRangeFontColorRgb(TextRange2 range)
        {
            if (range == null || range.Length <= 0)
                return -1;

            try
            {
                // Only the first character is sampled, so a range with mixed colors reports the
                // color of its first character.
                int fillColor = range.get_Characters(1, 1).Font.Fill.ForeColor.RGB;
                if (fillColor >= 0)
                    return fillColor;
            }
            catch (Exception ex)
            {
                logger.Info("Capturing PPT TextRange2 fill color failed. " + ex.Message);
            }

            // If the shape cannot be found, the overload receives null and returns -1.
            var shape = GetShapeFromTextRange(range);
            return GetRangeFontColorRgb(shape, range.Start, range.Length);
        }

        /// <summary>
        /// Writes the color back through both object models: first the TextRange2 fill, then the
        /// legacy Font.Color of the same characters. Each step has its own try, so a failure in one
        /// does not stop the other.
        /// </summary>
        public void RestoreRangeFontColorRgb(TextRange2 range, int colorRgb)
        {
            // A negative color, such as the -1 from GetRangeFontColorRgb, means nothing was
            // captured, so nothing is written.
            if (range == null || range.Length <= 0 || colorRgb < 0)
                return;

            try
            {
                range.Font.Fill.ForeColor.RGB = colorRgb;
            }
            catch (Exception ex)
            {
                logger.Info("Restoring PPT TextRange2 fill color failed. " + ex.Message);
            }

            try
            {
                var shape = GetShapeFromTextRange(range);
                // The characters are found again on the owning shape through the legacy TextFrame,
                // using the range's Start and Length.
                var chars = shape?.TextFrame?.TextRange?.Characters(range.Start, range.Length);

                // The legacy color is written only when it still differs after the fill write.
                if (chars != null && chars.Font.Color.RGB != colorRgb)
                {
                    chars.Font.Color.RGB = colorRgb;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Sets the click hyperlink on the characters, underlines them, and optionally recolors
        /// them. Empty or null strings leave the existing Address, SubAddress and ScreenTip
        /// unchanged, and a negative color leaves the text color unchanged.
        /// </summary>
        public void ApplyHyperlinkToRange(Shape shape, int start, int length, string address, string subAddress, string screenTip, int underlineColorRgb)
        {
            if (shape == null || length <= 0) return;
            try
            {
                var chars = shape.TextFrame.TextRange.Characters(start, length);
                if (chars == null) return;

                var setting = chars.ActionSettings[PpMouseActivation.ppMouseClick];
                var hyperlink = setting.Hyperlink;

                // Setting Hyperlink properties on the click action setting is what attaches the
                // link to these characters.
                if (!string.IsNullOrEmpty(address)) hyperlink.Address = address;
                if (!string.IsNullOrEmpty(subAddress)) hyperlink.SubAddress = subAddress;
                if (!string.IsNullOrEmpty(screenTip)) hyperlink.ScreenTip = screenTip;

                chars.Font.Underline = MsoTriState.msoTrue;

                if (underlineColorRgb >= 0)
                    chars.Font.Color.RGB = underlineColorRgb; // ensures underline color changes

            }
            catch(Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Finds where a shape's text begins in the concatenation of all text frames, in slide and
        /// collection order. Its result is 0 both for the first text shape and when the shape is
        /// missing or an error occurs.
        /// </summary>
        private int GetShapeStartOffset(Shape targetShape)
        {
            try
            {
                int offset = 0;
                var presentation = GetPresentation();

                foreach (Slide slide in presentation.Slides)
                {
                    foreach (Shape shape in slide.Shapes)
                    {
                        if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame2 != null)
                        {
                            // Matches on Id alone, so the first shape on any slide with that Id
                            // ends the search.
                            if (shape.Id == targetShape.Id)
                            {
                                return offset;
                            }

                            // Add the length of the current shape's text
                            offset += shape.TextFrame2.TextRange.Length;
                        }
                    }
                }

                // Falling through gives 0, the same value a shape at the very start would give.
                return 0; // Not found
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns every shape of every slide, text or not, in slide then collection order; with no
        /// active presentation the list is empty rather than null.
        /// </summary>
        public List<Shape> GetAllShapesFromActivePresentation()
        {
            List<Shape> shapesInPresentation = new List<Shape>();

            Presentation presentation = GetPresentation();
            if (presentation == null)
            {
                return shapesInPresentation;
            }
            //Get the shapes from all slides in an presentation
            foreach (Slide slide in presentation.Slides)
            {
                foreach (Shape shape in slide.Shapes)
                {
                    shapesInPresentation.Add(shape);
                }
            }
            return shapesInPresentation;
        }

        /// <summary>
        /// Sums Shapes.Count over all slides. Any exception, including one from GetPresentation's
        /// callers, gives 0.
        /// </summary>
        public int GetShapeCount()
        {
            try
            {
                Presentation presentation = GetPresentation();
                if (presentation == null)
                {
                    return 0;
                }
                int shapeCount = 0;
                foreach (Slide slide in presentation.Slides)
                {
                    // Counts top-level shapes only; members inside a group are not counted
                    // separately.
                    shapeCount += slide.Shapes.Count;
                }

                return shapeCount;
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Underlines the response item's stored PPRange in a style and color chosen from its t, o
        /// and b fields. It runs only when the range text still equals item.s, so edited text is
        /// left alone, and when the range is not already underlined per ApplicationManager. The
        /// method is async but awaits nothing, so it runs synchronously.
        /// </summary>
        internal async Task SearchAndUnderLineText_PPT(ReConstructedApiResponse item, CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested)
                    return;

                string lastTwoDigits = string.Empty;
                if (!string.IsNullOrEmpty(item.b) && item.b != "0")
                {
                    // Keeps the last two characters of b, or all of it when shorter. Example:
                    // "1285" gives "85". b of "0" or empty leaves lastTwoDigits empty.
                    lastTwoDigits = item.b.Length >= 2 ? item.b.Substring(item.b.Length - 2) : item.b;
                }

                // Proceeds when lastTwoDigits is empty, or when ApplicationManager accepts it
                // through IsItemToBeUnderlined. lastTwoDigits cannot be "0" here because a b of
                // "0" was excluded above.
                if (!(!string.IsNullOrEmpty(lastTwoDigits) && lastTwoDigits != "0") || appManager.IsItemToBeUnderlined(lastTwoDigits) == true)
                {
                    TextRange2 findingRange = item.PPRange;

                    // The text equality test also protects against a range that has moved. If
                    // PPRange is null, ?.Text is null and the block is skipped unless item.s is
                    // also null.
                    if (findingRange?.Text == item.s && !appManager.IsAlreadyUnderlinedByStyleGuard(findingRange))
                        {
                            // Captures the font state before the underline is applied; the
                            // captured state is passed to RestoreTo after the underline step.
                            var originalState = PptFontState.Capture(findingRange, false);
                            // The branches are tested in order, so t == 2 from the web service
                            // takes purple before the general t == 2 case, and protection items
                            // reach the green branch only if b is not empty or "0".
                            if (item.t == 2 && item.o == (int)EngineSuggestionSource.WebService)
                            {
                                // ToOle packs the color as red + green*256 + blue*65536, the order
                                // that PowerPoint's RGB properties expect. Purple (128, 0, 128)
                                // becomes 128 + 128*65536 = 8388736.
                                int underlineColor = ColorTranslator.ToOle(Color.FromArgb(128, 0, 128));
                                findingRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoUnderlineWavyHeavyLine;
                                findingRange.Font.UnderlineColor.RGB = underlineColor;
                            }
                            else if (item.t == 2)
                            {
                                int underlineColor = ColorTranslator.ToOle(Color.FromArgb(239, 0, 24));
                                findingRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoUnderlineWavyLine;
                                findingRange.Font.UnderlineColor.RGB = underlineColor;
                            }
                            else if (item.t == (int)EngineSuggestionType.Unknown)
                            {
                                int underlineColor = ColorTranslator.ToOle(Color.FromArgb(244, 162, 41));
                                findingRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoUnderlineWavyLine;
                                findingRange.Font.UnderlineColor.RGB = underlineColor;
                            }
                            else if (item.t == (int)EngineSuggestionType.Protection && (item.b == "" || item.b == "0"))
                            {
                                int underlineColor = ColorTranslator.ToOle(Color.FromArgb(239, 0, 24));
                                findingRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoUnderlineSingleLine;
                                findingRange.Font.UnderlineColor.RGB = underlineColor;
                            }
                            else if (item.t == (int)EngineSuggestionType.Protection && (lastTwoDigits == "80" || lastTwoDigits == "85"))
                            {
                                int underlineColor = ColorTranslator.ToOle(Color.FromArgb(0, 128, 0));
                                findingRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoUnderlineDashLine;
                                findingRange.Font.UnderlineColor.RGB = underlineColor;
                            }
                            else
                            {
                                int underlineColor = ColorTranslator.ToOle(Color.FromArgb(239, 0, 24));
                                findingRange.Font.UnderlineStyle = Microsoft.Office.Core.MsoTextUnderlineType.msoUnderlineWavyLine;
                                findingRange.Font.UnderlineColor.RGB = underlineColor;
                            }

                        // Passes the captured state back to the same range once the underline has
                        // been applied.
                        originalState.RestoreTo(findingRange);
                        }
                    
                }
            }
            catch (Exception ex)
            {
                logger.Error("SearchAndUnderLineText_PPT failed", ex);
            }
            return;
        }

        /// <summary>
        /// With paraNum -1, returns the whole text of a selected shape or only the selected text.
        /// With a paraNum, returns that 1-based paragraph of the first selected shape. Every other
        /// case, including an out-of-range paraNum, gives an empty string.
        /// </summary>
        public string GetCurrentParaText_PPT(int paraNum = -1)
        {
            string selectedParaText = string.Empty;
            Presentation presentation = GetPresentation();
            if (presentation == null)
            {
                return selectedParaText;
            }

            // Retrieve the current selection from the active presentation
            Selection selection = presentation.Application.ActiveWindow.Selection;
            if (selection == null)
            {
                return selectedParaText;
            }

            // A selection that is neither shapes nor text (for example slides) gives an empty
            // string in both branches.
            if (paraNum == -1)
            {
                if (selection.Type == PpSelectionType.ppSelectionShapes)
                {
                    Shape shape = selection.ShapeRange[1];
                    if (shape.HasTextFrame == MsoTriState.msoTrue &&
                        shape.TextFrame2.HasText == MsoTriState.msoTrue)
                    {
                        TextRange2 textRange = shape.TextFrame2.TextRange;
                        return textRange.Text;
                    }
                }
                else if (selection.Type == PpSelectionType.ppSelectionText)
                {
                    TextRange2 selectionRange = selection.TextRange2;

                    selectedParaText = selectionRange.Text;

                    return selectedParaText;
                }
            }
            else
            {
                // For a text selection, ShapeRange[1] is the shape holding the cursor, so the
                // paragraph is read from that shape.
                if (selection.Type == PpSelectionType.ppSelectionShapes ||
                     selection.Type == PpSelectionType.ppSelectionText)
                {
                    Shape shape = selection.ShapeRange[1];
                    if (shape.HasTextFrame == MsoTriState.msoTrue &&
                        shape.TextFrame2.HasText == MsoTriState.msoTrue)
                    {
                        TextRange2 textRange = shape.TextFrame2.TextRange;
                        int paraCount = textRange.Paragraphs[-1, -1].Count;
                        if (paraNum >= 1 && paraNum <= paraCount)
                        {
                            // Paragraphs[paraNum, 1] selects exactly one paragraph, starting at
                            // paraNum.
                            selectedParaText = textRange.Paragraphs[paraNum, 1].Text;
                            return selectedParaText;
                        }
                    }
                }
            }

            return selectedParaText;
        }
        

        #region UCD and Description Panel related functions - PPT

            #region FullScan related functions

            /// <summary>
            /// Counts top-level shapes over all slides with LINQ; with no presentation it returns
            /// 0. Unlike GetShapeCount, exceptions are not caught.
            /// </summary>
            public int GetCountOfShapes_PPT()
            {
                int totalShapes = 0;
                Presentation presentation = GetPresentation();

                if (presentation != null)
                {
                    totalShapes = presentation.Slides.Cast<Slide>().Sum(slide => slide.Shapes.Count);
                }

                return totalShapes;
            }
            #endregion
        
            #region Common functions for Description Panel -- PPT

            /// <summary>
            /// Function to handle navigation in the description panel based on the cards in the DP and update UI elements accordingly (similar to Normal View in Word)
            /// </summary>
            /// <param name="next">Whether to navigate to next</param>
            /// <param name="previous">Whether to navigate to previous</param>
            /// <returns>Response related to the card navigated to</returns>
            internal ReConstructedApiResponse NavigateCardsInDescriptionPane_PPT(bool previous = false, bool next = false)
            {
                // Both flags false means no direction was asked for. If both are true, next wins,
                // because only next is passed on.
                if (!next && !previous)
                    return null;

                // The presentation comes from ApplicationManager.GetEditorObject here, and it is
                // used only to move the view.
                Presentation presentation = appManager.GetEditorObject(null) as Presentation;
                if (presentation == null)
                    return null;

                try
                {
                    // Chooses the card before or after the current selection, wrapping at either
                    // end of the ordered response list.
                    var selectedResponse = GetResponseItemForDescPanel_PPT(next);

                    if (selectedResponse?.PPRange == null)
                        return null;

                // Only a range that ApplicationManager reports as already underlined is navigated
                // to; otherwise null is returned and the selection does not move.
                if (!appManager.IsAlreadyUnderlinedByStyleGuard(selectedResponse.PPRange))
                    {
                        return null;
                    }

                    // Navigate PowerPoint view to the selected shape
                    try
                    {
                        // SlideIndex is 1-based; 0 or negative skips the view change but still
                        // selects the range below. A failed GotoSlide is logged and navigation
                        // continues.
                        if (selectedResponse.SlideIndex > 0)
                        {
                            presentation.Application.ActiveWindow.View.GotoSlide(selectedResponse.SlideIndex);
                        }
                    }
                    catch (Exception navEx)
                    {
                        logger.Info("GotoSlide failed during navigation. " + navEx.Message);
                    }

                    // Select the correct TextRange2 instead on whole shape
                    selectedResponse.PPRange.Select();

                    // Reset the static reference for PPT operations
                    ContextMenuFunctions.ppRange = selectedResponse.PPRange;
                    // Storing both the range and the response in ContextMenuFunctions' static
                    // fields makes later context-menu actions act on the card just navigated to.
                    ContextMenuFunctions.responseItem = selectedResponse;
                    return selectedResponse;
                }
                catch (Exception ex)
                {
                    logger.Error($"Error in NavigateCardsInDescriptionPane_PPT(). {ex.Message}");
                }

                return null;
            }


            /// <summary>
            /// This function returns the response related to the next or previous paragraph in description panel based on 
            /// the current select or focused paragraph (UCD) to make it behave similar to arrow keys in Normal View
            /// </summary>
            /// <param name="isNext">Whether the selected para is to be set to next</param>
            /// <returns>Response item related to that para</returns>
            public ReConstructedApiResponse GetResponseItemForDescPanel_PPT(bool isNext)
            {
                // Stays null on an empty list or on any exception, and callers treat null as
                // "nothing to navigate to".
                ReConstructedApiResponse selectedApiResponse = null;
                try
                {
                    // Orders responses by global paragraph index (occurance.e), then by each
                    // range's Start within its text frame, which gives reading order when
                    // occurance.e follows GetAllParagraphs' numbering.
                    List<ReConstructedApiResponse> sortedResponseListBasedOnOccurance = HandleMultipleInstances.GetGlobalApiResponseFromDictionary()
                        .Where(x => x.PPRange != null)
                        .OrderBy(x => x.occurance.e).ThenBy(x => x.PPRange.Start).ToList();

                    if (sortedResponseListBasedOnOccurance.Count == 0)
                    {
                        return null; // Return null instead of empty object
                    }

                    // Get current selection in PPT
                    var presentation = GetPresentation();
                    var ppSelection = presentation?.Application?.ActiveWindow?.Selection;
                    // Only a text selection gives a cursor position; any other selection type
                    // falls into the no-selection branch below.
                    var currentPptRange = (ppSelection != null && ppSelection.Type == PpSelectionType.ppSelectionText)
                                           ? ppSelection.TextRange2 : null;

                    int currIndex;
                    bool isCurrPositionExistsInList = false;

                    if (currentPptRange != null)
                    {
                        // Global paragraph number of the cursor, or -1 when none is found; with
                        // -1, every response with occurance.e of 0 or more counts as "after" in
                        // the second search.
                        int selPara = GetGlobalParagraphIndexFromSelection_PPT(ppSelection);
                        int selStart = currentPptRange.Start;
                        int selEnd = currentPptRange.Start + currentPptRange.Length;

                        // Get the current shape ID from selection
                        int selShapeId = -1;
                        try
                        {
                            // If the shape cannot be read, -1 stays and no response matches the
                            // first search by shape.
                            selShapeId = ppSelection.ShapeRange[1].Id;
                        }
                        catch { }
                        int selSlideIndex = GetSlideFromSelection(ppSelection)?.SlideIndex ?? -1;

                    // Searches for a response on the same slide and shape whose range fully
                    // contains the selection, so a cursor inside a marked word counts as being on
                    // that card.
                    currIndex = sortedResponseListBasedOnOccurance.FindIndex(x =>
                        x.ShapeId == selShapeId && x.SlideIndex == selSlideIndex &&
                        x.PPRange.Start <= selStart &&
                        x.PPRange.Start + x.PPRange.Length >= selEnd);

                        isCurrPositionExistsInList = (currIndex != -1);

                        if (!isCurrPositionExistsInList)
                        {
                            // When no card contains the cursor, searches for the first card after
                            // it: a later paragraph, or the same paragraph and shape with a later
                            // Start. That card's index becomes the insertion point.
                            currIndex = sortedResponseListBasedOnOccurance.FindIndex(x =>
                                (x.occurance.e > selPara) || 
                                (x.occurance.e == selPara && x.ShapeId == selShapeId && x.SlideIndex == selSlideIndex && x.PPRange.Start > selStart));
                        
                            if (currIndex == -1)
                            {
                                // Using Count as the insertion point makes next wrap to the first
                                // card and previous return the last card.
                                currIndex = sortedResponseListBasedOnOccurance.Count; // Place at end
                            }
                        }
                    }
                    else
                    {
                        // No selection: next starts from top, previous from bottom
                        currIndex = isNext ? 0 : sortedResponseListBasedOnOccurance.Count;
                    }

                    // Get the next or previous element
                    if (isNext)
                    {
                    if (isCurrPositionExistsInList)
                    {
                        // Example with 4 cards and the cursor inside card 2: next gives card 3.
                        // Inside card 3, next wraps to card 0.
                        selectedApiResponse = (currIndex + 1 < sortedResponseListBasedOnOccurance.Count)
                                                ? sortedResponseListBasedOnOccurance[currIndex + 1]
                                                : sortedResponseListBasedOnOccurance[0]; // Wrap around
                    }
                    else
                        {
                            // Here currIndex is already the first card after the cursor, so next
                            // returns it directly. Example: the cursor between cards 1 and 2 gives
                            // card 2.
                            selectedApiResponse = (currIndex < sortedResponseListBasedOnOccurance.Count)
                                                    ? sortedResponseListBasedOnOccurance[currIndex]
                                                    : sortedResponseListBasedOnOccurance[0]; // Wrap around
                        }
                    }
                    else
                    {
                        // The same insertion point serves both cases. Inside card 2, previous
                        // gives card 1. Between cards 1 and 2 (currIndex 2), previous also gives
                        // card 1. currIndex 0 wraps to the last card.
                        selectedApiResponse = (currIndex - 1 >= 0)
                                                ? sortedResponseListBasedOnOccurance[currIndex - 1]
                                                : sortedResponseListBasedOnOccurance[sortedResponseListBasedOnOccurance.Count - 1]; // Wrap around
                    }

                }
                catch (Exception ex)
                {
                    logger.Error($"Error in GetResponseItemForDescPanel_PPT(). {ex.Message}");
                }

                return selectedApiResponse;
            }


            /// <summary>
            /// Gets the global paragraph index from the selection
            /// </summary>
            /// <returns>paragraph index which includes the selection start</returns>
            public int GetGlobalParagraphIndexFromSelection_PPT(Selection selection)
            {
                try
                {
                    // Only text selections have a position inside a paragraph; any other type
                    // gives -1.
                    if (selection == null || selection.Type != PpSelectionType.ppSelectionText)
                        return -1;

                    TextRange2 selectionRange = selection.TextRange2;
                    if (selectionRange == null) return -1;

                    // Read from the selection's first shape, which for a text selection is the
                    // shape containing the cursor.
                    int selShapeId = selection.ShapeRange[1].Id;
                    // Shape ids are unique only within a slide.
                    int selSlideIndex = GetSlideFromSelection(selection)?.SlideIndex ?? -1;
                    // Start counts within the shape's own text, the same basis as ParagraphStart
                    // recorded by GetAllParagraphs.
                    int selStart = selectionRange.Start;

                    // Find the globalParaIndex by matching shape and start position
                    var paraInfo = GetAllParagraphs()
                        .FirstOrDefault(p => p?.Shape != null && p.Shape.Id == selShapeId && p.SlideIndex == selSlideIndex &&
                                             selStart >= p.ParagraphStart && selStart <= p.ParagraphStart + p.ParagraphLength);

                    // The end test is inclusive, and FirstOrDefault keeps the list order, so a
                    // cursor on a boundary goes to the earlier paragraph. Rebuilding every
                    // paragraph on each call makes this cost grow with presentation size.
                    return paraInfo?.GlobalParagraphIndex ?? -1;
                }
                catch (Exception ex)
                {
                    logger.Error($"Error in GetGlobalParagraphIndexFromSelection_PPT(). {ex.Message}");
                    return -1;
                }
            }

            #endregion

            /// <summary>
            /// Groups responses by paragraph and applies underline formatting to each range,
            /// restoring the original font state afterwards.
            /// </summary>
            internal void BatchUnderlineByParagraph(List<ReConstructedApiResponse> mappedItems, CancellationToken token)
            {
                // Applies underlines paragraph group by paragraph group, with items ordered by
                // Start inside each group. It then selects the first item if a scan flag is set,
                // raises the task pane refresh with it, and clears both scan flags. A cancellation
                // returns at once and skips the selection, the refresh and the flag reset.
                if (mappedItems == null || mappedItems.Count == 0) return;

                // Items without a range are dropped before grouping. Groups are keyed by
                // occurance.e and come out in the order each key first appears in mappedItems.
                foreach (var paraGroup in mappedItems.Where(i => i.PPRange != null).GroupBy(i => i.occurance.e))
                {
                    if (token.IsCancellationRequested)
                        return;
                    // Both the caller's token and the ribbon's full-scan token source are checked,
                    // so either one stops the batch.
                    if (Ribbon._fullScanCancellationTokenSource?.IsCancellationRequested == true)
                        return;

                    try
                    {

                        foreach (var item in paraGroup.OrderBy(i => i.PPRange.Start))
                        {
                            // Same last-two-characters rule as SearchAndUnderLineText_PPT.
                            // Example: b "2380" gives "80", which chooses green for a protection
                            // item.
                            string lastTwoDigits = string.Empty;
                            if (!string.IsNullOrEmpty(item.b) && item.b != "0")
                            {
                                lastTwoDigits = item.b.Length >= 2 ? item.b.Substring(item.b.Length - 2) : item.b;
                            }
                            if (token.IsCancellationRequested)
                                return;
                            if (Ribbon._fullScanCancellationTokenSource?.IsCancellationRequested == true)
                                return;

                            TextRange2 itemRange = item.PPRange;
                            if (itemRange != null)
                            {
                                try
                                {
                                    // Captured state is passed to RestoreTo after the underline
                                    // step, as in SearchAndUnderLineText_PPT.
                                    var originalState = PptFontState.Capture(itemRange, false);

                                    // Default — Red
                                    int underlineColor = ColorTranslator.ToOle(Color.FromArgb(239, 0, 24));
                                    // Every item in a batch gets the heavy line style; only the
                                    // color varies by type, source and lastTwoDigits.
                                    MsoTextUnderlineType underlineStyle = MsoTextUnderlineType.msoUnderlineHeavyLine;

                                    if (item.t == 2 && item.o == (int)EngineSuggestionSource.WebService)
                                    {
                                        // Purple — Sensitive Language
                                        underlineColor = ColorTranslator.ToOle(Color.FromArgb(128, 0, 128));
                                    }
                                    else if (item.t == (int)EngineSuggestionType.Unknown)
                                    {
                                        // Orange — Dictionary & Terminology
                                        underlineColor = ColorTranslator.ToOle(Color.FromArgb(244, 162, 41));
                                    }
                                    else if (item.t == (int)EngineSuggestionType.Protection && (lastTwoDigits == "80" || lastTwoDigits == "85"))
                                    {
                                        // Green — Linguistic with Style Guide
                                        underlineColor = ColorTranslator.ToOle(Color.FromArgb(0, 128, 0));
                                    }

                                    itemRange.Font.UnderlineStyle = underlineStyle;
                                    try
                                    {
                                        // A failed color write is ignored, so the underline style
                                        // set just above stays in place.
                                        itemRange.Font.UnderlineColor.RGB = underlineColor;
                                    }
                                    catch { }

                                    // A COMException in this item is logged and the loop moves to
                                    // the next item. Any other exception is caught by the outer
                                    // try and ends that paragraph group.
                                    originalState.RestoreTo(itemRange);
                                }
                                catch (COMException comEx)
                                {
                                    logger.Warn($"COM error while underlining PPT range: {itemRange?.Text}", comEx);
                                }
                            }
                               
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"Error processing PPT paragraph {paraGroup.Key}", ex);
                    }
                }

            // Recomputes the first item by paragraph and Start over every mapped item, independent
            // of the grouping above; it is null when no item has a range.
            var firstResponse = mappedItems
                .Where(i => i.PPRange != null)
                .OrderBy(i => i.occurance.e)  // First by paragraph index
                .ThenBy(i => i.PPRange.Start) // Then by character position in paragraph
                .FirstOrDefault();

            // The first result is selected only for a full or partial scan, so other batch calls
            // keep the user's selection.
            if (Ribbon.IsFullScan || Ribbon.IsPartialScan)
            {
                Ribbon.IsFullScan = false;
                firstResponse?.PPRange?.Select();
            }

            try
            {
                // The refresh event is raised even when firstResponse is null. A failure here is
                // logged at Debug level and does not prevent the flag reset below.
                RibbonEventManager.RaiseRefreshCustomTaskPaneEvent(firstResponse);
            }
            catch (Exception ex)
            {
                logger.Debug("Unable to raise refresh custom task pane event for PPT.", ex);
            }


            // Both flags are cleared on every path that reaches here, whether or not a scan was
            // running.
            Ribbon.IsPartialScan = false;
            Ribbon.IsFullScan = false;
        }

        /// <summary>
        /// Checks if presentation is exmpty
        /// </summary>
        /// <param name="presentation"></param>
        /// <returns></returns>
        public bool IsPresentationEmpty(Presentation presentation)
        {
            // A presentation counts as empty unless some shape's legacy text is not only
            // whitespace; shapes holding only spaces or line breaks do not count.
            foreach (Slide slide in presentation.Slides)
            {
                foreach (Shape shape in slide.Shapes)
                {
                    if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue && !string.IsNullOrWhiteSpace(shape.TextFrame.TextRange.Text))
                    {
                        return false; // Found non-empty text
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks if presentation has changed.
        /// </summary>
        /// <param name="currentPresentationText"></param>
        /// <returns></returns>
        public bool IsPresentationTextChanged(string currentPresentationText)
        {
            try
            {
                // Blank current text is never reported as changed, so clearing a presentation
                // leaves the cached text in place.
                bool isPresentationEmpty = (string.IsNullOrWhiteSpace(currentPresentationText));
                string cachedPresentationText = HandleMultipleInstances.Get_TempEachDocumentTextDictionary();
                // A change is a plain ordinal string difference from the cached text held in
                // HandleMultipleInstances.
                if (!(isPresentationEmpty) && (cachedPresentationText != currentPresentationText))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Gets text content from all slides and shapes in the presentation.
        /// </summary>
        /// <returns>The concatenated text content of the entire presentation.</returns>
        public string GetPresentationTextContent()
        {
            // Like GetPPTextContent but through TextFrame2 and GetPresentation, with
            // whitespace-only shapes left out. Any failure gives an empty string instead of an
            // exception.
            try
            {
                Presentation presentation = GetPresentation();
                if (presentation == null)
                {
                    return string.Empty;
                }

                StringBuilder allText = new StringBuilder();

                // Iterate through all slides
                foreach (Slide slide in presentation.Slides)
                {
                    // Iterate through all shapes in the slide
                    foreach (Shape shape in slide.Shapes)
                    {
                        try
                        {
                            // Check if the shape has a text frame and contains text
                            if (shape.HasTextFrame == MsoTriState.msoTrue &&
                                shape.TextFrame2.HasText == MsoTriState.msoTrue)
                            {
                                // Each non-blank shape contributes one line.
                                string shapeText = shape.TextFrame2.TextRange.Text;
                                if (!string.IsNullOrWhiteSpace(shapeText))
                                {
                                    allText.AppendLine(shapeText);
                                }
                            }
                        }
                        catch
                        {
                            // Skip shapes that don't support text
                        }
                    }
                }

                return allText.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets all text paragraphs from the active presentation with shape and slide information.
        /// </summary>
        public List<PptParagraphInfo> GetAllParagraphs()
        {
            // The list is rebuilt from the live presentation on every call; callers such as
            // GetParagraphByGlobalIndex and GetRangeFromResponse pay the full scan each time.
            var result = new List<PptParagraphInfo>();

            var presentation = GetPresentation();
            if (presentation == null)
                return result;

            // Starts at 1 and is never reset between slides, so GlobalParagraphIndex is unique
            // across the whole presentation.
            int globalParaCounter = 1;

            foreach (Slide slide in presentation.Slides)
            {
                // Sort shapes by reading order
                var shapes = GetShapesInReadingOrder(slide);

                    // A shape that throws part-way keeps the paragraphs it already added, and the
                    // counter stays advanced for them.
                    foreach (Shape shape in shapes)
                    {
                        try
                        {
                            if (shape.HasTextFrame != MsoTriState.msoTrue)
                                continue;

                            TextRange2 shapeTextRange = shape.TextFrame2?.TextRange;
                            if (shapeTextRange == null)
                                continue;

                            // Every paragraph of a text frame is listed, including empty ones,
                            // because HasText is not checked here.
                            int paraCount = shapeTextRange.Paragraphs[-1, -1].Count;

                            for (int p = 1; p <= paraCount; p++)
                            {
                                // ParagraphStart and ParagraphLength come from this range and
                                // count within the shape's own text, not across the presentation.
                                TextRange2 para = shapeTextRange.Paragraphs[p, -1];

                                // Here the shape Id goes into ShapeIndex and SlideID is recorded;
                                // GetParagraphInfoFromSlides fills ShapeId instead.
                                result.Add(new PptParagraphInfo
                                {
                                    Shape = shape,
                                    SlideIndex = slide.SlideIndex,
                                    SlideId = slide.SlideID,
                                    ShapeIndex = shape.Id,
                                    ParagraphIndexInShape = p,
                                    GlobalParagraphIndex = globalParaCounter++,
                                    ParagraphStart = para.Start,
                                    ParagraphLength = para.Length,
                                    ParagraphText = para.Text
                                });
                            }

                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex);
                        }
                    }
                }

            return result;
        }


        /// <summary>
        /// Returns shapes in reading order (top-to-bottom, then left-to-right) for PPT.
        /// </summary>
        public IEnumerable<Shape> GetShapesInReadingOrder(Slide slide)
        {
            // Orders shapes into rows of 5 points by Top, then left to right by Left within each
            // row.
            if (slide == null)
                return Enumerable.Empty<Shape>();

            // Sort by Top (row y), then by Left (x)
            // Row height can be adjusted if shapes are more/less tall
            const float rowHeight = 5f;

            // Example: Top 12 gives round(2.4) = 2 and Top 13 gives round(2.6) = 3, so they land
            // in different rows. Math.Round rounds halves to even, so Top 12.5 (2.5) joins row 2.
            // ToList fixes the order before callers enumerate it.
            return slide.Shapes
                        .Cast<Shape>()
                        .OrderBy(s => (int)Math.Round(SafeShapeTop(s) / rowHeight))
                        .ThenBy(s => SafeShapeLeft(s))
                        .ToList();
        }

        // Helpers to ensure property access is safe
        private float SafeShapeTop(Shape shape)
        {
            // float.MaxValue stands in for a Top that cannot be read, instead of throwing out of
            // the sort.
            try { return shape.Top; } catch { return float.MaxValue; }
        }

        private float SafeShapeLeft(Shape shape)
        {
            // A Left that cannot be read sorts the shape last within its row.
            try { return shape.Left; } catch { return float.MaxValue; }
        }

        /// <summary>
        /// Gets paragraph info by global paragraph index.
        /// </summary>
        public PptParagraphInfo GetParagraphByGlobalIndex(int globalIndex)
        {
            // Looks the paragraph up in a fresh GetAllParagraphs list, so the index reflects the
            // presentation as it is now.
            return GetAllParagraphs().FirstOrDefault(x => x.GlobalParagraphIndex == globalIndex);
        }

        public List<PptParagraphInfo> GetParagraphInfoFromSelectedShapes()
        {
            var currentSelectionObj = GetPresentation()?.Application?.ActiveWindow?.Selection;

            // Only a shape selection is expanded into paragraphs; a text selection gives an empty
            // list.
            if (currentSelectionObj == null || currentSelectionObj.Type != PpSelectionType.ppSelectionShapes)
                return new List<PptParagraphInfo>();

            return GetParagraphInfoFromShapeRange(currentSelectionObj.ShapeRange);
        }


        public TextRange2 GetParagraphRange(PptParagraphInfo info)
        {
            // Uses the shape and the 1-based paragraph number stored in the info; its stored Start
            // and Length are ignored, so the range reflects the current text.
            if (info?.Shape == null)
                return null;

            try
            {
                return info.Shape.TextFrame2.TextRange.Paragraphs[info.ParagraphIndexInShape, -1];
            }
            catch
            {
                return null;
            }
        }

        public List<PptParagraphInfo> GetParagraphInfoFromShapeRange(ShapeRange shapeRange)
        {
            List<PptParagraphInfo> result = new List<PptParagraphInfo>();

            try
            {
                // An empty shape range gives an empty list without scanning the presentation.
                if (shapeRange == null || shapeRange.Count == 0)
                    return result;

                var allParagraphs = GetAllParagraphs();

                if (allParagraphs == null || allParagraphs.Count == 0)
                    return result;

                var selectedShapeIds = new HashSet<int>();

                // Ids go into a set, so duplicates collapse; a shape whose Id cannot be read is
                // left out.
                foreach (Shape shape in shapeRange)
                {
                    try
                    {
                        selectedShapeIds.Add(shape.Id);
                    }
                    catch { }
                }

                // Filters the presentation-wide list, so order and GlobalParagraphIndex values are
                // those of GetAllParagraphs. The filter compares shape Id only, not the slide.
                result = allParagraphs
                         .Where(p => p?.Shape != null && selectedShapeIds.Contains(p.Shape.Id))
                         .ToList();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Gets all paragraphs (text frames) in the slides from startSlide to endSlide with their paragraph indexes.
        /// </summary>
        /// <returns>List of PptParagraphInfo for the slides in the range</returns>
        public List<PptParagraphInfo> GetParagraphInfoFromSlides(int startSlide, int endSlide)
        {
            // Slide numbers are 1-based and both ends are inclusive; the counter below restarts at
            // 1 for the range, so its GlobalParagraphIndex values match GetAllParagraphs only when
            // startSlide is 1.
            List<PptParagraphInfo> paraInfoList = new List<PptParagraphInfo>();
            var presentation = GetPresentation();
            // Check if a valid presentation is available
            if (presentation == null)
            {
                return paraInfoList;
            }

            // Counter to track global paragraph index across all slides in the range
            int globalParaCounter = 1;

            // Loop through all slides within the range
            foreach (Slide slide in presentation.Slides)
            {
                // Every slide is visited and filtered by SlideIndex; a range with startSlide
                // greater than endSlide gives an empty list.
                if (slide.SlideIndex >= startSlide && slide.SlideIndex <= endSlide)
                {
                    foreach (Shape shape in GetShapesInReadingOrder(slide))
                    {
                        try
                        {
                            // Only process shapes that have a valid text frame
                            if (shape.HasTextFrame != MsoTriState.msoTrue)
                                continue;

                            // Get the text frame from the shape
                            var textFrame = shape.TextFrame2;

                            // Ensure the text frame contains a valid text range
                            if (textFrame == null)
                                continue;

                            var textRange = textFrame.TextRange;

                            // Skip if the text range is null (no text present)
                            if (textRange == null)
                                continue;

                            // Each paragraph is read with Paragraphs[i, -1], the same form as in
                            // GetAllParagraphs.
                            int paraCount = textRange.Paragraphs[-1, -1].Count;
                            // Loop through each paragraph in the text frame
                            for (int i = 1; i <= paraCount; i++) // 1-based indexing
                            {
                                var currParaRange = textRange.Paragraphs[i, -1];

                                // Add the paragraph info and increment the global counter
                                var paraInfo = new PptParagraphInfo
                                {
                                    SlideIndex = slide.SlideIndex,
                                    ShapeId = shape.Id,
                                    Shape = shape,
                                    ParagraphIndexInShape = i,
                                    GlobalParagraphIndex = globalParaCounter++, // Increment after assigning
                                    ParagraphStart = currParaRange.Start,
                                    ParagraphLength = currParaRange.Length
                                };

                                paraInfo.ParagraphText = currParaRange.Text;
                                paraInfoList.Add(paraInfo);
                            }
                        }
                        catch
                        {
                            // A failing shape is skipped silently, keeping any paragraphs it
                            // already added.
                            continue;
                        }
                    }
                }
            }

            return paraInfoList;
        }

        /// <summary>
        /// Gets all paragraph info from a PowerPoint SlideRange (e.g., selected or all slides).
        /// </summary>
        /// <param name="slideRange">The SlideRange to extract paragraphs from.</param>
        /// <returns>List of PptParagraphInfo objects representing all paragraphs.</returns>
        public List<PptParagraphInfo> GetParagraphInfoFromSlideRange(SlideRange slideRange)
        {
            List<PptParagraphInfo> paraInfoList = new List<PptParagraphInfo>();

            if (slideRange == null)
                return paraInfoList;

            // Numbering follows the order SlideRange enumerates its slides and restarts at 1 for
            // each call.
            int globalParaCounter = 1;

            // Shapes within each slide are visited in reading order, the same as in
            // GetAllParagraphs.
            foreach (Slide slide in slideRange)
            {
                foreach (Shape shape in GetShapesInReadingOrder(slide))
                {
                    try
                    {
                        if (shape.HasTextFrame != MsoTriState.msoTrue)
                            continue;

                        var textRange = shape.TextFrame2?.TextRange;
                        if (textRange == null)
                            continue;

                        int paraCount = textRange.Paragraphs[-1, -1].Count;

                        for (int i = 1; i <= paraCount; i++)
                        {
                            var currParaRange = textRange.Paragraphs[i, -1];

                            paraInfoList.Add(new PptParagraphInfo
                            {
                                Shape = shape,
                                SlideIndex = slide.SlideIndex,
                                ShapeIndex = shape.Id,
                                ParagraphIndexInShape = i,
                                GlobalParagraphIndex = globalParaCounter++,
                                ParagraphStart = currParaRange.Start,
                                ParagraphLength = currParaRange.Length,
                                ParagraphText = currParaRange.Text
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                    }
                }
            }

            return paraInfoList;
        }

        /// <summary>
        /// Gets a Shape from a presentation slide by its Id (stored in Response.ShapeId)
        /// </summary>
        public static Shape GetShapeById(Presentation presentation, int slideIndex, int shapeId)
        {
            try
            {
                // slideIndex is 1-based; a value outside 1..Count gives null instead of an indexer
                // exception.
                if (slideIndex <= 0 || slideIndex > presentation.Slides.Count)
                    return null;

                Slide slide = presentation.Slides[slideIndex];
                foreach (Shape shape in slide.Shapes)
                {
                    try
                    {
                        // A shape whose Id cannot be read is skipped and the scan continues.
                        if (shape.Id == shapeId) return shape;
                    }
                    catch { /* ignore and continue */ }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Gets a TextRange2 for the error characters described by a response,
        /// located by its paragraph and its 0-based offset within that paragraph.
        /// </summary>
        public static TextRange2 GetRangeFromResponse(Presentation presentation, ReConstructedApiResponse response)
        {
            // Resolves the response to a range in two steps: the paragraph from its global index
            // first, then, if that fails, the stored SlideIndex, ShapeId and
            // ParagraphIndexInShape. occurance.p is a 0-based offset inside the paragraph and l is
            // the length.
            if (presentation == null || response?.occurance == null)
                return null;

            try
            {
                var paraInfo = GetInstance().GetParagraphByGlobalIndex(response.occurance.e);

                var shape = paraInfo?.Shape;
                // When the global lookup does find a paragraph, its own index inside the shape is
                // used rather than the response's stored one.
                int paraIndex = paraInfo?.ParagraphIndexInShape ?? response.ParagraphIndexInShape;

                // The fallback uses the response's stored location, so an item can still be found
                // when global numbering no longer has that paragraph.
                if (shape == null)
                {
                    shape = GetShapeById(presentation, response.SlideIndex, response.ShapeId);
                    paraIndex = response.ParagraphIndexInShape;
                }

                if (shape == null)
                    return null;

                if (shape.HasTextFrame != MsoTriState.msoTrue)
                    return null;

                TextRange2 shapeText = shape.TextFrame2?.TextRange;
                if (shapeText == null)
                    return null;

                // Guards the paragraph indexer against a stale paragraph number, for example after
                // paragraphs were deleted.
                if (paraIndex < 1 || paraIndex > shapeText.Paragraphs[-1, -1].Count)
                    return null;

                TextRange2 paragraph = shapeText.Paragraphs[paraIndex, -1];
                if (paragraph == null) return null;

            // A negative offset is treated as the start of the paragraph.
            int start = Math.Max(0, response.occurance.p);
            // The length is cut at the paragraph end. Example: in a 20-character paragraph, p 15
            // with l 10 gives count 5 (characters 16 to 20). p of 20 or more gives count 0 or
            // less, so null.
            int count = Math.Min(response.l, paragraph.Length - start);
            if (count <= 0)
                return null;

            // The + 1 turns the 0-based offset into get_Characters' 1-based start.
            return paragraph.get_Characters(start + 1, count);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }
}
#endregion
}
