/*
 * Keeps one PowerPoint custom task pane per presentation, keyed by the presentation's FullName or
 * else its Name, and fills it with a login pane or a description panel depending on sign-in state.
 * The constructor subscribes to login-window, ribbon and ribbon-event-manager events, then calls
 * UserLogin so a pane appears at once. Open requests go through ToggleCustomTaskPaneVisibility: it
 * reuses a pane of the right kind, or removes a pane of the wrong kind, calls
 * CreateTaskPaneForPresentation and then calls itself again. The static _taskPanes dictionary is
 * shared by all instances, and each removal or close is announced through
 * RemoveCustomTaskPaneEvent.
 */
using log4net;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Ralmevik.Core.Login;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;
using Ralmevik.Core.SharedOfficeAppServices;
using Ralmevik.Core.SidePanels;
using Ralmevik.Core.Utils;

namespace Ralmevik.Core.SharedOfficeAppServices
{
	public partial class PptService
	{
		/// <summary>
		/// Supplies the task pane collection that every pane is added to.
		/// </summary>
		private readonly IAddInContext _addIn;

		 /// <summary>
		 /// Gives the current presentation to the handlers that get no presentation argument.
		 /// </summary>
		 private ApplicationManagerPpt appManagerPpt;
		 /// <summary>
		 /// Supplies the dev-mode flag and the localized strings used for pane titles.
		 /// </summary>
		 private ApplicationManager appManager;

		private static readonly ILog logger = LogManager.GetLogger(typeof(PptService));

		// Keep one pane per presentation
		public static readonly Dictionary<string, CustomTaskPane> _taskPanes =
			new Dictionary<string, CustomTaskPane>();
		/// <summary>
		/// Holds every pane this add-in created, including panes already dropped from _taskPanes;
		/// CloseAllPanesExceptInGlobalList walks this collection and not the dictionary.
		/// </summary>
		private readonly CustomTaskPaneCollection _ctpCollection;

		// Raised when a pane is closed and removed
		public static event Action<CustomTaskPane> RemoveCustomTaskPaneEvent;

		public PptService(IAddInContext addIn)
		{
			_addIn = addIn;
			_ctpCollection = _addIn.TaskPaneCollection;
			appManagerPpt = ApplicationManagerPpt.GetInstance();
					appManager = ApplicationManager.GetInstance();

			// A failure in any subscription or in UserLogin is only logged, and the subscriptions
			// after it are skipped.
			try
			{
				Login.LoginWindow.OpenCustomTaskPaneEvent += new LoginWindow.OpenCustomTaskPaneEventHandler(Ribbon_OpenCustomTaskPaneEvent);
				Login.LoginWindow.CloseLoginCustomTaskPaneEvent += new LoginWindow.CloseLoginCustomTaskPaneEventHandler(Ribbon_CloseLoginCustomTaskPaneEvent);
				Ribbon.CloseAllCustomTaskPaneEvent += new Ribbon.CloseAllCustomTaskPaneEventHandler(Ribbon_CloseAllPanesOnDisablingStyleGuard);
				Ribbon.OpenCustomTaskPaneEvent += new Ribbon.OpenCustomTaskPaneEventHandler(Ribbon_OpenCustomTaskPaneEvent);
				Ribbon.CloseDescriptionPaneEvent += new Ribbon.CloseDescriptionPaneEventHandler(Ribbon_CloseDescriptionTaskPaneEvent);
				RibbonEventManager.OpenCustomTaskPaneEvent -= new RibbonEventManager.OpenCustomTaskPaneEventHandler(REM_OpenCustomTaskPaneHandler);
				RibbonEventManager.OpenCustomTaskPaneEvent += new RibbonEventManager.OpenCustomTaskPaneEventHandler(REM_OpenCustomTaskPaneHandler);
				// Refresh requests use the same handler as open requests, so a refresh reloads a
				// description pane through ToggleCustomTaskPaneVisibility.
				RibbonEventManager.RefreshCustomTaskPaneEvent += new RibbonEventManager.OpenCustomTaskPaneEventHandler(Ribbon_OpenCustomTaskPaneEvent);
				Ribbon.OpenLoginCustomTaskPaneEvent += new Ribbon.OpenLoginCustomTaskPaneEventHandler(Ribbon_OpenLoginCustomTaskPaneEvent);
				// Runs after all subscriptions, so the first pane for the current presentation is
				// created with the handlers already in place.
				UserLogin();
			}
			catch (Exception exc)
			{
				logger.Error("Error wiring PPT service events", exc);
			}
		}

