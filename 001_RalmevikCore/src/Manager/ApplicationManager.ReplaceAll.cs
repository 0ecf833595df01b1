/*
 * Applies a batch of text replacements received as JSON to the checked text objects, reporting
 * progress and then closing the dialog and finishing the session. It also strips hyphenation
 * points from every text object, looks up localized strings, and checks whether the active Word
 * document is protected. Both editing paths share CanUpdateScreen, which may swap the application
 * reference for Outlook's Word editor application so that screen updating is paused and restored
 * on the same object.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Office.Interop.Word;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using IniParser.Model;
using log4net;
using Newtonsoft.Json;
using Configuration = System.Configuration.Configuration;
using System.Threading;
using Application = Microsoft.Office.Interop.Word.Application;
using Task = System.Threading.Tasks.Task;
using IWin32Window = System.Windows.Forms.IWin32Window;
using MessageBoxUtils = Ralmevik.Core.Utils.MessageBoxUtils;
using Ralmevik.Core.Enums;
using Ralmevik.Core.Globalization;
using Ralmevik.Core.Text;
using Ralmevik.Core.Utils;
using Ralmevik.Core.Entities;

namespace Ralmevik.Core.Manager
{
    /// <summary>
    /// Manager responsible for all application (Word/Outlook) related operations e.g. getting application/document/range/selection objects current implementation.
    /// </summary>
    public partial class ApplicationManager
    {
        /// <summary>
        /// Ralmevik Method to Replace All Error Text Sent From React Window.
        /// </summary>
        public void ReplaceAllText(bool isCancelled, string replaceTextsInfo)
        {
            // Stays null when benchmarking is off; the Stop call at the end is guarded by the same
            // flag.
            Stopwatch stopWatchReplaceText = null;

            // For Benchmarking ONLY.
            if (IsBenchmarkEnabled)
            {
                stopWatchReplaceText = new Stopwatch();
                stopWatchReplaceText.Start();
            }

            // The async lambda is taken as an Action, so Invoke can return to the caller before
            // the replacements finish, as soon as the lambda awaits its first progress update.
            Dispatcher.CurrentDispatcher.Invoke(async () =>
            {
                RemoveCustomSelection();

                // Kept in the field for other members to read; the parameter itself also gates the
                // replacement loop below.
                this.isCancelled = isCancelled;

                dynamic application = GetApplication();
                // Passed by ref because, for Outlook, the reference becomes the Word editor's
                // application, and the same reference must later turn updating back on.
                var canUpdateScreen = CanUpdateScreen(ref application);
                
                // Stopping screen update to avoid document screen flicker fix.
                
                if (canUpdateScreen)
                {
                    application.ScreenUpdating = false;
                }
                
                // Replace all error in the checked text objects.
                
                try
                {
                    // A null result or an empty list skips every edit, and invalid JSON is logged
                    // by the outer catch, yet in all these cases the cleanup after the try still
                    // closes the dialog and finishes the session.
                    var data = JsonConvert.DeserializeObject<ReplaceTextInfoData>(replaceTextsInfo);
                    
                    if (data != null && data.Data.Count > 0 && !isCancelled)
                    {
                        // Setting IsDoingReplacement to true;
                        IsDoingReplacement = true;

                        // Applied from the last position to the first, so that an edit shifts no
                        // offset of the edits applied after it.
                        var replaceTextInfosReversedList = data.Data.OrderByDescending(info => info.StartPos).ToList();

                        // These three values drive progress reporting, which is sent only when the
                        // rounded percentage changes.
                        var totalItems = replaceTextInfosReversedList.Count;
                        var count = 0;
                        var previousProgressValue = 0;
                        foreach(var replaceTextInfo in replaceTextInfosReversedList)
                        {
                            try
                            {
                                // Mapping Replacement Text Data;
                                var index = replaceTextInfo.Index;
                                // Index is one-based, since the textObjects lookup subtracts one;
                                // start and end are offsets inside that text object.
                                var startPos = replaceTextInfo.StartPos;
                                var endPos = replaceTextInfo.EndPos;
                                var replacement = replaceTextInfo.Replacement;
                                
                                // Replace Required Text.
                                
                                textObjects[index - 1].ReplaceText(startPos, endPos, replacement);

                                // Update new selection end.
                                if (selectionEnd != 0)
                                {
                                    // Positions are never adjusted between items; the list is
                                    // ordered above so that an edit does not shift the offsets of
                                    // the edits applied after it.
                                    selectionEnd += (replacement.Length - (endPos - startPos));
                                }

                                count++;
                                
                                // With 3 items the counts give 33, 67 and 100; with 400 items,
                                // count 1 gives 0.25 and count 2 gives 0.5, both rounding to 0, so
                                // nothing is sent until count 3 rounds to 1.
                                var progressValue = (int)Math.Round(((double) count / totalItems) * 100);

                                if (previousProgressValue != progressValue)
                                {
                                    previousProgressValue = progressValue;
                                    // The update runs off the dispatcher thread but is awaited, so
                                    // the next replacement starts only after it completes.
                                    await Task.Run(() =>
                                    {
                                        RalmevikServiceManager.GetInstance().UpdateProgressBarStatus(progressValue);
                                    });
                                }
                            }
                            catch (Exception exception)
                            {
                                // A failing item is logged and skipped; the remaining items are
                                // still applied.
                                logger.Error($"ReplaceTextBackgroundWorker.ReplaceText() : replaceTextInfo = {replaceTextInfo.ToString()}", exception);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Covers failures outside the per-item handler, such as deserialization or
                    // ordering.
                    logger.Error($"ApplicationManager.ReplaceAllText()", exception);
                }

                // Setting IsDoingReplacement to false;
                IsDoingReplacement = false;

                // Close Ralmevik Window.
                RalmevikServiceManager.GetInstance().CloseRalmevikDialog();

                // Finish session.
                RalmevikFinishSession();
                
                // Reached whether or not any replacement failed, after the dialog is closed and
                // the session finished.
                if (canUpdateScreen)
                {
                    application.ScreenUpdating = true;
                    // Only Word, or Outlook's Word editor, has a screen to refresh.
                    application.ScreenRefresh();
                }
        
                // For Benchmarking ONLY.
                if (IsBenchmarkEnabled)
                {
                    // The elapsed time spans from before the dispatcher call to here, including
                    // the awaited progress updates.
                    stopWatchReplaceText.Stop();
                    logger.Info($"Time taken for all relacement (Milliseconds) : {stopWatchReplaceText.ElapsedMilliseconds}");
                    
                    // Stopping Ralmevik Service Menu Clicked Timer Started From Processing Button.
                    
                    if (ralmevikServiceMenuClickedTimer != null)
                    {
                        StopRalmevikServiceMenuClickedTimer();
                    }
                }
            });
        }
        
        /// <summary>
        /// Word returns true with the reference unchanged; Outlook returns true only when a Word
        /// editor exists, replacing the reference with that editor's application; otherwise false
        /// with the reference unchanged.
        /// </summary>
        private bool CanUpdateScreen(ref dynamic application)
        {
            var screenUpdatable = IsWordApplication;
            if (IsOutlookApplication)
            {
                var outlookWordEditor = GetOutlookWordEditor();

                if (outlookWordEditor != null)
                {
                    application = outlookWordEditor.Application;
                    screenUpdatable = true;
                }
            }

            return screenUpdatable;
        }

        /// <summary>
        /// Uses the same pause and restore of screen updating as ReplaceAllText around a pass over
        /// all text objects.
        /// </summary>
        public void RemoveHyphenationPoints()
        {
            dynamic application = GetApplication();
            
            var canUpdateScreen = CanUpdateScreen(ref application);

            if (canUpdateScreen)
            {
                application.ScreenUpdating = false;
            }

            // A fresh StringBuilder is passed for each call, and each text object strips its own
            // hyphenation points.
            foreach (var textObject in GetTextObjects(new System.Text.StringBuilder()))
            {
                textObject.RemoveHyphenationPoints();
            }
            
            if (canUpdateScreen)
            {
                application.ScreenUpdating = true;
                application.ScreenRefresh();
            }

        }
        
        public string GetLanguageStringValue(string key)
        {
            try
            {
                // Returns null when no strings are loaded; a NullReferenceException from the
                // lookup is logged and also yields null.
                return languageStrings?.GetValue(key);
            }
            catch (NullReferenceException exception)
            {
                logger.Error("GetLanguageStringValue() " + exception.Message);
            }

            return null;
        }

        public string GetErrorMsg()
        {
            // A missing key interpolates as an empty string, leaving only the separating space
            // around the other part.
            return $"{GetLanguageStringValue("errorDialog.header")} {GetLanguageStringValue("errorDialog.body")}";
        }


        /// <summary>
        /// Must run before lookups, otherwise GetLanguageStringValue returns null for every key.
        /// </summary>
        public void InitLangaugeStrings()
        {
            languageStrings = LanguageManager.GetInstance().GetContent(GetLangaugeCode(), ApplicationMode);
        }

        public string GetButtonLanguageStringValue(string key)
        {
            // The leading ampersand marks the first character as the Windows Forms keyboard
            // mnemonic, so "Cancel" becomes "&Cancel", reachable with Alt+C.
            return string.Format("&{0}", GetLanguageStringValue(key));
        }
        
        public char GetHyphenChar()
        {
            return CharacterUtils.GetHyphenChar();
        }
        
        /// <summary>
        /// True only for a Word document whose protection is neither none nor comments-only, and
        /// then only after warning the user; Outlook always yields false.
        /// </summary>
        public bool CheckIsTextProtected()
        {
            try
            {
                bool isTextProtected = false;
                string fileName = String.Empty;

                if (IsWordApplication)
                {
                    Application application = GetWordApplication();
                    fileName =  application.ActiveDocument.FullName;
                    isTextProtected = application.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection &&
                                      application.ActiveDocument.ProtectionType != WdProtectionType.wdAllowOnlyComments;


                }

                if (isTextProtected)
                {

                    // The %DOC% placeholder is matched case-insensitively and replaced with the
                    // document's full path.
                    MessageBoxUtils.Show(Regex.Replace(GetLanguageStringValue("messages.unableToUnprotect"), "%DOC%", fileName, RegexOptions.IgnoreCase),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
 
                    return true;
                    
                }
                
                return false;
            }
            catch (Exception)
            {
                // Any exception, such as one raised by the Word interop calls, is treated as not
                // protected and shows no message.
                return false;
            }
        }

    }
}
