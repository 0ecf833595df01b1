using Microsoft.Office.Tools;

namespace Ralmevik.Core.Manager
{
    public partial class ApplicationManager
    {
        /// <summary>
        /// The host add-in's task pane collection, set through Ribbon.SetThisAddInCustomTaskPanes.
        /// </summary>
        public CustomTaskPaneCollection CustomTaskPanes { get; set; }

        /// <summary>
        /// The pane that ShowTaskPane last added for a Ralmevik dialog; null until the first one.
        /// </summary>
        public CustomTaskPane RalmevikCustomTaskPane { get; set; }
    }
}
