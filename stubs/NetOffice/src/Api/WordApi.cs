/*
 * Wrappers for Word's application, document, window, selection, range, find, hyperlink, comment
 * and undo-record objects. Their properties and methods are read, set or called by name through
 * the COMObject base, and the application's document and window events are added and removed by
 * event name.
 */
using System.Collections;
using System.Collections.Generic;
using NetOffice.WordApi.Enums;

namespace NetOffice.WordApi
{
    public delegate void Application_DocumentChangeEventHandler();
    public delegate void Application_DocumentOpenEventHandler(Document doc);
    public delegate void Application_DocumentBeforeCloseEventHandler(Document doc, ref bool cancel);
    public delegate void Application_DocumentBeforeSaveEventHandler(Document doc, ref bool saveAsUI, ref bool cancel);
    public delegate void Application_NewDocumentEventHandler(Document doc);
    public delegate void Application_WindowActivateEventHandler(Document doc, Window wn);
    public delegate void Application_WindowDeactivateEventHandler(Document doc, Window wn);
    public delegate void Application_WindowSelectionChangeEventHandler(Selection sel);
    public delegate void Application_WindowBeforeRightClickEventHandler(Selection sel, ref bool cancel);
    public delegate void Application_WindowBeforeDoubleClickEventHandler(Selection sel, ref bool cancel);
    public delegate void Application_WindowSizeEventHandler(Document doc, Window wn);

    public class _Application : COMObject
    {
        public _Application(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public string Version => Get<string>("Version");
        public string Name => Get<string>("Name");
        public string Caption => Get<string>("Caption");
        public UndoRecord UndoRecord => Get<UndoRecord>("UndoRecord");
    }

    public class Application : _Application
    {
        public Application(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public event Application_DocumentChangeEventHandler DocumentChangeEvent { add => AddEvent("DocumentChange", value); remove => RemoveEvent("DocumentChange", value); }
        public event Application_DocumentOpenEventHandler DocumentOpenEvent { add => AddEvent("DocumentOpen", value); remove => RemoveEvent("DocumentOpen", value); }
        public event Application_DocumentBeforeCloseEventHandler DocumentBeforeCloseEvent { add => AddEvent("DocumentBeforeClose", value); remove => RemoveEvent("DocumentBeforeClose", value); }
        public event Application_DocumentBeforeSaveEventHandler DocumentBeforeSaveEvent { add => AddEvent("DocumentBeforeSave", value); remove => RemoveEvent("DocumentBeforeSave", value); }
        public event Application_NewDocumentEventHandler NewDocumentEvent { add => AddEvent("NewDocument", value); remove => RemoveEvent("NewDocument", value); }
        public event Application_WindowActivateEventHandler WindowActivateEvent { add => AddEvent("WindowActivate", value); remove => RemoveEvent("WindowActivate", value); }
        public event Application_WindowDeactivateEventHandler WindowDeactivateEvent { add => AddEvent("WindowDeactivate", value); remove => RemoveEvent("WindowDeactivate", value); }
        public event Application_WindowSelectionChangeEventHandler WindowSelectionChangeEvent { add => AddEvent("WindowSelectionChange", value); remove => RemoveEvent("WindowSelectionChange", value); }
        public event Application_WindowBeforeRightClickEventHandler WindowBeforeRightClickEvent { add => AddEvent("WindowBeforeRightClick", value); remove => RemoveEvent("WindowBeforeRightClick", value); }
        public event Application_WindowBeforeDoubleClickEventHandler WindowBeforeDoubleClickEvent { add => AddEvent("WindowBeforeDoubleClick", value); remove => RemoveEvent("WindowBeforeDoubleClick", value); }
        public event Application_WindowSizeEventHandler WindowSizeEvent { add => AddEvent("WindowSize", value); remove => RemoveEvent("WindowSize", value); }
    }

