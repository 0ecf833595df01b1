/*
 * Exposes proofing operations to page script through a COM-visible class with an AutoDual
 * interface. Each method only forwards to the ApplicationManager or RalmevikServiceManager
 * singleton, so the lowercase method names are what the page calls.
 */
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using Ralmevik.Core.Manager;

namespace Ralmevik.Core.WebBrowser
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class RalmevikProofingHelper
    {
        private RalmevikServiceManager ralmevikServiceManager;

        public RalmevikProofingHelper()
        {
            // The service manager is fetched once here, while ApplicationManager is looked up on
            // each call.
            ralmevikServiceManager = RalmevikServiceManager.GetInstance();
        }

        public char getHyphenChar()
        {
            return ApplicationManager.GetInstance().GetHyphenChar();
        }

        public string getRalmevikDialogSizeAndPosition()
        {
            return ralmevikServiceManager.GetRalmevikDialogSizeAndPosition() ;
        }

        public void ralmevikSelectText(int index, int startPos, int endPos)
        {
            ApplicationManager.GetInstance().SelectText(index, startPos, endPos);
        }

        public void ralmevikReplaceAllText(bool isCancelled, string replaceTextsInfo)
        {
            ApplicationManager.GetInstance().ReplaceAllText(isCancelled, replaceTextsInfo);
        }

        public void closeRalmevikDialog()
        {
            ralmevikServiceManager.CloseRalmevikDialog();
        }

        public void ralmevikUpdateDialogSize(string parameters)
        {
            // Malformed JSON makes JObject.Parse throw before anything is forwarded, and the
            // exception goes back to the calling script.
            JObject parameterObj = JObject.Parse(parameters);
            ralmevikServiceManager.UpdateRalmevikDialogSizeAndPosition(parameterObj);
        }

        public void openURLInNewTab(string url)
        {
            ralmevikServiceManager.OpenURLInNewTab(url);
        }
    }
}
