/*
 * Gives page script entry points, through a COM-visible class, to store or clear a Pelrilor login
 * through ApplicationManager, open sign-up and forgot-password links in the system browser, and
 * close the dialog through RalmevikServiceManager.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Ralmevik.Core.Entities;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Properties;

namespace Ralmevik.Core.WebBrowser
{
    [ComVisible(true)]
    public class PelrilorLoginHelper
    {
        public PelrilorLoginHelper()
        {
        }

        public bool saveLoginDetails(string emailAddress, string userId, string firstName, string lastName, string canRememberMe, string menuContent)
        {
            // Only the exact, case-sensitive strings "true" or "checked" turn remember-me on;
            // "True", "on", empty or null all give false.
            bool rememberMe = canRememberMe != null && (canRememberMe == "true" || canRememberMe == "checked");
            PelrilorLoggedInUser user = new PelrilorLoggedInUser(emailAddress, userId, firstName, lastName, rememberMe, Settings.Default.userGuid);
            return ApplicationManager.GetInstance().SavePelrilorLoginDetails(user);
        }

        public void clearLoginDetails()
        {
            ApplicationManager.GetInstance().ClearPelrilorLoginDetails();
        }

        public void signUp(string pelrilorSignUpURL)
        {
            OpenWebLink(pelrilorSignUpURL);
        }

        public void forgotPassword(string pelrilorForgotPwdURL)
        {
            OpenWebLink(pelrilorForgotPwdURL);
        }

        private static void OpenWebLink(string url)
        {
            // Only absolute http or https URLs are launched; a relative path or any other scheme,
            // such as file:, is dropped silently with no error back to the script.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(uri.AbsoluteUri);
            }
        }

        public void closeDialog()
        {
            RalmevikServiceManager.GetInstance().CloseRalmevikDialog();
        }
    }
}
