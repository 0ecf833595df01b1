// Stand-in for the Office interop assemblies, which no registry serves: a plain in-memory PowerPoint presentation for
// tests and late-bound calls, part of the Office stand-in. It implements the PowerPoint interfaces of PowerPoint.cs and
// the text model of Core.cs (TextFrame2, TextRange2, Font2) with only the members the add-in's presentation code
// calls; the others throw NotImplementedException. Members the add-in reaches late-bound (Application.ActivePresentation,
// .ActiveWindow, .Version) are public on the classes.
// Each shape holds its text and, per character, the underline style and colour. As in PowerPoint, text positions are
// 1-based within the shape's text (TextRange2.Start), paragraphs end at '\r' (the last one has none), shape ids are
// numbered per slide from 2, and a text range is a fixed span of its shape (Start, Length), not following later edits.
// Text put in takes the formatting of the character before it (the first replaced character when a span is
// replaced). Nothing is selected until a range or shape is selected.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using ColorFormat2 = Microsoft.Office.Core.ColorFormat;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Ralmevik.Stubs.Office
{
    /// <summary>PowerPoint itself, holding one presentation in one window.</summary>
    public sealed class InMemoryPowerPoint : PowerPoint.Application
    {
        public InMemoryPowerPoint(InMemoryPresentation presentation, int uiLanguage = 1033)
        {
            ActivePresentation = presentation;
            LanguageSettings = new InMemoryLanguageSettings(uiLanguage);
            ActiveWindow = new InMemoryPptWindow(this);
        }

        public Presentation ActivePresentation { get; }
        public DocumentWindow ActiveWindow { get; }
        public string Name => "Microsoft PowerPoint";
        public string Version => "16.0";
        public int HWND => throw new NotImplementedException();
        public LanguageSettings LanguageSettings { get; }

#pragma warning disable CS0067 // raised by no one: the tests call the handlers themselves
        public event EApplication_WindowSelectionChangeEventHandler WindowSelectionChange;
        public event EApplication_WindowBeforeRightClickEventHandler WindowBeforeRightClick;
        public event EApplication_WindowActivateEventHandler WindowActivate;
        public event EApplication_PresentationCloseEventHandler PresentationClose;
        public event EApplication_PresentationOpenEventHandler PresentationOpen;
        public event EApplication_AfterNewPresentationEventHandler AfterNewPresentation;
        public event EApplication_AfterPresentationOpenEventHandler AfterPresentationOpen;
#pragma warning restore CS0067
    }

    /// <summary>A presentation: its slides, in their own PowerPoint.</summary>
    public sealed class InMemoryPresentation : Presentation
    {
        private readonly List<InMemorySlide> slides = new List<InMemorySlide>();

        public InMemoryPresentation(string name = "Presentation1")
        {
            Name = name;
            Application = new InMemoryPowerPoint(this);
        }

        public PowerPoint.Application Application { get; }
        public string Name { get; }
        /// <summary>An unsaved presentation's full name is its name.</summary>
        public string FullName => Name;
        public Slides Slides => new InMemorySlides(slides);
        public DocumentWindows Windows => throw new NotImplementedException();

        internal InMemoryPptSelection Selection => (InMemoryPptSelection)Application.ActiveWindow.Selection;

        public InMemorySlide AddSlide()
        {
            var slide = new InMemorySlide(this, 256 + slides.Count);
            slides.Add(slide);
            return slide;
        }

        internal int IndexOf(InMemorySlide slide) => slides.IndexOf(slide) + 1;
    }

    public sealed class InMemoryPptWindow : DocumentWindow
    {
        public InMemoryPptWindow(InMemoryPowerPoint application)
        {
            Selection = new InMemoryPptSelection(application);
        }

        public PowerPoint.Selection Selection { get; }
        public View View => throw new NotImplementedException();
    }

    /// <summary>The window's selection: nothing, a shape, or a span of a shape's text (a caret when empty).</summary>
    public sealed class InMemoryPptSelection : PowerPoint.Selection
    {
        private InMemoryShape shape;
        private int start;
        private int length;

        public InMemoryPptSelection(PowerPoint.Application application)
        {
            Application = application;
        }

        public PowerPoint.Application Application { get; }
        public PpSelectionType Type { get; private set; } = PpSelectionType.ppSelectionNone;

        /// <summary>As in PowerPoint, the shape holding a text selection counts as selected too.</summary>
        public PowerPoint.ShapeRange ShapeRange => Type == PpSelectionType.ppSelectionNone
            ? throw new InvalidOperationException("Nothing is selected.") : new InMemoryShapeRange(shape);

        public TextRange2 TextRange2 => Type == PpSelectionType.ppSelectionText
            ? new InMemoryTextRange2(shape, start, length) : throw new InvalidOperationException("No text is selected.");

        public PowerPoint.TextRange TextRange => Type == PpSelectionType.ppSelectionText
            ? new InMemoryTextRange(shape, start, length) : throw new InvalidOperationException("No text is selected.");

        public SlideRange SlideRange => throw new NotImplementedException();

        public void Unselect()
        {
            Type = PpSelectionType.ppSelectionNone;
            shape = null;
        }

        internal void SelectText(InMemoryShape shape, int start, int length)
        {
            this.shape = shape;
            this.start = start;
            this.length = length;
            Type = PpSelectionType.ppSelectionText;
        }
    }

    public sealed class InMemorySlides : Slides
    {
        private readonly List<InMemorySlide> slides;

        internal InMemorySlides(List<InMemorySlide> slides) { this.slides = slides; }

        public int Count => slides.Count;
        public Slide this[object Index] => slides[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => slides.ToList().GetEnumerator();
    }

    public sealed class InMemorySlide : Slide
    {
        private readonly InMemoryPresentation presentation;
        private readonly List<InMemoryShape> shapes = new List<InMemoryShape>();

        internal InMemorySlide(InMemoryPresentation presentation, int slideId)
        {
            this.presentation = presentation;
            SlideID = slideId;
        }

        public int SlideID { get; }
        public int SlideIndex => presentation.IndexOf(this);
        public Shapes Shapes => new InMemoryShapes(shapes);
        public Hyperlinks Hyperlinks => throw new NotImplementedException();

        internal InMemoryPresentation Presentation => presentation;

        /// <summary>A text box at the place given (shape ids count from 2 on each slide, as PowerPoint's do).</summary>
        public InMemoryShape AddTextBox(string text, float top = 0, float left = 0) => Add(text, top, left);

        /// <summary>A shape without a text frame, such as a picture.</summary>
        public InMemoryShape AddPicture(float top = 0, float left = 0) => Add(null, top, left);

        private InMemoryShape Add(string text, float top, float left)
        {
            var shape = new InMemoryShape(this, shapes.Count + 2, shapes.Count + 1, text) { Top = top, Left = left };
            shapes.Add(shape);
            return shape;
        }
    }

    public sealed class InMemoryShapes : Shapes
    {
        private readonly List<InMemoryShape> shapes;

        internal InMemoryShapes(List<InMemoryShape> shapes) { this.shapes = shapes; }

        public int Count => shapes.Count;
        public PowerPoint.Shape this[object Index] => shapes[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => shapes.ToList().GetEnumerator();
    }

    public sealed class InMemoryShapeRange : PowerPoint.ShapeRange
    {
        private readonly InMemoryShape shape;

        internal InMemoryShapeRange(InMemoryShape shape) { this.shape = shape; }

        public int Count => 1;
        public PowerPoint.Shape this[object Index] => Convert.ToInt32(Index) == 1 ? shape : throw new ArgumentOutOfRangeException(nameof(Index));
        public IEnumerator GetEnumerator() => new[] { shape }.GetEnumerator();
    }

    /// <summary>A shape on a slide, with text (a text box) or without a text frame (a picture).</summary>
    public sealed class InMemoryShape : PowerPoint.Shape
    {
        internal struct Format
        {
            public MsoTextUnderlineType Underline;
            public int UnderlineColor;
        }

        internal static readonly Format Plain = new Format { Underline = MsoTextUnderlineType.msoNoUnderline, UnderlineColor = 0 };

        private readonly InMemorySlide slide;
        private readonly StringBuilder text;
        internal readonly List<Format> formats;

        internal InMemoryShape(InMemorySlide slide, int id, int zOrder, string text)
        {
            this.slide = slide;
            Id = id;
            ZOrderPosition = zOrder;
            Name = (text == null ? "Picture " : "TextBox ") + (id - 1);
            if (text != null)
            {
                this.text = new StringBuilder(text);
                formats = Enumerable.Repeat(Plain, text.Length).ToList();
            }
        }

        /// <summary>The shape's whole text.</summary>
        public string Text => text?.ToString();

        public int Id { get; }
        public int ZOrderPosition { get; }
        public string Name { get; set; }
        public float Top { get; set; }
        public float Left { get; set; }
        public dynamic Parent => slide;
        public MsoTriState HasTextFrame => text != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public PowerPoint.TextFrame TextFrame => text != null ? new InMemoryTextFrame(this) : throw new InvalidOperationException("The shape has no text frame.");
        public TextFrame2 TextFrame2 => text != null ? new InMemoryTextFrame2(this) : throw new InvalidOperationException("The shape has no text frame.");

        internal InMemoryPresentation Presentation => slide.Presentation;
        internal int Length => text.Length;

        internal string Slice(int start, int length)
        {
            int from = Math.Min(start, text.Length);
            return text.ToString(from, Math.Min(length, text.Length - from));
        }

        /// <summary>Replaces the characters [start, start + length) (0-based) by value; the new text takes the formatting given.</summary>
        internal void Replace(int start, int length, string value, Format inherited)
        {
            start = Math.Min(start, text.Length);
            length = Math.Min(length, text.Length - start);
            text.Remove(start, length).Insert(start, value);
            formats.RemoveRange(start, length);
            formats.InsertRange(start, Enumerable.Repeat(inherited, value.Length));
        }

        internal Format FormatAt(int index) => index >= 0 && index < formats.Count ? formats[index] : Plain;

        /// <summary>The (start, length), 0-based, of each paragraph: a '\r' ends one and belongs to it.</summary>
        internal List<Tuple<int, int>> Paragraphs()
        {
            var result = new List<Tuple<int, int>>();
            string all = text.ToString();
            int from = 0;
            while (from < all.Length)
            {
                int mark = all.IndexOf('\r', from);
                int to = mark < 0 ? all.Length : mark + 1;
                result.Add(Tuple.Create(from, to - from));
                from = to;
            }
            if (all.EndsWith("\r")) result.Add(Tuple.Create(all.Length, 0));
            return result;
        }
    }

    public sealed class InMemoryTextFrame : PowerPoint.TextFrame
    {
        private readonly InMemoryShape shape;

        internal InMemoryTextFrame(InMemoryShape shape) { this.shape = shape; }

        public MsoTriState HasText => shape.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public dynamic Parent => shape;
        public PowerPoint.TextRange TextRange => new InMemoryTextRange(shape, 0, shape.Length);
    }

    public sealed class InMemoryTextFrame2 : TextFrame2
    {
        private readonly InMemoryShape shape;

        internal InMemoryTextFrame2(InMemoryShape shape) { this.shape = shape; }

        public MsoTriState HasText => shape.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public dynamic Parent => shape;
        public TextRange2 TextRange => new InMemoryTextRange2(shape, 0, shape.Length);
    }

    /// <summary>
    /// A span of a shape's text (start 0-based here; Start is 1-based). Characters, Paragraphs and Words return the span
    /// counted in that unit: Count, the [Start, Length] indexer and enumeration then go by the unit.
    /// </summary>
    public sealed class InMemoryTextRange2 : TextRange2Indexed
    {
        private enum Unit { None, Characters, Paragraphs }

        private readonly InMemoryShape shape;
        private readonly int start;
        private int length;
        private readonly Unit unit;

        internal InMemoryTextRange2(InMemoryShape shape, int start, int length) : this(shape, start, length, Unit.None) { }

        private InMemoryTextRange2(InMemoryShape shape, int start, int length, Unit unit)
        {
            this.shape = shape;
            this.start = start;
            this.length = length;
            this.unit = unit;
        }

        public int Start => start + 1;
        public int Length => length;
        public dynamic Application => shape.Presentation.Application;
        public dynamic Parent => new InMemoryTextFrame2(shape);
        public Font2 Font => new InMemoryFont2(shape, start, length);

        public string Text
        {
            get => shape.Slice(start, length);
            set
            {
                shape.Replace(start, length, value ?? string.Empty, shape.FormatAt(length > 0 ? start : start - 1));
                length = (value ?? string.Empty).Length;
            }
        }

        public TextRange2Indexed Characters => new InMemoryTextRange2(shape, start, length, Unit.Characters);
        public TextRange2Indexed Paragraphs => new InMemoryTextRange2(shape, start, length, Unit.Paragraphs);
        public TextRange2Indexed Words => throw new NotImplementedException();

        public int Count => unit == Unit.Characters ? length : unit == Unit.Paragraphs ? ParagraphSpans().Count : 1;

        public TextRange2 this[int Start, int Length = -1] =>
            unit == Unit.Characters ? get_Characters(Start, Length)
            : unit == Unit.Paragraphs ? get_Paragraphs(Start, Length)
            : throw new NotImplementedException();

        /// <summary>Start 1-based within the range; both left out, the whole range; Length left out, one character.</summary>
        public TextRange2 get_Characters(int Start = -1, int Length = -1)
        {
            if (Start == -1 && Length == -1) return new InMemoryTextRange2(shape, start, length);
            int from = Math.Min(Math.Max(Start, 1) - 1, length);
            int count = Length == -1 ? 1 : Length;
            return new InMemoryTextRange2(shape, start + from, Math.Max(0, Math.Min(count, length - from)));
        }

        /// <summary>The paragraphs touching the range, numbered from 1; both left out, all of them; Length left out, one.</summary>
        public TextRange2 get_Paragraphs(int Start = -1, int Length = -1)
        {
            var spans = ParagraphSpans();
            int first = Start == -1 ? 1 : Start;
            int count = Length == -1 ? (Start == -1 ? spans.Count : 1) : Length;
            if (first < 1 || first > spans.Count || count < 1)
                return new InMemoryTextRange2(shape, start + length, 0);
            var last = spans[Math.Min(first + count - 1, spans.Count) - 1];
            int from = spans[first - 1].Item1;
            return new InMemoryTextRange2(shape, from, last.Item1 + last.Item2 - from, Unit.Paragraphs);
        }

        public TextRange2 get_Words(int Start = -1, int Length = -1) => throw new NotImplementedException();

        /// <summary>Puts the text after the range; it takes the formatting of the range's last character.</summary>
        public TextRange2 InsertAfter(string NewText = "")
        {
            shape.Replace(start + length, 0, NewText, shape.FormatAt(start + length - 1));
            return new InMemoryTextRange2(shape, start + length, NewText.Length);
        }

        public void Delete()
        {
            shape.Replace(start, length, string.Empty, InMemoryShape.Plain);
            length = 0;
        }

        public void Select() => shape.Presentation.Selection.SelectText(shape, start, length);

        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= Count; i++)
                yield return this[i, 1];
        }

        private List<Tuple<int, int>> ParagraphSpans() =>
            shape.Paragraphs().Where(p => length == 0 ? p.Item1 <= start && start <= p.Item1 + p.Item2 : p.Item1 < start + length && p.Item1 + p.Item2 > start).ToList();

        public override string ToString() => $"[{Start}, +{length}) \"{Text}\"";
    }

    /// <summary>The underline of a span: reading gives the span's own when its characters agree (Mixed otherwise).</summary>
    public sealed class InMemoryFont2 : Font2
    {
        private readonly InMemoryShape shape;
        private readonly int start;
        private readonly int length;

        internal InMemoryFont2(InMemoryShape shape, int start, int length)
        {
            this.shape = shape;
            this.start = start;
            this.length = length;
        }

        private IEnumerable<int> Indexes => Enumerable.Range(start, Math.Max(0, Math.Min(length, shape.Length - start)));

        public MsoTextUnderlineType UnderlineStyle
        {
            get
            {
                var styles = Indexes.Select(i => shape.formats[i].Underline).Distinct().ToList();
                return styles.Count == 0 ? MsoTextUnderlineType.msoNoUnderline : styles.Count == 1 ? styles[0] : MsoTextUnderlineType.msoUnderlineMixed;
            }
            set
            {
                foreach (int i in Indexes)
                    shape.formats[i] = new InMemoryShape.Format { Underline = value, UnderlineColor = shape.formats[i].UnderlineColor };
            }
        }

        public ColorFormat2 UnderlineColor => new UnderlineColorFormat(this);

        /// <summary>The underline colour (a BGR integer); a span of several colours reads as its first character's.</summary>
        private sealed class UnderlineColorFormat : ColorFormat2
        {
            private readonly InMemoryFont2 font;

            public UnderlineColorFormat(InMemoryFont2 font) { this.font = font; }

            public int RGB
            {
                get => font.shape.FormatAt(font.start).UnderlineColor;
                set
                {
                    foreach (int i in font.Indexes)
                        font.shape.formats[i] = new InMemoryShape.Format { Underline = font.shape.formats[i].Underline, UnderlineColor = value };
                }
            }
        }

        public MsoTriState Allcaps { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public float BaselineOffset { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public MsoTriState Bold { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public MsoTriState DoubleStrikeThrough { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public FillFormat Fill => throw new NotImplementedException();
        public ColorFormat2 Highlight => throw new NotImplementedException();
        public MsoTriState Italic { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public float Kerning { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string Name { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string NameAscii { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string NameComplexScript { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string NameFarEast { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string NameOther { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public float Size { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public MsoTriState Smallcaps { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public float Spacing { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public MsoTextStrike Strike { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public MsoTriState Subscript { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public MsoTriState Superscript { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }

    /// <summary>The older text model of a shape (TextFrame.TextRange), positions as TextRange2's.</summary>
    public sealed class InMemoryTextRange : PowerPoint.TextRange
    {
        private readonly InMemoryShape shape;
        private readonly int start;
        private readonly int length;

        internal InMemoryTextRange(InMemoryShape shape, int start, int length)
        {
            this.shape = shape;
            this.start = start;
            this.length = length;
        }

        public string Text
        {
            get => shape.Slice(start, length);
            set => throw new NotImplementedException();
        }

        /// <summary>Start 1-based within the range; Length may be 0 (a caret).</summary>
        public PowerPoint.TextRange Characters(int Start = -1, int Length = -1)
        {
            var range = (InMemoryTextRange2)new InMemoryTextRange2(shape, start, length).get_Characters(Start, Length);
            return new InMemoryTextRange(shape, range.Start - 1, range.Length);
        }

        /// <summary>No text of these presentations carries an action: a click does nothing.</summary>
        public ActionSettings ActionSettings => new InMemoryActionSettings();

        public void Select() => shape.Presentation.Selection.SelectText(shape, start, length);

        public PowerPoint.Font Font => throw new NotImplementedException();
        public dynamic Parent => new InMemoryTextFrame(shape);
    }

    public sealed class InMemoryActionSettings : ActionSettings, ActionSetting
    {
        public int Count => 2;
        public ActionSetting this[PpMouseActivation Index] => this;
        public IEnumerator GetEnumerator() => new[] { this, this }.GetEnumerator();
        public PpActionType Action { get => PpActionType.ppActionNone; set => throw new NotImplementedException(); }
        public PowerPoint.Hyperlink Hyperlink => throw new NotImplementedException();
    }
}
