/*
 * Gets the Word or Outlook editor ready for a session and records the editor's previous settings
 * in fields of the partial class. In Word, it turns off change tracking, hides revisions, stores
 * the selection and switches print preview to print view. In Outlook, it does the same selection
 * storing through the inspector's Word editor and turns off smart cut-and-paste.
 */
using log4net;
using Microsoft.Office.Interop.Word;
using System;
using System.Web.UI;
using System.Windows.Forms;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        public void RalmevikPrepareSession()
        {
            // Clears any cancel left from an earlier session before the new one starts.
            isCancelled = false;

            if (IsWordApplication)
            {

                //If the user is in Word:
                var wordApplication = GetWordApplication();

                //If the trackchanges are enabled, we need to turn them off.
                IsTrackChangesEnabled = wordApplication.ActiveDocument.TrackRevisions;

                // The original tracking state stays in IsTrackChangesEnabled, so it is known after
                // tracking is turned off.
                if (IsTrackChangesEnabled)
                {
                    wordApplication.ActiveDocument.TrackRevisions = false;
                }

                // A failure here is only logged, so the rest of the preparation still runs.
                try
                {
                    wordApplication.ActiveDocument.ShowRevisions = false;
                }
                catch (Exception ex)
                {
                    logger.Error($@"{nameof(RalmevikPrepareSession)}() application.ActiveDocument.ShowRevisions = false ", ex);
                }

                StoreSelection(wordApplication);

                // The original view type is saved before the check; only print preview is changed,
                // and any other view is left as it is.
                viewType = wordApplication.ActiveWindow.View.Type;
                if ((WdViewType)viewType == WdViewType.wdPrintPreview) wordApplication.ActiveWindow.View.Type = WdViewType.wdPrintView;
            }
            else if (IsOutlookApplication)
            {

                var outlookWordDocument = GetOutlookWordEditor();
                // With no Word editor, Outlook preparation does nothing.
                if (outlookWordDocument != null)
                {
                    dynamic outlookWordApplication = outlookWordDocument.Application;
                    StoreSelection(outlookWordApplication);
                    // The old value is saved before smart cut-and-paste is turned off.
                    isSmartCutPaste = outlookWordApplication.Options.SmartCutPaste;
                    outlookWordApplication.Options.SmartCutPaste = false;
                    // This compatibility option is only logged and never changed.
                    if (outlookWordDocument.Compatibility(WD_SELECT_FIELD_WITH_FIRST_OR_LAST_CHAR))
                    {
                        var logMessage = "This is just a log entry. The user did not see an error: \n" +
                            "OutlookApp.ActiveInspector.WordEditor.Compatibility(WD_SELECT_FIELD_WITH_FIRST_OR_LAST_CHAR) = True and turning this off (False) \n" +
                            "will cause Word 2007 to crash on exit because of a bug in Word 2007. This user might experience problems when Ralmevik replaces text that partially covers hyperlinks or other objects.";

                        // Pelrilor
                        if (this.IsPelrilorMode || this.IsPelrilorDevMode)
                        {
                            // In either Pelrilor mode, the short system name replaces the product
                            // name in the log text.
                            logMessage = logMessage.Replace("Ralmevik", GetShortSystemName());
                        }

                        logger.Error(logMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Always sets selectionStart for a non-null selection, but sets selectionEnd only when
        /// HasTextSelection is true, so otherwise selectionEnd keeps its earlier value.
        /// </summary>
        private void StoreSelection(dynamic application)
        {
            dynamic selection = application.Selection;
            if (selection != null)
            {
                selectionStart = selection.Start;
                if (HasTextSelection(application))
                {
                    selectionEnd = selection.End;
                }
            }
        }
    }
}
