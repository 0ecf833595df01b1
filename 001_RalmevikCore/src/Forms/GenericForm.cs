using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Ralmevik.Core.Forms
{

    /// <summary>
    /// Implements logic common to all Genir forms hosted by Word or Outlook.
    /// </summary>
    public class GenericForm : Form
    {
        /// <summary>
        /// The Windows message that updates the state of a particular UI element.
        /// </summary>
        private const uint WM_UPDATEUISTATE = 0x128;

        /// <summary>
        /// The Windows message that gets the current state of the property of the specified UI element.
        /// </summary>
        private const uint WM_QUERYUISTATE = 0x129;

        /// <summary>
        /// The old state.
        /// </summary>
        private const uint UIS_CLEAR = 2;

        /// <summary>
        /// The accelerator keys.
        /// </summary>
        private const uint UISF_HIDEACCEL = 0x2;

        /// <summary>
        /// Sends the specified message to a window or windows.
        /// </summary>
        /// <param name="hWnd">A handle to the window whose window procedure will receive the message. If this parameter is HWND_BROADCAST, the message is sent to all top-level windows in the system, including disabled or invisible unowned windows, overlapped windows, and pop-up windows; but the message is not sent to child windows.</param>
        /// <param name="Msg">The message to be sent.</param>
        /// <param name="wParam">Additional message-specific information.</param>
        /// <param name="lParam">Additional message-specific information.</param>
        /// <returns>The result of the message processing; it depends on the message sent.</returns>
        [DllImport("User32", EntryPoint = "SendMessage", SetLastError = true)]
        private static extern System.IntPtr SendMessage(System.IntPtr hWnd, uint Msg, System.UIntPtr wParam, System.IntPtr lParam);

        /// <summary>
        /// Hides the accelerator keys.
        /// </summary>
        /// <returns>the returns true</returns>
        public bool HideAccelIsSet()
        {
            System.IntPtr result = SendMessage(this.Handle, WM_QUERYUISTATE, System.UIntPtr.Zero, System.IntPtr.Zero);
            // The hide-accelerator bit is set when keyboard shortcut underlines are currently
            // hidden.
            return ((int)result & UISF_HIDEACCEL) != 0;
        }

        /// <summary>
        /// Clears the accelerator keys.
        /// </summary>
        public void ClearHideAccel()
        {
            // The high word carries the action and the low word the flag: (2 << 16) | 2 is
            // 0x20002, clearing the hide-accelerator state so underlines show.
            System.UIntPtr wParam = (System.UIntPtr)((UIS_CLEAR << 16) | UISF_HIDEACCEL);
            SendMessage(this.Handle, WM_UPDATEUISTATE, wParam, System.IntPtr.Zero);
        }

        /// <summary>
        /// Customized the location for the floating Ralmevik Task pane
        /// </summary>
        /// <param name="e">The event data</param>
        protected override void OnLocationChanged(System.EventArgs e)
        {
            // Keeps the form inside the primary screen's bounds only; on other monitors it is
            // pulled back onto the primary one.
            if (this.Left < 0)
                this.Left = 0;
            else if (this.Right > Screen.PrimaryScreen.Bounds.Width)
                this.Left = Screen.PrimaryScreen.Bounds.Width - this.Width;
            if (this.Top < 0)
                this.Top = 0;
            else
            {
                if (this.Bottom > Screen.PrimaryScreen.Bounds.Height)
                    this.Top = Screen.PrimaryScreen.Bounds.Height - this.Height;
            }
            // Raises LocationChanged for the form's subscribers.
            base.OnLocationChanged(e);
        }
    }
}
