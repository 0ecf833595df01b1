/*
 * Gathers PowerPoint text into textObjects and texts by picking one TextRange2 source: the active
 * window's text selection when one exists, otherwise the supplied context range when a new
 * paragraph is flagged, otherwise the active window selection from GetApplication.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Ralmevik.Core.Text;
using Ralmevik.Core.RestAPIProofing;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        private void AddPowerPointApplicationTextObjects(IList<IRalmevikRange> textObjects, StringBuilder texts, TextRange2 contextRange)
        {
            // The as-cast gives null for a non-presentation, which leaves application null and
            // sends control to the else branch.
            PowerPoint.Presentation presentation = GetEditorObject(null) as PowerPoint.Presentation;
            dynamic application = null;
            if (presentation != null)
                application = presentation.Application;
            if (application != null && HasTextSelection(application))
            {
                // PowerPoint keeps its selection on the active window, as HasTextSelection reads it.
                AddRalmevikWordRangeTextObjectsAndText(presentation.Application.ActiveWindow.Selection.TextRange2, textObjects, texts);
            }
            else
            {
                // isNewParagraph is static state set outside this method; a null contextRange
                // falls through to the selection.
                if (ProofingRestAPI.isNewParagraph && contextRange != null)
                    AddRalmevikWordRangeTextObjectsAndText(contextRange, textObjects, texts);
                else
                {
                    // A direct cast, so a non-PowerPoint application throws InvalidCastException
                    // rather than yielding null.
                    TextRange2 textRange2 = ((PowerPoint.Application)GetApplication()).ActiveWindow.Selection.TextRange2;
                    AddRalmevikWordRangeTextObjectsAndText(textRange2, textObjects, texts);
                }
            }
        }
    }
}
