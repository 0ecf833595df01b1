/*
 * Part of ApplicationManager that answers questions about the Office host the add-in runs in. It
 * casts the shared ThisAddInApplication to the Word, Outlook or PowerPoint interop type, reports
 * whether text is selected, derives display and editor names, and selects text ranges.
 * GetApplication picks a typed host object from the Is…Application flags, and the name and
 * selection methods build on it or on the typed getters. SelectText reads the shared textObjects
 * list and records the chosen span in customSelectionStart and customSelectionEnd.
 */
using log4net;
using System;
using System.Runtime.InteropServices;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Text;
using Word = Microsoft.Office.Interop.Word;
using Outlook = Microsoft.Office.Interop.Outlook;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using System.Windows.Forms;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        #region General
        private bool HasTextSelection(dynamic application)
        {
            // Word and Outlook expose selected text through Selection.Range.Text, while PowerPoint
            // keeps it on the active window's TextRange2, so the two branches check different
            // chains. Each && chain stops at the first null, so later members are not read.
            if (!(application is PowerPoint.Application))
                return (application.Selection != null && application.Selection.Range != null
                        && !string.IsNullOrEmpty(application.Selection.Range.Text));
            else
            {
                PowerPoint.Application pptApp = application as PowerPoint.Application;
                return (pptApp != null && pptApp.ActiveWindow.Selection != null
                        && pptApp.ActiveWindow.Selection.TextRange2 != null
                        && !string.IsNullOrEmpty(pptApp.ActiveWindow.Selection.TextRange2.Text));
            }
        }

        /// <summary>
        /// This function returns the Outlook Application programming referenece of Outlook 
        /// </summary>
        public Outlook.Application GetOutlookApplication()
        {
            // Because of 'as', this returns null instead of throwing when another application
            // hosts the add-in, so callers must check the result.
            return ThisAddInApplication as Outlook.Application;
        }

        /// <summary>
        /// This function returns the Word Application programming referenece of Word 
        /// </summary>
        public Word.Application GetWordApplication()
        {
            return ThisAddInApplication as Word.Application;
        }

        public PowerPoint.Application GetPowerPointApplication()
        {
            return ThisAddInApplication as PowerPoint.Application;
        }

        /// <summary>
        /// This function returns the Application in which the add-in is loaded.
        /// </summary>
        public dynamic GetApplication()
        {
            Object application = null;

            // The flags are tested in the order Word, Outlook, PowerPoint, and null is returned
            // when none is set.
            if (IsWordApplication)
                application = GetWordApplication();
            else if (IsOutlookApplication)
                application = GetOutlookApplication();
            else if (IsPowerPointApplication)
                application = GetPowerPointApplication();

            return application;
        }

       

        /// <summary>
        /// Function to get the Application name
        /// </summary>
        public string GetApplicationName()
        {
            string applicationName = string.Empty;

            // PowerPoint has no branch here, so it gets an empty name.
            if (this.IsWordApplication)
                applicationName = ApplicationName.StyleGuard_Pro_for_Word.ToString();
            else if (this.IsOutlookApplication)
                applicationName = ApplicationName.StyleGuard_Pro_for_Outlook.ToString();

            // Underscores in enum member names become spaces, so StyleGuard_Pro_for_Word becomes
            // "StyleGuard Pro for Word".
            applicationName = applicationName.Replace('_', ' ');

            return applicationName;
        }

     
        /// <summary>
        /// Function to get the Main editor name
        /// </summary>
        public string GetEditorName()
        {
            string editorName = string.Empty;

            // Word and PowerPoint report the active document's or presentation's name, and Outlook
            // gets a fixed label.
            if (this.IsWordApplication)
                editorName = ((Word._Document)GetWordApplication().ActiveDocument).Name;
            else if (this.IsOutlookApplication)
                editorName = "Outlook Editor";
            else if (this.IsPowerPointApplication)
                editorName = GetPowerPointApplication().ActivePresentation.Name;
            return editorName;
        }

        /// <summary>
        /// Function to select/highlight the text
        /// </summary>
        public void SelectText(int index, int startPos, int endPos)
        {
            try
            {
                RemoveCustomSelection();
                // index is one-based, so index 1 reads textObjects[0], and index 0 throws into the
                // catch below.
                var range = textObjects[index - 1];

                if (range is RalmevikTextRange)
                {
                    if (IsOutlookApplication)
                    {
                        // In Outlook, the Word editor's selection is collapsed to an empty caret
                        // at position 0 before the custom range is selected.
                        Microsoft.Office.Interop.Word.Selection selection = GetOutlookWordEditorAppSelection();
                        if (selection != null)
                        {
                            selection.Start = 0;
                            selection.End = selection.Start;
                        }
                    }

                    range.SelectText(startPos, endPos);

                    // Only this branch records the span, and the other branch leaves the stored
                    // values unchanged.
                    customSelectionStart = startPos;
                    customSelectionEnd = endPos;
                }
                else
                {
                    Object application = GetApplication();

                    // The result decides whether ScreenRefresh runs after selecting.
                    bool canUpdateScreen = CanUpdateScreen(ref application);

                    if (IsWordApplication)
                        ((dynamic)application).ActiveWindow.View.SplitSpecial = Microsoft.Office.Interop.Word.WdSpecialPane.wdPaneNone;

                    range.SelectText(startPos, endPos);

                    if (canUpdateScreen)
                        ((dynamic)application).ScreenRefresh();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so callers see no exception and the
                // selection may be left partly changed.
                logger.Error("ApplicationManager.SelectText()", ex);
            }
        }

        #endregion

    }
}
