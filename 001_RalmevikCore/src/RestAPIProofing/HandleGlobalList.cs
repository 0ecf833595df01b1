/*
 * Clears the current editor document's entries from two shared dictionaries, both keyed by a
 * unique key generated from that document, and skips the work while the proofing service is
 * shutting down.
 */
using System;
using Ralmevik.Core.Manager;
using Ralmevik.Core.Utils;

namespace Ralmevik.Core.RestAPIProofing
{
    public class HandleGlobalList
    {
        private ApplicationManager appManager;
        public HandleGlobalList()
        {
            appManager = ApplicationManager.GetInstance();
        }

        /// <summary>
        /// Empty the global lists for the current document.
        /// </summary>

        public async void EmptyGlobalListsForDocument()
        {
            if (ProofingService.IsShuttingDown) return;

            object document = appManager.GetEditorObject(null);
            // Nothing is cleared when no editor object is returned or no documents are open.
            if (document != null && appManager.AreAnyDocumentsOpen(null))
            {
                await HandleMultipleInstances.ClearGlobalApiResponseDictionary(HandleMultipleInstances.GenerateUniqueKey(document));
                // Shutdown is checked again after the first await, since it may have begun while
                // the first clear ran.
                if (ProofingService.IsShuttingDown) return;
                await HandleMultipleInstances.ClearTempParaCountDictionary(HandleMultipleInstances.GenerateUniqueKey(document));
            }
        }
    }
}
