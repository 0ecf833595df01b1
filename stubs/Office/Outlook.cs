// Stand-in for the Office interop assemblies and the VSTO runtime, which no registry serves: only what this add-in calls.
// Microsoft.Office.Interop.Outlook: the members the add-in calls (directly or late-bound) and the events its ThisAddIn and
// ExplorerWrapper subscribe. As in the PIA, Inspector/Explorer/MailItem/Application also have methods named like their
// events (Activate, Close, Send, Reply, ReplyAll, Forward, Quit), so the events are reached through the *_Event interfaces.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    // ---- Application -------------------------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000001")]
    public interface _Application
    {
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
        /// <summary>An Inspector or an Explorer.</summary>
        dynamic ActiveWindow();
        Inspectors Inspectors { get; }
        Microsoft.Office.Core.LanguageSettings LanguageSettings { get; }
        string Name { get; }
        void Quit();
        string Version { get; }
    }

    public delegate void ApplicationEvents_11_QuitEventHandler();

    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_QuitEventHandler Quit;
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000002")]
    public interface Application : _Application, ApplicationEvents_11_Event { }

    // ---- Explorer ----------------------------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000003")]
    public interface _Explorer
    {
        void Activate();
        /// <summary>The item being answered in the reading pane (a MailItem), or null.</summary>
        dynamic ActiveInlineResponse { get; }
        /// <summary>The Word Document of the inline response, or null.</summary>
        dynamic ActiveInlineResponseWordEditor { get; }
        Selection Selection { get; }
    }

    public delegate void ExplorerEvents_10_ActivateEventHandler();
    public delegate void ExplorerEvents_10_DeactivateEventHandler();
    public delegate void ExplorerEvents_10_InlineResponseEventHandler(object Item);
    public delegate void ExplorerEvents_10_InlineResponseCloseEventHandler();

    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_ActivateEventHandler Activate;
        event ExplorerEvents_10_DeactivateEventHandler Deactivate;
        event ExplorerEvents_10_InlineResponseEventHandler InlineResponse;
        event ExplorerEvents_10_InlineResponseCloseEventHandler InlineResponseClose;
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000004")]
    public interface Explorer : _Explorer, ExplorerEvents_10_Event { }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000005")]
    public interface Selection : IEnumerable
    {
        int Count { get; }
        dynamic this[object Index] { get; }
    }

    // ---- Inspectors ----------------------------------------------------------------------------------------------

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000006")]
    public interface _Inspector
    {
        void Activate();
        void Close(OlInspectorClose SaveMode);
        /// <summary>The item shown (MailItem, AppointmentItem, ContactItem, ...).</summary>
        dynamic CurrentItem { get; }
        /// <summary>The Word Document of the editor, or null.</summary>
        dynamic WordEditor { get; }
    }

    public delegate void InspectorEvents_10_ActivateEventHandler();
    public delegate void InspectorEvents_10_CloseEventHandler();

    public interface InspectorEvents_10_Event
    {
        event InspectorEvents_10_ActivateEventHandler Activate;
        event InspectorEvents_10_CloseEventHandler Close;
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000007")]
    public interface Inspector : _Inspector, InspectorEvents_10_Event { }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000008")]
    public interface _Inspectors : IEnumerable
    {
        int Count { get; }
        Inspector this[object Index] { get; }
    }

    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    public interface InspectorsEvents_Event
    {
        event InspectorsEvents_NewInspectorEventHandler NewInspector;
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000009")]
    public interface Inspectors : _Inspectors, InspectorsEvents_Event { }

    // ---- Items ---------------------------------------------------------------------------------------------------

    public delegate void ItemEvents_10_SendEventHandler(ref bool Cancel);
    public delegate void ItemEvents_10_CloseEventHandler(ref bool Cancel);
    public delegate void ItemEvents_10_ReplyEventHandler(object Response, ref bool Cancel);
    public delegate void ItemEvents_10_ReplyAllEventHandler(object Response, ref bool Cancel);
    public delegate void ItemEvents_10_ForwardEventHandler(object Forward, ref bool Cancel);

    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_SendEventHandler Send;
        event ItemEvents_10_CloseEventHandler Close;
        event ItemEvents_10_ReplyEventHandler Reply;
        event ItemEvents_10_ReplyAllEventHandler ReplyAll;
        event ItemEvents_10_ForwardEventHandler Forward;
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000010")]
    public interface _MailItem
    {
        OlBodyFormat BodyFormat { get; set; }
        void Close(OlInspectorClose SaveMode);
        string EntryID { get; }
        MailItem Forward();
        Inspector GetInspector { get; }
        PropertyAccessor PropertyAccessor { get; }
        DateTime ReceivedTime { get; }
        MailItem Reply();
        MailItem ReplyAll();
        void Send();
        bool Sent { get; }
        string Subject { get; set; }
        UserProperties UserProperties { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000011")]
    public interface MailItem : _MailItem, ItemEvents_10_Event { }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000012")]
    public interface AppointmentItem
    {
        string EntryID { get; }
        string Subject { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000013")]
    public interface ContactItem
    {
        string CompanyName { get; set; }
        string EntryID { get; }
        string FullName { get; set; }
        string JobTitle { get; set; }
        string Subject { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000014")]
    public interface MeetingItem
    {
        string EntryID { get; }
        string Subject { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000015")]
    public interface NoteItem
    {
        string EntryID { get; }
        string Subject { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000016")]
    public interface TaskItem
    {
        string EntryID { get; }
        string Subject { get; set; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000017")]
    public interface PropertyAccessor
    {
        /// <summary>The MAPI property named by a schema URL, e.g. PR_MESSAGE_FLAGS.</summary>
        dynamic GetProperty(string SchemaName);
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000018")]
    public interface UserProperties : IEnumerable
    {
        UserProperty Add(string Name, OlUserPropertyType Type, [Optional] object AddToFolderFields, [Optional] object DisplayFormat);
        int Count { get; }
        UserProperty this[object Index] { get; }
    }

    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000019")]
    public interface UserProperty
    {
        string Name { get; }
        dynamic Value { get; set; }
    }

    /// <summary>Present only because the PIA has it: it collides with System.Exception where both are imported.</summary>
    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000020")]
    public interface Exception { }

    /// <summary>Present only because the PIA has it: it collides with System.Action where both are imported.</summary>
    [ComImport, Guid("5A1D0000-0000-4000-8000-200000000021")]
    public interface Action { }

    // ---- Enums (values as in Outlook) ----------------------------------------------------------------------------

    public enum OlBodyFormat
    {
        olFormatUnspecified = 0,
        olFormatPlain = 1,
        olFormatHTML = 2,
        olFormatRichText = 3,
    }

    public enum OlInspectorClose
    {
        olSave = 0,
        olDiscard = 1,
        olPromptForSave = 2,
    }

    /// <summary>
    /// Only olYesNo is declared in this stub, unlike Outlook's enum, which also names the other
    /// property types, such as olText; any other value cast to this type has no name here.
    /// </summary>
    public enum OlUserPropertyType
    {
        olYesNo = 6,
    }
}
