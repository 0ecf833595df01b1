/*
 * Ties a WPF window to a host window given by handle. For a nonzero handle, the constructor makes
 * the host the window's owner, hides the window from the taskbar and starts a 500 ms
 * DispatcherTimer. On each tick the timer reads the host's placement, minimizes or restores the
 * attached window to follow it, and refreshes Topmost. Topmost stays on only while the foreground
 * window belongs to the host's process. Dispose stops the timer and brings the host to the front.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;


namespace Ralmevik.Core.Utils
{
	public class WordWindowManager : IDisposable
	{
		private const int SW_SHOWMINIMIZED = 2;

		private nint _wordHandle;

		private DispatcherTimer _stateTimer;

		private readonly Window _attachedWindow;

		[StructLayout(LayoutKind.Sequential)]
		private struct WINDOWPLACEMENT
		{
			public int length;

			public int flags;

			public int showCmd;

			public System.Drawing.Point ptMinPosition;

			public System.Drawing.Point ptMaxPosition;

			public System.Drawing.Rectangle rcNormalPosition;
		}

		[DllImport("user32.dll", SetLastError = true)]
		private static extern nint FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SetForegroundWindow(nint hWnd);

		[DllImport("user32.dll")]
		private static extern nint GetForegroundWindow();

		[DllImport("user32.dll")]
		private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool GetWindowPlacement(nint hWnd, ref WINDOWPLACEMENT lpwndpl);


		public WordWindowManager(Window attachedWindow, nint officeHandle)
		{
			_attachedWindow = attachedWindow;
			_wordHandle = officeHandle;

			if (_wordHandle != IntPtr.Zero)
			{
				// The helper is not kept; setting its Owner is enough to make the host the
				// attached window's owner.
				new WindowInteropHelper(_attachedWindow)
				{
					Owner = _wordHandle
				};
				_attachedWindow.ShowInTaskbar = false;
			}
			// Runs even for a zero handle, where Topmost becomes false and no timer is started.
			UpdateTopmostState();
			StartTrackingWordWindowState();
		}

		public void UpdateTopmostState()
		{
			_attachedWindow.Topmost = IsWordForeground(_wordHandle);
		}

		private void StartTrackingWordWindowState()
		{
			if (_wordHandle == IntPtr.Zero)
			{
				return;
			}
			_stateTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(500.0)
			};
			_stateTimer.Tick += delegate
			{
				WINDOWPLACEMENT placement = default(WINDOWPLACEMENT);
				// GetWindowPlacement needs length set to the struct size before the call.
				placement.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
				if (GetWindowPlacement(_wordHandle, ref placement))
				{
					// showCmd 2 means the host is minimized. Comparing the current state first
					// avoids setting WindowState again on every tick.
					if (placement.showCmd == SW_SHOWMINIMIZED)
					{
						if (_attachedWindow.WindowState != WindowState.Minimized)
						{
							_attachedWindow.WindowState = WindowState.Minimized;
						}
					}
					else if (_attachedWindow.WindowState == WindowState.Minimized)
					{
						_attachedWindow.WindowState = WindowState.Normal;
					}
					// When GetWindowPlacement fails, the tick changes nothing, not even Topmost.
					UpdateTopmostState();
				}
			};
			_stateTimer.Start();
		}

		public static bool IsWordForeground(nint wordHandle)
		{
			if (wordHandle == IntPtr.Zero)
			{
				return false;
			}
			IntPtr foregroundWindow = GetForegroundWindow();
			if (foregroundWindow == IntPtr.Zero)
			{
				return false;
			}
			if (foregroundWindow == wordHandle)
			{
				return true;
			}
			// Other windows of the host's process, such as its dialogs, also count as foreground.
			// A zero process id for the host gives false.
			GetWindowThreadProcessId(wordHandle, out var wordProcessId);
			GetWindowThreadProcessId(foregroundWindow, out var foregroundProcessId);
			if (wordProcessId != 0)
			{
				return wordProcessId == foregroundProcessId;
			}
			return false;
		}

		public nint GetWordMainWindow()
		{
			return _wordHandle;
		}

		public void Dispose()
		{
			// The null check covers a zero handle, where no timer was created. Nulling the field
			// means a second Dispose only repeats the foreground call.
			_stateTimer?.Stop();
			_stateTimer = null;
			if (_wordHandle != IntPtr.Zero)
			{
				SetForegroundWindow(_wordHandle);
			}
		}
	}
}
