// Stand-in for the Office interop assemblies, which no registry serves: a plain in-memory Word document for tests and
// late-bound calls, part of the Office stand-in. It implements the Word interfaces of Word.cs with only the members the
// add-in's document code calls; the others throw NotImplementedException.
// The document holds its text and, per character, the underline style and colour. Positions are 0-based with an
// exclusive End, as Word's are; paragraphs end at '\r' and the text always ends with one. Ranges are live: when text
// before or inside a range changes, its Start and End move as Word's do, and typed text takes the formatting of the
// character before it (the text replacing a span takes that of the span's first character). Positions outside the
// document move to its ends, as Word's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using Word = Microsoft.Office.Interop.Word;

namespace Ralmevik.Stubs.Office
{
    /// <summary>Word itself, holding one document in one window.</summary>
    public sealed class InMemoryWordApplication : Word.Application
    {
        public InMemoryWordApplication(InMemoryDocument document, int uiLanguage = 1033)
        {
            ActiveDocument = document;
            LanguageSettings = new InMemoryLanguageSettings(uiLanguage);
        }

        public Document ActiveDocument { get; set; }
        public Window ActiveWindow => ActiveDocument?.ActiveWindow;
        public Selection Selection => ActiveWindow?.Selection;
        public bool ScreenUpdating { get; set; } = true;
        public string StatusBar { get; set; }
        public UndoRecord UndoRecord { get; } = new InMemoryUndoRecord();
        public string Version => "16.0";
        public string Name => "Microsoft Word";
        public void Activate() { }
        public void ScreenRefresh() { }
        public LanguageSettings LanguageSettings { get; }
        public MsoLanguageID Language => throw new NotImplementedException();
        public Options Options => throw new NotImplementedException();

#pragma warning disable CS0067 // raised by no one: the tests call the handlers themselves
        public event ApplicationEvents4_DocumentChangeEventHandler DocumentChange;
        public event ApplicationEvents4_DocumentOpenEventHandler DocumentOpen;
        public event ApplicationEvents4_NewDocumentEventHandler NewDocument;
        public event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;
        public event ApplicationEvents4_WindowActivateEventHandler WindowActivate;
        public event ApplicationEvents4_WindowSelectionChangeEventHandler WindowSelectionChange;
        public event ApplicationEvents4_WindowBeforeRightClickEventHandler WindowBeforeRightClick;
#pragma warning restore CS0067
    }

    /// <summary>The custom undo records opened and closed, by name.</summary>
    public sealed class InMemoryUndoRecord : UndoRecord
    {
        public List<string> Records { get; } = new List<string>();
        public bool IsRecordingCustomRecord { get; private set; }

        public void StartCustomRecord(string Name = "")
        {
            Records.Add(Name);
            IsRecordingCustomRecord = true;
        }

        public void EndCustomRecord()
        {
            IsRecordingCustomRecord = false;
        }
    }

    /// <summary>A document: its text, the formatting of each character and the live ranges on it.</summary>
    public sealed class InMemoryDocument : Document
    {
        internal struct Format
        {
            public WdUnderline Underline;
            public int Color;
        }

        internal static readonly Format Plain = new Format { Underline = WdUnderline.wdUnderlineNone, Color = (int)WdColor.wdColorAutomatic };

        private readonly StringBuilder text;
        internal readonly List<Format> formats;
        private readonly List<WeakReference<InMemoryRange>> ranges = new List<WeakReference<InMemoryRange>>();
        private readonly InMemoryWindow window;

        /// <summary>A document holding the text (a final '\r' is added when missing), in its own Word.</summary>
        public InMemoryDocument(string text, string name = "Document1")
        {
            this.text = new StringBuilder(text.EndsWith("\r") ? text : text + "\r");
            formats = Enumerable.Repeat(Plain, this.text.Length).ToList();
            Name = name;
            Application = new InMemoryWordApplication(this);
            window = new InMemoryWindow(this);
            Bookmarks = new InMemoryBookmarks();
        }

