/*
 * Finds the active editing object for Word, Outlook or PowerPoint and clears the underlines the
 * add-in placed on proofing results. GetEditorObject returns a Word document through GetDocument
 * or a presentation through ApplicationManagerPpt, depending on IsPowerPointApplication, and the
 * removal methods start from that object. RemoveUnderlines_Word reads the stored API responses
 * from HandleMultipleInstances, resets the underline on each stored range, clears the entry keyed
 * by the document or presentation and then hides the description window. The Outlook helpers read
 * the active inspector or explorer to reach the mail item or its Word selection.
 */
#pragma warning disable CA1416

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Text;
using Ralmevik.Core.Utils;
using Microsoft.Office.Core;
using log4net;
using Outlook = Microsoft.Office.Interop.Outlook;
using Word = Microsoft.Office.Interop.Word;
using PRESENTATION = Microsoft.Office.Interop.PowerPoint.Presentation;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Ralmevik.Core.Manager
{
	public partial class ApplicationManager
	{
		public static object CurrentApplication = null;
		public static ReConstructedApiResponse currentSelectedItemInDescPane = null;

		public object GetEditorObject(object inspector = null)
		{
			// During shutdown it returns null before any COM object is touched, so every caller
			// must accept a null editor.
			if (ProofingService.IsShuttingDown)
			{
				return null;
			}
			try
			{
				object objDocument = null;
				if (IsPowerPointApplication == false)
				{
					// Word and Outlook both go through GetDocument; a given inspector is passed on
					// to it instead of using the default.
					if (inspector == null)
					{
						objDocument = GetDocument();
					}
					else
					{
						objDocument = GetDocument(inspector);
					}
				}
				else if (IsPowerPointApplication == true)
				{
					objDocument = ApplicationManagerPpt.GetInstance().GetPresentation();
				}
				return objDocument;
			}
			catch (ThreadAbortException) { throw; }
			catch (COMException)
			{
				return null;
			}
			catch (Exception exception)
			{
				logger.Error(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType?.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().Name + "()", exception);
				return null;
			}
		}

		private static readonly ILog logger = LogManager.GetLogger(typeof(ApplicationManager));

		public static Version version = null;

		private void ShowTaskPaneOnSelection()
		{
			RalmevikCustomTaskPane.Visible = true;
		}

		/// <summary>
		/// Returns null unless the active inspector shows a mail item whose WordEditor is a Word
		/// document; ActiveInspector is null when no inspector window is open.
		/// </summary>
		public Word.Selection GetOutlookSelection()
		{
			Word.Selection selection = null;
			dynamic app = GetApplication();
			Outlook.Inspector inspector = app.ActiveInspector();
			if (inspector != null && inspector.CurrentItem is Outlook.MailItem)
			{
				if (inspector.WordEditor is Microsoft.Office.Interop.Word.Document document)
				{
					selection = document.Application.Selection;
				}
			}
			return selection;
		}

		public object GetCurrentItem()
		{
			object item = null;
			try
			{
				var app = GetApplication() as Outlook.Application;
				if (app != null)
				{
					// The active window is either an Inspector, which holds one item, or an
					// Explorer, which may hold an inline reply or a selection.
					var window = app.ActiveWindow();
					if (window is Outlook.Inspector)
					{
						Outlook.Inspector inspector = window as Outlook.Inspector;
						item = inspector.CurrentItem;
					}
					else if (window is Outlook.Explorer)
					{
						Outlook.Explorer explorer = window as Outlook.Explorer;
						// An inline reply takes precedence over the selection; Outlook collections
						// are 1-based, so Selection[1] is the first selected item.
						if (explorer.ActiveInlineResponse != null)
						{
							item = explorer.ActiveInlineResponse;
						}
						else if (explorer.Selection.Count > 0)
						{
							item = explorer.Selection[1];
						}
					}
				}
			}
			catch (Exception ex)
			{

				logger.Error("Document/Word Editor object error! ", ex);
			}
			// Null when Outlook is not the host, the window type matches neither case, nothing is
			// selected, or an exception was logged.
			return item;
		}

		private async Task RemoveUnderlines()
		{
			if (IsOutlookApplication)
			{
				return;
			}
			try
			{
				var editorObject = GetEditorObject();
				if (editorObject is Microsoft.Office.Interop.Word.Document document)
				{
					// A copy of the list: deleting from the live collection would skip the next bookmark.
					foreach (Microsoft.Office.Interop.Word.Bookmark bookmark in document.Bookmarks.Cast<Microsoft.Office.Interop.Word.Bookmark>().ToList())
					{
						// Only bookmarks whose names start with this prefix are treated as added
						// by the add-in; the underline is cleared through the bookmark's range
						// before the bookmark itself is deleted.
						if (bookmark.Name.StartsWith("SG257c66_7c19_45ab"))
						{
							bookmark.Range.Font.Underline = Microsoft.Office.Interop.Word.WdUnderline.wdUnderlineNone;
							bookmark.Delete();
						}
					}

					//To follow highlight to text
					Microsoft.Office.Interop.Word.Selection selection = document.Application.Selection;
					selection.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);
				}
				else
				{
					PRESENTATION presentation = editorObject as PRESENTATION;

					if (presentation != null)
					{
						foreach (PowerPoint.Slide slide in presentation.Slides)
						{
							foreach (PowerPoint.Shape shape in slide.Shapes)
							{
								if (shape.HasTextFrame == MsoTriState.msoTrue)
								{
									if (shape.TextFrame.HasText == MsoTriState.msoTrue)
									{
										var textRange = shape.TextFrame.TextRange;
										var numChars = textRange.Text.Length;
										// PowerPoint character indexes are 1-based, so i runs from
										// 1 to the text length inclusive.
										for (int i = 1; i <= numChars; i++)
										{
											textRange.Characters(i, 1);
										}
									}
								}
							}
						}
					}
				}
			}
			catch (NullReferenceException exception)
			{
				logger.Error("ApplicationManager.RemoveUnderlines: " + exception);
			}
		}

		/// <summary>
		/// Adds the frame's range and text only when the frame has text, the range is a text frame
		/// story, and the text is neither empty nor a lone paragraph mark.
		/// </summary>
		private void AddTextRangeAndTextFromShape(Microsoft.Office.Interop.Word.Shape shape, IList<IRalmevikRange> textObjects, StringBuilder texts)
		{
			Microsoft.Office.Interop.Word.TextFrame textFrame = shape.TextFrame;
			// Word's TextFrame.HasText is an int, so the tri-state enum is cast to compare.
			if (textFrame.HasText == (int)MsoTriState.msoTrue)
			{
				if (textFrame.TextRange.StoryType == Microsoft.Office.Interop.Word.WdStoryType.wdTextFrameStory)
				{
					string text = textFrame.TextRange.Text;
					if (!string.IsNullOrEmpty(text))
					{
						// An empty Word text box reports its text as "\r", so it is skipped here.
						if (text != System.Convert.ToString('\r'))
						{
							AddRalmevikWordRangeTextObjectsAndText(GetRange(textFrame.TextRange), textObjects, texts);
						}
					}
				}
			}
		}

		//To remove underlines from document
		internal async Task RemoveUnderlines_Word()
		{
			try
			{
				var editorObject = GetEditorObject();
				if (editorObject is Microsoft.Office.Interop.Word.Document document)
				{
					if (IsOutlookApplication)
					{
						// The return also skips hiding the description window at the end of the
						// method.
						RemoveStyleGuardUnderlinesFromOutlookDocument(document);
						return;
					}
					else
					{
						Word.Selection wordSelection = document.Application.Selection;
						var globalResponses = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();
						if (globalResponses != null && globalResponses.Count > 0)
						{
							foreach (var item in globalResponses)
							{
								// Responses without a Word range are skipped; the rest have their
								// underline reset to none.
								if (item.WordRange != null)
								{
									item.WordRange.Font.Underline = Word.WdUnderline.wdUnderlineNone;
								}
							}
						}
						// The dictionary is cleared only after the loop, because the ranges it
						// holds are needed to remove the underlines.
						await HandleMultipleInstances.ClearGlobalApiResponseDictionary(HandleMultipleInstances.GenerateUniqueKey(document));

						//To follow highlight to text
						if (wordSelection != null)
							wordSelection.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);
					}
				}
				else
				{
					PRESENTATION presentation = editorObject as PRESENTATION;

					if (presentation != null)
					{
						try
						{
							var underlines = HandleMultipleInstances.GetGlobalApiResponseFromDictionary();
							if (underlines == null || underlines.Count == 0)
							{
								// With nothing stored, this returns from the whole method, so the
								// description window is left as it is.
								return;
							}
							foreach (var response in underlines)
							{
								try
								{
									var textRange = ApplicationManagerPpt.GetRangeFromResponse(presentation, response);

									if (textRange == null)
									{
										continue;
									}
									// Ranges that IsAlreadyUnderlinedByStyleGuard rejects keep
									// their current underline.
									if (!IsAlreadyUnderlinedByStyleGuard(textRange))
									{
										continue;
									}
									textRange.Font.UnderlineStyle = MsoTextUnderlineType.msoNoUnderline;
								}
								catch (Exception ex)
								{
									// A failure on one range is logged and the loop moves on to
									// the remaining responses.
									logger.Error($"Failed removing underline: {ex}");
								}
							}
							await HandleMultipleInstances.ClearGlobalApiResponseDictionary(HandleMultipleInstances.GenerateUniqueKey(presentation));
						}
						catch (Exception ex)
						{
							logger.Error($"RemoveStyleGuardUnderlines_PPT failed: {ex}");
						}
					}
				}

				// Reached after either the Word branch or the presentation branch completes; the
				// panel is hidden only if a window instance is active.
				DescriptionWindow window = DescriptionWindow.GetActiveInstance();
				if (window != null)
				{
					await window.HideDescriptionPanelUIAsync();
				}
			}
			catch (NullReferenceException exception)
			{
				logger.Error("ApplicationManager.RemoveUnderlines: " + exception);
			}
			catch (Exception exception)
			{
				// Any other exception is logged with the same prefix, so this method never throws
				// to its caller.
				logger.Error("ApplicationManager.RemoveUnderlines: " + exception);
			}
		}
	}
}
