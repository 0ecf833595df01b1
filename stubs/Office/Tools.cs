// Stand-in for the Office interop assemblies and the VSTO runtime, which no registry serves: only what this add-in calls.
// Microsoft.Office.Tools (the VSTO runtime): the add-in base class and the custom task panes. The panes here only
// record what the add-in asks for (control, title, window, visibility, dock position, size); nothing is shown.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    /// <summary>
    /// Base of a VSTO add-in's ThisAddIn. The generated part of a real ThisAddIn declares its own <c>Application</c>
    /// field; this base only offers the task panes, the Startup/Shutdown events and the ribbon hook.
    /// </summary>
    public abstract class AddInBase
    {
        protected AddInBase()
        {
            CustomTaskPanes = new CustomTaskPaneCollection();
        }

        /// <summary>The add-in's task panes.</summary>
        public CustomTaskPaneCollection CustomTaskPanes { get; }

        /// <summary>Raised once the add-in is loaded (after <see cref="CreateRibbonExtensibilityObject"/>).</summary>
        public event EventHandler Startup;

        /// <summary>Raised when the add-in is unloaded.</summary>
        public event EventHandler Shutdown;

        /// <summary>Office asks for the ribbon object before Startup; null means no custom ribbon.</summary>
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        /// <summary>What the runtime calls to raise <see cref="Startup"/>.</summary>
        protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

        /// <summary>What the runtime calls to raise <see cref="Shutdown"/>.</summary>
        protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The add-in's task panes, in the order they were added.</summary>
    public sealed class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();

        public int Count => panes.Count;

        /// <summary>Adds a pane for the active window.</summary>
        public CustomTaskPane Add(UserControl control, string title) => Add(control, title, null);

        /// <summary>
        /// Adds a pane for the given window: a Word Window, a PowerPoint DocumentWindow, an Outlook Inspector or
        /// Explorer, or null for the active one.
        /// </summary>
        public CustomTaskPane Add(UserControl control, string title, object window)
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            var pane = new CustomTaskPane(control, title, window);
            panes.Add(pane);
            return pane;
        }

        /// <summary>Removes the pane; false if it was not in the collection.</summary>
        public bool Remove(CustomTaskPane customTaskPane) => panes.Remove(customTaskPane);

        public IEnumerator<CustomTaskPane> GetEnumerator() => panes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A task pane: a Windows Forms control docked beside a document window. Hidden when created.</summary>
    public sealed class CustomTaskPane
    {
        private bool visible;

        internal CustomTaskPane(UserControl control, string title, object window)
        {
            Control = control;
            Title = title;
            Window = window;
            DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
        }

        public UserControl Control { get; }

        public string Title { get; }

        /// <summary>The window given to Add (null for the active window).</summary>
        public object Window { get; }

        public MsoCTPDockPosition DockPosition { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public bool Visible
        {
            get => visible;
            set
            {
                if (visible == value) return;
                visible = value;
                VisibleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Raised when <see cref="Visible"/> changes.</summary>
        public event EventHandler VisibleChanged;
    }
}
