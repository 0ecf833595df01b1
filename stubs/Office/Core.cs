// Stand-in for the Office interop assemblies and the VSTO runtime, which no registry serves: only what this add-in calls.
// Microsoft.Office.Core (office.dll): ribbon interfaces, the Office-2007 text model PowerPoint hands out (TextRange2, Font2),
// language settings, document properties and the enums the add-in names, with the values Office uses.
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
    // ---- Ribbon ------------------------------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000001")]
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000002")]
    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000003")]
    public interface IRibbonControl
    {
        /// <summary>The window (Word Window, PowerPoint DocumentWindow, Outlook Inspector/Explorer) the control belongs to.</summary>
        dynamic Context { get; }
        string Id { get; }
        string Tag { get; }
    }

    /// <summary>Present only because office.dll has it: it collides with Microsoft.Office.Tools.CustomTaskPane where both are imported.</summary>
    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000004")]
    public interface CustomTaskPane { }

    // ---- Language settings and document properties -------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000005")]
    public interface LanguageSettings
    {
        /// <summary>The COM indexed property LanguageID[Id], as C# sees it.</summary>
        int get_LanguageID(MsoAppLanguageID Id);
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000006")]
    public interface DocumentProperties : IEnumerable
    {
        DocumentProperty Add(string Name, bool LinkToContent, [Optional] object Type, [Optional] object Value, [Optional] object LinkSource);
        int Count { get; }
        DocumentProperty this[object Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000007")]
    public interface DocumentProperty
    {
        string Name { get; set; }
        dynamic Value { get; set; }
    }

    // ---- Text (TextFrame2 / TextRange2 / Font2) ---------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000008")]
    public interface TextFrame2
    {
        MsoTriState HasText { get; }
        /// <summary>The Shape holding the frame.</summary>
        dynamic Parent { get; }
        TextRange2 TextRange { get; }
    }

    /// <summary>
    /// Text of a shape. Characters, Words and Paragraphs are COM indexed properties with two optional arguments
    /// (Start, Length). C# reads them as <c>get_Characters(start, length)</c>, as <c>Characters[start, length]</c>
    /// and, with both left out, as <c>Characters</c>; C# can't declare such a property, so here the property returns a
    /// <see cref="TextRange2Indexed"/> (the whole range, with a [Start, Length] indexer) and the get_ methods take the
    /// arguments.
    /// </summary>
    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000009")]
    public interface TextRange2 : IEnumerable
    {
        /// <summary>The host application (e.g. PowerPoint.Application).</summary>
        dynamic Application { get; }
        TextRange2Indexed Characters { get; }
        int Count { get; }
        void Delete();
        Font2 Font { get; }
        TextRange2 get_Characters(int Start = -1, int Length = -1);
        TextRange2 get_Paragraphs(int Start = -1, int Length = -1);
        TextRange2 get_Words(int Start = -1, int Length = -1);
        TextRange2 InsertAfter(string NewText = "");
        int Length { get; }
        TextRange2Indexed Paragraphs { get; }
        /// <summary>The TextFrame2 holding the text.</summary>
        dynamic Parent { get; }
        void Select();
        int Start { get; }
        string Text { get; set; }
        TextRange2Indexed Words { get; }
    }

    /// <summary>What <see cref="TextRange2.Characters"/> and the like return: see <see cref="TextRange2"/>.</summary>
    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000010")]
    public interface TextRange2Indexed : TextRange2
    {
        TextRange2 this[int Start, int Length = -1] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000011")]
    public interface Font2
    {
        MsoTriState Allcaps { get; set; }
        float BaselineOffset { get; set; }
        MsoTriState Bold { get; set; }
        MsoTriState DoubleStrikeThrough { get; set; }
        FillFormat Fill { get; }
        ColorFormat Highlight { get; }
        MsoTriState Italic { get; set; }
        float Kerning { get; set; }
        string Name { get; set; }
        string NameAscii { get; set; }
        string NameComplexScript { get; set; }
        string NameFarEast { get; set; }
        string NameOther { get; set; }
        float Size { get; set; }
        MsoTriState Smallcaps { get; set; }
        float Spacing { get; set; }
        MsoTextStrike Strike { get; set; }
        MsoTriState Subscript { get; set; }
        MsoTriState Superscript { get; set; }
        ColorFormat UnderlineColor { get; }
        MsoTextUnderlineType UnderlineStyle { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000012")]
    public interface FillFormat
    {
        ColorFormat ForeColor { get; }
    }

    /// <summary>RGB is a BGR integer (red in the low byte), as everywhere in Office.</summary>
    [ComImport, Guid("5A1D0000-0000-4000-8000-400000000013")]
    public interface ColorFormat
    {
        int RGB { get; set; }
    }

    // ---- Enums (values as in office.dll) ------------------------------------------------------------------------

    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
        msoTriStateToggle = -3,
        msoTriStateMixed = -2,
    }

    public enum MsoTextStrike
    {
        msoStrikeMixed = -2,
        msoNoStrike = 0,
        msoSingleStrike = 1,
        msoDoubleStrike = 2,
    }

    public enum MsoTextUnderlineType
    {
        msoUnderlineMixed = -2,
        msoNoUnderline = 0,
        msoUnderlineWords = 1,
        msoUnderlineSingleLine = 2,
        msoUnderlineDoubleLine = 3,
        msoUnderlineHeavyLine = 4,
        msoUnderlineDottedLine = 5,
        msoUnderlineDottedHeavyLine = 6,
        msoUnderlineDashLine = 7,
        msoUnderlineDashHeavyLine = 8,
        msoUnderlineDashLongLine = 9,
        msoUnderlineDashLongHeavyLine = 10,
        msoUnderlineDotDashLine = 11,
        msoUnderlineDotDashHeavyLine = 12,
        msoUnderlineDotDotDashLine = 13,
        msoUnderlineDotDotDashHeavyLine = 14,
        msoUnderlineWavyLine = 15,
        msoUnderlineWavyHeavyLine = 16,
        msoUnderlineWavyDoubleLine = 17,
    }

    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionTop = 1,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3,
        msoCTPDockPositionFloating = 4,
    }

    public enum MsoAppLanguageID
    {
        msoLanguageIDInstall = 1,
        msoLanguageIDUI = 2,
        msoLanguageIDHelp = 3,
        msoLanguageIDExeMode = 4,
        msoLanguageIDUIPrevious = 5,
    }

    public enum MsoDocProperties
    {
        msoPropertyTypeNumber = 1,
        msoPropertyTypeBoolean = 2,
        msoPropertyTypeDate = 3,
        msoPropertyTypeString = 4,
        msoPropertyTypeFloat = 5,
    }

    /// <summary>Windows language identifiers (LCIDs) of the languages the add-in maps.</summary>
    public enum MsoLanguageID
    {
        msoLanguageIDDanish = 1030,
        msoLanguageIDGerman = 1031,
        msoLanguageIDEnglishUS = 1033,
        msoLanguageIDSpanish = 1034,
        msoLanguageIDFrench = 1036,
        msoLanguageIDDutch = 1043,
        msoLanguageIDNorwegianBokmol = 1044,
        msoLanguageIDBrazilianPortuguese = 1046,
        msoLanguageIDSwedish = 1053,
        msoLanguageIDEnglishUK = 2057,
        msoLanguageIDBelgianDutch = 2067,
        msoLanguageIDNorwegianNynorsk = 2068,
        msoLanguageIDPortuguese = 2070,
        msoLanguageIDSwedishFinland = 2077,
        msoLanguageIDEnglishAUS = 3081,
        msoLanguageIDGermanAustria = 3079,
        msoLanguageIDSpanishModernSort = 3082,
        msoLanguageIDFrenchCanadian = 3084,
        msoLanguageIDEnglishCanadian = 4105,
        msoLanguageIDGermanLuxembourg = 4103,
        msoLanguageIDSpanishGuatemala = 4106,
        msoLanguageIDGermanLiechtenstein = 5127,
        msoLanguageIDSpanishCostaRica = 5130,
        msoLanguageIDFrenchLuxembourg = 5132,
        msoLanguageIDSpanishPanama = 6154,
        msoLanguageIDFrenchMonaco = 6156,
        msoLanguageIDSpanishDominicanRepublic = 7178,
        msoLanguageIDFrenchWestIndies = 7180,
        msoLanguageIDSpanishVenezuela = 8202,
        msoLanguageIDFrenchReunion = 8204,
        msoLanguageIDSpanishColombia = 9226,
        msoLanguageIDFrenchZaire = 9228,
        msoLanguageIDSpanishPeru = 10250,
        msoLanguageIDFrenchSenegal = 10252,
        msoLanguageIDSpanishArgentina = 11274,
        msoLanguageIDFrenchCameroon = 11276,
        msoLanguageIDSpanishEcuador = 12298,
        msoLanguageIDFrenchCotedIvoire = 12300,
        msoLanguageIDSpanishChile = 13322,
        msoLanguageIDFrenchMali = 13324,
        msoLanguageIDSpanishUruguay = 14346,
        msoLanguageIDSpanishParaguay = 15370,
        msoLanguageIDSpanishBolivia = 16394,
        msoLanguageIDSpanishElSalvador = 17418,
        msoLanguageIDSpanishHonduras = 18442,
        msoLanguageIDSpanishNicaragua = 19466,
        msoLanguageIDSpanishPuertoRico = 20490,
    }
}
