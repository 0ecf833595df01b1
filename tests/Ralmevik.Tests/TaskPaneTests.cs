using System;
using System.Collections;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Ralmevik.Core.SharedOfficeAppServices;
using Ralmevik.Core.Utils;
using Xunit;
using Inspector = Microsoft.Office.Interop.Outlook.Inspector;
using Outlook = Microsoft.Office.Interop.Outlook;
using Word = Microsoft.Office.Interop.Word;

namespace Ralmevik.Tests
{
    /// <summary>
    /// The services' task pane bookkeeping (issue 5). The panes themselves are WPF and the service constructors
    /// subscribe Ribbon's events, so neither loads under Mono: the panes here hold plain controls, registered as the
    /// services register theirs.
    /// </summary>
    public class TaskPaneTests
    {
        [Fact]
        public void ClosingAnInspectorHidesItsPaneAndTheAddInDropsIt()
        {
            OnOfficeUIThread(() =>
            {
                var addInPanes = new CustomTaskPaneCollection();
                // What ExplorerWrapper.RemoveCustomTaskPanes does for the Outlook start (ExplorerWrapper.EventSubscriptions.cs:19);
                // ExplorerWrapper can't load here (its LoginWindow field).
                RemoveCustomTaskPaneEventHandler remove = pane => addInPanes.Remove(pane);
                OutlookService.RemoveCustomTaskPaneEvent += remove;
                try
                {
                    Inspector closing = new TestInspector(), other = new TestInspector();
                    var closingPane = AddPane(addInPanes, closing);
                    var otherPane = AddPane(addInPanes, other);

                    var service = OutlookServiceWithoutConstructor();
                    service.RemoveTaskPaneForInspector(closing);

                    Assert.False(closingPane.Visible);
                    Assert.Equal(new[] { otherPane }, addInPanes);
                    Assert.False(OutlookService._taskPanes.ContainsKey(OutlookService.GetDocumentKey(closing)));
                    Assert.Same(otherPane, OutlookService._taskPanes[OutlookService.GetDocumentKey(other)]);

                    // Disabling the add-in (Ribbon.CloseAllCustomTaskPaneEvent) drops the rest.
                    service.Ribbon_CloseAllPanesOnDisablingStyleGuard();
                    Assert.False(otherPane.Visible);
                    Assert.Empty(addInPanes);
                    Assert.Empty(OutlookService._taskPanes);
                }
                finally
                {
                    OutlookService.RemoveCustomTaskPaneEvent -= remove;
                    OutlookService._taskPanes.Clear();
                }
            });
        }

        [Fact]
        public void AnInlineResponsePaneRemovedFromAWorkerThreadIsRemovedOnTheUIThread()
        {
            OnOfficeUIThread(() =>
            {
                var addInPanes = new CustomTaskPaneCollection();
                int removedOnThread = -1;
                RemoveCustomTaskPaneEventHandler remove = pane =>
                {
                    removedOnThread = Thread.CurrentThread.ManagedThreadId;
                    addInPanes.Remove(pane);
                };
                OutlookService.RemoveCustomTaskPaneEvent += remove;
                try
                {
                    // An inline response has no Inspector: its pane is the explorer's.
                    var pane = AddPane(addInPanes, null);

                    // Outlook's callers may come off the UI thread; the service hands the work to it.
                    var removal = Task.Run(() => OutlookServiceWithoutConstructor().RemoveTaskPaneForKey("ActiveExplorer"));
                    var deadline = DateTime.UtcNow.AddSeconds(10);
                    while (!removal.IsCompleted && DateTime.UtcNow < deadline) Application.DoEvents();
                    Assert.True(removal.Wait(0));

                    Assert.False(pane.Visible);
                    Assert.Empty(addInPanes);
                    Assert.Empty(OutlookService._taskPanes);
                    Assert.Equal(Thread.CurrentThread.ManagedThreadId, removedOnThread);
                }
                finally
                {
                    OutlookService.RemoveCustomTaskPaneEvent -= remove;
                    OutlookService._taskPanes.Clear();
                }
            });
        }

