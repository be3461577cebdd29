/*
 * Models Word in memory: each document keeps its text as one string with '\r' paragraph marks and
 * has a single window and selection, and every range over the text follows edits made before or
 * inside it. Nothing is drawn, formatted or saved, and Open takes a name and the text where Word
 * takes a file path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NetOffice.Exceptions;
using NetOffice.WordApi.Enums;
using W = NetOffice.WordApi;

namespace NetOffice.Host.Word
{
    /// <summary>
    /// Word: documents, their windows, and the application's events.
    /// </summary>
    public class WordApplication : HostObject
    {
        private WordWindow activeWindow;
        /// <summary>
        /// Handles are counted up from a fixed number and belong to no real window, unlike Word,
        /// whose Hwnd is an operating-system window handle.
        /// </summary>
        private int nextHwnd = 0x1000;

        public override Type WrapperType => typeof(W.Application);

        public string Name => "Microsoft Word";

        public string Version { get; set; } = "16.0";

        public string Caption => "Word";

        public UndoRecord UndoRecord { get; } = new UndoRecord();

        public List<WordDocument> Documents { get; } = new List<WordDocument>();

        public WordDocument ActiveDocument => activeWindow?.Document;

        // What a program playing the user does.

        /// <summary>
        /// Opens a document with the text (paragraphs end with '\r'; the last mark is added) and
        /// activates its window.
        /// </summary>
        public WordDocument Open(string name, string text) => Add(name, text, "DocumentOpen");

        public WordDocument New(string text = "") => Add("Document" + (Documents.Count + 1), text, "NewDocument");

        /// <summary>
        /// A document without its own window and open event, as an Outlook mail editor.
        /// </summary>
        public WordDocument CreateEditor(string name, string text)
        {
            var document = new WordDocument(this, name, text, nextHwnd++);
            Documents.Add(document);
            return document;
        }

        private WordDocument Add(string name, string text, string openEvent)
        {
            var document = CreateEditor(name, text);
            Raise(openEvent, document);
            Activate(document);
            return document;
        }

        public void Activate(WordDocument document)
        {
            var previous = activeWindow;
            if (previous == document.ActiveWindow) return;
            activeWindow = document.ActiveWindow;
            if (previous != null && !previous.Document.IsGone) Raise("WindowDeactivate", previous.Document, previous);
            Raise("WindowActivate", document, activeWindow);
        }

        /// <summary>
        /// False when a handler cancelled the close.
        /// </summary>
        public bool Close(WordDocument document)
        {
            var args = Raise("DocumentBeforeClose", document, false);
            if ((bool)args[1]) return false;
            if (activeWindow == document.ActiveWindow)
            {
                Raise("WindowDeactivate", document, activeWindow);
                activeWindow = null;
            }
            Documents.Remove(document);
            document.Closed = true;
            return true;
        }

        internal void OnSelectionChange(WordSelection selection) => Raise("WindowSelectionChange", selection);

        /// <summary>
        /// Raised here after every text edit made through Replace; Word raises DocumentChange when
        /// a document is created, opened or made active, not when its text changes.
        /// </summary>
        internal void OnDocumentChange() => Raise("DocumentChange");
    }

    public class UndoRecord : HostObject
    {
        public override Type WrapperType => typeof(W.UndoRecord);

        /// <summary>
        /// Word groups the edits between the two into one undo step; the stand-in keeps no undo.
        /// </summary>
        public void StartCustomRecord(object name)
        {
        }

        public void EndCustomRecord()
        {
        }
    }

    /// <summary>
    /// A document: its text, and every range over it, moved when the text changes before or
    /// inside it.
    /// </summary>
    public class WordDocument : HostObject
    {
        private readonly StringBuilder text;
        private readonly List<WeakReference<WordRange>> ranges = new List<WeakReference<WordRange>>();

        internal WordDocument(WordApplication application, string name, string content, int hwnd)
        {
            Application = application;
            Name = name;
            content = (content ?? string.Empty).Replace("\r\n", "\r").Replace('\n', '\r');
            text = new StringBuilder(content.EndsWith("\r") ? content : content + "\r");
            ActiveWindow = new WordWindow(this, hwnd);
        }

        public override Type WrapperType => typeof(W.Document);

        public override bool IsGone => Closed;

        internal bool Closed { get; set; }

        public string Name { get; }

        public WordApplication Application { get; }

        public WordWindow ActiveWindow { get; }

        public WordWindows Windows => new WordWindows(Closed ? new WordWindow[0] : new[] { ActiveWindow });

        public string Text => text.ToString();

        public WordRange Content => new WordRange(this, 0, text.Length);

        public WordParagraphs Paragraphs => Content.Paragraphs;

        public WordCollection<WordTableOfContents> TablesOfContents { get; } = new WordCollection<WordTableOfContents>();

        public bool TrackRevisions { get; set; }

        public bool Final { get; set; }

        public WdProtectionType ProtectionType { get; set; } = WdProtectionType.wdNoProtection;

        internal List<WordHyperlink> HyperlinkList { get; } = new List<WordHyperlink>();

        internal List<WordComment> CommentList { get; } = new List<WordComment>();

        internal List<WordRange> HtmlDivisionList { get; } = new List<WordRange>();

        /// <summary>
        /// A null end is the end of the document.
        /// </summary>
        public WordRange Range(object start, object end)
        {
            var s = start == null ? 0 : Convert.ToInt32(start);
            var e = end == null ? text.Length : Convert.ToInt32(end);
            return new WordRange(this, s, e);
        }

        // What a program playing the user does.

        public void Select(int start, int end) => ActiveWindow.Selection.SetRange(start, end, true);

        public WordHyperlink AddHyperlink(int start, int end, string address)
        {
            var link = new WordHyperlink(new WordRange(this, start, end), address);
            HyperlinkList.Add(link);
            return link;
        }

        public WordComment AddComment(int start, int end, string comment)
        {
            var added = new WordComment(new WordRange(this, start, end), comment);
            CommentList.Add(added);
            return added;
        }

        /// <summary>
        /// An HTML block from the position on, as a quoted mail in a reply is.
        /// </summary>
        public void AddHtmlDivision(int start, int end) => HtmlDivisionList.Add(new WordRange(this, start, end));

        internal void Track(WordRange range)
        {
            ranges.Add(new WeakReference<WordRange>(range));
        }

        /// <summary>
        /// Replaces [start, end) with the text; the ranges over the document follow (TextEdit).
        /// </summary>
        internal void Replace(int start, int end, string inserted)
        {
            if (Final || ProtectionType != WdProtectionType.wdNoProtection)
            {
                throw new System.Runtime.InteropServices.COMException("This method or property is not available because the document is locked for editing.");
            }

            inserted = (inserted ?? string.Empty).Replace("\r\n", "\r").Replace('\n', '\r');
            start = Math.Max(0, Math.Min(start, text.Length));
            end = Math.Max(start, Math.Min(end, text.Length));
            text.Remove(start, end - start).Insert(start, inserted);
            var delta = inserted.Length - (end - start);

            ranges.RemoveAll(r => !r.TryGetTarget(out _));
            foreach (var reference in ranges)
            {
                if (!reference.TryGetTarget(out var range)) continue;
                range.RawStart = TextEdit.MoveStart(range.RawStart, start, end, delta);
                range.RawEnd = Math.Max(range.RawStart, TextEdit.MoveEnd(range.RawEnd, start, end, inserted.Length, delta));
            }

            Application.OnDocumentChange();
        }


        /// <summary>
        /// Sentence bounds over the whole text: a sentence ends after . ! or ? and the spaces that
        /// follow, or with its paragraph mark.
        /// </summary>
        internal List<(int Start, int End)> SentenceBounds()
        {
            var t = text.ToString();
            var result = new List<(int, int)>();
            int start = 0, i = 0;
            while (i < t.Length)
            {
                if (t[i] == '\r')
                {
                    result.Add((start, i + 1));
                    start = i = i + 1;
                    continue;
                }

                if (".!?".IndexOf(t[i]) >= 0)
                {
                    var j = i + 1;
                    while (j < t.Length && ".!?\"')".IndexOf(t[j]) >= 0) j++;
                    if (j < t.Length && t[j] == ' ')
                    {
                        while (j < t.Length && t[j] == ' ') j++;
                        result.Add((start, j));
                        start = i = j;
                        continue;
                    }
                }

                i++;
            }

            if (start < t.Length) result.Add((start, t.Length));
            return result;
        }
    }

    public class WordWindow : HostObject
    {
        internal WordWindow(WordDocument document, int hwnd)
        {
            Document = document;
            Hwnd = hwnd;
            Selection = new WordSelection(this);
        }

        public override Type WrapperType => typeof(W.Window);

        public WordDocument Document { get; }

        public WordApplication Application => Document.Application;

        /// <summary>
        /// Setting the caption is ignored in this stub, while in Word it changes the window's
        /// title.
        /// </summary>
        public string Caption { get => Document.Name; set { } }

        public int Hwnd { get; }

        public int Left { get; set; } = 0;

        public int Top { get; set; } = 0;

        public int Width { get; set; } = 720;

        public int Height { get; set; } = 540;

        public WordSelection Selection { get; }

        /// <summary>
        /// Nothing is drawn, so there is nothing to scroll.
        /// </summary>
        public void ScrollIntoView(object obj)
        {
        }
    }

    public class WordWindows : HostObject, IEnumerable
    {
        private readonly WordWindow[] windows;

        internal WordWindows(WordWindow[] windows)
        {
            this.windows = windows;
        }

        public override Type WrapperType => typeof(W.Windows);

        public int Count => windows.Length;

        public WordWindow Item(object index)
        {
            var i = Convert.ToInt32(index);
            if (i < 1 || i > windows.Length) throw new PropertyGetCOMException("The requested member of the collection does not exist.");
            return windows[i - 1];
        }

        public IEnumerator GetEnumerator() => windows.GetEnumerator();
    }

    /// <summary>
    /// A window's selection: a range of its document that the user or Select moves.
    /// </summary>
    public class WordSelection : HostObject
    {
        private readonly WordWindow window;
        private readonly WordRange bounds;

        internal WordSelection(WordWindow window)
        {
            this.window = window;
            bounds = new WordRange(window.Document, 0, 0);
        }

        public override Type WrapperType => typeof(W.Selection);

        public WordDocument Document => window.Document;

        public int Start => bounds.Start;

        public int End => bounds.End;

        /// <summary>
        /// A new range over the selection, independent of it.
        /// </summary>
        public WordRange Range
        {
            get
            {
                if (Document.IsGone) throw new PropertyGetCOMException("The object invoked has disconnected from its clients.");
                return new WordRange(Document, bounds.Start, bounds.End);
            }
        }

        public string Text
        {
            get => bounds.Text;
            set => bounds.Text = value;
        }

        internal void SetRange(int start, int end, bool raise)
        {
            bounds.SetRange(start, end);
            if (raise) Document.Application.OnSelectionChange(this);
        }
    }

    public class WordRange : HostObject
    {
        internal WordRange(WordDocument document, int start, int end)
        {
            Document = document;
            var length = document.Text.Length;
            RawStart = Math.Max(0, Math.Min(start, length));
            RawEnd = Math.Max(RawStart, Math.Min(end, length));
            document.Track(this);
        }

        public override Type WrapperType => typeof(W.Range);

        public override bool IsGone => Document.IsGone;

        internal int RawStart { get; set; }

        internal int RawEnd { get; set; }

        public WordDocument Document { get; }

        public int Start
        {
            get => RawStart;
            set { RawStart = Clamp(value); if (RawEnd < RawStart) RawEnd = RawStart; }
        }

        public int End
        {
            get => RawEnd;
            set { RawEnd = Clamp(value); if (RawStart > RawEnd) RawStart = RawEnd; }
        }

        private int Clamp(int p) => Math.Max(0, Math.Min(p, Document.Text.Length));

        public string Text
        {
            get => Document.Text.Substring(RawStart, RawEnd - RawStart);
            set
            {
                var start = RawStart;
                Document.Replace(RawStart, RawEnd, value);
                RawStart = start;
                RawEnd = start + (value ?? string.Empty).Replace("\r\n", "\r").Length;
            }
        }

        public WordRange Duplicate => new WordRange(Document, RawStart, RawEnd);

        public WordFind Find => new WordFind(this);

        public WordParagraphFormat ParagraphFormat { get; set; } = new WordParagraphFormat();

        public void SetRange(int start, int end)
        {
            RawStart = Clamp(Math.Min(start, end));
            RawEnd = Clamp(Math.Max(start, end));
        }

        /// <summary>
        /// Characters only; the count moved comes back.
        /// </summary>
        public int MoveStart(object unit, object count)
        {
            var before = RawStart;
            Start = RawStart + Convert.ToInt32(count ?? 1);
            return RawStart - before;
        }

        public int MoveEnd(object unit, object count)
        {
            var before = RawEnd;
            End = RawEnd + Convert.ToInt32(count ?? 1);
            return RawEnd - before;
        }

        /// <summary>
        /// Collapses the range and moves it a character on, as Move with its defaults does.
        /// </summary>
        public int Move()
        {
            // Returns 1 even at the end of the document, where position stays put; Word returns 0
            // when the range could not move.
            var position = RawEnd > RawStart ? RawEnd : Math.Min(RawEnd + 1, Document.Text.Length);
            RawStart = RawEnd = position;
            return 1;
        }

        /// <summary>
        /// To whole words (with their trailing spaces); the characters added come back.
        /// </summary>
        public int Expand(object unit)
        {
            var t = Document.Text;
            var before = RawEnd - RawStart;
            // Units other than word and sentence leave the range as it is and return 0, where Word
            // also expands to paragraphs, lines, the whole story and more.
            if (Convert.ToInt32(unit) == (int)WdUnits.wdWord)
            {
                while (RawStart > 0 && char.IsLetterOrDigit(t[RawStart - 1])) RawStart--;
                while (RawEnd < t.Length && char.IsLetterOrDigit(t[RawEnd])) RawEnd++;
                while (RawEnd < t.Length && t[RawEnd] == ' ') RawEnd++;
            }
            else if (Convert.ToInt32(unit) == (int)WdUnits.wdSentence)
            {
                var sentence = Document.SentenceBounds().FirstOrDefault(s => s.Start <= RawStart && RawStart < s.End);
                RawStart = sentence.Start;
                RawEnd = Math.Max(RawEnd, sentence.End);
            }
            return RawEnd - RawStart - before;
        }

        /// <summary>
        /// Selects the range in the document's window; the selection-change event follows.
        /// </summary>
        public void Select() => Document.ActiveWindow.Selection.SetRange(RawStart, RawEnd, true);

        /// <summary>
        /// Inserts at the end; the range grows over the new text.
        /// </summary>
        public void InsertAfter(string text)
        {
            var start = RawStart;
            var end = RawEnd;
            Document.Replace(end, end, text);
            RawStart = start;
            RawEnd = end + (text ?? string.Empty).Replace("\r\n", "\r").Length;
        }

        public bool InRange(WordRange range) => range != null && range.Document == Document && range.RawStart <= RawStart && RawEnd <= range.RawEnd;

        public WordParagraphs Paragraphs
        {
            get
            {
                var t = Document.Text;
                var result = new List<WordParagraph>();
                int start = 0;
                for (int i = 0; i < t.Length; i++)
                {
                    if (t[i] != '\r') continue;
                    if (i + 1 > RawStart && start < Math.Max(RawEnd, RawStart + 1)) result.Add(new WordParagraph(new WordRange(Document, start, i + 1)));
                    start = i + 1;
                }
                return new WordParagraphs(result);
            }
        }

        public WordSentences Sentences => new WordSentences(Document.SentenceBounds()
            .Where(s => s.End > RawStart && s.Start < Math.Max(RawEnd, RawStart + 1))
            .Select(s => new WordRange(Document, s.Start, s.End)).ToList());

        public WordHyperlinks Hyperlinks => new WordHyperlinks(this);

        public WordComments Comments => new WordComments(this);

        public WordCollection<WordHtmlDivision> HTMLDivisions => new WordCollection<WordHtmlDivision>(
            Document.HtmlDivisionList.Where(Overlaps).Select(d => new WordHtmlDivision(d)));

        internal bool Overlaps(WordRange other) => other.Document == Document
            && (RawStart == RawEnd ? other.RawStart <= RawStart && RawStart < Math.Max(other.RawEnd, other.RawStart + 1) : other.RawStart < RawEnd && RawStart < other.RawEnd);
    }

    /// <summary>
    /// Holds no paragraph settings at all, so Duplicate gives an empty object; in Word the
    /// duplicate carries the range's alignment, spacing and the like.
    /// </summary>
    public class WordParagraphFormat : HostObject
    {
        public override Type WrapperType => typeof(W.ParagraphFormat);

        public WordParagraphFormat Duplicate => new WordParagraphFormat();
    }

    /// <summary>
    /// Find over a range: inside it, or from a collapsed range to the end. A match redefines the
    /// range to it.
    /// </summary>
    public class WordFind : HostObject
    {
        private readonly WordRange range;
        private string findText = string.Empty;

        internal WordFind(WordRange range)
        {
            this.range = range;
        }

        public override Type WrapperType => typeof(W.Find);

        public string Text
        {
            get => findText;
            set
            {
                if ((value ?? string.Empty).Length > 255) throw new System.Runtime.InteropServices.COMException("String parameter too long.");
                findText = value ?? string.Empty;
            }
        }

        public bool MatchCase { get; set; }

        public bool Forward { get; set; } = true;

        /// <summary>
        /// This stub's Find matches on text only, so there is nothing to clear; in Word it drops
        /// the formatting criteria of the search.
        /// </summary>
        public void ClearFormatting()
        {
        }

        /// <summary>
        /// Only Text, MatchCase and Forward are honoured: there is no wrapping, whole-word or
        /// wildcard matching as Word's Find offers, and the search never goes past the range or the
        /// document's end.
        /// </summary>
        public bool Execute()
        {
            if (findText.Length == 0) return false;
            var t = range.Document.Text;
            var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int index;
            if (range.Start == range.End)
            {
                index = Forward ? t.IndexOf(findText, range.Start, comparison) : t.LastIndexOf(findText, Math.Max(0, range.Start - 1), comparison);
            }
            else
            {
                var within = t.Substring(range.Start, range.End - range.Start);
                var found = Forward ? within.IndexOf(findText, comparison) : within.LastIndexOf(findText, comparison);
                index = found < 0 ? -1 : range.Start + found;
            }

            if (index < 0) return false;
            range.SetRange(index, index + findText.Length);
            return true;
        }
    }

    public class WordCollection<T> : HostObject, IEnumerable
    {
        protected readonly List<T> items;

        public WordCollection(IEnumerable<T> items = null)
        {
            this.items = items?.ToList() ?? new List<T>();
        }

        public override Type WrapperType => typeof(COMObject);

        public int Count => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class WordParagraphs : WordCollection<WordParagraph>
    {
        internal WordParagraphs(IEnumerable<WordParagraph> items) : base(items) { }

        public override Type WrapperType => typeof(W.Paragraphs);
    }

    public class WordParagraph : HostObject
    {
        internal WordParagraph(WordRange range)
        {
            Range = range;
        }

        public override Type WrapperType => typeof(W.Paragraph);

        public WordRange Range { get; }
    }

    public class WordSentences : WordCollection<WordRange>
    {
        internal WordSentences(IEnumerable<WordRange> items) : base(items) { }

        public override Type WrapperType => typeof(W.Sentences);

        public WordRange Item(int index) => index >= 1 && index <= items.Count ? items[index - 1] : throw new PropertyGetCOMException("The requested member of the collection does not exist.");
    }

    public class WordHyperlink : HostObject
    {
        internal WordHyperlink(WordRange range, string address)
        {
            Range = range;
            Address = address;
        }

        public override Type WrapperType => typeof(W.Hyperlink);

        public WordRange Range { get; }

        public string Address { get; set; }

        /// <summary>
        /// Setting it rewrites the link's text.
        /// </summary>
        public string TextToDisplay
        {
            get => Range.Text;
            set => Range.Text = value;
        }
    }

    /// <summary>
    /// The hyperlinks over a range.
    /// </summary>
    public class WordHyperlinks : WordCollection<WordHyperlink>
    {
        private readonly WordRange range;

        internal WordHyperlinks(WordRange range) : base(range.Document.HyperlinkList.Where(h => range.Overlaps(h.Range)))
        {
            this.range = range;
        }

        public override Type WrapperType => typeof(W.Hyperlinks);

        public WordHyperlink Item(object index)
        {
            var i = Convert.ToInt32(index);
            return i >= 1 && i <= items.Count ? items[i - 1] : throw new PropertyGetCOMException("The requested member of the collection does not exist.");
        }

        /// <summary>
        /// Only the anchor and the address are taken; Word's Add also accepts a sub-address, screen
        /// tip, display text and target.
        /// </summary>
        public WordHyperlink Add(object anchor, object address) => range.Document.AddHyperlink(((WordRange)anchor).Start, ((WordRange)anchor).End, address as string);
    }

    public class WordComment : HostObject
    {
        internal WordComment(WordRange scope, string comment)
        {
            Scope = scope;
            // The comment's text lives in a document of a new, separate WordApplication, so it
            // appears in neither this application's Documents nor its events; in Word it is part
            // of the commented document itself.
            var story = new WordApplication().CreateEditor("Comment", comment);
            Range = story.Range(0, story.Text.Length - 1);
        }

        public override Type WrapperType => typeof(W.Comment);

        /// <summary>
        /// The commented text.
        /// </summary>
        public WordRange Scope { get; }

        /// <summary>
        /// The comment's own text.
        /// </summary>
        public WordRange Range { get; }
    }

    public class WordComments : WordCollection<WordComment>
    {
        private readonly WordRange range;

        internal WordComments(WordRange range) : base(range.Document.CommentList.Where(c => range.Overlaps(c.Scope)))
        {
            this.range = range;
        }

        public override Type WrapperType => typeof(W.Comments);

        public WordComment Add(WordRange range, object text) => this.range.Document.AddComment(range.Start, range.End, text as string);
    }

    public class WordHtmlDivision : HostObject
    {
        internal WordHtmlDivision(WordRange range)
        {
            Range = range;
        }

        public override Type WrapperType => typeof(W.HTMLDivision);

        public WordRange Range { get; }
    }

    public class WordTableOfContents : HostObject
    {
        public override Type WrapperType => typeof(W.TableOfContents);

        public WordRange Range { get; set; }
    }
}
