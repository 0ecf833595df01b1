/*
 * Ends a proofing session in Word or in Outlook's Word editor by putting back host state held in
 * fields of this partial class: track-changes, the selection and the window view type in Word, and
 * Smart Cut and Paste in Outlook. In Outlook it can also write a numeric custom document property
 * recording whether the session was cancelled. isCancelled is cleared last, after that property
 * has been written.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Office.Core;
using System.Web;
using Microsoft.Office.Interop.Word;
using System.Security.Cryptography;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        /// <summary>
        /// Moves the selection to the saved start, then either extends it to the saved end or
        /// collapses it there; for example, start 10 and end 25 reselects that range, while end 0
        /// leaves a caret at 10. Afterwards all saved positions are cleared so a later session
        /// cannot reuse them.
        /// </summary>
        private void RestoreSelection(dynamic application)
        {
            var selection = application.Selection;
            if(selection != null)
            {
                selection.Start = selectionStart;
                
                if(selectionEnd == 0)
                {
                    selection.Collapse();
                }
                else
                {
                    selection.End = selectionEnd;
                }
            }
            
            selectionStart = 0;
            selectionEnd = 0;
            customSelectionStart = null;
            customSelectionEnd = null;
        }
        
        /// <summary>
        /// Brings Word, its active document and its window to the front; for any other host it does
        /// nothing.
        /// </summary>
        public void ActivateApplication()
        {
            if (IsWordApplication)
            {
                Microsoft.Office.Interop.Word.Application application = GetWordApplication();
                application.Activate();
                application.ActiveDocument.Activate();
                application.ActiveWindow.SetFocus();
            }
        }
        public void RalmevikFinishSession()
        {
            RemoveCustomSelection();
            if (IsWordApplication)
            {
                Microsoft.Office.Interop.Word.Application application = GetWordApplication();
                application.Activate();
                application.ActiveDocument.Activate();
                

                // Track revisions is switched back on only when the flag is true, and the flag is
                // then cleared so a repeated finish does not turn it on again.
                if (IsTrackChangesEnabled == true)
                {
                    application.ActiveDocument.TrackRevisions = IsTrackChangesEnabled;
                    IsTrackChangesEnabled = false;
                }

                 // A failure here is logged and ignored so that the selection and view are still
                 // restored below.
                 try
                {
                    application.ActiveDocument.ShowRevisions = true;
                }
                catch (Exception ex)
                {
                    logger.Error("RalmevikPrepareSession()  application.ActiveDocument.ShowRevisions = true ", ex);

                }
                RestoreSelection(application);
                // A saved print-preview view is not reapplied, and in that case viewType stays
                // set.
                if (viewType != null && (Microsoft.Office.Interop.Word.WdViewType)viewType != Microsoft.Office.Interop.Word.WdViewType.wdPrintPreview)
                {
                    application.ActiveWindow.View.Type = (Microsoft.Office.Interop.Word.WdViewType)viewType;
                    viewType = null;
                }

                application.ActiveWindow.SetFocus();
            }
            else if(IsOutlookApplication)
            {
                var wordEditor = GetOutlookWordEditor();
                if (wordEditor != null)
                {
                    // Smart Cut and Paste is restored from isSmartCutPaste whether or not a status
                    // is written.
                    wordEditor.Application.Options.SmartCutPaste = isSmartCutPaste;
                    if (IsRalmevikMode == true)
                    {
                        SetRalmevikStatusInDoc(wordEditor);
                    }

                    var application = wordEditor.Application;
                    RestoreSelection(application);
                    
                }

            }
            // This is reset only after SetRalmevikStatusInDoc has read it, so the status written
            // for this session reflects the cancel state.
            isCancelled = false;
        }
        
        /// <summary>
        /// Calls SetRalmevikStatusInOutlook first, then adds the named property or overwrites its
        /// value. Any exception is logged and swallowed, so a failure in the first call also skips
        /// the property write.
        /// </summary>
        private void SetRalmevikStatusInDoc(dynamic wordEditor)
        {
            try
            {
                SetRalmevikStatusInOutlook();

                Microsoft.Office.Core.DocumentProperties customDocumentProperties = wordEditor.CustomDocumentProperties as Microsoft.Office.Core.DocumentProperties;
                string ralmevikCustomPropertyName = "Ralmevik proofing status";
                Microsoft.Office.Core.DocumentProperty ralmevikCustomPropertyInDoc = customDocumentProperties.Cast<Microsoft.Office.Core.DocumentProperty>().FirstOrDefault(x => x.Name == ralmevikCustomPropertyName);

                // A cancelled session is stored as 2 and a completed one as 1.
                int proofingStatus = isCancelled == true ? 2 : 1;
                if (ralmevikCustomPropertyInDoc == null)
                {
                    customDocumentProperties.Add(ralmevikCustomPropertyName, false, Microsoft.Office.Core.MsoDocProperties.msoPropertyTypeNumber, proofingStatus, Type.Missing);
                }
                else
                {
                    ralmevikCustomPropertyInDoc.Value = proofingStatus;
                }
            }
            catch (Exception ex)
            {
                logger.Error("ApplicationManager.SetRalmevikStatusInDoc()", ex);
            }
        }
    }
}
