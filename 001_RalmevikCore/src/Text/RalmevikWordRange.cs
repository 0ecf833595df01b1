/*
 * Maps between the plain text of a Word or PowerPoint text range and the document positions behind
 * it, and writes corrected or hyphenated text back. Reading Text flattens table markers, records
 * "bloated" characters whose document span is wider than their text, and stores their count.
 * GetRange and GetRange_Ppt use that list to turn text offsets into document offsets, so Text must
 * be read first or no shift is applied. ReplaceText resolves its span through GetRange, then
 * rewrites it whole, inserts hyphens character by character, or pairs old and new words token by
 * token, sending hyperlink text through ReplaceHyperLinkText. Mode flags and running counts of
 * hyperlinks, bookmarks, notes and comments live in shared ApplicationManager instances, and
 * CheckFastHyphenation lowers those counts as it meets them.
 */
using log4net;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;
using Ralmevik.Core.Utils.Extensions;
using Word = Microsoft.Office.Interop.Word;

namespace Ralmevik.Core.Text
{
    /// <summary>
    /// Wraps one range from either host: WdRange for Word or Outlook, PpRange for PowerPoint. Text
    /// and the Word methods assume that exactly one of the two is set.
    /// </summary>
    public class RalmevikWordRange : IRalmevikRange
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(RalmevikWordRange));

        /// <summary>
        /// Shared singleton holding the mode flags (Ralmevik mode, hyphenation session, host type)
        /// and the running object counts that the methods below read and decrement.
        /// </summary>
        ApplicationManager appManager;
        ApplicationManagerPpt appManagerPpt;

        /// <summary>
        /// Either range may be left null. The bloated-character list starts empty and is filled
        /// only by reading Text.
        /// </summary>
        public RalmevikWordRange(char hyphenChar, Word.Range docRange= null, TextRange2 ppRange= null)
        {
            this.WdRange = docRange;
            this.HyphenChar = hyphenChar;
            this.BloatedChars = new List<BloatedChar>();
            this.PpRange = ppRange;

            appManager = ApplicationManager.GetInstance();
            appManagerPpt = ApplicationManagerPpt.GetInstance();
        }

        public char HyphenChar { get; set; }
        public IList<BloatedChar> BloatedChars { get; set; }
        public Word.Range WdRange { get; set; }
        public TextRange2 PpRange { get; set; }

        /// <summary>
        /// With only WdRange null it reads PpRange, and with only PpRange null it reads WdRange. If
        /// both are set, neither branch runs, so the text stays empty and no bloated characters are
        /// mapped.
        /// </summary>
        public string Text
        {
            get
            {
                char placeHolder = CharacterUtils.GetPlaceHolderChar();
                char hyphenSubstitute = CharacterUtils.GetHyphenSubstitute();
                string text = string.Empty;

                if(WdRange==null)
                {
                    text = PpRange.Text;
                    // Table markers are swapped for the placeholder before mapping, so the lengths
                    // compared in MapBloatedCharacters match the text handed back here.
                    text = text.ReplaceTableDefinationChars(placeHolder);
                    MapBloatedCharacters(PpRange, text);
                }
                else if(PpRange== null)
                {
                    text = WdRange.Text;
                    text = text.ReplaceTableDefinationChars(placeHolder);
                    MapBloatedCharacters(WdRange, text);
                }

     
                // Cached here because GetRange and GetRange_Ppt skip the bloated-character shift
                // while this count is zero.
                BloatedCharsCount = BloatedChars.Count;
                return text.DisarmString(placeHolder, HyphenChar, hyphenSubstitute);
            }
        }

        public int BloatedCharsCount { get; private set; }

        /// <summary>
        /// Word only: the object from GetRange is cast to Word.Range before it is selected.
        /// </summary>
        public void SelectText(int startPos, int endPos)
        {
            (this.GetRange(startPos, endPos) as Word.Range).Select();
        }

        /// <summary>
        /// startPos and endPos are offsets into Text. Adding the range start makes them absolute
        /// document positions, and then each bloated character before or inside the span widens
        /// them. Example: range start 100, offsets 5..8, and a bloated character at 102..106 with
        /// one plain character gives 105..108, shifted by 3 to 108..111.
        /// </summary>
        public object GetRange(int startPos, int endPos, int paraStart = -1)
        {
            int newStart = startPos;
            int newEnd = endPos;

            Word.Range range = WdRange.Duplicate;
            newStart += range.Start;
            newEnd += range.Start;

            if (this.BloatedCharsCount > 0)
            {
                AdjustForBloatedChars(range, ref newStart, ref newEnd, paraStart);
            }

            range.SetRange(newStart, newEnd);

            {
                // The hyperlink check runs only while the shared hyperlink count is positive, and
                // CheckFastHyphenation lowers that count.
                if (appManager.TotalHyperlinkCount > 0)
                {
                    range = AdjustForIncorrectSelection(range);
                }
            }

            return range;
        }

        /// <summary>
        /// Unlike GetRange, no range start is added, and a null range is passed on, so in Ralmevik
        /// mode the bloated-character cutoff is paraStart. Any exception is logged and null is
        /// returned.
        /// </summary>
        public object GetRange_Ppt(int startPos, int endPos, int paraStart = -1)
        {
            try
            {
                 int newStart = startPos;
                int newEnd = endPos;

                if (this.BloatedCharsCount > 0)
                {
                    AdjustForBloatedChars(null, ref newStart, ref newEnd, paraStart);
                }

               

                // The PowerPoint range for the adjusted offsets is built by the shared PowerPoint
                // manager. A null result skips the hyperlink adjustment and is returned as is.
                TextRange2 range = appManagerPpt.GetNewRange(newStart, newEnd, paraStart);

                if (range != null)
                {
                    if (appManager.TotalHyperlinkCount > 0)
                    {
                        range = AdjustForIncorrectSelection_Ppt(range);
                    }
                }

                return range;
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("GetRange_Ppt failed: {0}", ex));
                return null;
            }
        }

        /// <summary>
        /// When the span lies wholly inside one hyperlink, the span is rebuilt from the current
        /// selection's range. It is selected only in Ralmevik mode.
        /// </summary>
        private Word.Range AdjustForIncorrectSelection(Word.Range range)
        {
            Word.Hyperlink hlink = range.Hyperlinks.Cast<Word.Hyperlink>().FirstOrDefault(x => range.Start >= x.Range.Start && range.End <= x.Range.End);

            if (hlink != null)
            {
                Word.Range selectionRange = this.appManager.GetRange(this.GetSelectionRange());
                selectionRange.SetRange(range.Start, range.End);

                if (appManager.IsRalmevikMode)
                {
                    selectionRange.Select();
                }

                range = selectionRange;
            }
            return range;
        }

        /// <summary>
        /// Looks for a shape on the active slide whose whole text equals the text of the range's
        /// parent, and rebuilds the span from that shape's characters, selecting it in Ralmevik
        /// mode. If no shape matches, or anything fails, the original range comes back.
        /// </summary>
        private TextRange2 AdjustForIncorrectSelection_Ppt(TextRange2 range)
        {
            try
            {
                if(range!=null)
                {
                    Slide activeSlide = range.Application.ActiveWindow?.View?.Slide;

                    if (activeSlide != null)
                    {
                        foreach (Microsoft.Office.Interop.PowerPoint.Shape shp in activeSlide.Shapes)
                        {
                            try
                            {
                                if (shp.HasTextFrame != MsoTriState.msoTrue)
                                    continue;

                                TextRange2 shpRange = shp.TextFrame2?.TextRange;

                                if (shpRange == null || shpRange.Length == 0)
                                    continue;

                                if (shpRange.Text == range.Parent?.Text)
                                {
                                    int newStart = range.Start;
                                    int newEnd = range.Start + range.Length;

                                    // Start is clamped to 1 and the count is cut off at the shape
                                    // length, with at least one character. Example: start 5,
                                    // length 3 in a 6-character shape gives min(8, 6) - 5 = 1
                                    // character.
                                    newStart = Math.Max(1, newStart);
                                    int charCount = Math.Min(newEnd, shpRange.Length) - newStart;
                                    if (charCount <= 0)
                                        charCount = 1;

                                    TextRange2 newRange = shpRange.Characters[newStart, charCount];

                                    if (appManager.IsRalmevikMode)
                                    {
                                        try { newRange.Select(); } catch { }
                                    }
                                    return newRange;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }         
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("AdjustForIncorrectSelection_Ppt failed: {0}", ex));
            }
            return range;
        }

        /// <summary>
        /// For each bloated character at or after the cutoff, indexDiff is its span minus its plain
        /// length. A character at or before the start shifts both ends, and one inside the span
        /// shifts only the end. Outside Ralmevik mode the cutoff is paraStart (default -1, so every
        /// entry passes) and a character exactly at the start moves only the end.
        /// </summary>
        private void AdjustForBloatedChars(Word.Range range, ref int startPos, ref int endPos, int paraStart = -1)
        {
            foreach (BloatedChar bc in this.BloatedChars)
            {
                string plainText = bc.PlainText.ToString();

                if (appManager.IsRalmevikMode)
                {
                    // In Ralmevik mode the cutoff is the Word range start; the PowerPoint caller
                    // passes no range, and its cutoff is the paragraph start.
                    if(bc.Start >= (range != null ? range.Start : paraStart))
                    {
                        int indexDiff = (bc.End - bc.Start) - bc.PlainText.Length;

                        if (bc.Start <= startPos)
                        {
                            startPos += indexDiff;
                            endPos += indexDiff;
                        }
                        else if (bc.Start < endPos)
                        {
                            endPos += indexDiff;
                        }
                    }
                }
                else if(bc.Start >= paraStart)
                {
                    int indexDiff = (bc.End - bc.Start) - bc.PlainText.Length;

                    if (bc.Start < startPos)
                    {
                        startPos += indexDiff;
                        endPos += indexDiff;
                    }
                    else if (bc.Start < endPos)
                    {
                        endPos += indexDiff;
                    }
                }
            }

           
        }

        /// <summary>
        /// Returns the Word selection for Word or the Outlook Word editor, and null for any other
        /// host.
        /// </summary>
        private Word.Selection GetSelection()
        {
            Word.Selection selection = null;
            if (appManager.IsWordApplication)
            {
                selection = ((Microsoft.Office.Interop.Word._Application)appManager.GetWordApplication()).Selection;
            }
            else if (appManager.IsOutlookApplication)
            {
                selection = appManager.GetOutlookWordEditorAppSelection();
            }
            return selection;
        }

        private Microsoft.Office.Interop.PowerPoint.Selection GetSelection_Ppt()
        {
            Microsoft.Office.Interop.PowerPoint.Selection selection = null;
            if (appManager.IsPowerPointApplication)
            {
                selection = appManager.GetPowerPointApplication().ActiveWindow.Selection;
            }
            return selection;
        }

        private Word.Range GetSelectionRange()
        {
            return this.GetSelection().Range;
        }
        
        private TextRange2 GetSelectionRange_Ppt()
        {
            return this.GetSelection_Ppt().TextRange2;
        }

        /// <summary>
        /// Returns true only when the range has no hidden text and none of the tracked kinds of
        /// object is found. Each kind is queried only while its shared count is positive, and
        /// checking stops at the first hit. A hit subtracts the count found from the shared count,
        /// so once a count reaches zero later ranges skip that query.
        /// </summary>
        private bool CheckFastHyphenation(Word.Range range)
        {
            bool isFastHyphenation = false;

            if (!appManager.IsContainsHiddenText(range))
            {
                isFastHyphenation = true;

                if (appManager.TotalHyperlinkCount > 0)
                {
                    int hyperlinkCount = range.Hyperlinks.Count;
                    if (hyperlinkCount > 0)
                    {
                        appManager.TotalHyperlinkCount -= hyperlinkCount;
                        isFastHyphenation = false;
                    }
                }

                if (isFastHyphenation && appManager.TotalBookmarkCount > 0)
                {
                    int bookmarkCount = range.Bookmarks.Count;
                    if (bookmarkCount > 0)
                    {
                        appManager.TotalBookmarkCount -= bookmarkCount;
                        isFastHyphenation = false;
                    }
                }

                if (isFastHyphenation && appManager.TotalFootnoteCount > 0)
                {
                    // A failing footnote or endnote query is ignored and counts as none found,
                    // leaving the fast path open.
                    try
                    {
                        int footnoteCount = range.Footnotes.Count;
                        if (footnoteCount > 0)
                        {
                            appManager.TotalFootnoteCount -= footnoteCount;
                            isFastHyphenation = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Do nothing
                    }
                }

                if (isFastHyphenation && appManager.TotalEndnoteCount > 0)
                {
                    try
                    {
                        int endnoteCount = range.Endnotes.Count;
                        if (endnoteCount > 0)
                        {
                            appManager.TotalEndnoteCount -= endnoteCount;
                            isFastHyphenation = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Do nothing
                    }
                }

                if (isFastHyphenation && appManager.TotalCommentCount > 0)
                {
                    int commentCount = range.Comments.Count;
                    if (commentCount > 0)
                    {
                        appManager.TotalCommentCount -= commentCount;
                        isFastHyphenation = false;
                    }
                }
            }

            return isFastHyphenation;
        }

        /// <summary>
        /// Positions come from GetRange, so Text must have been read first for bloated characters
        /// to be accounted for.
        /// </summary>
        public void ReplaceText(int startPos, int endPos, string replacement)
        {
            Word.Range range = this.GetRange(startPos, endPos) as Word.Range;

            if (appManager.IsHyphenationSession)
            {
                // Fast path: the span is overwritten in one assignment. Otherwise
                // InsertHyphenationPoints edits only the hyphen positions and leaves the other
                // characters in place.
                if (CheckFastHyphenation(range))
                {
                    range.Text = replacement;
                }                
                else
                {
                    this.InsertHyphenationPoints(range, replacement);
                }

                return;
            }

            // Regex.Split with a captured space keeps the spaces as tokens, so "a b" becomes "a",
            // " ", "b". That lines up with the per-character non-letter entries from
            // GetTypoWordCollectionByAlpha.
            IList<string> newTextWordCollection = this.GetNewTextWordCollection(replacement);

            if (range.Words.Count > 1)
            {
                List<Range> typoWords = this.GetTypoWordCollectionByAlpha(range).ToList();

                if (range.Footnotes.Cast<Word.Footnote>().ToList().Any())
                {
                    // When the range holds footnotes, entries consisting only of this control
                    // character are dropped so they are not paired with replacement tokens.
                    char noteChar = Convert.ToChar(2);
                    string noteCharString = noteChar.ToString();
                    typoWords = typoWords.Where(x => x.Text != noteCharString).ToList();
                }


                // Extra old tokens past the number of new tokens are deleted from the document and
                // then cut from the list. A failed delete is logged and the loop continues.
                if (typoWords.Count > newTextWordCollection.Count)
                {
                    for (int index = newTextWordCollection.Count; index < typoWords.Count; index++)
                    {
                        try
                        {
                            Range wordRange = typoWords[index];
                            wordRange.Delete();
                        }
                        catch (Exception ex)
                        {
                            logger.Error("RalmevikWordRange.ReplaceText() wordRange.Delete() : ", ex);
                            logger.Error("RalmevikWordRange.ReplaceText() wordRange.Delete() : \n typoWords =" + string.Join(", ", typoWords.Select(x => { return x.Text; }).ToArray()));
                            logger.Error("RalmevikWordRange.ReplaceText() wordRange.Delete() : \n newWords =" + string.Join(", ", newTextWordCollection.ToArray()));
                            // ignore exeptions
                        }
                    }

                    typoWords.RemoveRange(newTextWordCollection.Count, typoWords.Count - newTextWordCollection.Count);
                }

                for (int index = 0; index < typoWords.Count; index++)
                {
                    Range wordRange = typoWords[index];

                    // When there are more new tokens than old, the last old token receives all
                    // remaining new tokens joined together. Example: old "ab" and new "a", " ",
                    // "b" puts "a b" into that single range.
                    if (index == typoWords.Count - 1 && newTextWordCollection.Count > typoWords.Count)
                    {
                        string leftover = string.Empty;
                        for (int j = index; j < newTextWordCollection.Count; j++)
                        {
                            leftover += newTextWordCollection[j];
                        }
                        wordRange.Text = leftover;
                    }
                    else if (index < newTextWordCollection.Count)
                    {
                        string oldWord = wordRange.Text;
                        string newWord = newTextWordCollection[index];

                        if (oldWord != null && oldWord != newWord)
                        {
                            wordRange.Select();
                            Word.Selection selection = this.GetSelection();
                            Word.Hyperlink hlink = selection.Range.Hyperlinks.Cast<Word.Hyperlink>().FirstOrDefault(x => range.Start >= x.Range.Start && range.End <= x.Range.End);

                            if (hlink != null)
                            {
                                this.ReplaceHyperLinkText(hlink, wordRange, oldWord.Length, newWord);
                            }
                            else
                            {
                                // The new word is typed at the collapsed start and the old
                                // characters that follow it are deleted. Example: "teh" at 10
                                // becomes "the" at 10..13, and 13..16 is then removed.
                                int originalStart = selection.Start;
                                selection.Collapse();
                                selection.TypeText(newWord);
                                int newStartPos = originalStart + newWord.Length;
                                int newEndPos = newStartPos + oldWord.Length;
                                selection.SetRange(newStartPos, newEndPos);
                                selection.Delete();
                            }
                        }
                    }
                }
            }
            else
            {
                Word.Selection selection = this.GetSelection();
                Word.Hyperlink hlink = range.Hyperlinks.Cast<Word.Hyperlink>().FirstOrDefault(x => range.Start >= x.Range.Start && range.End <= x.Range.End);

                // Treated as hyperlink text when the selection text differs from the span, or when
                // the span covers the whole hyperlink, starting either at its start or one before
                // the end of its first character.
                if (hlink != null && (range.Text != selection.Text || ((hlink.Range.Start == range.Start || (hlink.Range.Characters.First.End - 1) == range.Start) && hlink.Range.End == range.End)))
                {
                    int lengthToReplace = range.End - range.Start;
                    this.ReplaceHyperLinkText(hlink, range, lengthToReplace, replacement);
                }
                else
                {
                    range.Text = replacement;
                }
            }
        }

        /// <summary>
        /// Walks the replacement and the range in step with 1-based indexes, since both counters
        /// are incremented before use. Matching characters advance both. A hyphen in the
        /// replacement that comes before the current original character is inserted. An original
        /// hyphen with no match is deleted. Any other mismatch skips one original character while
        /// holding the replacement position.
        /// </summary>
        private void InsertHyphenationPoints(Word.Range range, string replacement)
        {
            int replacementIndex = 0;
            int characterIndex = 0;
            bool isNewChar = false;
            string hyphenChar = this.HyphenChar.ToString();
            int replacementLength = replacement.Length;

            try
            {
                // Characters.Count is read again on every pass because each insert and delete
                // changes it.
                while (replacementIndex < replacementLength && characterIndex < range.Characters.Count)
                {
                    if (!isNewChar)
                    {
                        replacementIndex++;
                    }
                    else
                    {
                        isNewChar = false;
                    }

                    characterIndex++;

                    string rplChar = replacement.StrMidVb6Func(replacementIndex, 1);
                    string orgChar = range.Characters[characterIndex].Text;

                    if (rplChar != orgChar)
                    {
                        if (rplChar == hyphenChar && replacement.StrMidVb6Func(replacementIndex + 1, 1) == orgChar)
                        {
                            // After the insert, the hyphen sits at characterIndex, so the next
                            // pass compares the following replacement character with the original
                            // character that was shifted up.
                            range.Characters[characterIndex].InsertBefore(hyphenChar);
                        }
                        else if (orgChar == hyphenChar)
                        {
                            range.Characters[characterIndex].Delete();
                        }
                        else
                        {
                            isNewChar = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("RalmevikWordRange.InsertHyphenationPoints() : replacement " + replacement);
                throw ex;
            }
        }

        /// <summary>
        /// Rebuilds the display text as the part before the span's offset inside the hyperlink,
        /// then the replacement, then the part after offset plus length. Example: "hello world"
        /// starting at 50, span at 56 of length 5, and replacement "earth" gives "hello earth".
        /// Falls back to the range text when the display text is empty.
        /// </summary>
        public void ReplaceHyperLinkText(Word.Hyperlink hyperLink, Word.Range range, int textToReplaceLength, string replacement)
        {
            Word.Range hyperLinkRange = hyperLink.Range;
            string hyperLinkText = hyperLink.TextToDisplay;

            if (string.IsNullOrEmpty(hyperLinkText))
            {
                hyperLinkText = hyperLinkRange.Text;
            }

            if(appManager.IsRalmevikMode)
            {
                int startPos = range.Start - hyperLinkRange.Start;
                // A span that starts before the hyperlink is clamped to offset 0.
                startPos = startPos < 0 ? 0 : startPos;
                // The display text before the replaced span: startPos characters.
                string firstPart = startPos > 0 ? hyperLinkText.Substring(0, startPos) : string.Empty;
                startPos += textToReplaceLength;
                string lastPart = startPos < hyperLinkText.Length ? hyperLinkText.Substring(startPos) : string.Empty;
                hyperLink.TextToDisplay = firstPart + replacement + lastPart;
                return;
            }

            string firstPartTxt = string.Empty;

            int startPosTxt = range.Start - hyperLinkRange.Start;

            // Outside Ralmevik mode a negative offset yields an empty prefix, and an offset past
            // the text length also falls back to empty through the catch.
            try
            {
                firstPartTxt = startPosTxt > 0 ? hyperLinkText.Substring(0, startPosTxt) : string.Empty;
            }
            catch (Exception)
            {
                firstPartTxt = string.Empty;
            }

            startPosTxt += textToReplaceLength;
            // A suffix start at or past the end of the text leaves the suffix empty.
            string lastPartTxt = startPosTxt < hyperLinkText.Length ? hyperLinkText.Substring(startPosTxt) : string.Empty;
            hyperLink.TextToDisplay = firstPartTxt + replacement + lastPartTxt;
        }

        /// <summary>
        /// Splits the range into runs of letters, each as one range, and single non-letter
        /// characters, each as its own range. Example: "ab, c" gives "ab", ",", " ", "c". Ranges
        /// are taken from the current selection, so this moves the document selection as it goes.
        /// </summary>
        private IList<Range> GetTypoWordCollectionByAlpha(Range range)
        {
            bool saveRange = false;
            Range wordRange = null;
            List<Range> typoWords = new List<Range>();
            List<Range> charCollection = range.Characters.Cast<Range>().ToList();

            for (int i = 0; i < charCollection.Count; i++)
            {
                Range currentChar = charCollection[i];

                if (char.IsLetter(currentChar.Text, 0))
                {
                    if (!saveRange)
                    {
                        range.Select();
                        wordRange = this.appManager.GetRange(this.GetSelectionRange());
                        wordRange.Start = currentChar.Start;
                        saveRange = true;
                    }

                    // A letter run that reaches the last character ends at that character's end.
                    // Otherwise a run ends at the start of the next non-letter.
                    if (i == charCollection.Count - 1)
                    {
                        wordRange.End = currentChar.End;
                        typoWords.Add(wordRange);
                    }
                }
                else
                {
                    if (saveRange)
                    {
                        wordRange.End = currentChar.Start;
                        typoWords.Add(wordRange);
                        saveRange = false;
                    }

                    currentChar.Select();
                    wordRange = appManager.GetRange(this.GetSelectionRange());
                    typoWords.Add(wordRange);
                }
            }

            return typoWords;
        }

        private IList<string> GetNewTextWordCollection(string text)
        {
            return Regex.Split(text, "( )").ToList();
        }

        /// <summary>
        /// The characters are copied to a list first, so deleting hyphens does not disturb the
        /// iteration.
        /// </summary>
        public void RemoveHyphenationPoints()
        {
            List<Microsoft.Office.Interop.Word.Range> charRanges = this.WdRange.Characters.Cast<Microsoft.Office.Interop.Word.Range>().ToList();
            charRanges.ForEach(charRange =>
            {
                if (charRange.Text == HyphenChar.ToString())
                {
                    charRange.Delete();
                }
            });
        }

        /// <summary>
        /// The excess is the range's span minus the flattened text length. Characters are walked
        /// only when the excess is positive. For PowerPoint the expression reduces to Length minus
        /// text length.
        /// </summary>
        private void MapBloatedCharacters(object range, string text)
        {
            int textLength = text.Length;
            long diff = 0;

            Word.Range wrange = range as Word.Range;
            if(wrange!=null)
            {
                diff = wrange.End - wrange.Start - textLength;
                if (diff > 0)
                    MapBloatedCharsSequential(wrange, diff);
            }
            else
            {
                TextRange2 pprange = range as TextRange2;

                if (pprange != null)
                {
                    diff = pprange.Start + pprange.Length - pprange.Start - textLength;
                    if(diff > 0)
                        MapBloatedCharsSequential_PPT(pprange, diff);
                }
            }
        }


        /// <summary>
        /// Each character's span is measured from the previous character's end, beginning at the
        /// range start, so gaps count toward the following character. A character with empty text
        /// moves its span onto the next one by pulling that character's Start back. The walk stops
        /// once the whole excess is accounted for, or after more than Count non-empty characters.
        /// </summary>
        private void MapBloatedCharsSequential(Word.Range range, long diff)
        {
            int start = 0;

            bool isNewChar = false;
            int index = 0;

            Word.Characters charsEnum = range.Characters;
            int loopEndCount = charsEnum.Count;

            int end = range.Start;

            foreach (Word.Range character in charsEnum)
            {
                if (!isNewChar)
                {
                    start = end;
                }
                else
                {
                    character.Start = start;
                    isNewChar = false;
                }

                end = character.End;

                string charText = character.Text;

                if (string.IsNullOrEmpty(charText))
                {
                    isNewChar = true;
                    continue;
                }

                if (this.MapBloatedChar(character, start, end))
                {
                    // Example: "x" whose span runs from 20 to 24 is recorded as bloated, and the
                    // excess falls by 24 - 20 - 1 = 3.
                    diff -= (end - start - charText.Length);

                    if (diff == 0) break;
                }

                ++index;
                if (index > loopEndCount)
                    break;
            }
        }

        /// <summary>
        /// Mirrors MapBloatedCharsSequential. After an empty character, a new range of the current
        /// character's length is built from the held start, instead of changing Start.
        /// </summary>
        private void MapBloatedCharsSequential_PPT(TextRange2 range, long diff)
        {
            int start = 0;

            bool isNewChar = false;
            int index = 0;

            TextRange2 charsEnum = range.Characters;
            int loopEndCount = charsEnum.Count;

            int end = range.Start;

            TextRange2 pprchar= null;

            foreach (TextRange2 character in charsEnum)
            {
                if (!isNewChar)
                {
                    start = end;
                    pprchar = character;
                }
                else
                {
                    pprchar = appManagerPpt.GetNewRange(start, start + character.Length, -1);                   
                    isNewChar = false;
                }

                end = pprchar.Start + pprchar.Length;

                string charText = pprchar.Text;

                if (string.IsNullOrEmpty(charText))
                {
                    isNewChar = true;
                    continue;
                }

                if (this.MapBloatedChar(pprchar, start, end))
                {
                    diff -= (end - start - charText.Length);

                    if (diff == 0) break;
                }

                ++index;
                if (index > loopEndCount)
                    break;
            }
        }

        /// <summary>
        /// A character counts as bloated only when its span is over 1 and wider than its text after
        /// table markers are replaced. Recorded positions are absolute, as AdjustForBloatedChars
        /// expects.
        /// </summary>
        private bool MapBloatedChar(object character, int startPos, int endPos)
        {
            bool isBloatedChar = false;

            if ((endPos - startPos) > 1)
            {
                string charText = "";
                Word.Range charWRange = character as Word.Range;
                if(charWRange !=null)
                    charText = charWRange.Text;
                else
                {
                    TextRange2 charPRange = character as TextRange2;
                    if (charPRange != null)
                        charText = charPRange.Text;
                }
                charText = charText.ReplaceTableDefinationChars(CharacterUtils.GetPlaceHolderChar());

                if ((endPos - startPos) > charText.Length)
                {
                    BloatedChar bloatedChar = new BloatedChar(startPos, endPos, charText);

                    // The Contains check stops an entry that is already in the list, by
                    // BloatedChar equality, from being added again when Text is read more than
                    // once.
                    if (!BloatedChars.Contains(bloatedChar))
                    {
                        BloatedChars.Add(bloatedChar);
                    }

                    isBloatedChar = true;
                }
                else
                {
                    isBloatedChar = false;
                }
            }

            return isBloatedChar;
        }
    }
}