        /// <summary>The whole text, paragraph marks included.</summary>
        public string Text => text.ToString();

        public Word.Application Application { get; }
        public Window ActiveWindow => window;
        public Bookmarks Bookmarks { get; }
        public Word.Range Content => NewRange(0, text.Length);
        public string Name { get; }
        /// <summary>An unsaved document's full name is its name.</summary>
        public string FullName => Name;
        public Paragraphs Paragraphs => new InMemoryParagraphs(this, 0, text.Length);
        public WdProtectionType ProtectionType => WdProtectionType.wdNoProtection;
        public bool ReadOnly => false;
        public bool ShowRevisions { get; set; } = true;
        public bool TrackRevisions { get; set; }
        public void Activate() { }

        public Word.Range Range(ref object Start, ref object End)
        {
            return NewRange(Position(Start, 0), Position(End, text.Length));
        }

        /// <summary>Range() and Range(start, end) as the add-in calls them through the interface, which lets it leave out ref.</summary>
        public Word.Range Range() => NewRange(0, text.Length);

        public Word.Range Range(int Start, int End) => NewRange(Start, End);

        public dynamic CustomDocumentProperties => throw new NotImplementedException();
        public bool get_Compatibility(WdCompatibility Type) => throw new NotImplementedException();
        public Sections Sections => new InMemorySections();
        public Shapes Shapes => new InMemoryNone();
        public Windows Windows => throw new NotImplementedException();

        internal int Length => text.Length;

        internal string Slice(int start, int end) => text.ToString(start, end - start);

        internal InMemoryRange NewRange(int start, int end)
        {
            var range = new InMemoryRange(this, 0, 0);
            range.SetRange(start, end);
            ranges.RemoveAll(r => !r.TryGetTarget(out _));
            ranges.Add(new WeakReference<InMemoryRange>(range));
            return range;
        }

        /// <summary>Replaces [start, end) with value and moves every live range as Word does; editor ends on the new text.</summary>
        internal void Replace(int start, int end, string value, InMemoryRange editor)
        {
            Format inherited = end > start ? formats[start] : start > 0 ? formats[start - 1] : Plain;
            text.Remove(start, end - start).Insert(start, value);
            formats.RemoveRange(start, end - start);
            formats.InsertRange(start, Enumerable.Repeat(inherited, value.Length));
            foreach (var reference in ranges)
            {
                if (reference.TryGetTarget(out InMemoryRange range) && range != editor)
                    range.Move(start, end, value.Length);
            }
            editor.SetBounds(start, start + value.Length);
        }

        /// <summary>The [start, end) of each paragraph touching [start, end); a collapsed span touches the paragraph it is in.</summary>
        internal List<Tuple<int, int>> ParagraphBounds(int start, int end)
        {
            var result = new List<Tuple<int, int>>();
            int from = 0;
            while (from < text.Length)
            {
                int mark = text.ToString().IndexOf('\r', from);
                int to = mark < 0 ? text.Length : mark + 1;
                bool touches = start == end ? from <= start && (start < to || to == text.Length) : from < end && to > start;
                if (touches) result.Add(Tuple.Create(from, to));
                from = to;
            }
            return result;
        }

        /// <summary>
        /// The [start, end) of each word touching [start, end), as Word counts words: a run of letters and digits (with
        /// apostrophes), or one other character, each with the spaces after it; a paragraph mark is a word of its own.
        /// </summary>
        internal List<Tuple<int, int>> WordBounds(int start, int end)
        {
            var result = new List<Tuple<int, int>>();
            string all = text.ToString();
            for (int from = 0, to; from < all.Length; from = to)
            {
                to = from + 1;
                if (char.IsLetterOrDigit(all[from]))
                    while (to < all.Length && (char.IsLetterOrDigit(all[to]) || all[to] == '\'')) to++;
                if (all[from] != '\r')
                    while (to < all.Length && all[to] == ' ') to++;
                bool touches = start == end ? from <= start && start < to : from < end && to > start;
                if (touches) result.Add(Tuple.Create(from, to));
            }
            return result;
        }

