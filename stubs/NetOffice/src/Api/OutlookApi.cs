/*
 * Imitates the Outlook wrappers the add-in uses for the application, explorer, inspector, mail
 * item and selection. Each forwards its properties, methods and events by name through COMObject,
 * and the enums for object class, body format and editor type are trimmed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NetOffice.OutlookApi.Enums;

namespace NetOffice.OutlookApi
{
    public delegate void Application_QuitEventHandler();
    public delegate void Explorer_BeforeFolderSwitchEventHandler(ICOMObject newFolder, ref bool cancel);
    public delegate void Explorer_SelectionChangeEventHandler();
    public delegate void Explorer_InlineResponseEventHandler(ICOMObject item);
    public delegate void MailItem_CloseEventHandler(ref bool cancel);
    public delegate void MailItem_SendEventHandler(ref bool cancel);
    public delegate void MailItem_WriteEventHandler(ref bool cancel);
    public delegate void MailItem_BeforeAutoSaveEventHandler(ref bool Cancel);

    public class _Application : COMObject
    {
        public _Application(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public string Version => Get<string>("Version");
        public string Name => Get<string>("Name");
        public _Explorer ActiveExplorer() => Call<_Explorer>("ActiveExplorer");
        public _Inspector ActiveInspector() => Call<_Inspector>("ActiveInspector");
    }

    public class Application : _Application
    {
        public Application(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public event Application_QuitEventHandler QuitEvent { add => AddEvent("Quit", value); remove => RemoveEvent("Quit", value); }
    }

    public class _Explorer : COMObject
    {
        public _Explorer(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public _Explorer(ICOMObject replacedObject) : base(replacedObject) { }
        public OlObjectClass Class => Get<OlObjectClass>("Class");
        public Selection Selection => Get<Selection>("Selection");
        public object ActiveInlineResponse => Get<object>("ActiveInlineResponse");
        public object ActiveInlineResponseWordEditor => Get<object>("ActiveInlineResponseWordEditor");
        public string Caption => Get<string>("Caption");
        public NetOffice.OfficeApi.CommandBars CommandBars => Get<NetOffice.OfficeApi.CommandBars>("CommandBars");
    }

    public class Explorer : _Explorer
    {
        public Explorer(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Explorer(ICOMObject replacedObject) : base(replacedObject) { }
        public event Explorer_BeforeFolderSwitchEventHandler BeforeFolderSwitchEvent { add => AddEvent("BeforeFolderSwitch", value); remove => RemoveEvent("BeforeFolderSwitch", value); }
        public event Explorer_SelectionChangeEventHandler SelectionChangeEvent { add => AddEvent("SelectionChange", value); remove => RemoveEvent("SelectionChange", value); }
        public event Explorer_InlineResponseEventHandler InlineResponseEvent { add => AddEvent("InlineResponse", value); remove => RemoveEvent("InlineResponse", value); }
    }

    public class _Inspector : COMObject
    {
        public _Inspector(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public _Inspector(ICOMObject replacedObject) : base(replacedObject) { }
        public OlObjectClass Class => Get<OlObjectClass>("Class");
        public object WordEditor => Get<object>("WordEditor");
        public bool IsWordMail() => Call<bool>("IsWordMail");
        public OlEditorType EditorType => Get<OlEditorType>("EditorType");
        public object CurrentItem => Get<object>("CurrentItem");
        public NetOffice.OfficeApi.CommandBars CommandBars => Get<NetOffice.OfficeApi.CommandBars>("CommandBars");
        public _Application Application => Get<_Application>("Application");
        public string Caption => Get<string>("Caption");
        /// <summary>
        /// Height, Width, Left and Top are read-only in this stub, while in Outlook's object model
        /// an inspector's size and position can also be set.
        /// </summary>
        public int Height => Get<int>("Height");
        public int Width => Get<int>("Width");
        public int Left => Get<int>("Left");
        public int Top => Get<int>("Top");
    }

    public class Inspector : _Inspector
    {
        public Inspector(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Inspector(ICOMObject replacedObject) : base(replacedObject) { }
    }

    public class _MailItem : COMObject
    {
        public _MailItem(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public OlBodyFormat BodyFormat => Get<OlBodyFormat>("BodyFormat");
        public DateTime CreationTime => Get<DateTime>("CreationTime");
    }

    public class MailItem : _MailItem
    {
        public MailItem(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public event MailItem_CloseEventHandler CloseEvent { add => AddEvent("Close", value); remove => RemoveEvent("Close", value); }
        public event MailItem_SendEventHandler SendEvent { add => AddEvent("Send", value); remove => RemoveEvent("Send", value); }
        public event MailItem_WriteEventHandler WriteEvent { add => AddEvent("Write", value); remove => RemoveEvent("Write", value); }
        public event MailItem_BeforeAutoSaveEventHandler BeforeAutoSaveEvent { add => AddEvent("BeforeAutoSave", value); remove => RemoveEvent("BeforeAutoSave", value); }
    }

    public class Selection : COMObject, IEnumerableProvider<object>
    {
        public Selection(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public int Count => Get<int>("Count");
        public object this[object index] => Call<object>("Item", index);
        public IEnumerator<object> GetEnumerator() => Enumerate<object>();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace NetOffice.OutlookApi.Enums
{
    /// <summary>
    /// Only three members are declared here; Outlook's OlObjectClass has many more, and these three
    /// have the same values there.
    /// </summary>
    public enum OlObjectClass { olExplorer = 34, olInspector = 35, olMail = 43 }

    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2, olFormatRichText = 3 }

    public enum OlEditorType { olEditorText = 1, olEditorHTML = 2, olEditorRTF = 3, olEditorWord = 4 }
}