		// ---------------- Helpers ----------------

		/// <summary>
		/// Single source of truth for logged-in gating (Office session first, legacy fallback).
		/// </summary>
		private static bool IsUserLoggedIn =>
			OfficeAuthSession.IsEnabled
				? OfficeAuthSession.HasAccessToken
				: PelrilorSettingsUtils.isUserLoggedIn;

		/// <summary>
		/// True when the pane hosts a DescriptionWindow, either inside a WpfHostControl or
		/// directly.
		/// </summary>
		private bool IsDescriptionWindow(CustomTaskPane pane) => GetHostedControl<DescriptionWindow>(pane) != null;

		private bool IsLoginWindow(CustomTaskPane pane) => GetHostedControl<LoginWindow>(pane) != null;

		/// <summary>
		/// The method toggles only login panes; a description pane is always shown and reloaded
		/// with the response, never hidden here.
		/// </summary>
		public void ToggleCustomTaskPaneVisibility(Microsoft.Office.Interop.PowerPoint.Presentation presentation, ReConstructedApiResponse response = null)
		{
			if (!Ribbon.IsAddinEnabled || presentation == null)
				return;

			// Every method builds the key by the same FullName-then-Name rule, so all of them find
			// the same pane for a presentation.
			string key = presentation.FullName ?? presentation.Name;

			if (!IsUserLoggedIn)
			{
				// Login pane for this presentation
				if (_taskPanes.TryGetValue(key, out var pane))
				{
					if (GetHostedControl<LoginWindow>(pane) != null)
					{
						// Flips visibility, so a second ribbon click hides the login pane.
						pane.Visible = !pane.Visible;
						Ribbon.InvalidateControl("descriptionButton");
						return;
					}

					// Not a login pane, hide/remove and recreate as login
					pane.Visible = false;
					// The entry must be removed first, because CreateTaskPaneForPresentation
					// returns early when the key is already present.
					_taskPanes.Remove(key);
					RemoveCustomTaskPaneEvent?.Invoke(pane);
				}

				// Creates a login pane, since the user is not signed in here.
				CreateTaskPaneForPresentation(presentation);
				Ribbon.InvalidateControl("descriptionButton");
				return;
			}

			// Logged in: reuse or create DescriptionWindow pane
			if (_taskPanes.TryGetValue(key, out var existingPane))
			{
				// This check matches only a DescriptionWindow inside a WpfHostControl, so a
				// description control hosted any other way is removed and recreated.
				if (existingPane.Control is WpfHostControl host && host.HostedElement is DescriptionWindow desc)
				{
					existingPane.Visible = true;
					Ribbon.IsDescPaneEnabled = true;
					Ribbon.InvalidateControl("descriptionButton");

					// An empty string is passed when there is no response, so the panel always
					// receives non-null text.
					string selectedText = response?.s ?? string.Empty;
					// Only a non-null response replaces the shared ContextMenuFunctions item and
					// range; with null the earlier values stay in place.
					if (response != null)
					{
						ContextMenuFunctions.responseItem = response;
						ContextMenuFunctions.ppRange = response.PPRange;
					}

					desc.LoadDescriptionPanelUI(response, selectedText, false);
					return;
				}

				// Not a description pane (the login pane from before the sign-in), hide/remove and
				// recreate as description pane
				existingPane.Visible = false;
				_taskPanes.Remove(key);
				RemoveCustomTaskPaneEvent?.Invoke(existingPane);
			}

			// If we couldn't reuse an existing pane, create a fresh one and show
			CreateTaskPaneForPresentation(presentation);
			// The pane that was just created is found on the next pass. If the key is null, or the
			// add failed and was only logged, nothing is stored and there is nothing to show.
			if (key != null && _taskPanes.ContainsKey(key))
			{
				// The new pane hosts a DescriptionWindow, because the same login check was used to
				// create it, so the second pass stops in the reuse branch and loads the response.
				ToggleCustomTaskPaneVisibility(presentation, response);
			}
		}

