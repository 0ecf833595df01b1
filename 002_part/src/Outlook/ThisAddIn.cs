using System;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Ralmevik.Core;
using Ralmevik.Core.Manager;
using Ralmevik.Core.RestAPIProofing;
using Ralmevik.Core.SharedOfficeAppServices;
using Ralmevik.Core.Utils;
using StyleGuardPro;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace StyleGuardProOutlook
{
    /// <summary>
    /// The Outlook add-in. Office asks for the ribbon before Startup and calls its GetCustomUI straight after, so the
    /// ribbon gets the logger, the host application and the saved options here; Startup then hands Outlook to the
    /// ExplorerWrapper, which builds the task panes' service and wires the explorer, inspector, item and editor events.
    /// </summary>
    public sealed partial class ThisAddIn : AddInBase, IAddInContext
    {
        internal Outlook.Application Application;
        internal static Ribbon ribbon;
        private ExplorerWrapper explorerWrapper;

        public ThisAddIn(Outlook.Application application)
        {
            Application = application;
            Globals.ThisAddIn = this;
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        public CustomTaskPaneCollection TaskPaneCollection => CustomTaskPanes;

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return ribbon = AddInStart.CreateRibbon(Application, "Outlook");
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            UIThreadInvoker.Initialize();
            ribbon.SetThisAddInCustomTaskPanes(CustomTaskPanes);
            explorerWrapper = new ExplorerWrapper(this);
            // Outlook may skip Shutdown when it closes, but it always raises Quit.
            ((Outlook.ApplicationEvents_11_Event)Application).Quit += ProofingService.BeginShutdown;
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