        internal static int Position(object value, int missing)
        {
            return value == null || value is Missing ? missing : Convert.ToInt32(value);
        }
    }

    public sealed class InMemoryWindow : Window
    {
        private readonly InMemorySelection selection;

        public InMemoryWindow(InMemoryDocument document)
        {
            selection = new InMemorySelection(document);
        }

        public Selection Selection => selection;
        public int Hwnd => 0;
        public void SetFocus() { }
        public View View => throw new NotImplementedException();
    }

    /// <summary>A span of a document that follows the edits made to it.</summary>
    public sealed class InMemoryRange : Word.Range
    {
        private readonly InMemoryDocument document;
        private int start;
        private int end;

        internal InMemoryRange(InMemoryDocument document, int start, int end)
        {
            this.document = document;
            this.start = start;
            this.end = end;
            TextRetrievalMode = new InMemoryTextRetrievalMode();
        }

        public Document Document => document;

        public int Start
        {
            get => start;
            set => SetRange(value, Math.Max(value, end));
        }

        public int End
        {
            get => end;
            set => SetRange(Math.Min(start, value), value);
        }

        /// <summary>As in Word, positions outside the document are moved to its ends, and an End before Start to Start.</summary>
        public void SetRange(int Start, int End)
        {
            start = Math.Min(Math.Max(Start, 0), document.Length);
            end = Math.Max(start, Math.Min(End, document.Length));
        }

        public string Text
        {
            get => document.Slice(start, end);
            set => document.Replace(start, end, value ?? string.Empty, this);
        }

        public Word.Range Duplicate => document.NewRange(start, end);
        public Font Font { get => new InMemoryFont(document, this); set => throw new NotImplementedException(); }
        public Find Find => find ?? (find = new InMemoryFind(document, this));
        private InMemoryFind find;
        public Paragraphs Paragraphs => new InMemoryParagraphs(document, start, end);
        public Characters Characters => new InMemoryCharacters(document, start, end);
        public Hyperlinks Hyperlinks => new InMemoryHyperlinks();
        public TextRetrievalMode TextRetrievalMode { get; set; }
        public WdStoryType StoryType => WdStoryType.wdMainTextStory;

        public void Select()
        {
            document.ActiveWindow.Selection.SetRange(start, end);
        }

        public void Collapse(ref object Direction)
        {
            if (InMemoryDocument.Position(Direction, (int)WdCollapseDirection.wdCollapseStart) == (int)WdCollapseDirection.wdCollapseEnd)
                start = end;
            else
                end = start;
        }

        public void InsertBefore(string Text)
        {
            int oldEnd = end;
            document.Replace(start, start, Text, this);
            end = oldEnd + Text.Length;
        }

        public int Delete(ref object Unit, ref object Count)
        {
            int removed = end - start;
            Text = string.Empty;
            return removed;
        }

        public Bookmarks Bookmarks => ((InMemoryBookmarks)document.Bookmarks).Within(start, end);
        public Comments Comments => new InMemoryNone();
        public Endnotes Endnotes => new InMemoryNone();
        public Footnotes Footnotes => new InMemoryNone();
        public Words Words => new InMemoryWords(document, start, end);
        public Word.Range Next(ref object Unit, ref object Count) => throw new NotImplementedException();
        public Word.Range Previous(ref object Unit, ref object Count) => throw new NotImplementedException();

        internal void SetBounds(int start, int end)
        {
            this.start = start;
            this.end = end;
        }

        /// <summary>Follows the replacement of [from, to) by inserted characters.</summary>
        internal void Move(int from, int to, int inserted)
        {
            start = Moved(start, from, to, inserted, isEnd: false);
            end = Math.Max(start, Moved(end, from, to, inserted, isEnd: true));
        }