        [Fact]
        public void WordPanesAreKeyedByTheWindowAndAWindowlessDocumentHasNone()
        {
            string key = WordService.GetPaneKey(new WindowedDocument(101));

            // Office may hand out a new wrapper for the same document: the window decides.
            Assert.Equal(key, WordService.GetPaneKey(new WindowedDocument(101)));
            Assert.NotEqual(key, WordService.GetPaneKey(new WindowedDocument(202)));
            Assert.Null(WordService.GetPaneKey(new WindowedDocument()));
        }

        /// <summary>
        /// Adds a shown pane for the Outlook window and registers it as CreateTaskPaneForDocument does
        /// (OutlookService.cs:351, 411).
        /// </summary>
        private static CustomTaskPane AddPane(CustomTaskPaneCollection addInPanes, Inspector inspector)
        {
            var pane = addInPanes.Add(new UserControl(), "StyleGuard Pro", inspector);
            pane.Visible = true;
            OutlookService._taskPanes[OutlookService.GetDocumentKey(inspector)] = pane;
            return pane;
        }

        /// <summary>
        /// The constructor subscribes LoginWindow's and Ribbon's events, which can't load under Mono, and there is no
        /// other way to get an instance; the removal methods read none of the fields it sets.
        /// </summary>
        private static OutlookService OutlookServiceWithoutConstructor()
        {
            return (OutlookService)FormatterServices.GetUninitializedObject(typeof(OutlookService));
        }

        /// <summary>
        /// Runs the body on an STA thread that has called UIThreadInvoker.Initialize, as ThisAddIn_Startup does on
        /// Office's UI thread; the marshalling control is disposed after, so the invoker is uninitialized again.
        /// </summary>
        private static void OnOfficeUIThread(Action body)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    UIThreadInvoker.Initialize();
                    Assert.True(UIThreadInvoker.IsOnUIThread);
                    body();
                }
                catch (Exception e) { error = e; }
                finally { UIThreadInvoker.UIMarshalControl?.Dispose(); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        private sealed class TestInspector : Inspector
        {
            public void Activate() { }
            public void Close(Outlook.OlInspectorClose SaveMode) { }
            public dynamic CurrentItem => null;
            public dynamic WordEditor => null;
            event Outlook.InspectorEvents_10_ActivateEventHandler Outlook.InspectorEvents_10_Event.Activate { add { } remove { } }
            event Outlook.InspectorEvents_10_CloseEventHandler Outlook.InspectorEvents_10_Event.Close { add { } remove { } }
        }

        /// <summary>A Word document shown in windows with the given handles, the first being the active one.</summary>
        private sealed class WindowedDocument : Word.Document, Word.Windows
        {
            private readonly Word.Window[] windows;

            public WindowedDocument(params int[] hwnds)
            {
                windows = hwnds.Select(hwnd => (Word.Window)new HwndWindow(hwnd)).ToArray();
            }

            // Word throws for a document without a window.
            public Word.Window ActiveWindow => windows.Length > 0 ? windows[0] : throw new COMException("No window");
            public Word.Windows Windows => this;
            public int Count => windows.Length;
            public Word.Window this[object Index] => windows[(int)Index - 1];
            public IEnumerator GetEnumerator() => windows.GetEnumerator();

            public void Activate() => throw new NotImplementedException();
            public Word.Application Application => throw new NotImplementedException();
            public Word.Bookmarks Bookmarks => throw new NotImplementedException();
            public Word.Range Content => throw new NotImplementedException();
            public dynamic CustomDocumentProperties => throw new NotImplementedException();
            public string FullName => throw new NotImplementedException();
            public bool get_Compatibility(Word.WdCompatibility Type) => throw new NotImplementedException();
            public string Name => throw new NotImplementedException();
            public Word.Paragraphs Paragraphs => throw new NotImplementedException();
            public Word.WdProtectionType ProtectionType => throw new NotImplementedException();
            public Word.Range Range(ref object Start, ref object End) => throw new NotImplementedException();
            public bool ReadOnly => throw new NotImplementedException();
            public Word.Sections Sections => throw new NotImplementedException();
            public Word.Shapes Shapes => throw new NotImplementedException();
            public bool ShowRevisions { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public bool TrackRevisions { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        }

        private sealed class HwndWindow : Word.Window
        {
            public HwndWindow(int hwnd) { Hwnd = hwnd; }
            public int Hwnd { get; }
            public Word.Selection Selection => throw new NotImplementedException();
            public void SetFocus() => throw new NotImplementedException();
            public Word.View View => throw new NotImplementedException();
        }
    }
}
