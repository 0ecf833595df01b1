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
using Word = Microsoft.Office.Interop.Word;

namespace StyleGuardProWord
{
    /// <summary>
    /// The Word add-in. Office asks for the ribbon before Startup and calls its GetCustomUI straight after, so the
    /// ribbon gets the logger, the host application and the saved options here; Startup then builds the task panes'
    /// service and hands Word's events on to it.
    /// </summary>
    public sealed partial class ThisAddIn : AddInBase, IAddInContext
    {
        internal Word.Application Application;
        private Ribbon ribbon;
        private WordService wordService;

        public ThisAddIn(Word.Application application)
        {
            Application = application;
            Globals.ThisAddIn = this;
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        public CustomTaskPaneCollection TaskPaneCollection => CustomTaskPanes;

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return ribbon = AddInStart.CreateRibbon(Application, "Word");
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            UIThreadInvoker.Initialize();
            ribbon.SetThisAddInCustomTaskPanes(CustomTaskPanes);
            WordService.RemoveCustomTaskPaneEvent += pane => CustomTaskPanes.Remove(pane);
            wordService = new WordService(this);
            ribbon.ShowStatusBarEvent += progress => Application.StatusBar = progress;

            var appManager = ApplicationManager.GetInstance();
            // DocumentChange also follows the last document closing, when there is no active document to open.
            Application.DocumentChange += () =>
            {
                if (appManager.AreAnyDocumentsOpen()) wordService.OpenDocument(Application.ActiveDocument);
            };
            // The finding under the caret is shown in the pane.
            Application.WindowSelectionChange += Sel =>
            {
                var response = HandleMultipleInstances.GetGlobalApiResponseFromDictionary().FirstOrDefault(x => appManager.IsSelectionMatch(x, Sel.Range));
                if (response != null) RibbonEventManager.RaiseRefreshCustomTaskPaneEvent(response);
            };
            Application.WindowBeforeRightClick += (Word.Selection Sel, ref bool Cancel) => ribbon.SelectRangeInParagraph(Sel);
            Application.DocumentBeforeClose += (Word.Document Doc, ref bool Cancel) => AddInStart.ClearDocumentState(Doc);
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
