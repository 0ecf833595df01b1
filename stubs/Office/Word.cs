// Stand-in for the Office interop assemblies and the VSTO runtime, which no registry serves: only what this add-in calls.
// Microsoft.Office.Interop.Word: the members the add-in calls (directly or late-bound) and the application events its
// ThisAddIn subscribes. Shapes follow the Word PIA: [ComImport] interfaces (so `ref` arguments may be left out),
// VARIANTs as `dynamic`, collections enumerable with 1-based indexers, enum values as in Word.
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    // ---- Application -------------------------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000001")]
    public interface _Application
    {
        /// <summary>
        /// Unlike the Word PIA, these members carry no DispId and follow their own order rather
        /// than the type library's vtable layout, and only a few of Word's application members are
        /// declared.
        /// </summary>
        void Activate();
        Document ActiveDocument { get; }
        Window ActiveWindow { get; }
        Microsoft.Office.Core.LanguageSettings LanguageSettings { get; }
        Microsoft.Office.Core.MsoLanguageID Language { get; }
        string Name { get; }
        Options Options { get; }
        void ScreenRefresh();
        bool ScreenUpdating { get; set; }
        Selection Selection { get; }
        string StatusBar { set; }
        UndoRecord UndoRecord { get; }
        string Version { get; }
    }

    public delegate void ApplicationEvents4_DocumentChangeEventHandler();
    public delegate void ApplicationEvents4_DocumentOpenEventHandler(Document Doc);
    public delegate void ApplicationEvents4_NewDocumentEventHandler(Document Doc);
    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);
    public delegate void ApplicationEvents4_WindowActivateEventHandler(Document Doc, Window Wn);
    public delegate void ApplicationEvents4_WindowSelectionChangeEventHandler(Selection Sel);
    public delegate void ApplicationEvents4_WindowBeforeRightClickEventHandler(Selection Sel, ref bool Cancel);

    /// <summary>The application's event source, as in the PIA (not a COM interface itself).</summary>
    public interface ApplicationEvents4_Event
    {
        /// <summary>
        /// The PIA's event interface carries a ComEventInterface attribute naming the source
        /// interface and an event provider, which is what hooks += to Word's connection point; this
        /// one has none, and nothing in these stubs raises any of these events.
        /// </summary>
        event ApplicationEvents4_DocumentChangeEventHandler DocumentChange;
        event ApplicationEvents4_DocumentOpenEventHandler DocumentOpen;
        event ApplicationEvents4_NewDocumentEventHandler NewDocument;
        event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;
        event ApplicationEvents4_WindowActivateEventHandler WindowActivate;
        event ApplicationEvents4_WindowSelectionChangeEventHandler WindowSelectionChange;
        event ApplicationEvents4_WindowBeforeRightClickEventHandler WindowBeforeRightClick;
    }

    /// <summary>
    /// Without the PIA's CoClass attribute, new Application() does not compile here, whereas with
    /// the PIA it starts Word.
    /// </summary>
    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000002")]
    public interface Application : _Application, ApplicationEvents4_Event { }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000003")]
    public interface Options
    {
        bool SmartCutPaste { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000004")]
    public interface UndoRecord
    {
        void StartCustomRecord(string Name = "");
        void EndCustomRecord();
        bool IsRecordingCustomRecord { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000005")]
    public interface Window
    {
        int Hwnd { get; }
        Selection Selection { get; }
        void SetFocus();
        View View { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000006")]
    public interface Windows : IEnumerable
    {
        int Count { get; }
        Window this[object Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000007")]
    public interface View
    {
        WdSpecialPane SplitSpecial { get; set; }
        WdViewType Type { get; set; }
    }

    // ---- Document ----------------------------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000008")]
    public interface _Document
    {
        void Activate();
        Window ActiveWindow { get; }
        Application Application { get; }
        Bookmarks Bookmarks { get; }
        Range Content { get; }
        dynamic CustomDocumentProperties { get; }
        string FullName { get; }
        /// <summary>
        /// The PIA pairs this getter with set_Compatibility, since Word's Compatibility is
        /// read/write; only the getter is declared here.
        /// </summary>
        bool get_Compatibility(WdCompatibility Type);
        string Name { get; }
        Paragraphs Paragraphs { get; }
        WdProtectionType ProtectionType { get; }
        Range Range([In, Optional] ref object Start, [In, Optional] ref object End);
        bool ReadOnly { get; }
        Sections Sections { get; }
        Shapes Shapes { get; }
        bool ShowRevisions { get; set; }
        bool TrackRevisions { get; set; }
        Windows Windows { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000009")]
    public interface Document : _Document { }

    // ---- Range, Selection, text ----------------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000010")]
    public interface Range
    {
        Bookmarks Bookmarks { get; }
        Characters Characters { get; }
        void Collapse([In, Optional] ref object Direction);
        Comments Comments { get; }
        int Delete([In, Optional] ref object Unit, [In, Optional] ref object Count);
        Document Document { get; }
        Range Duplicate { get; }
        int End { get; set; }
        Endnotes Endnotes { get; }
        Find Find { get; }
        Font Font { get; set; }
        Footnotes Footnotes { get; }
        Hyperlinks Hyperlinks { get; }
        void InsertBefore(string Text);
        Range Next([In, Optional] ref object Unit, [In, Optional] ref object Count);
        Paragraphs Paragraphs { get; }
        Range Previous([In, Optional] ref object Unit, [In, Optional] ref object Count);
        void Select();
        void SetRange(int Start, int End);
        int Start { get; set; }
        WdStoryType StoryType { get; }
        string Text { get; set; }
        TextRetrievalMode TextRetrievalMode { get; set; }
        Words Words { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000011")]
    public interface Selection
    {
        void Collapse([In, Optional] ref object Direction);
        int Delete([In, Optional] ref object Unit, [In, Optional] ref object Count);
        Document Document { get; }
        int End { get; set; }
        Font Font { get; set; }
        Hyperlinks Hyperlinks { get; }
        Paragraphs Paragraphs { get; }
        Range Range { get; }
        void SetRange(int Start, int End);
        int Start { get; set; }
        string Text { get; set; }
        void TypeText(string Text);
        Words Words { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000012")]
    public interface TextRetrievalMode
    {
        bool IncludeFieldCodes { get; set; }
        bool IncludeHiddenText { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000013")]
    public interface Font
    {
        int Hidden { get; set; }
        WdUnderline Underline { get; set; }
        WdColor UnderlineColor { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000014")]
    public interface Find
    {
        void ClearFormatting();
        bool Execute(
            [In, Optional] ref object FindText, [In, Optional] ref object MatchCase, [In, Optional] ref object MatchWholeWord,
            [In, Optional] ref object MatchWildcards, [In, Optional] ref object MatchSoundsLike, [In, Optional] ref object MatchAllWordForms,
            [In, Optional] ref object Forward, [In, Optional] ref object Wrap, [In, Optional] ref object Format,
            [In, Optional] ref object ReplaceWith, [In, Optional] ref object Replace, [In, Optional] ref object MatchKashida,
            [In, Optional] ref object MatchDiacritics, [In, Optional] ref object MatchAlefHamza, [In, Optional] ref object MatchControl);
        Font Font { get; set; }
        bool Format { get; set; }
        bool Forward { get; set; }
        string Text { get; set; }
        WdFindWrap Wrap { get; set; }
    }

    // ---- Collections and their items -----------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000015")]
    public interface Characters : IEnumerable
    {
        int Count { get; }
        Range First { get; }
        Range Last { get; }
        Range this[int Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000016")]
    public interface Words : IEnumerable
    {
        int Count { get; }
        Range this[int Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000017")]
    public interface Paragraph
    {
        Range Range { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000018")]
    public interface Paragraphs : IEnumerable
    {
        int Count { get; }
        Paragraph First { get; }
        Paragraph Last { get; }
        Paragraph this[int Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000019")]
    public interface Bookmark
    {
        void Delete();
        string Name { get; }
        Range Range { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000020")]
    public interface Bookmarks : IEnumerable
    {
        Bookmark Add(string Name, [In, Optional] ref object Range);
        int Count { get; }
        Bookmark this[object Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000021")]
    public interface Comments : IEnumerable
    {
        int Count { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000022")]
    public interface Footnote
    {
        Range Range { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000023")]
    public interface Footnotes : IEnumerable
    {
        int Count { get; }
        Footnote this[int Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000024")]
    public interface Endnote
    {
        Range Range { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000025")]
    public interface Endnotes : IEnumerable
    {
        int Count { get; }
        Endnote this[int Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000026")]
    public interface Hyperlink
    {
        Range Range { get; }
        string TextToDisplay { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000027")]
    public interface Hyperlinks : IEnumerable
    {
        int Count { get; }
        Hyperlink this[object Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000028")]
    public interface Section
    {
        HeadersFooters Footers { get; }
        HeadersFooters Headers { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000029")]
    public interface Sections : IEnumerable
    {
        int Count { get; }
        Section this[int Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000030")]
    public interface HeaderFooter
    {
        Range Range { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000031")]
    public interface HeadersFooters : IEnumerable
    {
        int Count { get; }
        HeaderFooter this[WdHeaderFooterIndex Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000032")]
    public interface Shape
    {
        TextFrame TextFrame { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000033")]
    public interface Shapes : IEnumerable
    {
        int Count { get; }
        Shape this[object Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000034")]
    public interface TextFrame
    {
        int HasText { get; }
        Range TextRange { get; }
    }

    /// <summary>Present only because the PIA has it: it collides with System.Threading.Tasks.Task where both are imported.</summary>
    [ComImport, Guid("5A1D0000-0000-4000-8000-100000000035")]
    public interface Task { }

    // ---- Enums (values as in Word) -------------------------------------------------------------------------------

    public enum WdCollapseDirection
    {
        wdCollapseEnd = 0,
        wdCollapseStart = 1,
    }

    /// <summary>Word colours are BGR integers; only the automatic colour is named here.</summary>
    public enum WdColor
    {
        wdColorAutomatic = -16777216,
    }

    public enum WdCompatibility
    {
        wdSelectFieldWithFirstOrLastCharacter = 45,
    }

    public enum WdFindWrap
    {
        wdFindStop = 0,
        wdFindContinue = 1,
        wdFindAsk = 2,
    }

    public enum WdHeaderFooterIndex
    {
        wdHeaderFooterPrimary = 1,
        wdHeaderFooterFirstPage = 2,
        wdHeaderFooterEvenPages = 3,
    }

    public enum WdProtectionType
    {
        wdNoProtection = -1,
        wdAllowOnlyRevisions = 0,
        wdAllowOnlyComments = 1,
        wdAllowOnlyFormFields = 2,
        wdAllowOnlyReading = 3,
    }

    public enum WdSpecialPane
    {
        /// <summary>
        /// Only wdPaneNone is named; Word's enum has many more panes, such as the footnotes,
        /// endnotes and comments panes, which still cast to this type.
        /// </summary>
        wdPaneNone = 0,
    }

    public enum WdStoryType
    {
        /// <summary>
        /// Only two of Word's story types are named; the real enum also covers footnotes, endnotes,
        /// comments, headers and footers.
        /// </summary>
        wdMainTextStory = 1,
        wdTextFrameStory = 5,
    }

    public enum WdUnderline
    {
        /// <summary>
        /// Word also names further underlines, such as words-only, double and dotted, which this
        /// stub leaves out; their values still cast to this type.
        /// </summary>
        wdUnderlineNone = 0,
        wdUnderlineSingle = 1,
        wdUnderlineThick = 6,
        wdUnderlineDash = 7,
        wdUnderlineWavy = 11,
        wdUnderlineWavyHeavy = 27,
    }

    public enum WdViewType
    {
        wdNormalView = 1,
        wdOutlineView = 2,
        wdPrintView = 3,
        wdPrintPreview = 4,
        wdMasterView = 5,
        wdWebView = 6,
        wdReadingView = 7,
    }
}