    public class _Document : COMObject
    {
        public _Document(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Application Application => Get<Application>("Application");
        public Window ActiveWindow => Get<Window>("ActiveWindow");
        public Paragraphs Paragraphs => Get<Paragraphs>("Paragraphs");
        public Range Content => Get<Range>("Content");
        public Range Range(object start, object end) => Call<Range>("Range", start, end);
        public TablesOfContents TablesOfContents => Get<TablesOfContents>("TablesOfContents");
        public Windows Windows => Get<Windows>("Windows");
        public bool TrackRevisions => Get<bool>("TrackRevisions");
        public bool Final => Get<bool>("Final");
        public WdProtectionType ProtectionType => Get<WdProtectionType>("ProtectionType");
    }

    public class Document : _Document
    {
        public Document(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
    }

    public class Window : COMObject
    {
        public Window(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Window(ICOMObject replacedObject) : base(replacedObject) { }
        public Document Document => Get<Document>("Document");
        public string Caption => Get<string>("Caption");
        public Application Application => Get<Application>("Application");
        public int Height => Get<int>("Height");
        public int Width => Get<int>("Width");
        public int Left => Get<int>("Left");
        public int Top => Get<int>("Top");
        public int Hwnd => Get<int>("Hwnd");
        public Selection Selection => Get<Selection>("Selection");
        public void ScrollIntoView(object obj) => Call("ScrollIntoView", obj);
    }