        private static int Moved(int position, int from, int to, int inserted, bool isEnd)
        {
            if (position < from) return position;
            // Text typed where a range starts goes before it; text typed where it ends stays outside it.
            if (position == from && from == to) return isEnd ? position : position + inserted;
            if (position == from) return position;
            if (position >= to) return position + inserted - (to - from);
            // Inside the replaced span: the range keeps the new text.
            return isEnd ? from + inserted : from;
        }

        public override string ToString() => $"[{start}, {end}) \"{Text}\"";
    }

    /// <summary>The window's selection: a live span of the document, the caret when collapsed.</summary>
    public sealed class InMemorySelection : Selection
    {
        private readonly InMemoryRange range;

        internal InMemorySelection(InMemoryDocument document)
        {
            range = document.NewRange(0, 0);
        }

        public Document Document => range.Document;
        public int Start { get => range.Start; set => range.Start = value; }
        public int End { get => range.End; set => range.End = value; }
        public void SetRange(int Start, int End) => range.SetRange(Start, End);
        public string Text { get => range.Text; set => range.Text = value; }
        public Word.Range Range => range.Duplicate;
        public Font Font { get => range.Font; set => throw new NotImplementedException(); }
        public Paragraphs Paragraphs => range.Paragraphs;
        public Hyperlinks Hyperlinks => range.Hyperlinks;
        public void Collapse(ref object Direction) => range.Collapse(ref Direction);
        public int Delete(ref object Unit, ref object Count) => range.Delete(ref Unit, ref Count);

        /// <summary>Types over the selection, leaving the caret after the typed text.</summary>
        public void TypeText(string Text)
        {
            range.Text = Text;
            range.SetRange(range.End, range.End);
        }

        public Words Words => range.Words;
    }

    /// <summary>The formatting of a range's characters; a mixed value reads as wdUndefined, a caret reads the character before it.</summary>
    public sealed class InMemoryFont : Font
    {
        private const int Undefined = 9999999;
        private readonly InMemoryDocument document;
        private readonly InMemoryRange range;

        internal InMemoryFont(InMemoryDocument document, InMemoryRange range)
        {
            this.document = document;
            this.range = range;
        }

        public WdUnderline Underline
        {
            get => (WdUnderline)Read(f => (int)f.Underline);
            set => Write(f => { f.Underline = value; return f; });
        }

        public WdColor UnderlineColor
        {
            get => (WdColor)Read(f => f.Color);
            set => Write(f => { f.Color = (int)value; return f; });
        }

        public int Hidden { get => 0; set => throw new NotImplementedException(); }

        private int Read(Func<InMemoryDocument.Format, int> value)
        {
            if (range.Start == range.End)
                return value(range.Start > 0 ? document.formats[range.Start - 1] : InMemoryDocument.Plain);
            var values = document.formats.Skip(range.Start).Take(range.End - range.Start).Select(value).Distinct().ToList();
            return values.Count == 1 ? values[0] : Undefined;
        }

        private void Write(Func<InMemoryDocument.Format, InMemoryDocument.Format> change)
        {
            for (int i = range.Start; i < range.End; i++)
                document.formats[i] = change(document.formats[i]);
        }
    }

    /// <summary>
    /// Find by formatting only (empty Text): the first run of characters in the range with the asked underline
    /// and colour; on success the range becomes that run.
    /// </summary>
    public sealed class InMemoryFind : Find
    {
        private readonly InMemoryDocument document;
        private readonly InMemoryRange range;
        private readonly FindFont font = new FindFont();

        internal InMemoryFind(InMemoryDocument document, InMemoryRange range)
        {
            this.document = document;
            this.range = range;
        }

        public string Text { get; set; } = string.Empty;
        public bool Format { get; set; }
        public bool Forward { get; set; } = true;
        public WdFindWrap Wrap { get; set; }
        public Font Font { get => font; set => throw new NotImplementedException(); }

        public void ClearFormatting()
        {
            font.Underline = null;
            font.Color = null;
            Format = false;
        }

