/*
 * Forwards COM-visible calls to the context-menu functions given at construction; the dictionary
 * and ignore actions then call NavigateCardsInDescriptionPane(false, true) on the application
 * manager.
 */
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;

namespace Ralmevik.Core.SidePanels
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ScriptBridge
    {
        ContextMenuFunctions _functions;
        ApplicationManager _appManager;

        public ScriptBridge(ContextMenuFunctions contextMenu, ApplicationManager appManager)
        {
            _functions = contextMenu;
            _appManager = appManager;
        }

        public void Notify()
        {
            _functions.OpenAboutForm();
        }

        public void AddToDictionary()
        {
            _functions.AddToDictionary();
            // Called only after the add returns, so card navigation follows the dictionary change.
            _appManager.NavigateCardsInDescriptionPane(false, true);
        }
        public void Ignore()
        {
            _functions.IgnoreWords("Ignore", false, null);
            _appManager.NavigateCardsInDescriptionPane(false, true);
        }
    }
}
