using System;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Ralmevik.Core;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.SharedOfficeAppServices;
using Ralmevik.Core.Utils;
using StyleGuardPro;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace StyleGuardProPowerPoint
{
    /// <summary>
    /// The PowerPoint add-in. Office asks for the ribbon before Startup and calls its GetCustomUI straight after, so
    /// the ribbon gets the logger, the host application and the saved options here; Startup then builds the task
    /// panes' service and hands PowerPoint's events on to it.
    /// </summary>
    public sealed partial class ThisAddIn : AddInBase, IAddInContext
    {
        internal PowerPoint.Application Application;
        private Ribbon ribbon;
        private PptService pptService;

        public ThisAddIn(PowerPoint.Application application)
        {
            Application = application;
            Globals.ThisAddIn = this;
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        public CustomTaskPaneCollection TaskPaneCollection => CustomTaskPanes;

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return ribbon = AddInStart.CreateRibbon(Application, "PowerPoint");
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            UIThreadInvoker.Initialize();
            ribbon.SetThisAddInCustomTaskPanes(CustomTaskPanes);
            PptService.RemoveCustomTaskPaneEvent += pane => CustomTaskPanes.Remove(pane);
            pptService = new PptService(this);

            var appManager = ApplicationManager.GetInstance();
            Application.AfterNewPresentation += pptService.OpenPresentation;
            Application.AfterPresentationOpen += pptService.OpenPresentation;
            // The paragraph baseline follows the caret, and the finding under it is shown in the pane.
            Application.WindowSelectionChange += Sel =>
            {
                ProofingService.GetInstance().ObservePowerPointParagraphs();
                var response = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().FirstOrDefault(x => appManager.IsSelectionMatch(x, Sel));
                if (response != null) RibbonEventManager.RaiseRefreshCustomTaskPaneEvent(response);
            };
            Application.WindowBeforeRightClick += (PowerPoint.Selection Sel, ref bool Cancel) => ribbon.SelectRangeInParagraph(Sel);
            Application.PresentationClose += AddInStart.ClearDocumentState;
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            ProofingService.BeginShutdown();
            ribbon.ThisAddIn_Shutdown();
        }
    }

    internal sealed partial class Globals
    {
        private Globals() { }

        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
