// Stand-in for the Office interop assemblies and the VSTO runtime, which no registry serves: only what this add-in calls.
// Microsoft.Office.Interop.PowerPoint: the members the add-in calls (directly or late-bound) and the application events its
// ThisAddIn subscribes. [ComImport] interfaces as in the PIA, VARIANTs as `dynamic`, collections enumerable with 1-based indexers.
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    // ---- Application -------------------------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000001")]
    public interface _Application
    {
        /// <summary>
        /// Unlike the PIA, these members carry no DispId and follow their own order rather than the
        /// type library's vtable layout, and only a handful are declared, while the real
        /// _Application has far more.
        /// </summary>
        Presentation ActivePresentation { get; }
        DocumentWindow ActiveWindow { get; }
        int HWND { get; }
        LanguageSettings LanguageSettings { get; }
        string Name { get; }
        string Version { get; }
    }

    public delegate void EApplication_WindowSelectionChangeEventHandler(Selection Sel);
    public delegate void EApplication_WindowBeforeRightClickEventHandler(Selection Sel, ref bool Cancel);
    public delegate void EApplication_WindowActivateEventHandler(Presentation Pres, DocumentWindow Wn);
    public delegate void EApplication_PresentationCloseEventHandler(Presentation Pres);
    public delegate void EApplication_PresentationOpenEventHandler(Presentation Pres);
    public delegate void EApplication_AfterNewPresentationEventHandler(Presentation Pres);
    public delegate void EApplication_AfterPresentationOpenEventHandler(Presentation Pres);

    /// <summary>The application's event source, as in the PIA (not a COM interface itself).</summary>
    public interface EApplication_Event
    {
        /// <summary>
        /// The PIA's event interface carries a ComEventInterface attribute naming the source
        /// interface and an event provider, which is what hooks += to PowerPoint's connection
        /// point; this one has none, and nothing in these stubs raises any of these events.
        /// </summary>
        event EApplication_WindowSelectionChangeEventHandler WindowSelectionChange;
        event EApplication_WindowBeforeRightClickEventHandler WindowBeforeRightClick;
        event EApplication_WindowActivateEventHandler WindowActivate;
        event EApplication_PresentationCloseEventHandler PresentationClose;
        event EApplication_PresentationOpenEventHandler PresentationOpen;
        event EApplication_AfterNewPresentationEventHandler AfterNewPresentation;
        event EApplication_AfterPresentationOpenEventHandler AfterPresentationOpen;
    }

    /// <summary>
    /// The PIA marks Application with a CoClass attribute, so new Application() starts PowerPoint;
    /// without it this interface cannot be constructed.
    /// </summary>
    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000002")]
    public interface Application : _Application, EApplication_Event { }

    // ---- Presentation, windows, views --------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000003")]
    public interface _Presentation
    {
        Application Application { get; }
        string FullName { get; }
        string Name { get; }
        Slides Slides { get; }
        DocumentWindows Windows { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000004")]
    public interface Presentation : _Presentation { }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000005")]
    public interface DocumentWindow
    {
        Selection Selection { get; }
        View View { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000006")]
    public interface DocumentWindows : IEnumerable
    {
        int Count { get; }
        DocumentWindow this[int Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000007")]
    public interface View
    {
        void GotoSlide(int Index);
        /// <summary>The Slide shown.</summary>
        dynamic Slide { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000008")]
    public interface Selection
    {
        Application Application { get; }
        ShapeRange ShapeRange { get; }
        SlideRange SlideRange { get; }
        TextRange TextRange { get; }
        TextRange2 TextRange2 { get; }
        PpSelectionType Type { get; }
        void Unselect();
    }

    // ---- Slides and shapes -----------------------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000009")]
    public interface _Slide
    {
        Hyperlinks Hyperlinks { get; }
        Shapes Shapes { get; }
        int SlideID { get; }
        int SlideIndex { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000010")]
    public interface Slide : _Slide { }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000011")]
    public interface Slides : IEnumerable
    {
        int Count { get; }
        Slide this[object Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000012")]
    public interface SlideRange : IEnumerable
    {
        int Count { get; }
        Slide this[object Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000013")]
    public interface Shape
    {
        MsoTriState HasTextFrame { get; }
        int Id { get; }
        float Left { get; set; }
        string Name { get; set; }
        /// <summary>The Slide (or group) holding the shape.</summary>
        dynamic Parent { get; }
        TextFrame TextFrame { get; }
        TextFrame2 TextFrame2 { get; }
        float Top { get; set; }
        int ZOrderPosition { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000014")]
    public interface Shapes : IEnumerable
    {
        int Count { get; }
        Shape this[object Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000015")]
    public interface ShapeRange : IEnumerable
    {
        int Count { get; }
        Shape this[object Index] { get; }
    }

    // ---- Text ------------------------------------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000016")]
    public interface TextFrame
    {
        MsoTriState HasText { get; }
        TextRange TextRange { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000017")]
    public interface TextRange
    {
        ActionSettings ActionSettings { get; }
        TextRange Characters(int Start = -1, int Length = -1);
        Font Font { get; }
        /// <summary>The TextFrame holding the text.</summary>
        dynamic Parent { get; }
        void Select();
        string Text { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000018")]
    public interface Font
    {
        ColorFormat Color { get; }
        MsoTriState Underline { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000019")]
    public interface ColorFormat
    {
        int RGB { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000020")]
    public interface ActionSetting
    {
        PpActionType Action { get; set; }
        Hyperlink Hyperlink { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000021")]
    public interface ActionSettings : IEnumerable
    {
        int Count { get; }
        ActionSetting this[PpMouseActivation Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000022")]
    public interface Hyperlink
    {
        string Address { get; set; }
        string ScreenTip { get; set; }
        string SubAddress { get; set; }
        string TextToDisplay { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-300000000023")]
    public interface Hyperlinks : IEnumerable
    {
        int Count { get; }
        Hyperlink this[int Index] { get; }
    }

    // ---- Enums (values as in PowerPoint) ----------------------------------------------------------------------------

    public enum PpActionType
    {
        /// <summary>
        /// Only none and hyperlink are named, while PowerPoint's enum also has the
        /// slide-navigation, end-show, macro, program and mixed actions; other values still cast to
        /// this type.
        /// </summary>
        ppActionNone = 0,
        ppActionHyperlink = 7,
    }

    public enum PpMouseActivation
    {
        ppMouseClick = 1,
        ppMouseOver = 2,
    }

    public enum PpParagraphAlignment
    {
        ppAlignmentMixed = -2,
        ppAlignLeft = 1,
        ppAlignCenter = 2,
        ppAlignRight = 3,
        ppAlignJustify = 4,
    }

    public enum PpSelectionType
    {
        ppSelectionNone = 0,
        ppSelectionSlides = 1,
        ppSelectionShapes = 2,
        ppSelectionText = 3,
    }
}
