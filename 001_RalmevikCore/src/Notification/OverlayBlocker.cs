using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ralmevik.Core.Notification
{
    public class OverlayBlocker : Window
    {
        public OverlayBlocker(IntPtr wordHandle)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            // Alpha 1 rather than 0 keeps the window hit-testable, so it catches mouse clicks
            // while looking clear.
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            ShowInTaskbar = false;
            // Topmost plus full primary-screen size covers the screen; other monitors are not
            // covered.
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            // Set the owner to the Word window handle
            var helper = new System.Windows.Interop.WindowInteropHelper(this);
            helper.Owner = wordHandle;

            // Set width and height
            Width = SystemParameters.PrimaryScreenWidth;
            Height = SystemParameters.PrimaryScreenHeight;

            // Set position to top-left corner
            Left = 0;
            Top = 0;
        }
    }
}
