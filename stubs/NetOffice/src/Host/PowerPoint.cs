/*
 * Models PowerPoint in memory: presentations hold slides, slides hold shapes with text frames, and
 * each presentation has one window whose selection reports its changes through the application's
 * events. Nothing is drawn or saved, and Open takes a name and the text of each slide where
 * PowerPoint takes a file path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NetOffice.Exceptions;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi.Enums;
using P = NetOffice.PowerPointApi;

namespace NetOffice.Host.PowerPoint
{
    /// <summary>
    /// PowerPoint: presentations of slides whose shapes hold text frames, one window with its
    /// selection, and the application's events.
    /// </summary>
    public class PowerPointApplication : HostObject
    {
        public override Type WrapperType => typeof(P.Application);

        public string Name => "Microsoft PowerPoint";

        public string Version { get; set; } = "16.0";

        public List<Presentation> Presentations { get; } = new List<Presentation>();

        public DocumentWindow ActiveWindow { get; private set; }

        // What a program playing the user does.

        /// <summary>
        /// A presentation with one slide per entry, each slide a text box per line of its entry.
        /// </summary>
        public Presentation Open(string name, params string[] slides) => Add(name, slides, "PresentationOpen");

        public Presentation New(params string[] slides) => Add("Presentation" + (Presentations.Count + 1), slides, "NewPresentation");

        private Presentation Add(string name, string[] slides, string openEvent)
        {
            var presentation = new Presentation(this, name);
            foreach (var slide in slides)
            {
                var added = presentation.AddSlide();
                foreach (var line in slide.Split('\n')) added.AddTextBox(line.TrimEnd('\r'));
            }

            Presentations.Add(presentation);
            ActiveWindow = presentation.Window;
            Raise(openEvent, presentation);
            return presentation;
        }

        public void Activate(Presentation presentation) => ActiveWindow = presentation.Window;

        public void Close(Presentation presentation)
        {
            Raise("PresentationClose", presentation);
            Presentations.Remove(presentation);
            presentation.Closed = true;
            if (ActiveWindow == presentation.Window) ActiveWindow = Presentations.LastOrDefault()?.Window;
        }

        internal void OnSelectionChange(PptSelection selection)
        {
            Raise("WindowSelectionChange", selection);
            if (selection.Type == PpSelectionType.ppSelectionSlides) Raise("SlideSelectionChanged", selection.SlideRange);
        }
    }

    public class Presentation : HostObject
    {
        internal Presentation(PowerPointApplication application, string name)
        {
            Application = application;
            Name = name;
            Window = new DocumentWindow(this);
        }

        public override Type WrapperType => typeof(P.Presentation);

        public override bool IsGone => Closed;

        internal bool Closed { get; set; }

        public string Name { get; }

        public PowerPointApplication Application { get; }

        public object Parent => Application;

        public DocumentWindow Window { get; }

        public bool Final { get; set; }

        public PptCollection<Slide> Slides { get; } = new PptCollection<Slide>(typeof(P.Slides));

        public Slide AddSlide()
        {
            var slide = new Slide(this);
            Slides.Add(slide);
            return slide;
        }
    }

    public class DocumentWindow : HostObject
    {
        internal DocumentWindow(Presentation presentation)
        {
            Presentation = presentation;
            Selection = new PptSelection(this);
        }

        public override Type WrapperType => typeof(P.DocumentWindow);

        public Presentation Presentation { get; }

        public object Parent => Presentation;

        public PptSelection Selection { get; }
    }

    /// <summary>
    /// The window's selection: nothing, slides, or text in one frame.
    /// </summary>
    public class PptSelection : HostObject
    {
        private readonly DocumentWindow window;
        private TextRange text;
        private List<Slide> slides = new List<Slide>();

        internal PptSelection(DocumentWindow window)
        {
            this.window = window;
        }

        public override Type WrapperType => typeof(P.Selection);

        public PpSelectionType Type { get; private set; } = PpSelectionType.ppSelectionNone;

        public TextRange TextRange => Type == PpSelectionType.ppSelectionText ? text : throw new PropertyGetCOMException("Nothing appropriate is currently selected.");

        public PptCollection<Slide> SlideRange => new PptCollection<Slide>(typeof(P.SlideRange), slides);

        internal void SelectText(TextRange range)
        {
            text = range;
            slides = new List<Slide> { range.Frame.Shape.Slide };
            Type = PpSelectionType.ppSelectionText;
            window.Presentation.Application.OnSelectionChange(this);
        }

        internal void SelectShape(Shape shape)
        {
            text = null;
            slides = new List<Slide> { shape.Slide };
            Type = PpSelectionType.ppSelectionShapes;
            window.Presentation.Application.OnSelectionChange(this);
        }

        internal void SelectSlide(Slide slide)
        {
            text = null;
            slides = new List<Slide> { slide };
            Type = PpSelectionType.ppSelectionSlides;
            window.Presentation.Application.OnSelectionChange(this);
        }
    }

    public class PptCollection<T> : HostObject, IEnumerable
    {
        private readonly Type wrapperType;
        private readonly List<T> items;

        public PptCollection(Type wrapperType, IEnumerable<T> items = null)
        {
            this.wrapperType = wrapperType;
            this.items = items?.ToList() ?? new List<T>();
        }

        public override Type WrapperType => wrapperType;

        public int Count => items.Count;

        internal void Add(T item) => items.Add(item);

        /// <summary>
        /// Only numbers are taken, where PowerPoint's Slides and Shapes also accept a name; an
        /// index outside 1..Count throws the list's ArgumentOutOfRangeException here instead of the
        /// COM error PowerPoint raises.
        /// </summary>
        public T Item(object index) => items[Convert.ToInt32(index) - 1];

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class Slide : HostObject
    {
        internal Slide(Presentation presentation)
        {
            Presentation = presentation;
        }

        public override Type WrapperType => typeof(P.Slide);

        public Presentation Presentation { get; }

        public object Parent => Presentation;

        public PowerPointApplication Application => Presentation.Application;

        public PptCollection<Shape> Shapes { get; } = new PptCollection<Shape>(typeof(P.Shapes));

        public void Select() => Presentation.Window.Selection.SelectSlide(this);

        public Shape AddTextBox(string text)
        {
            var shape = new Shape(this, text);
            Shapes.Add(shape);
            return shape;
        }
    }

    public class Shape : HostObject
    {
        internal Shape(Slide slide, string text)
        {
            Slide = slide;
            if (text != null) TextFrame = new TextFrame(this, text);
        }

        public override Type WrapperType => typeof(P.Shape);

        public Slide Slide { get; }

        public object Parent => Slide;

        public TextFrame TextFrame { get; }

        public MsoTriState HasTextFrame => TextFrame != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        /// <summary>
        /// No shape of the stand-in holds a table.
        /// </summary>
        public MsoTriState HasTable => MsoTriState.msoFalse;

        public void Select() => Slide.Presentation.Window.Selection.SelectShape(this);
    }

    /// <summary>
    /// A frame's text, and the ranges over it, moved when it changes before them.
    /// </summary>
    public class TextFrame : HostObject
    {
        private readonly StringBuilder text;
        private readonly List<WeakReference<TextRange>> ranges = new List<WeakReference<TextRange>>();

        internal TextFrame(Shape shape, string content)
        {
            Shape = shape;
            text = new StringBuilder(content ?? string.Empty);
        }

        public override Type WrapperType => typeof(P.TextFrame);

        public Shape Shape { get; }

        public object Parent => Shape;

        public string Text => text.ToString();

        public MsoTriState HasText => text.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public TextRange TextRange => new TextRange(this, 0, text.Length);

        /// <summary>
        /// Selects the characters [start, start + length) (0-based), as the user does.
        /// </summary>
        public void Select(int start, int length) => new TextRange(this, start, length).Select();

        internal void Track(TextRange range) => ranges.Add(new WeakReference<TextRange>(range));

        internal void Replace(int start, int length, string inserted)
        {
            inserted = inserted ?? string.Empty;
            text.Remove(start, length).Insert(start, inserted);
            var delta = inserted.Length - length;
            ranges.RemoveAll(r => !r.TryGetTarget(out _));
            foreach (var reference in ranges)
            {
                if (!reference.TryGetTarget(out var range)) continue;
                var s1 = TextEdit.MoveStart(range.Offset, start, start + length, delta);
                var e1 = TextEdit.MoveEnd(range.Offset + range.Count, start, start + length, inserted.Length, delta);
                range.Offset = s1;
                range.Count = Math.Max(0, e1 - s1);
            }
        }

        internal List<(int Start, int End)> SentenceBounds()
        {
            var t = text.ToString();
            var result = new List<(int, int)>();
            int start = 0, i = 0;
            while (i < t.Length)
            {
                if (t[i] == '\r' || (".!?".IndexOf(t[i]) >= 0 && (i + 1 == t.Length || t[i + 1] == ' ' || t[i + 1] == '\r')))
                {
                    var j = i + 1;
                    while (j < t.Length && (t[j] == ' ' || t[j] == '\r')) j++;
                    result.Add((start, j));
                    start = i = j;
                    continue;
                }
                i++;
            }
            if (start < t.Length) result.Add((start, t.Length));
            return result;
        }
    }

    /// <summary>
    /// Characters of a frame. Start is 1-based, as PowerPoint counts. Enumerating a range made by
    /// Sentences() gives its sentences.
    /// </summary>
    public class TextRange : HostObject, IEnumerable
    {
        private readonly List<TextRange> items;

        internal TextRange(TextFrame frame, int offset, int count, List<TextRange> items = null)
        {
            Frame = frame;
            Offset = offset;
            Count = count;
            this.items = items;
            frame.Track(this);
        }

        public override Type WrapperType => typeof(P.TextRange);

        public override bool IsGone => Frame.Shape.Slide.Presentation.Closed;

        internal TextFrame Frame { get; }

        internal int Offset { get; set; }

        internal int Count { get; set; }

        public object Parent => Frame;

        public int Start => Offset + 1;

        public int Length => Count;

        public string Text
        {
            get => Frame.Text.Substring(Offset, Count);
            set
            {
                var offset = Offset;
                Frame.Replace(Offset, Count, value);
                Offset = offset;
                Count = (value ?? string.Empty).Length;
            }
        }

        public void Select() => Frame.Shape.Slide.Presentation.Window.Selection.SelectText(this);

        public TextRange Sentences() => new TextRange(Frame, Offset, Count, Frame.SentenceBounds()
            .Where(s => s.End > Offset && s.Start < Offset + Count)
            .Select(s => new TextRange(Frame, s.Start, s.End - s.Start)).ToList());

        public IEnumerator GetEnumerator() => (items ?? new List<TextRange> { this }).GetEnumerator();
    }
}