        public bool Execute(ref object FindText, ref object MatchCase, ref object MatchWholeWord, ref object MatchWildcards,
            ref object MatchSoundsLike, ref object MatchAllWordForms, ref object Forward, ref object Wrap, ref object Format,
            ref object ReplaceWith, ref object Replace, ref object MatchKashida, ref object MatchDiacritics,
            ref object MatchAlefHamza, ref object MatchControl)
        {
            if (!string.IsNullOrEmpty(Text) || !this.Forward || (font.Underline == null && font.Color == null))
                throw new NotImplementedException("Only a forward search by underline formatting is implemented.");

            int from = range.Start;
            while (from < range.End && !Matches(document.formats[from])) from++;
            if (from >= range.End) return false;
            int to = from;
            while (to < range.End && Matches(document.formats[to])) to++;
            range.SetRange(from, to);
            return true;
        }

        private bool Matches(InMemoryDocument.Format format)
        {
            return (font.Underline == null || format.Underline == font.Underline)
                && (font.Color == null || format.Color == font.Color);
        }

        private sealed class FindFont : Font
        {
            public WdUnderline? Underline;
            public int? Color;

            WdUnderline Font.Underline { get => Underline ?? WdUnderline.wdUnderlineNone; set => Underline = value; }
            WdColor Font.UnderlineColor { get => (WdColor)(Color ?? (int)WdColor.wdColorAutomatic); set => Color = (int)value; }
            int Font.Hidden { get => 0; set => throw new NotImplementedException(); }
        }
    }

    public sealed class InMemoryTextRetrievalMode : TextRetrievalMode
    {
        public bool IncludeFieldCodes { get; set; }
        public bool IncludeHiddenText { get; set; }
    }

    public sealed class InMemoryParagraph : Paragraph
    {
        internal InMemoryParagraph(Word.Range range)
        {
            Range = range;
        }

        public Word.Range Range { get; }
    }

    /// <summary>The paragraphs touching a span, numbered from 1.</summary>
    public sealed class InMemoryParagraphs : Paragraphs
    {
        private readonly InMemoryDocument document;
        private readonly List<Tuple<int, int>> bounds;

        internal InMemoryParagraphs(InMemoryDocument document, int start, int end)
        {
            this.document = document;
            bounds = document.ParagraphBounds(start, end);
        }

