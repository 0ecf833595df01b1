using Microsoft.Office.Tools;

namespace Ralmevik.Core.SharedOfficeAppServices
{
    /// <summary>
    /// What the host add-in hands to the services: the task pane collection of its ThisAddIn.
    /// </summary>
    public interface IAddInContext
    {
        CustomTaskPaneCollection TaskPaneCollection { get; }
    }

    public delegate void RemoveCustomTaskPaneEventHandler(CustomTaskPane taskPane);
}
