/*
 * Wrappers for PowerPoint's application, presentation, window, selection, text, shape, slide and
 * table objects. Their properties and methods are read or called by name through the COMObject
 * base, and application events are added and removed by event name.
 */
using System.Collections;
using System.Collections.Generic;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi.Enums;

namespace NetOffice.PowerPointApi
{
    public delegate void Application_WindowSelectionChangeEventHandler(Selection sel);
    public delegate void Application_PresentationCloseEventHandler(Presentation pres);
    public delegate void Application_PresentationOpenEventHandler(Presentation pres);
    public delegate void Application_NewPresentationEventHandler(Presentation pres);
    public delegate void Application_SlideSelectionChangedEventHandler(SlideRange sldRange);

    public class _Application : COMObject
    {
        public _Application(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public string Version => Get<string>("Version");
        public string Name => Get<string>("Name");
        public DocumentWindow ActiveWindow => Get<DocumentWindow>("ActiveWindow");
    }

    public class Application : _Application
    {
        public Application(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public event Application_WindowSelectionChangeEventHandler WindowSelectionChangeEvent { add => AddEvent("WindowSelectionChange", value); remove => RemoveEvent("WindowSelectionChange", value); }
        public event Application_PresentationCloseEventHandler PresentationCloseEvent { add => AddEvent("PresentationClose", value); remove => RemoveEvent("PresentationClose", value); }
        public event Application_PresentationOpenEventHandler PresentationOpenEvent { add => AddEvent("PresentationOpen", value); remove => RemoveEvent("PresentationOpen", value); }
        public event Application_NewPresentationEventHandler NewPresentationEvent { add => AddEvent("NewPresentation", value); remove => RemoveEvent("NewPresentation", value); }
        public event Application_SlideSelectionChangedEventHandler SlideSelectionChangedEvent { add => AddEvent("SlideSelectionChanged", value); remove => RemoveEvent("SlideSelectionChanged", value); }
    }

    public class _Presentation : COMObject
    {
        public _Presentation(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Application Application => Get<Application>("Application");
        public object Parent => Get<object>("Parent");
        public Slides Slides => Get<Slides>("Slides");
        public bool Final => Get<bool>("Final");
    }

    public class Presentation : _Presentation
    {
        public Presentation(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
    }

    public class DocumentWindow : COMObject
    {
        public DocumentWindow(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Selection Selection => Get<Selection>("Selection");
    }

    public class Selection : COMObject
    {
        public Selection(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public PpSelectionType Type => Get<PpSelectionType>("Type");
        public TextRange TextRange => Get<TextRange>("TextRange");
        public SlideRange SlideRange => Get<SlideRange>("SlideRange");
    }

    public class Collection : COMObject, IEnumerableProvider<object>
    {
        public Collection(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public IEnumerator<object> GetEnumerator() => Enumerate<object>();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TextRange : Collection
    {
        public TextRange(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public string Text { get => Get<string>("Text"); set => Set("Text", value); }
        public int Start => Get<int>("Start");
        public int Length => Get<int>("Length");
        public object Parent => Get<object>("Parent");
        public void Select() => Call("Select");
        /// <summary>
        /// Unlike PowerPoint's Sentences method, this takes no Start or Length, though PowerPoint
        /// accepts both as optional arguments, so only the call with both omitted can be made here.
        /// </summary>
        public TextRange Sentences() => Call<TextRange>("Sentences");
    }

    public class TextFrame : COMObject
    {
        public TextFrame(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public object Parent => Get<object>("Parent");
        public MsoTriState HasText => Get<MsoTriState>("HasText");
        public TextRange TextRange => Get<TextRange>("TextRange");
    }

    public class Shape : COMObject
    {
        public Shape(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public object Parent => Get<object>("Parent");
        public void Select() => Call("Select");
        public MsoTriState HasTextFrame => Get<MsoTriState>("HasTextFrame");
        public TextFrame TextFrame => Get<TextFrame>("TextFrame");
        public MsoTriState HasTable => Get<MsoTriState>("HasTable");
        public Table Table => Get<Table>("Table");
    }

    public class Shapes : COMObject, IEnumerableProvider<Shape>
    {
        public Shapes(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public int Count => Get<int>("Count");
        public IEnumerator<Shape> GetEnumerator() => Enumerate<Shape>();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class _Slide : COMObject
    {
        public _Slide(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Application Application => Get<Application>("Application");
        public void Select() => Call("Select");
        public Shapes Shapes => Get<Shapes>("Shapes");
    }

    public class Slide : _Slide
    {
        public Slide(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
    }

    public class Slides : Collection
    {
        public Slides(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public int Count => Get<int>("Count");
    }

    public class SlideRange : COMObject, IEnumerableProvider<Slide>
    {
        public SlideRange(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public int Count => Get<int>("Count");
        public IEnumerator<Slide> GetEnumerator() => Enumerate<Slide>();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Table : COMObject
    {
        public Table(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Rows Rows => Get<Rows>("Rows");
    }

    public class Rows : Collection
    {
        public Rows(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
    }

    public class Row : COMObject
    {
        public Row(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public CellRange Cells => Get<CellRange>("Cells");
    }

    public class CellRange : Collection
    {
        public CellRange(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
    }

    public class Cell : COMObject
    {
        public Cell(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }
        public Shape Shape => Get<Shape>("Shape");
    }
}

namespace NetOffice.PowerPointApi.Enums
{
    public enum PpSelectionType { ppSelectionNone = 0, ppSelectionSlides = 1, ppSelectionShapes = 2, ppSelectionText = 3 }
}
