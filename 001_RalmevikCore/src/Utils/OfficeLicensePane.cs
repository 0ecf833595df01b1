/*
 * Shows the license-expired view in the active editor's description task pane. It also tells every
 * open pane to refresh its license state. Show opens the pane through Ribbon, then finds it in the
 * host's own pane dictionary: Outlook, PowerPoint, or Word otherwise. It passes a renew callback
 * and a close callback to the hosted DescriptionWindow, then makes the pane visible and enables
 * the ribbon button. The close callback undoes those last two steps unless the service is shutting
 * down.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.SharedOfficeAppServices;
using Ralmevik.Core.SidePanels;

namespace Ralmevik.Core.Utils
{
    public static class OfficeLicensePane
    {
        public static void Show(ApplicationManager manager, string profile,
            System.Func<Task> renew)
        {
            var editor = manager.GetEditorObject(null);
            // Throws rather than returning when there is no editor or shutdown has started.
            if (editor == null || ProofingService.IsShuttingDown)
                throw new InvalidOperationException("No live license pane editor.");
            Ribbon.OpenDescriptionPane(editor);

            string key;
            System.Collections.Generic.Dictionary<string, CustomTaskPane> panes;
            if (manager.IsOutlookApplication)
            {
                // The pane key is built differently for each host: the Outlook inspector key, the
                // PowerPoint name, or the Word pane key.
                key = OutlookService.GetDocumentKey(manager.GetApplication().ActiveWindow() as Inspector);
                panes = OutlookService._taskPanes;
            }
            else if (manager.IsPowerPointApplication)
            {
                var p = (Microsoft.Office.Interop.PowerPoint.Presentation)editor;
                key = p.FullName ?? p.Name;
                panes = PptService._taskPanes;
            }
            else
            {
                key = WordService.GetPaneKey((Microsoft.Office.Interop.Word.Document)editor);
                panes = WordService._taskPanes;
            }
            CustomTaskPane pane;
            // Any break in the chain throws: null key, no pane, wrong control, or wrong hosted
            // element.
            if (key == null || !panes.TryGetValue(key, out pane)
                || !(pane.Control is WpfHostControl host)
                || !(host.HostedElement is DescriptionWindow panel))
                throw new InvalidOperationException("The license Task Pane is unavailable.");
            // Null when the menu is not loaded or no item has this profile id.
            var profileTitle = ProofingService.MenuItems?.FirstOrDefault(item => item.ProfileId == profile)?.Title;
            panel.ShowLicenseExpired(profile, profileTitle, renew, () =>
            {
                if (ProofingService.IsShuttingDown) return;
                pane.Visible = false;
                Ribbon.IsDescPaneEnabled = false;
                Ribbon.InvalidateControl("descriptionButton");
            });
            // Done after ShowLicenseExpired, so the pane appears already showing the expired
            // state.
            pane.Visible = true;
            Ribbon.IsDescPaneEnabled = true;
            Ribbon.InvalidateControl("descriptionButton");
        }

        public static void Refresh()
        {
            if (ProofingService.IsShuttingDown)
                return;
            // Takes a ToList snapshot of all three hosts' panes, then refreshes only those hosting
            // a DescriptionWindow.
            foreach (var pane in WordService._taskPanes.Values.Concat(OutlookService._taskPanes.Values).Concat(PptService._taskPanes.Values).ToList())
                if (pane.Control is WpfHostControl host && host.HostedElement is DescriptionWindow panel)
                    panel.RefreshLicenseState();
        }
    }
}
