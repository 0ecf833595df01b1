using System;

namespace Ralmevik.Core.SidePanels
{
    /// <summary>
    /// Lets the ribbon start and stop the full-scan animation of the side pane. The most recently
    /// built DescriptionWindow sets both actions; they stay null until one is built.
    /// </summary>
    public static class FullScanAnimationMediator
    {
        public static Action StartAnimation { get; set; }
        public static Action StopAnimation { get; set; }
    }
}