    public class Windows : COMObject, IEnumerableProvider<Window>
    {
        public Windows(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public int Count => Get<int>("Count");
        public Window this[object index] => Call<Window>("Item", index);
        public IEnumerator<Window> GetEnumerator() => Enumerate<Window>();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Selection : COMObject
    {
        public Selection(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Document Document => Get<Document>("Document");
        public string Text { get => Get<string>("Text"); set => Set("Text", value); }
        public Range Range => Get<Range>("Range");
    }

    public class Range : COMObject
    {
        public Range(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public string Text { get => Get<string>("Text"); set => Set("Text", value); }
        public int Start { get => Get<int>("Start"); set => Set("Start", value); }
        public int End { get => Get<int>("End"); set => Set("End", value); }
        public Range Duplicate => Get<Range>("Duplicate");
        public Find Find => Get<Find>("Find");
        public int MoveStart(object unit, object count) => Call<int>("MoveStart", unit, count);
        public int MoveEnd(object unit, object count) => Call<int>("MoveEnd", unit, count);
        public void SetRange(int start, int end) => Call("SetRange", start, end);
        public void Select() => Call("Select");
        public Paragraphs Paragraphs => Get<Paragraphs>("Paragraphs");
        public Sentences Sentences => Get<Sentences>("Sentences");
        public Hyperlinks Hyperlinks => Get<Hyperlinks>("Hyperlinks");
        public Comments Comments => Get<Comments>("Comments");
        public bool InRange(Range range) => Call<bool>("InRange", range);
        public int Expand(object unit) => Call<int>("Expand", unit);
        /// <summary>
        /// Unlike Word's Range.Move, where a unit and a count are optional arguments (one character
        /// by default), this takes neither, so only the default move can be asked for.
        /// </summary>
        public int Move() => Call<int>("Move");
        public void InsertAfter(string text) => Call("InsertAfter", text);
        public ParagraphFormat ParagraphFormat { get => Get<ParagraphFormat>("ParagraphFormat"); set => Set("ParagraphFormat", value); }
        public HTMLDivisions HTMLDivisions => Get<HTMLDivisions>("HTMLDivisions");
    }

    public class Paragraphs : COMObject, IEnumerableProvider<Paragraph>
    {
        public Paragraphs(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public int Count => Get<int>("Count");
        public IEnumerator<Paragraph> GetEnumerator() => Enumerate<Paragraph>();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Paragraph : COMObject
    {
        public Paragraph(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Range Range => Get<Range>("Range");
    }

    public class Sentences : COMObject, IEnumerableProvider<Range>
    {
        public Sentences(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public int Count => Get<int>("Count");
        public Range this[int index] => Call<Range>("Item", index);
        public IEnumerator<Range> GetEnumerator() => Enumerate<Range>();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Hyperlinks : COMObject, IEnumerableProvider<Hyperlink>
    {
        public Hyperlinks(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public int Count => Get<int>("Count");
        public Hyperlink this[object index] => Call<Hyperlink>("Item", index);
        /// <summary>
        /// Only the anchor and address can be passed here. Word's Hyperlinks.Add also takes
        /// optional sub-address, screen tip, text-to-display and target arguments.
        /// </summary>
        public Hyperlink Add(object anchor, object address) => Call<Hyperlink>("Add", anchor, address);
        public IEnumerator<Hyperlink> GetEnumerator() => Enumerate<Hyperlink>();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Hyperlink : COMObject
    {
        public Hyperlink(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Range Range => Get<Range>("Range");
        public string TextToDisplay { get => Get<string>("TextToDisplay"); set => Set("TextToDisplay", value); }
        public string Address => Get<string>("Address");
    }

    public class Comments : COMObject, IEnumerableProvider<Comment>
    {
        public Comments(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public int Count => Get<int>("Count");
        public Comment Add(Range range, object text) => Call<Comment>("Add", range, text);
        public IEnumerator<Comment> GetEnumerator() => Enumerate<Comment>();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Comment : COMObject
    {
        public Comment(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Range Range => Get<Range>("Range");
        public Range Scope => Get<Range>("Scope");
    }

    public class TablesOfContents : COMObject, IEnumerableProvider<TableOfContents>
    {
        public TablesOfContents(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public IEnumerator<TableOfContents> GetEnumerator() => Enumerate<TableOfContents>();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TableOfContents : COMObject
    {
        public TableOfContents(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Range Range => Get<Range>("Range");
    }

    public class Find : COMObject
    {
        public Find(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public void ClearFormatting() => Call("ClearFormatting");
        public string Text { get => Get<string>("Text"); set => Set("Text", value); }
        public bool MatchCase { get => Get<bool>("MatchCase"); set => Set("MatchCase", value); }
        public bool Forward { get => Get<bool>("Forward"); set => Set("Forward", value); }
        /// <summary>
        /// Unlike Word's Find.Execute, which has many optional arguments, this takes none. A search
        /// here runs only on the properties set on this Find beforehand, and no replacement can be
        /// asked for.
        /// </summary>
        public bool Execute() => Call<bool>("Execute");
    }

    public class HTMLDivisions : COMObject, IEnumerableProvider<HTMLDivision>
    {
        public HTMLDivisions(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public IEnumerator<HTMLDivision> GetEnumerator() => Enumerate<HTMLDivision>();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class HTMLDivision : COMObject
    {
        public HTMLDivision(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Range Range => Get<Range>("Range");
    }

    public class UndoRecord : COMObject
    {
        public UndoRecord(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public void StartCustomRecord(object name) => Call("StartCustomRecord", name);
        public void EndCustomRecord() => Call("EndCustomRecord");
    }

    public class ParagraphFormat : COMObject
    {
        public ParagraphFormat(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public ParagraphFormat Duplicate => Get<ParagraphFormat>("Duplicate");
    }
}

namespace NetOffice.WordApi.Enums
{
    /// <summary>
    /// Names only four of Word's units. Word's own enumeration has more, such as wdLine and
    /// wdStory.
    /// </summary>
    public enum WdUnits { wdCharacter = 1, wdWord = 2, wdSentence = 3, wdParagraph = 4 }

    public enum WdProtectionType { wdNoProtection = -1, wdAllowOnlyRevisions = 0, wdAllowOnlyComments = 1, wdAllowOnlyFormFields = 2, wdAllowOnlyReading = 3 }
}