		/// <summary>
		/// Does nothing when the add-in is off, the presentation is null or a pane is already
		/// tracked; otherwise it creates a pane whose kind follows the current login state.
		/// </summary>
		public void CreateTaskPaneForPresentation(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
		{
			if (!Ribbon.IsAddinEnabled || presentation == null)
				return;

			string key = presentation.FullName ?? presentation.Name;
			if (key != null && _taskPanes.ContainsKey(key))
				return;

			try
			{
				object target;
				try
				{
					// PowerPoint window collections are 1-based, so Windows[1] is the first
					// window; with no windows, or if reading them throws, the active window is
					// used.
					target = (presentation.Windows != null && presentation.Windows.Count >= 1)
						? presentation.Windows[1]       // first real window
						: presentation.Application.ActiveWindow;
				}
				catch
				{
					target = presentation.Application.ActiveWindow; // fallback
				}

				CustomTaskPane ctp;
				if (IsUserLoggedIn)
				{
					var description = new DescriptionWindow();
					var host = new WpfHostControl(description);
					// Title order: the dev title in dev mode, otherwise the localized long name,
					// otherwise the fixed default.
					ctp = _ctpCollection.Add(host, appManager.IsStyleGuardDevMode ? "StyleGuard Dev" : appManager.GetLanguageStringValue("general.longSystemName") ?? "StyleGuard Pro", target);
					ctp.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
					ctp.Width = PelrilorSettingsUtils.GetScreenWidth();
					// The chained assignment sets both the ribbon flag and the pane's visibility
					// to true.
					ctp.Visible = Ribbon.IsDescPaneEnabled = true;
					// Only description panes get this handler, so showing or hiding a login pane
					// never changes the ribbon's description-pane flag.
					ctp.VisibleChanged += DescriptionWindow_VisibleChanged;

					DescriptionWindow.RegisterInstance(description);
				}
				else
				{
					var loginWpf = new LoginPane(new LoginWindow());
					ctp = _ctpCollection.Add(
						loginWpf,
                        appManager.GetLanguageStringValue("loginDialog.title") ?? "Login",
						target);
					ctp.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
					ctp.Visible = true;
				}

				// With a null key the pane is created and shown but not tracked, so later lookups
				// cannot find it.
				if (key != null)
					_taskPanes[key] = ctp;
			}
			catch (Exception exc)
			{
				// When Add throws, nothing is stored, so the caller's ContainsKey check fails and
				// it does not call itself again.
				logger.Error("CreateTaskPaneForPresentation error", exc);
			}
		}

		/// <summary>
		/// Ignores the sender and looks up the active presentation's pane, then copies that pane's
		/// visibility into the ribbon flag only if it hosts a description panel.
		/// </summary>
		private void DescriptionWindow_VisibleChanged(object sender, EventArgs e)
		{
			try
			{
				var presentation = appManagerPpt.GetPresentation();
				var key = presentation?.FullName ?? presentation?.Name;
				if (string.IsNullOrEmpty(key)) return;

				if (_taskPanes.TryGetValue(key, out var pane))
				{
					if (GetHostedControl<DescriptionWindow>(pane) != null)
					{
						Ribbon.IsDescPaneEnabled = pane.Visible;
						Ribbon.InvalidateControl("descriptionButton");
						// Stores the new visibility flag with the user's local options.
						PelrilorSettingsUtils.SaveUserOptionsLocally();
					}
				}
			}
			catch (Exception exception)
			{
				logger.Error("DescriptionWindow_VisibleChanged Exception", exception);
			}
		}

		public void Ribbon_CloseLoginCustomTaskPaneEvent()
		{
			// Close login pane for THIS presentation only
			try
			{
				var presentation = appManagerPpt.GetPresentation();
				// If no presentation is returned, this dereference throws and the error is only
				// logged.
				var key = presentation.FullName ?? presentation.Name;

				// Only a visible login pane is removed; a hidden login pane stays in the
				// dictionary.
				if (_taskPanes.TryGetValue(key, out var pane) &&
					GetHostedControl<LoginWindow>(pane) != null &&
					pane.Visible)
				{
					pane.Visible = false;
					_taskPanes.Remove(key);
					RemoveCustomTaskPaneEvent?.Invoke(pane);
				}
			}
			catch (Exception ex)
			{
				logger.Error($"Error closing login pane: {ex.Message}", ex);
			}
		}

		/// <summary>
		/// Hides any pane that's not in the supplied global list (per presentation).
		/// </summary>
		public void CloseAllPanesExceptInGlobalList(Dictionary<string, CustomTaskPane> taskPanes)
		{
			try
			{
				foreach (CustomTaskPane pane in _ctpCollection)
				{
					// Values.Contains compares the panes by reference, so only a pane missing from
					// the given dictionary is hidden, and only when it hosts a description or
					// login control.
					if (!taskPanes.Values.Contains(pane))
					{
						if (GetHostedControl<DescriptionWindow>(pane) != null ||
							GetHostedControl<LoginWindow>(pane) != null)
						{
							pane.Visible = false;
						}
					}
				}
			}
			catch (Exception e)
			{
				logger.Error(e.Message, e);
			}
		}

		// ---------------- Events ----------------

		private void REM_OpenCustomTaskPaneHandler(object editorObj, ReConstructedApiResponse response = null)
		{
			// Requests from any editor that is not a PowerPoint presentation are ignored.
			if (!(editorObj is Microsoft.Office.Interop.PowerPoint.Presentation presentation))
				return;

			try
			{
				// The pane lookup, creation and visibility changes all run on the UI thread.
				UIThreadInvoker.RunOnUIThread(() =>
				{
					string key = presentation.FullName ?? presentation.Name;

					if (!_taskPanes.TryGetValue(key, out var pane))
					{
						CreateTaskPaneForPresentation(presentation);
						// Reads the dictionary again after creation; pane stays null when the key
						// is null or creation failed, and the return below handles that.
						_taskPanes.TryGetValue(key, out pane);
					}

					if (pane == null)
						return;

					// With the error flag set, the error is shown on whichever control matches the
					// login state; without it, only a description panel has its error hidden, and
					// login panes are left as they are.
					if (UserErrorMessageUtils.showErrorUserMessage)
					{
						if (!IsUserLoggedIn)
						{
							var login = GetHostedControl<LoginWindow>(pane);
							if (login != null)
							{
								login.Show_Error_UserMessage();
								pane.Visible = true;
							}
						}
						else
						{
							var desc = GetHostedControl<DescriptionWindow>(pane);
							if (desc != null)
							{
								pane.Visible = true;
								desc.Show_Error_UserMessage();
							}
						}
					}
					else
					{
						var desc = GetHostedControl<DescriptionWindow>(pane);
						if (desc != null)
						{
							pane.Visible = true;
							desc.Hide_Error_UserMessage();
						}
					}
				});
			}
			catch (Exception exception)
			{
				logger.Error(exception.Message, exception);
			}
		}

		/// <summary>
		/// Unlike ToggleCustomTaskPaneVisibility, this path always shows the login pane and never
		/// hides it.
		/// </summary>
		private void Ribbon_OpenLoginCustomTaskPaneEvent(object editorObj)
		{
			if (!(editorObj is Microsoft.Office.Interop.PowerPoint.Presentation presentation))
				return;

			if (!Ribbon.IsAddinEnabled)
				return;

			// Logged in: just open description pane
			if (IsUserLoggedIn)
				ToggleCustomTaskPaneVisibility(presentation);
			else
				// Not logged in: open/show login pane
			UIThreadInvoker.RunOnUIThread(() =>
			{
				string key = presentation.FullName ?? presentation.Name;
				if (!string.IsNullOrEmpty(key) && _taskPanes.TryGetValue(key, out var pane))
				{
					if (GetHostedControl<LoginWindow>(pane) != null)
					{
						pane.Visible = true;
						Ribbon.InvalidateControl("descriptionButton");
						return;
					}

					// Not a login pane, hide/remove and recreate as login
					pane.Visible = false;
					_taskPanes.Remove(key);
					RemoveCustomTaskPaneEvent?.Invoke(pane);
				}

				CreateTaskPaneForPresentation(presentation);
				Ribbon.InvalidateControl("descriptionButton");
			});
		}

		private void Ribbon_OpenCustomTaskPaneEvent(object editorObj, ReConstructedApiResponse response)
		{
			// The as cast yields null for any other editor type, and the toggle method then
			// returns without doing anything.
			ToggleCustomTaskPaneVisibility(editorObj as Microsoft.Office.Interop.PowerPoint.Presentation, response);
		}

		/// <summary>
		/// Hides the description pane but keeps it in the dictionary, so the next open request
		/// reuses it.
		/// </summary>
		private void Ribbon_CloseDescriptionTaskPaneEvent()
		{
			var presentation = appManagerPpt.GetPresentation();
			var key = presentation?.FullName ?? presentation?.Name;
			if (key == null)
				return;
			if (_taskPanes.TryGetValue(key, out var current))
			{
				if (!IsDescriptionWindow(current)) return;
				current.Visible = false;
			}
		}

		/// <summary>
		/// Checks login again for the presentation that appManagerPpt returns, then refreshes the
		/// auto-scan button state.
		/// </summary>
		public void OpenPresentation(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
		{
			UserLogin();
			Ribbon.InvalidateControl("autoScanButton");
		}

		public void Ribbon_CloseAllPanesOnDisablingStyleGuard()
		{
			try
			{
				// Panes are only hidden and announced inside the loop; the dictionary is cleared
				// afterwards, because removing entries while enumerating Values would break the
				// enumeration.
				foreach (CustomTaskPane customTaskPane in _taskPanes.Values)
				{
					if (_taskPanes.Values.Contains(customTaskPane))
					{
						if (IsDescriptionWindow(customTaskPane) || IsLoginWindow(customTaskPane))
						{
							customTaskPane.Visible = false;
							RemoveCustomTaskPaneEvent?.Invoke(customTaskPane); // per-pane close in PPT
						}
					}
				}
				_taskPanes.Clear();
			}
			catch (Exception exception)
			{
				logger.Error(exception.Message, exception);
			}
		}

		/// <summary>
		/// When logged out, disables the login-based ribbon buttons and shows a login pane; when
		/// logged in, creates a description pane if none is tracked for the presentation, or else
		/// shows the tracked one and enables the ribbon group.
		/// </summary>
		public void UserLogin()
		{
			var presentation = appManagerPpt.GetPresentation();

			if (Ribbon.IsAddinEnabled)
			{
				if (!IsUserLoggedIn)
				{
					Ribbon.isRibbonBtn_EnabledBasedOnLogin = false;
					ToggleCustomTaskPaneVisibility(presentation, null); // shows login pane (per key)
				}
				else
				{
					// If no pane recorded for this presentation yet, create it
					if (_taskPanes.Count == 0 || presentation == null || !_taskPanes.ContainsKey(presentation.FullName ?? presentation.Name))
					{
						// Also covers a null presentation, which ToggleCustomTaskPaneVisibility
						// ignores.
						ToggleCustomTaskPaneVisibility(presentation, null); // creates description pane
					}
					else
					{
						// Ensure existing pane is visible
						Ribbon.isRibbonBtn_EnabledBasedOnLogin = true;
						Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = true;
						// This branch runs only when the key is present, so the indexer cannot
						// throw a missing-key error here.
						_taskPanes[presentation.FullName ?? presentation.Name].Visible = true;
					}
				}
			}
			else
			{
				Ribbon.IsRibbonGroupEnabled_BasedOnStyleGuard = false;
			}
		}

		/// <summary>
		/// Returns the hosted control of type T from a CustomTaskPane.
		/// Supports both CustomTaskPane.ControlHost (T) and WpfHostControl with HostedElement (T).
		/// </summary>
		public T GetHostedControl<T>(CustomTaskPane pane) where T : class
		{
			// A null pane yields null, so callers can test the result without checking the pane
			// first.
			if (pane == null)
				return null;

			// First: WinForms-hosted WPF
			if (pane.Control is WpfHostControl wpfHost)
			{
				// The WPF element inside the host is checked first; if it is not a T, the WinForms
				// control itself is cast to T, which gives null when neither matches.
				if (wpfHost.HostedElement is T t)
					return t;
			}

			// Fallback: direct T
			return pane.Control as T;
		}
	}
}