        public int Count => bounds.Count;
        public Paragraph this[int Index] => new InMemoryParagraph(document.NewRange(bounds[Index - 1].Item1, bounds[Index - 1].Item2));
        public Paragraph First => this[1];
        public Paragraph Last => this[Count];

        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= Count; i++) yield return this[i];
        }
    }

    /// <summary>The characters of a span, each a range of one, numbered from 1.</summary>
    public sealed class InMemoryCharacters : Characters
    {
        private readonly InMemoryDocument document;
        private readonly int start;
        private readonly int end;

        internal InMemoryCharacters(InMemoryDocument document, int start, int end)
        {
            this.document = document;
            this.start = start;
            this.end = end;
        }

        public int Count => end - start;
        public Word.Range this[int Index] => document.NewRange(start + Index - 1, start + Index);
        public Word.Range First => this[1];
        public Word.Range Last => this[Count];

        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= Count; i++) yield return this[i];
        }
    }

    /// <summary>The words touching a span, each a range with its trailing spaces, numbered from 1.</summary>
    public sealed class InMemoryWords : Words
    {
        private readonly InMemoryDocument document;
        private readonly List<Tuple<int, int>> bounds;

        internal InMemoryWords(InMemoryDocument document, int start, int end)
        {
            this.document = document;
            bounds = document.WordBounds(start, end);
        }

        public int Count => bounds.Count;
        public Word.Range this[int Index] => document.NewRange(bounds[Index - 1].Item1, bounds[Index - 1].Item2);

        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= Count; i++) yield return this[i];
        }
    }

    public sealed class InMemoryBookmark : Bookmark
    {
        internal InMemoryBookmark(string name, Word.Range range)
        {
            Name = name;
            Range = range;
        }

        public string Name { get; }
        public Word.Range Range { get; }
        public void Delete() => throw new NotImplementedException();
    }

    /// <summary>Bookmarks by name; adding a name again moves the bookmark, as in Word.</summary>
    public sealed class InMemoryBookmarks : Bookmarks
    {
        private readonly List<InMemoryBookmark> bookmarks = new List<InMemoryBookmark>();

        public Bookmark Add(string Name, ref object Range)
        {
            bookmarks.RemoveAll(b => b.Name == Name);
            var bookmark = new InMemoryBookmark(Name, ((Word.Range)Range).Duplicate);
            bookmarks.Add(bookmark);
            return bookmark;
        }

        public int Count => bookmarks.Count;
        public Bookmark this[object Index] => Index is string name ? bookmarks.First(b => b.Name == name) : bookmarks[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => bookmarks.GetEnumerator();

        /// <summary>The bookmarks that lie within [start, end], as a range's Bookmarks.</summary>
        internal InMemoryBookmarks Within(int start, int end)
        {
            var within = new InMemoryBookmarks();
            within.bookmarks.AddRange(bookmarks.Where(b => b.Range.Start >= start && b.Range.End <= end));
            return within;
        }
    }

    /// <summary>A document without hyperlinks.</summary>
    public sealed class InMemoryHyperlinks : Hyperlinks
    {
        public int Count => 0;
        public Hyperlink this[object Index] => throw new ArgumentOutOfRangeException(nameof(Index));
        public IEnumerator GetEnumerator() => Enumerable.Empty<Hyperlink>().GetEnumerator();
    }

    /// <summary>A document without footnotes, endnotes, comments or shapes.</summary>
    public sealed class InMemoryNone : Footnotes, Endnotes, Comments, Shapes
    {
        public int Count => 0;
        Footnote Footnotes.this[int Index] => throw new ArgumentOutOfRangeException(nameof(Index));
        Endnote Endnotes.this[int Index] => throw new ArgumentOutOfRangeException(nameof(Index));
        Shape Shapes.this[object Index] => throw new ArgumentOutOfRangeException(nameof(Index));
        public IEnumerator GetEnumerator() => Enumerable.Empty<object>().GetEnumerator();
    }

    /// <summary>The document's one section, whose headers and footers are empty stories of their own.</summary>
    public sealed class InMemorySections : Sections, Section
    {
        public int Count => 1;
        public Section this[int Index] => Index == 1 ? this : throw new ArgumentOutOfRangeException(nameof(Index));
        public HeadersFooters Headers { get; } = new InMemoryHeadersFooters();
        public HeadersFooters Footers { get; } = new InMemoryHeadersFooters();
        public IEnumerator GetEnumerator() { yield return this; }
    }

    public sealed class InMemoryHeadersFooters : HeadersFooters
    {
        private readonly Dictionary<WdHeaderFooterIndex, HeaderFooter> stories = Enum.GetValues(typeof(WdHeaderFooterIndex))
            .Cast<WdHeaderFooterIndex>().ToDictionary(i => i, i => (HeaderFooter)new InMemoryHeaderFooter());

        public int Count => stories.Count;
        public HeaderFooter this[WdHeaderFooterIndex Index] => stories[Index];
        public IEnumerator GetEnumerator() => stories.Values.GetEnumerator();
    }

    public sealed class InMemoryHeaderFooter : HeaderFooter
    {
        private readonly InMemoryDocument story = new InMemoryDocument(string.Empty, "Header");

        public Word.Range Range => story.Range();
    }

    /// <summary>The application's UI language, the one it is made with.</summary>
    public sealed class InMemoryLanguageSettings : LanguageSettings
    {
        private readonly int uiLanguage;

        public InMemoryLanguageSettings(int uiLanguage) { this.uiLanguage = uiLanguage; }

        public int get_LanguageID(MsoAppLanguageID Id) => uiLanguage;
    }
}
