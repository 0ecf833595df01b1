using Microsoft.Office.Interop.Outlook;
using Ralmevik.Core.Manager;
using Ralmevik.Core.SharedOfficeAppServices;
using Ralmevik.Core.Utils;
using Document = Microsoft.Office.Interop.Word.Document;

public partial class ExplorerWrapper
{
    private ApplicationManager appManager;
    private OutlookService _outlookService;
    private StyleGuardProOutlook.ThisAddIn addIn;

    public ExplorerWrapper(StyleGuardProOutlook.ThisAddIn addIn)
    {
        this.addIn = addIn;
        outlookApp = addIn.Application;
        appManager = ApplicationManager.GetInstance();
        // Subscribed first: the service's constructor may already remove a pane.
        OutlookService.RemoveCustomTaskPaneEvent += RemoveCustomTaskPanes;
        _outlookService = new OutlookService(addIn, outlookApp, outlookApp.ActiveInspector());
        NotificationSyncService.Instance.NotificationDismissed += OnNotificationDismissed;
        windowSelectionChangeHandler = Application_WindowSelectionChange;
        windowBeforeRightClickHandler = WordApp_WindowBeforeRightClick;

        // Outlook started for a single item has no explorer.
        explorer = outlookApp.ActiveExplorer();
        if (explorer != null)
        {
            explorerEvents = explorer;
            explorerEvents.Activate += Explorer_Activate;
            explorerEvents.Deactivate += Explorer_Deactivate;
            explorerEvents.InlineResponse += InlineResponseHandler_InlineResponse;
            explorerEvents.InlineResponseClose += ActiveExplorer_InlineResponseClose;
        }
        inspectors = outlookApp.Inspectors;
        inspectors.NewInspector += Inspectors_NewInspector;

        InitializeHeavy();
    }

    private void Inspectors_NewInspector(Inspector inspector)
    {
        // The handlers are kept so CleanupClosingEditor can detach the same delegates.
        InspectorEvents_10_Event inspectorEvents = inspector;
        inspectorEvents.Activate += inspectorActivationHandlers[inspector] = () => Inspector_Activate(inspector);
        inspectorEvents.Close += inspectorCloseHandlers[inspector] = () => Inspector_Close(inspector);
        if (inspector.CurrentItem is MailItem mailItem)
        {
            EventsOn_CloseSend(mailItem, inspector);
            EventsOn_ReplyForward(mailItem);
        }
    }

    /// <summary>
    /// An inline response has no Inspector; MailItem_Send then finds its editor through the explorer.
    /// </summary>
    private void EventsOn_CloseSend(MailItem mailItem, Inspector inspector = null)
    {
        ItemEvents_10_Event itemEvents = mailItem;
        itemEvents.Send += (ref bool Cancel) => MailItem_Send(mailItem, inspector, ref Cancel);
        itemEvents.Close += (ref bool Cancel) => MailItem_Close(mailItem, inspector, ref Cancel);
    }

    private void EventsOn_ReplyForward(MailItem mailItem)
    {
        ItemEvents_10_Event itemEvents = mailItem;
        itemEvents.Reply += MailItem_ReplyOrForward;
        itemEvents.ReplyAll += MailItem_ReplyOrForward;
        itemEvents.Forward += MailItem_ReplyOrForward;
    }

    /// <summary>
    /// Outlook's editors share one Word application, so its events are moved to the newest editor's application
    /// rather than added once more.
    /// </summary>
    private void SubscribeToWordEventsForDocument(Document document)
    {
        if (wordApp != null)
        {
            wordApp.WindowSelectionChange -= windowSelectionChangeHandler;
            wordApp.WindowBeforeRightClick -= windowBeforeRightClickHandler;
        }
        wordApp = document.Application;
        wordApp.WindowSelectionChange += windowSelectionChangeHandler;
        wordApp.WindowBeforeRightClick += windowBeforeRightClickHandler;
    }
}
