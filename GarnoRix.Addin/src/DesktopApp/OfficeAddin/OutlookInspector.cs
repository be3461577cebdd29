/*
 * Presents an Outlook inspector window as an office window for the add-in. The constructor reads
 * the Word editor once and registers itself through the cache callback. It then hooks Word
 * application events and mail item events and reports the document as opened. Saves and autosaves
 * become before-save reports, while send and close become before-close reports unless an earlier
 * handler cancelled. Word events are filtered to this inspector's own document, and position and
 * size come straight from the inspector.
 */
using DesktopApp.Common.Utils;
using DesktopApp.OfficeAddin.Helpers;
using NetOffice.OutlookApi;
using NetOffice.WordApi;
using NLog;
using System;
using System.Drawing;

namespace DesktopApp.OfficeAddin {
    public class OutlookInspector : IOfficeWindow {
        #region Private Properties
        private readonly NetOffice.OutlookApi.Inspector inspector;
        /// <summary>
        /// The editor's Word application. Its window events are application-wide, so each inspector
        /// passes on only those of its own document.
        /// </summary>
        private readonly NetOffice.WordApi.Application word;
        private readonly NetOffice.OutlookApi.MailItem mailItem;

        private readonly IDocumentEventsHandler documentEventsHandlerProcessor;

        private NLog.ILogger Logger => LogManager.GetCurrentClassLogger();
        #endregion Private Properties

        #region IOfficeWindow implementation

        public string Caption => inspector.Caption;

        public object COMObject => inspector;

        public OfficeDocument Document { get; }

        /// <summary>
        /// Null unless the inspector is Word mail and its editor type is Word; any COM failure is
        /// logged and also gives null.
        /// </summary>
        private NetOffice.WordApi.Document WordDocument {
            get {
                try {
                    return !inspector.IsWordMail() ? (NetOffice.WordApi.Document)null :
                    inspector.EditorType != NetOffice.OutlookApi.Enums.OlEditorType.olEditorWord ? (NetOffice.WordApi.Document)null : inspector.WordEditor as NetOffice.WordApi.Document;
                } catch (Exception exc) {
                    Logger.Error("Couldn't get WordDocument", exc);
                    return null;
                }
            }
        }

        public long WMSenderId { get; set; }

        public PointF Dpi { get; }

        public DocumentEndSearchType DocumentEndSearchType => mailItem == null ? DocumentEndSearchType.All : mailItem.BodyFormat.ToDocumentEndSearchType();

        /// <summary>
        /// Position and size come from the inspector's own properties, whereas the inline reply
        /// measures its text-area window.
        /// </summary>
        public int Height => inspector.Height;

        public IntPtr Hwnd {
            get {
                // Searched anew on every read, by class and caption; a zero handle is logged and
                // still returned.
                var handle = WinApiStatics.FindWindowW("rctrl_renwnd32\0", Caption);
                if (handle == IntPtr.Zero)
                    Logger.Error("Failed to find parent window \"" + Caption + "\" for Outlook");
                return handle;
            }
        }

        /// <summary>
        /// Derived from the hash code of the wrapped inspector's COM object.
        /// </summary>
        public int Id => inspector.UnderlyingObject.GetHashCode();

        public bool IsActiveWindowAvailable => false;

        public bool IsOutlookInline => false;

        public int Left => inspector.Left;

        public IntPtr TextAreaHwnd {
            get {
                // Not cached, so each read repeats both the parent lookup and the child search.
                var handle = WinApiStatics.FindChildWindowByClassName(Hwnd, "_WwG", false);
                if (handle == IntPtr.Zero)
                    Logger.Error("Failed to find parent window for Outlook");
                return handle;
            }

        }

        public int Top => inspector.Top;

        public int Width => inspector.Width;

        #endregion IOfficeWindow implementation

        #region Constructors

