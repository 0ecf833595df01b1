/*
 * Snapshots a TextRange2's Font2 properties and later writes them back to a range: size, offsets,
 * spacing, on/off styles, strike, font names, and fill and highlight colours. Capture reads each
 * property through GetStruct or GetString, which turn any exception into null, so one unreadable
 * property leaves only its own field empty. RestoreTo skips null fields, mixed tri-states and
 * empty names, and writes a value only when it differs from the range's current one. Each write
 * runs inside Run, so a failing property doesn't stop the rest.
 */
using System;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using log4net;

namespace Ralmevik.Core.Utils
{
    /// <summary>
    /// Snapshot of the direct Font2 properties of a text range, so they can be put back later.
    /// </summary>
    public sealed class PptFontState
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(PptFontState));

        /// <summary>
        /// A null field means the property wasn't captured, and RestoreTo leaves that property
        /// alone.
        /// </summary>
        private float? _size;
        private float? _baselineOffset;
        private float? _kerning;
        private float? _spacing;

        private MsoTriState? _bold;
        private MsoTriState? _italic;
        private MsoTriState? _allCaps;
        private MsoTriState? _smallCaps;
        private MsoTriState? _subscript;
        private MsoTriState? _superscript;
        private MsoTriState? _doubleStrike;
        private MsoTextStrike? _strike;

        private string _name;
        private string _nameAscii;
        private string _nameComplexScript;
        private string _nameFarEast;
        private string _nameOther;

        private int? _colorRgb;
        private int? _highlightRgb;

        /// <summary>
        /// Captures the font of the range, or of its first character when useFirstChar is set.
        /// </summary>
        public static PptFontState Capture(TextRange2 range, bool useFirstChar = false)
        {
            var state = new PptFontState();
            // A null range yields a snapshot with every field null, whose RestoreTo changes
            // nothing.
            if (range == null) return state;

            try
            {
                TextRange2 sample = range;
                if (useFirstChar)
                {
                    try
                    {
                        // get_Characters(1, 1) is the first character, counted from 1; if it can't
                        // be taken, the whole range is sampled instead. A single character can't
                        // report msoTriStateMixed, which RestoreTo would skip.
                        sample = range.get_Characters(1, 1);
                    }
                    catch
                    {
                        sample = range;
                    }
                }

                // Every read after this point is guarded on its own, so the outer catch mainly
                // sees a failure reading sample.Font, and in that case every field stays null.
                Font2 f = sample.Font;
                state._size = GetStruct(() => f.Size);
                state._baselineOffset = GetStruct(() => f.BaselineOffset);
                state._kerning = GetStruct(() => f.Kerning);
                state._spacing = GetStruct(() => f.Spacing);

                state._bold = GetStruct(() => f.Bold);
                state._italic = GetStruct(() => f.Italic);
                state._allCaps = GetStruct(() => f.Allcaps);
                state._smallCaps = GetStruct(() => f.Smallcaps);
                state._subscript = GetStruct(() => f.Subscript);
                state._superscript = GetStruct(() => f.Superscript);
                state._doubleStrike = GetStruct(() => f.DoubleStrikeThrough);
                state._strike = GetStruct(() => f.Strike);

                state._name = GetString(() => f.Name);
                state._nameAscii = GetString(() => f.NameAscii);
                state._nameComplexScript = GetString(() => f.NameComplexScript);
                state._nameFarEast = GetString(() => f.NameFarEast);
                state._nameOther = GetString(() => f.NameOther);

                // Colours are stored as RGB ints, read from the fill's fore colour and from the
                // highlight.
                state._colorRgb = GetStruct(() => f.Fill.ForeColor.RGB);
                state._highlightRgb = GetStruct(() => f.Highlight.RGB);
            }
            catch (Exception ex)
            {
                logger.Info("PptFontState.Capture failed. " + ex.Message);
            }

            return state;
        }

        /// <summary>
        /// Writes back only the captured properties that differ from the range's current values.
        /// </summary>
        public void RestoreTo(TextRange2 range)
        {
            if (range == null) return;

            try
            {
                // The Font object is read once; if range.Font itself throws, the outer catch logs
                // it and nothing is written.
                Font2 f = range.Font;

                SetFloat(_size, v => f.Size = v, () => f.Size);
                SetFloat(_baselineOffset, v => f.BaselineOffset = v, () => f.BaselineOffset);
                SetFloat(_kerning, v => f.Kerning = v, () => f.Kerning);
                SetFloat(_spacing, v => f.Spacing = v, () => f.Spacing);

                SetTri(_bold, v => f.Bold = v, () => f.Bold);
                SetTri(_italic, v => f.Italic = v, () => f.Italic);
                SetTri(_allCaps, v => f.Allcaps = v, () => f.Allcaps);
                SetTri(_smallCaps, v => f.Smallcaps = v, () => f.Smallcaps);
                SetTri(_subscript, v => f.Subscript = v, () => f.Subscript);
                SetTri(_superscript, v => f.Superscript = v, () => f.Superscript);
                SetTri(_doubleStrike, v => f.DoubleStrikeThrough = v, () => f.DoubleStrikeThrough);

                // Strike has no Set helper, so its compare-then-write is written out here under
                // the same Run guard.
                if (_strike != null)
                {
                    Run(() =>
                    {
                        if (f.Strike != _strike.Value) f.Strike = _strike.Value;
                    });
                }

                SetString(_name, v => f.Name = v, () => f.Name);
                SetString(_nameAscii, v => f.NameAscii = v, () => f.NameAscii);
                SetString(_nameComplexScript, v => f.NameComplexScript = v, () => f.NameComplexScript);
                SetString(_nameFarEast, v => f.NameFarEast = v, () => f.NameFarEast);
                SetString(_nameOther, v => f.NameOther = v, () => f.NameOther);

                SetInt(_colorRgb, v => f.Fill.ForeColor.RGB = v, () => f.Fill.ForeColor.RGB);
                SetInt(_highlightRgb, v => f.Highlight.RGB = v, () => f.Highlight.RGB);
            }
            catch (Exception ex)
            {
                logger.Info("PptFontState.RestoreTo failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Any exception from the read becomes null, which RestoreTo treats as not captured.
        /// </summary>
        private static T? GetStruct<T>(Func<T> read) where T : struct
        {
            try { return read(); } catch { return null; }
        }

        private static string GetString(Func<string> read)
        {
            try { return read(); } catch { return null; }
        }

        /// <summary>
        /// Swallows every exception, so each property write succeeds or fails on its own.
        /// </summary>
        private static void Run(Action action)
        {
            try { action(); } catch { }
        }

        /// <summary>
        /// Uses exact float comparison: with 12 captured, a live 12 writes nothing, while a live 18
        /// gets 12 written back.
        /// </summary>
        private static void SetFloat(float? val, Action<float> set, Func<float> live)
        {
            if (val == null) return;
            Run(() =>
            {
                if (live() != val.Value) set(val.Value);
            });
        }

        private static void SetTri(MsoTriState? val, Action<MsoTriState> set, Func<MsoTriState> live)
        {
            // Mixed means the captured range held both states, so there's no single value to write
            // back.
            if (val == null || val == MsoTriState.msoTriStateMixed) return;
            Run(() =>
            {
                if (live() != val.Value) set(val.Value);
            });
        }

        private static void SetString(string val, Action<string> set, Func<string> live)
        {
            // Null or empty names are skipped; the ordinal comparison means a difference in case
            // alone, such as "arial" against "Arial", still triggers a write.
            if (string.IsNullOrEmpty(val)) return;
            Run(() =>
            {
                if (!string.Equals(live(), val, StringComparison.Ordinal)) set(val);
            });
        }

        private static void SetInt(int? val, Action<int> set, Func<int> live)
        {
            if (val == null) return;
            Run(() =>
            {
                if (live() != val.Value) set(val.Value);
            });
        }
    }
}
