/*
 * Relays ribbon actions to task-pane code through two static events that share one handler
 * signature, passing the current editor object fetched from the application manager and an
 * optional API response.
 */
using log4net;
using System.Security.Policy;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing.ProofingAPIResponseProperties;

namespace Ralmevik.Core.Utils
{
    public static class RibbonEventManager
    {
        public static event OpenCustomTaskPaneEventHandler OpenCustomTaskPaneEvent;
        public delegate void OpenCustomTaskPaneEventHandler(object editorObj, ReConstructedApiResponse response = null);

        public static event OpenCustomTaskPaneEventHandler RefreshCustomTaskPaneEvent;

        public static void RaiseOpenCustomTaskPaneEvent(bool showUserMessage)
        {
            // Set before invoking the handlers so the flag already holds the new value while they
            // run.
            UserErrorMessageUtils.showErrorUserMessage = showUserMessage;
            object editorObj = ApplicationManager.GetInstance().GetEditorObject(null);
            OpenCustomTaskPaneEvent?.Invoke(editorObj, null);
        }

        public static void RaiseRefreshCustomTaskPaneEvent(ReConstructedApiResponse response = null)
        {
            object editorObj = ApplicationManager.GetInstance().GetEditorObject(null);
            RefreshCustomTaskPaneEvent?.Invoke(editorObj, response);
        }
    }
}