        public OutlookInspector(_Inspector inspector, PointF dpi, IDocumentEventsHandler documentEventsHandlerProcessor, Action<IOfficeWindow> addToCache) {
            Dpi = dpi;
            this.inspector = new NetOffice.OutlookApi.Inspector(inspector);
            this.documentEventsHandlerProcessor = documentEventsHandlerProcessor;

            // The Word document is fetched once; the handlers below use this wrapper of it.
            Document = new OfficeDocument(WordDocument);
            addToCache(this);

            // No Word editor, no Word application and no Word events.
            word = Document.AsWordDocument?.Application;
            if (word != null) {
                word.WindowSelectionChangeEvent += word_WindowSelectionChangeEvent;
                word.WindowBeforeRightClickEvent += word_WindowBeforeRightClickEvent;
            }

            // Taken from the inspector argument; anything other than a mail item leaves mailItem
            // null, so DocumentEndSearchType falls back to All and no mail events are hooked.
            mailItem = inspector.CurrentItem as MailItem;
            if (mailItem != null) {
                mailItem.WriteEvent += mailItem_WriteEvent;
                mailItem.SendEvent += mailItem_SendEvent;
                mailItem.CloseEvent += mailItem_CloseEvent;
                mailItem.BeforeAutoSaveEvent += mailItem_BeforeAutoSaveEvent;
            }

            NetOffice.WordApi.Document doc = Document.AsWordDocument;
            if (doc != null) { documentEventsHandlerProcessor.WordDocumentOpen(doc); }
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Removes this inspector's handlers only; other compose windows keep theirs. Then releases
        /// its wrappers.
        /// </summary>
        public void Dispose() {
            if (word != null) {
                word.WindowSelectionChangeEvent -= word_WindowSelectionChangeEvent;
                word.WindowBeforeRightClickEvent -= word_WindowBeforeRightClickEvent;
            }

            if (mailItem != null) {
                mailItem.WriteEvent -= mailItem_WriteEvent;
                mailItem.SendEvent -= mailItem_SendEvent;
                mailItem.CloseEvent -= mailItem_CloseEvent;
                mailItem.BeforeAutoSaveEvent -= mailItem_BeforeAutoSaveEvent;
            }

            inspector.Dispose();
            mailItem?.Dispose();
            Document.Dispose();
            word?.Dispose();
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Without a Word document nothing is reported, and the saveAsUI value the handler writes
        /// back is not used.
        /// </summary>
        private void mailItem_BeforeAutoSaveEvent(ref bool Cancel) {
            var doc = Document.AsWordDocument;
            if (doc != null) {
                var saveAsUI = false;
                documentEventsHandlerProcessor.WordDocumentBeforeSave(doc, ref saveAsUI, ref Cancel);
            }
        }

        /// <summary>
        /// Skipped when an earlier handler already cancelled the close; cancel is passed by ref, so
        /// the handler's decision reaches Outlook.
        /// </summary>
        private void mailItem_CloseEvent(ref bool cancel) {
            var doc = Document.AsWordDocument;
            if (doc != null && !cancel) {
                documentEventsHandlerProcessor.WordDocumentBeforeClose(doc, ref cancel);
            }
        }

        /// <summary>
        /// A send is reported as a before-close, with the same no-document and cancel checks;
        /// unlike the inline reply, the events stay hooked until Dispose.
        /// </summary>
        private void mailItem_SendEvent(ref bool cancel) {
            var doc = Document.AsWordDocument;
            if (doc != null && !cancel)
                documentEventsHandlerProcessor.WordDocumentBeforeClose(doc, ref cancel);
        }

        /// <summary>
        /// Explicit saves take the same before-save path as autosave.
        /// </summary>
        private void mailItem_WriteEvent(ref bool cancel) {
            var doc = Document.AsWordDocument;
            if (doc != null) {
                var saveAsUI = false;
                documentEventsHandlerProcessor.WordDocumentBeforeSave(doc, ref saveAsUI, ref cancel);
            }
        }

        private void word_WindowBeforeRightClickEvent(NetOffice.WordApi.Selection Sel, ref bool Cancel) {
            // Fires for any Word window, because the subscription is application-wide.
            if (Sel.Document == Document.AsWordDocument)
                documentEventsHandlerProcessor.WordWindowBeforeRightClick(Sel, ref Cancel);
        }

        private void word_WindowSelectionChangeEvent(NetOffice.WordApi.Selection selection) {
            // Same document filter as right-click, so selections in other Word windows are
            // dropped.
            if (selection.Document == Document.AsWordDocument)
                documentEventsHandlerProcessor.WordWindowSelectionChange(selection);
        }

        #endregion Private Methods
    }
}
