using System;
using System.Collections;
using System.Collections.Generic;
using NetOffice.Exceptions;
using NetOffice.Host.Word;
using NetOffice.OutlookApi.Enums;
using O = NetOffice.OutlookApi;

namespace NetOffice.Host.Outlook
{
    /// <summary>
    /// Outlook: one explorer over a folder of mails, inspectors for mails opened on their own, and
    /// Word (its own application) as the editor of every mail.
    /// </summary>
    public class OutlookApplication : HostObject
    {
        public OutlookApplication()
        {
            Explorer = new OutlookExplorer(this);
        }

        public override Type WrapperType => typeof(O.Application);

        public string Name => "Outlook";

        public string Version { get; set; } = "16.0";

        /// <summary>
        /// The mail editor.
        /// </summary>
        public WordApplication Word { get; } = new WordApplication();

        public OutlookExplorer Explorer { get; }

        public List<OutlookInspector> Inspectors { get; } = new List<OutlookInspector>();

        public OutlookInspector ActiveInspectorWindow { get; private set; }

        public OutlookExplorer ActiveExplorer() => Explorer;

        public OutlookInspector ActiveInspector() => ActiveInspectorWindow;

        // What a program playing the user does.

        public MailItem Receive(string subject, string body, OlBodyFormat format = OlBodyFormat.olFormatHTML)
        {
            var mail = new MailItem(this, subject, body, format);
            Explorer.Folder.Add(mail);
            return mail;
        }

        /// <summary>
        /// A new mail in its own window (an inspector), which becomes the active one.
        /// </summary>
        public OutlookInspector Compose(string subject, string body, OlBodyFormat format = OlBodyFormat.olFormatHTML)
        {
            return Open(new OutlookInspector(this, new MailItem(this, subject, body, format)));
        }

        /// <summary>
        /// A received mail opened in its own window (an inspector) to be read.
        /// </summary>
        public OutlookInspector Display(MailItem mail) => Open(new OutlookInspector(this, mail));

        internal OutlookInspector Open(OutlookInspector inspector)
        {
            Inspectors.Add(inspector);
            ActiveInspectorWindow = inspector;
            return inspector;
        }

        internal void Closed(OutlookInspector inspector)
        {
            Inspectors.Remove(inspector);
            if (ActiveInspectorWindow == inspector) ActiveInspectorWindow = null;
        }

        /// <summary>
        /// A reply's body: the new text, then the original below a divider line (plain text) or in
        /// an HTML block (HTML and rich text).
        /// </summary>
        internal MailItem Reply(MailItem original)
        {
            var header = "-----Original Message-----";
            var body = "\r" + header + "\r" + original.Editor.Text;
            var reply = new MailItem(this, "RE: " + original.Subject, body, original.BodyFormat);
            if (original.BodyFormat != OlBodyFormat.olFormatPlain)
            {
                reply.Editor.AddHtmlDivision(1, reply.Editor.Text.Length);
            }
            return reply;
        }
    }

    public class OutlookExplorer : HostObject
    {
        private readonly OutlookApplication application;

        internal OutlookExplorer(OutlookApplication application)
        {
            this.application = application;
            CommandBars = new CommandBarsHost(Execute);
        }

        public override Type WrapperType => typeof(O.Explorer);

        public OlObjectClass Class => OlObjectClass.olExplorer;

        public string Caption => "Inbox - Outlook";

        public OutlookApplication Application => application;

        public CommandBarsHost CommandBars { get; }

        public List<MailItem> Folder { get; } = new List<MailItem>();

        public OutlookSelection Selection { get; private set; } = new OutlookSelection(new MailItem[0]);

        /// <summary>
        /// The reply being written in the reading pane, or null.
        /// </summary>
        public MailItem ActiveInlineResponse { get; private set; }

        public WordDocument ActiveInlineResponseWordEditor => ActiveInlineResponse?.Editor;

        // What a program playing the user does.

        public void Select(params MailItem[] mails)
        {
            Selection = new OutlookSelection(mails);
            Raise("SelectionChange");
        }

        /// <summary>
        /// The inline reply is sent or discarded: it closes and the reading pane shows the mail.
        /// </summary>
        public void EndInlineResponse(bool send)
        {
            var reply = ActiveInlineResponse;
            if (reply == null) return;
            if (send ? reply.Send() : reply.Close())
            {
                ActiveInlineResponse = null;
            }
        }

        private void Execute(string idMso)
        {
            if (idMso != "Reply") return;
            if (Selection.Count != 1) throw new PropertyGetCOMException("Reply needs one selected mail.");
            ActiveInlineResponse = application.Reply((MailItem)Selection.Item(1));
            Raise("InlineResponse", ActiveInlineResponse);
        }
    }

    public class OutlookInspector : HostObject
    {
        private readonly OutlookApplication application;
        private bool closed;

        internal OutlookInspector(OutlookApplication application, MailItem item)
        {
            this.application = application;
            CurrentItem = item;
            item.Inspector = this;
            CommandBars = new CommandBarsHost(Execute);
        }

        public override Type WrapperType => typeof(O.Inspector);

        public override bool IsGone => closed;

        public OlObjectClass Class => OlObjectClass.olInspector;

        public OutlookApplication Application => application;

        public MailItem CurrentItem { get; }

        public WordDocument WordEditor => CurrentItem.Editor;

        public OlEditorType EditorType => OlEditorType.olEditorWord;

        public bool IsWordMail() => true;

        public string Caption => CurrentItem.Subject + " - Message";

        public CommandBarsHost CommandBars { get; }

        public int Left { get; set; } = 100;

        public int Top { get; set; } = 100;

        public int Width { get; set; } = 800;

        public int Height { get; set; } = 600;

        internal void Close()
        {
            closed = true;
            application.Closed(this);
        }

        private void Execute(string idMso)
        {
            if (idMso != "Reply") return;
            var reply = application.Reply(CurrentItem);
            application.Open(new OutlookInspector(application, reply));
        }
    }

    public class OutlookSelection : HostObject, IEnumerable
    {
        private readonly MailItem[] items;

        internal OutlookSelection(MailItem[] items)
        {
            this.items = items;
        }

        public override Type WrapperType => typeof(O.Selection);

        public int Count => items.Length;

        public object Item(object index)
        {
            var i = Convert.ToInt32(index);
            return i >= 1 && i <= items.Length ? items[i - 1] : throw new PropertyGetCOMException("Array index out of bounds.");
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>
    /// A mail; its body lives in a Word document, the editor.
    /// </summary>
    public class MailItem : HostObject
    {
        private static int created;

        internal MailItem(OutlookApplication application, string subject, string body, OlBodyFormat format)
        {
            Subject = subject;
            BodyFormat = format;
            // Distinct per mail, as the mails of a folder are.
            CreationTime = new DateTime(2026, 1, 1).AddMinutes(++created);
            Editor = application.Word.CreateEditor(subject, body);
        }

        public override Type WrapperType => typeof(O.MailItem);

        public OlObjectClass Class => OlObjectClass.olMail;

        public string Subject { get; set; }

        public OlBodyFormat BodyFormat { get; set; }

        public DateTime CreationTime { get; }

        public WordDocument Editor { get; }

        internal OutlookInspector Inspector { get; set; }

        // What a program playing the user does. Each returns false when a handler cancelled.

        public bool Send()
        {
            if ((bool)Raise("Send", false)[0]) return false;
            Inspector?.Close();
            return true;
        }

        public bool Close()
        {
            if ((bool)Raise("Close", false)[0]) return false;
            Inspector?.Close();
            return true;
        }
    }
}
