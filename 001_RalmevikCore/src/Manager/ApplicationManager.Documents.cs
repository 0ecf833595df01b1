/*
 * Connects the add-in to its Office host (Word, PowerPoint or Outlook). It saves and clears login
 * details, hosts a WPF control in a custom task pane, finds the active Word document or compose
 * mail, and removes, navigates and matches proofing findings in the document. Several members
 * share instance state: isSuccessfullySaved is written by the save and clear methods and exposed
 * through IsSuccessfullySaved. RalmevikCustomTaskPane is replaced on each ShowTaskPane call, and
 * currentSelectedItemInDescPane decides whether removing a finding refreshes the description pane.
 * Host-specific branches pick PowerPoint ranges (PPRange) or Word ranges (WordRange) from the same
 * finding object.
 */
using log4net;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Ralmevik.Core.Entities;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.SharedOfficeAppServices;
using Ralmevik.Core.Utils;
using Ralmevik.Core.WebBrowser;
using Word = Microsoft.Office.Interop.Word;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Exception = System.Exception;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        #region private methods

        /// <summary>
        /// Stores a yes/no user property named RALMEVIK on the item in Outlook's active inspector,
        /// set to the opposite of isCancelled. The property is looked up by name and added as
        /// olYesNo when the lookup gives null. Any failure is logged and rethrown, including when
        /// there is no active inspector.
        /// </summary>
        private void SetRalmevikStatusInOutlook()
        {
            try
            {
                dynamic currentItem = GetOutlookApplication().ActiveInspector().CurrentItem;
                dynamic userProperties = currentItem.UserProperties;
                string userPropertyName = "RALMEVIK";
                dynamic userProp = userProperties(userPropertyName);
                if (userProp == null) //if not exists, then create user property
                {
                    userProp = userProperties.Add(userPropertyName, OlUserPropertyType.olYesNo);
                }
                userProp.Value = !isCancelled;
            }
            catch (Exception ex)
            {
                logger.Error("ApplicationManager.SetRalmevikStatusInOutlook()", ex);
                throw ex;
            }
        }

        #endregion private methods

        /// <summary>
        /// Returns the major version of current selected host application
        /// </summary>
        /// <returns></returns>
         public int GetApplicationMajorVersion()
        {
            // Takes the text before the first dot of the host's Version string, so "16.0" gives
            // 16. A version with no dot makes IndexOf return -1, and Substring then throws.
            dynamic app = GetApplication();
            dynamic version = app.Version;
            return int.Parse(version.Substring(0, version.IndexOf(".")));
        }

        public string GetStyleGuardProVersion()
        {
            // Formats the version field as Major.Minor.Build, for example 2.3.41.
            return $"{version.Major}.{version.Minor}.{version.Build}" ?? "Unknown";
        }




        /// <summary>
        /// Resets the shared success flag first, so any path that neither saves nor throws returns
        /// false. In StyleGuard or Ralmevik mode the details are saved only locally. In every other
        /// mode SaveLoginDetails is used.
        /// </summary>
        public bool SavePelrilorLoginDetails(PelrilorLoggedInUser pelrilorLoggedInUser)
        {
            isSuccessfullySaved = false;
            try
            {
                if (IsStyleGuardOrRalmevikMode())
                {
                    // When the given user compares equal to the current LoggedInUser, nothing is
                    // saved, the method returns false and IsMenuLoaded is left untouched.
                    if (pelrilorLoggedInUser != PelrilorSettingsUtils.LoggedInUser)
                        isSuccessfullySaved = PelrilorSettingsUtils.SaveLoginDetailsLocally(pelrilorLoggedInUser);
                }
                else
                {
                    isSuccessfullySaved = PelrilorSettingsUtils.SaveLoginDetails(pelrilorLoggedInUser);
                }
            }
            catch (Exception ex)
            {
                // A failure shows an error box and is logged rather than thrown, so callers see it
                // only as a false result.
                System.Windows.Forms.MessageBox.Show(GetErrorMsg(), GetShortSystemName());
                logger.Error("ApplicationManager.SavePelrilorLoginDetails", ex);
            }
            if (isSuccessfullySaved)
            {
                // Only a successful save clears IsMenuLoaded on the service manager singleton.
                RalmevikServiceManager.GetInstance().IsMenuLoaded = false;
            }

            return isSuccessfullySaved;
        }

        /// <summary>
        /// Exposes the same flag that SavePelrilorLoginDetails and ClearPelrilorLoginDetails write.
        /// </summary>
        public bool IsSuccessfullySaved
        {
            get
            {
                return isSuccessfullySaved;
            }
            set
            {
                isSuccessfullySaved = value;
            }
        }

        /// <summary>
        /// Unlike the save path, IsMenuLoaded is cleared even when ClearLoginDetails throws. The
        /// success flag is reset only when the clear succeeds.
        /// </summary>
        public void ClearPelrilorLoginDetails()
        {
            try
            {
                PelrilorSettingsUtils.ClearLoginDetails();
                isSuccessfullySaved = false;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(GetErrorMsg(), GetShortSystemName());
                logger.Error("ApplicationManager.ClearPelrilorLoginDetails", ex);
            }
            RalmevikServiceManager.GetInstance().IsMenuLoaded = false;
        }

        /// <summary>
        /// Any existing pane is removed first, so at most one pane from this method is present at a
        /// time. The WPF control sits in an ElementHost filling a WinForms user control, and that
        /// WinForms control is what CustomTaskPanes.Add receives.
        /// </summary>
        public void ShowTaskPane(System.Windows.Controls.UserControl wpfUserControl, string title)
        {
            string shortSystemName = GetShortSystemName();
            RemoveRalmevikCustomTaskPane();
            ElementHost elementHost = new ElementHost();
            RalmevikUserControl taskPaneUserControl = new RalmevikUserControl();
            taskPaneUserControl.Controls.Add(elementHost);
            elementHost.Child = wpfUserControl;
            elementHost.Dock = DockStyle.Fill;
            // Adds the short system name as a prefix unless the title already contains it. With
            // short name "SG", the title "Settings" becomes "SG Settings" and "SG Settings" stays
            // unchanged.
            string newTitle = title.Contains(shortSystemName) ? title : $"{shortSystemName} {title}";
            RalmevikCustomTaskPane = CustomTaskPanes.Add(taskPaneUserControl, newTitle);
            RalmevikCustomTaskPane.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
            RalmevikCustomTaskPane.Visible = true;
            RalmevikCustomTaskPane.Width = 485;
            // The lambda captures wpfUserControl, so the handler knows which content this pane
            // shows.
            RalmevikCustomTaskPane.VisibleChanged += (sender, e) => RalmevikCustomTaskPane_VisibleChanged(sender, e, wpfUserControl);
        }

        /// <summary>
        /// Acts only for the startup dialog. If the pane has just been hidden, it is made visible
        /// again and the method returns without prompting. If the pane is visible and no
        /// replacement is running, the dialog's close prompt is shown. Other controls are ignored.
        /// </summary>
        private void RalmevikCustomTaskPane_VisibleChanged(object sender, EventArgs e, System.Windows.Controls.UserControl wpfUserControl)
        {
            if (wpfUserControl is RalmevikDialog ralmevikDialog && ralmevikDialog.Id == RalmevikDialogId.STARTUP)
            {
                if (!RalmevikCustomTaskPane.Visible)
                {
                    // re-open the pane
                    new System.Threading.Thread(() =>
                    {
                        // Visibility is restored from a new thread instead of directly inside this
                        // VisibleChanged handler.
                        RalmevikCustomTaskPane.Visible = true;
                    }).Start();
                    return;
                }
                if (!IsDoingReplacement)
                {
                    ralmevikDialog.ShowPromptUponClose();
                }
            }
        }

        public void RemoveRalmevikCustomTaskPane()
        {
            // The removed pane stays in the field. ShowTaskPane overwrites it on the next call.
            if (RalmevikCustomTaskPane != null)
            {
                CustomTaskPanes.Remove(RalmevikCustomTaskPane);
            }
        }

        /// <summary>
        /// A Word document counts as open whenever the editor object is one. A PowerPoint
        /// presentation counts only while its active window's selection is text, so a presentation
        /// with a whole shape selected returns false. COM and other errors are logged and return
        /// false.
        /// </summary>
        public bool AreAnyDocumentsOpen(object inspector = null)
        {
            try
            {
                object editorObject = null;
                if (inspector != null)
                {
                    editorObject = GetEditorObject(inspector);
                }
                else
                {
                    editorObject = GetEditorObject();
                }

                // The inspector overload is used when one is passed, for example an Outlook
                // inspector whose editor is a Word document.
                Microsoft.Office.Interop.Word.Document wordDocument = editorObject as Microsoft.Office.Interop.Word.Document;
                if (wordDocument != null)
                {
                    return true;
                }
                Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = editorObject as Microsoft.Office.Interop.PowerPoint.Presentation;
                return pptDocument != null &&
                       pptDocument.Application.ActiveWindow.Selection.Type == PowerPoint.PpSelectionType.ppSelectionText;
            }
            catch (COMException ex)
            {
                logger.Error(string.Concat(new string[]
                {
                    MethodBase.GetCurrentMethod().DeclaringType?.Name,
                    ".",
                    MethodBase.GetCurrentMethod().Name,
                    "(): Word is not running or there's no active instance >"
                }), ex);
            }
            catch (Exception ex)
            {
                logger.Error(string.Concat(new string[]
                {
                    MethodBase.GetCurrentMethod().DeclaringType?.Name,
                    ".",
                    MethodBase.GetCurrentMethod().Name,
                    "()"
                }), ex);
            }
            return false;
        }

        /// <summary>
        /// Removes a finding from the per-document global response dictionary and clears its
        /// underline. A null correction does nothing.
        /// </summary>
        internal void RemoveItemFromGlobalListAndBookmarks(ReConstructedApiResponse correction)
        {
            if (correction == null)
            {
                return;
            }

            if (IsPowerPointApplication)
            {
                // Both PowerPoint steps have their own try, so a failed dictionary removal still
                // lets the underline be cleared.
                try
                {
                    PowerPoint.Presentation presentation = GetEditorObject() as PowerPoint.Presentation;
                    if (presentation != null)
                    {
                        HandleMultipleInstances.RemoveFromGlobalApiResponseDictionary(HandleMultipleInstances.GenerateUniqueKey(presentation), correction);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("RemoveItemFromGlobalListAndBookmarks (PPT): removing from global list failed.", ex);
                }

                try
                {
                    // The underline is cleared only if it is one that StyleGuard applied, leaving
                    // the user's own underlining in place.
                    if (correction.PPRange != null && IsAlreadyUnderlinedByStyleGuard(correction.PPRange))
                    {
                        correction.PPRange.Font.UnderlineStyle = MsoTextUnderlineType.msoNoUnderline;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("RemoveItemFromGlobalListAndBookmarks (PPT): clearing underline failed.", ex);
                }
            }
            else
            {
                // On the Word path there is no try. Errors propagate, and the underline is removed
                // whenever WordRange is set.
                HandleMultipleInstances.RemoveFromGlobalApiResponseDictionary(HandleMultipleInstances.GenerateUniqueKey(GetDocument()), correction);
                if (correction.WordRange != null)
                {
                    correction.WordRange.Font.Underline = Word.WdUnderline.wdUnderlineNone;
                }
            }
            // If the removed finding is the one shown in the description pane, the pane is
            // refreshed with no item.
            if (currentSelectedItemInDescPane == correction)
            {
                RibbonEventManager.RaiseRefreshCustomTaskPaneEvent(null);
            }
        }

        /// <summary>
        /// Grows the selection in place to the whole run of underlined text around its start, and
        /// returns that range. If the start character is not underlined, the selection is returned
        /// unchanged.
        /// </summary>
        public Word.Range GetUnderlinedTextRange(Word.Selection selection)
        {
            int currentSelectedTextStartIndex = selection.Start;

            int underlinedTextStartIndex = 0;

            int underlinedTextEndIndex = 0;

            string underlinedText = "";

            if (currentSelectedTextStartIndex >= 0 && selection.Range.Font.Underline != Word.WdUnderline.wdUnderlineNone)
            {
                // Narrows the selection to the single character at the original start, so the
                // underline test applies to that character only.
                selection.SetRange(currentSelectedTextStartIndex, currentSelectedTextStartIndex + 1);

                underlinedText = underlinedText + selection.Range.Text;

                // Scans backward one character at a time. Each loop check tests the character
                // selected in the previous step, so underlinedTextStartIndex ends on the leftmost
                // underlined character. Example: characters 5 to 9 underlined, caret at 7.
                // Characters 7, 6 and 5 pass, character 4 fails, and the start is 5.
                for (int i = currentSelectedTextStartIndex - 1; i >= 0 && selection.Range.Font.Underline != Word.WdUnderline.wdUnderlineNone; i--)
                {
                    underlinedTextStartIndex = i + 1;

                    selection.SetRange(i, i + 1);

                    underlinedText = selection.Range.Text + underlinedText;
                }

                // Moves the selection start back to the original position so the forward scan
                // begins there.
                selection.Start = currentSelectedTextStartIndex;

                // Scans forward the same way. In the example, characters 8, 9 and 10 are tested,
                // 10 fails, the end is 10, and SetRange(5, 10) covers characters 5 to 9.
                for (int i = currentSelectedTextStartIndex + 1; selection.Range.Font.Underline != Word.WdUnderline.wdUnderlineNone; i++)
                {
                    underlinedTextEndIndex = i;

                    selection.SetRange(i, i + 1);

                    underlinedText = underlinedText + selection.Range.Text;
                }

                selection.SetRange(underlinedTextStartIndex, underlinedTextEndIndex);
            }
            return selection.Range;
        }

        // when next or previous buttons in description pane are clicked, set the range accordingly

        internal ReConstructedApiResponse NavigateCardsInDescriptionPane(bool previous = false, bool next = false)
        {
            // Finds the next or previous finding relative to the current Word selection. next wins
            // when both flags are true, and null is returned when neither is set. A finding is
            // returned only if its range still has a StyleGuard underline. It is then selected and
            // stored in ContextMenuFunctions for the context menu. Errors are logged and give
            // null.
            Word.Document document = GetEditorObject() as Word.Document;
            ReConstructedApiResponse responseItem = null;

            if (document == null)
            {
                return null;
            }
            try
            {
                Word.Selection selection = WordEditorSelection.FromDocument(document, IsOutlookApplication);
                if (selection == null)
                {
                    return null;
                }

                if (next)
                {
                    responseItem = GetResponseItemForDescPanel(selection.Range, true);
                }
                else if (previous)
                {
                    responseItem = GetResponseItemForDescPanel(selection.Range, false);
                }

                bool hasFinding = responseItem != null && responseItem.WordRange != null && IsAlreadyUnderlinedByStyleGuard(responseItem.WordRange);
                if (hasFinding)
                {
                    responseItem.WordRange.Select();
                    ContextMenuFunctions.range = responseItem.WordRange;
                    ContextMenuFunctions.responseItem = responseItem;
                    return responseItem;
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Error in NavigateCardsInDescriptionPane(). {ex.Message}");
            }
            return null;
        }


        /// <summary>
        /// In PowerPoint, a match needs a text selection in the same slide and in the first
        /// selected shape as the finding. Any exception counts as no match. Word selections are
        /// compared by WordEditorSelection.MatchesFinding using the finding's range and its s
        /// field.
        /// </summary>
        public bool IsSelectionMatch(Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties.ReConstructedApiResponse finding, object selection)
        {
            if (IsPowerPointApplication)
            {
                try
                {
                    PowerPoint.Selection pptSelection = selection as PowerPoint.Selection;
                    if (pptSelection == null || finding?.PPRange == null)
                    {
                        return false;
                    }
                    if (pptSelection.Type != PowerPoint.PpSelectionType.ppSelectionText)
                    {
                        return false;
                    }

                    Microsoft.Office.Core.TextRange2 pptTextRange = pptSelection.TextRange2;
                    if (pptTextRange == null)
                    {
                        return false;
                    }

                    int currentSlideId = pptSelection.Application.ActiveWindow.View.Slide.SlideIndex;
                    int currentShapeId = pptSelection.ShapeRange[1].Id;
                    if (finding.SlideIndex != currentSlideId || finding.ShapeId != currentShapeId)
                    {
                        return false;
                    }

                    int findingStart = finding.PPRange.Start;
                    int findingEnd = finding.PPRange.Start + finding.PPRange.Length;
                    int selectionStart = pptTextRange.Start;
                    int selectionEnd = pptTextRange.Start + pptTextRange.Length;
                    // A collapsed caret matches anywhere from the finding's start to its end, both
                    // inclusive. A finding at start 10 with length 5 spans 10 to 15, so a caret at
                    // 15 matches. A non-empty selection must lie wholly inside, so 12 to 16 does
                    // not match.
                    if (selectionStart == selectionEnd)
                    {
                        return selectionStart >= findingStart && selectionStart <= findingEnd;
                    }
                    return selectionStart >= findingStart && selectionEnd <= findingEnd;
                }
                catch
                {
                    return false;
                }
            }

            return WordEditorSelection.MatchesFinding(finding?.WordRange, finding?.s, selection as Word.Range);
        }

        /// <summary>
        /// Returns null while the proofing service is shutting down. An explicit inspector is used
        /// first. Otherwise the document comes from Word's ActiveDocument, from Outlook's active
        /// inspector, or from an explorer's inline reply. Mail that OutlookService reports as not
        /// editable yields null. Errors are written to the console and also yield null.
        /// </summary>
        public Word.Document GetDocument(object inspector = null)
        {
            if (ProofingService.IsShuttingDown)
            {
                return null;
            }
            try
            {
                if (inspector is Inspector outlookInspector)
                {
                    if (outlookInspector.CurrentItem is Microsoft.Office.Interop.Outlook.MailItem currentOutlookMail && !OutlookService.IsEditableMail(currentOutlookMail))
                    {
                        return null;
                    }
                    return outlookInspector.WordEditor as Word.Document;
                }

                object app = GetApplication();
                if (app is Word.Application word)
                {
                    return word.ActiveDocument;
                }
                if (app is Application outlook)
                {
                    object window = outlook.ActiveWindow();
                    if (window is Inspector activeInspector)
                    {
                        if (activeInspector.CurrentItem is Microsoft.Office.Interop.Outlook.MailItem currentOutlookMail && !OutlookService.IsEditableMail(currentOutlookMail))
                        {
                            return null;
                        }
                        return activeInspector.WordEditor as Word.Document;
                    }
                    if (window is Explorer explorer)
                    {
                        object activeInlineResponse = null;
                        // Errors while reading ActiveInlineResponse are swallowed, and the
                        // explorer is then treated as having no inline reply.
                        try
                        {
                            activeInlineResponse = explorer.ActiveInlineResponse;
                        }
                        catch
                        {
                        }
                        if (activeInlineResponse != null)
                        {
                            Word.Document inlineResponseWordEditor = explorer.ActiveInlineResponseWordEditor as Word.Document;
                            if (inlineResponseWordEditor != null)
                            {
                                return inlineResponseWordEditor;
                            }
                        }
                    }

                }


            }
            catch (Exception ex)
            {
                Console.WriteLine("Document/Word Editor object error! " + ex.Message);

            }
            return null;
        }

        /// <summary>
        /// Gets the active compose MailItem from the Outlook Inspector or from the Explorer's ActiveInlineResponse
        /// For an Inspector, only editable mail items are returned (tracked replies are excluded)
        /// </summary>
        /// <returns>Active compose MailItem or null if not found or not editable</returns>
        public Microsoft.Office.Interop.Outlook.MailItem GetActiveComposeMailItem()
        {
            // Inspector mail is returned only when OutlookService reports it as editable. An
            // explorer's inline reply is read by late-bound InvokeMember and returned without that
            // check. Errors are written to the console and give null.
            try
            {
                Application outlook = GetApplication() as Application;
                if (outlook != null)
                {
                    object activeWindow = outlook.ActiveWindow();

                    // If ActiveWindow is an Inspector, check if it's editable
                    if (activeWindow is Microsoft.Office.Interop.Outlook.Inspector currentInspector &&
                        currentInspector.CurrentItem is Microsoft.Office.Interop.Outlook.MailItem inspectorMail)
                    {
                        // Only return non-tracked compose emails (exclude tracked replies)
                        return Ralmevik.Core.SharedOfficeAppServices.OutlookService.IsEditableMail(inspectorMail) ? inspectorMail : null;
                    }
                    // Else check for Inline Response mail item
                    else if (activeWindow is Explorer explorer)
                    {
                        Microsoft.Office.Interop.Outlook.MailItem inlineResponseMail = explorer.GetType().InvokeMember("ActiveInlineResponse", BindingFlags.GetProperty, null, explorer, null) as Microsoft.Office.Interop.Outlook.MailItem;
                        if (inlineResponseMail != null)
                        {
                            return inlineResponseMail;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("GetActiveComposeMailItem error: " + ex.Message);
            }

            return null;
        }



        /// <summary>
        /// Gets the Selection object from either Word or Outlook application
        /// Returns Word.Selection for Word applications, Outlook.Selection for Outlook applications
        /// </summary>
        /// <param name="app">The application object (Word or Outlook application)</param>
        /// <returns>Selection object or null if not available</returns>
        private object GetSelection(object app)
        {
            // For Outlook this is the active explorer's item selection, not a text selection. Any
            // other host gives null.
            if (app is Word.Application wordApp)
            {
                return wordApp.Selection;
            }

            if (app is Application outlookApp)
            {
                return outlookApp.ActiveExplorer().Selection;
            }

            return null;
        }


    }
}
