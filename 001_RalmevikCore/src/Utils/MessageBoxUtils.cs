/*
 * Shows Windows Forms message boxes titled with the application's long system name and with button
 * captions taken from the application's language strings. Each Show sets MessageBoxManager's
 * captions for the chosen buttons, registers it before MessageBox.Show and unregisters it after
 * the box closes. All of this uses one ApplicationManager instance, fetched by the static
 * constructor.
 */
using System.Windows.Forms;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils.Extensions;

namespace Ralmevik.Core.Utils
{
    public class MessageBoxUtils
    {
        static ApplicationManager appManager;
        static MessageBoxUtils()
        {
            appManager = ApplicationManager.GetInstance();
        }


        public static DialogResult Show(string text, MessageBoxButtons buttons)
        {
            SetButtonsCaption(buttons);
            MessageBoxManager.Register();

            DialogResult result = MessageBox.Show(text, appManager.GetLongSystemName(), buttons);

            MessageBoxManager.Unregister();

            return result;
        }

        /// <summary>
        /// Only these four button sets get captions; any other set leaves MessageBoxManager's
        /// captions as the last call left them. RetryCancel takes its captions from the
        /// connectFailedDialog keys rather than the messageBox ones.
        /// </summary>
        private static void SetButtonsCaption(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OK:
                    MessageBoxManager.OK = appManager.GetButtonLanguageStringValue("messageBox.ok");
                    break;
                case MessageBoxButtons.OKCancel:
                    MessageBoxManager.OK = appManager.GetButtonLanguageStringValue("messageBox.ok");
                    MessageBoxManager.Cancel = appManager.GetButtonLanguageStringValue("messageBox.cancel");
                    break;
                case MessageBoxButtons.RetryCancel:
                    MessageBoxManager.Retry = appManager.GetButtonLanguageStringValue("connectFailedDialog.retry");
                    MessageBoxManager.Cancel = appManager.GetButtonLanguageStringValue("connectFailedDialog.cancel");
                    break;
                case MessageBoxButtons.YesNo:
                    MessageBoxManager.Yes = appManager.GetButtonLanguageStringValue("messageBox.yes");
                    MessageBoxManager.No = appManager.GetButtonLanguageStringValue("messageBox.no");
                    break;
            }
        }

        /// <summary>
        /// Follows the same caption, register, show, unregister order as the other overload; only
        /// the icon differs.
        /// </summary>
        public static DialogResult Show(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            SetButtonsCaption(buttons);
            MessageBoxManager.Register();

            DialogResult result = MessageBox.Show(text, appManager.GetLongSystemName(), buttons, icon);

            MessageBoxManager.Unregister();
            
            return result;
        }
    }
}
