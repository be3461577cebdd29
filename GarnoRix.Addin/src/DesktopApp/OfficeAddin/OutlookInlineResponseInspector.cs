/*
 * Presents an Outlook reply being edited in place inside the explorer as an office window for the
 * rest of the add-in. The constructor wraps the explorer and reads the inline Word editor and the
 * reply item. It then registers itself through the cache callback, hooks explorer, Word and mail
 * events, and reports the document as opened. Saves and autosaves become before-save reports.
 * Send, a folder switch, a different mail selection or loss of the inline editor become one
 * before-close report, after which every event is unhooked. Position and size come from the screen
 * rectangle of the text-area window it locates.
 */
using DesktopApp.Common.Utils;
using DesktopApp.Common.Utils.RichEdit;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using NetOffice.WordApi;
using NLog;
using System;
using System.Drawing;
using System.Runtime.InteropServices.ComTypes;
using DesktopApp.OfficeAddin.Helpers;

namespace DesktopApp.OfficeAddin {
    public class OutlookInlineResponseInspector : IOfficeWindow {
        #region Private Properties

        /// <summary>
        /// Application of the inline editor's document; it is null when there is no inline Word
        /// editor, and then no Word events are hooked or unhooked.
        /// </summary>
        private readonly NetOffice.WordApi.Application word;
        private readonly NetOffice.OutlookApi.Explorer explorer;
        private readonly NetOffice.OutlookApi.MailItem mailItem;
        private readonly IDocumentEventsHandler documentEventsHandlerProcessor;

        /// <summary>
        /// The mail item that the explorer had selected initially, on Selection Changed we compare with this value to update the Writer
        /// For some reason the WordEditor is not updated and the MailItem has the same Creation Time
        /// </summary>
        NetOffice.OutlookApi.MailItem mailInFolderSelection;

        private NLog.ILogger Logger => LogManager.GetCurrentClassLogger();

        #endregion Private Properties

        #region IOfficeWindow implementation

        /// <summary>
        /// With no reply item the search falls back to All; otherwise the body format picks it, so
        /// plain text gives Regex and HTML or rich text gives HTMLDivider.
        /// </summary>
        public DocumentEndSearchType DocumentEndSearchType => mailItem == null ? DocumentEndSearchType.All : mailItem.BodyFormat.ToDocumentEndSearchType();

        public long WMSenderId { get; set; }

        public string Caption => explorer.Caption;

        public object COMObject => explorer;

        public OfficeDocument Document { get; }

        public PointF Dpi { get; }

        /// <summary>
        /// Screen-pixel size of the text area, or 0 when the rectangle can't be read; for example
        /// Top 100 and Bottom 700 give 600.
        /// </summary>
        public int Height {
            get {
                var rect = new WinApiStatics.RECT();
                if (!WinApiStatics.GetWindowRect(TextAreaHwnd, out rect))
                    return 0;
                return rect.Bottom - rect.Top;
            }
        }

        public IntPtr Hwnd {
            get {
                // Looked up anew on each read, by class and the explorer caption; a zero handle is
                // logged and still returned.
                var handle = WinApiStatics.FindWindowW("rctrl_renwnd32\0", Caption);
                if (handle == IntPtr.Zero)
                    Logger.Error("Failed to find parent window \"" + Caption + "\" for inline response");
                return handle;
            }
        }

        /// <summary>
        /// Derived from the hash code of the wrapped explorer's COM object.
        /// </summary>
        public int Id => explorer.UnderlyingObject.GetHashCode();

        public bool IsActiveWindowAvailable => false;

        public bool IsOutlookInline => true;

        public int Left {
            get {
                var rect = new WinApiStatics.RECT();
                if (!WinApiStatics.GetWindowRect(TextAreaHwnd, out rect))
                    return 0;
                return rect.Left;
            }
        }

        /// <summary>
        /// Cache for TextAreaHwnd; only a nonzero handle short-circuits later reads, so a failed
        /// search is tried again on the next read.
        /// </summary>
        private IntPtr textAreaHwnd;

        public IntPtr TextAreaHwnd {
            get {
                if (textAreaHwnd != IntPtr.Zero)
                    return textAreaHwnd;

                try {
                    // Two steps: first the inline response window under the explorer window, then
                    // the "_WwG" child beneath it; a failed step is logged but the search carries
                    // on and ends with zero.
                    var inlineResponseHwnd = WinApiStatics.FindWindowEx(Hwnd, IntPtr.Zero, "rctrl_renwnd32", null);
                    if (inlineResponseHwnd == IntPtr.Zero)
                        Logger.Error("Failed to find inline response window");

                    var child = WinApiStatics.FindChildWindowByClassName(inlineResponseHwnd, "_WwG", true);
                    if (child == IntPtr.Zero)
                        Logger.Error("Failed to find TextArea window for Inline response");

                    textAreaHwnd = child;
                }
                catch (Exception exc) {
                    Logger.Error("Failed to find TextArea window for Inline response", exc);
                    textAreaHwnd = IntPtr.Zero;
                }

                return textAreaHwnd;
            }
        }

        public int Top {
            get {
                var rect = new WinApiStatics.RECT();
                if (!WinApiStatics.GetWindowRect(TextAreaHwnd, out rect))
                    return 0;
                return rect.Top;
            }
        }

        public int Width {
            get {
                var rect = new WinApiStatics.RECT();
                if (!WinApiStatics.GetWindowRect(TextAreaHwnd, out rect))
                    return 0;
                return rect.Right - rect.Left;
            }
        }

        #endregion IOfficeWindow implementation

        #region Constructors

        public OutlookInlineResponseInspector(_Explorer explorer, PointF dpi, IDocumentEventsHandler documentEventsHandlerProcessor, Action<IOfficeWindow> addToCache) {
            Dpi = dpi;
            this.explorer = new Explorer(explorer);
            try {
                // Outlook collections are 1-based, so index 1 is the first selected item; a
                // non-mail or empty selection leaves the field null, and selection changes then
                // never close the reply.
                mailInFolderSelection = (this.explorer.Selection.Count >= 1) ? this.explorer.Selection[1] as MailItem : null;
            } catch (Exception exc) {
                Logger.Error("Failed to get first selection: " + exc.Message);
            }

            this.explorer.SelectionChangeEvent += explorer_SelectionChangeEvent;
            this.explorer.BeforeFolderSwitchEvent += explorer_BeforeFolderSwitchEvent;

            this.documentEventsHandlerProcessor = documentEventsHandlerProcessor;

            var wd = this.explorer.ActiveInlineResponseWordEditor as NetOffice.WordApi.Document;
            Document = new OfficeDocument(wd);
            // addToCache is called before Word and mail events are hooked and before
            // WordDocumentOpen runs.
            addToCache(this);

            word = wd != null ? wd.Application : null;

            if (word != null) {
                word.WindowSelectionChangeEvent += word_WindowSelectionChangeEvent;
                word.WindowBeforeRightClickEvent += word_WindowBeforeRightClickEvent;
                word.WindowDeactivateEvent += word_WindowDeactivateEvent;
            }

            // ActiveInlineResponse is the reply item; anything other than a mail item leaves
            // mailItem null, so DocumentEndSearchType falls back to All and no mail events are
            // hooked.
            mailItem = this.explorer.ActiveInlineResponse as MailItem;
            if (mailItem != null) {
                mailItem.WriteEvent += mailItem_WriteEvent;
                mailItem.SendEvent += mailItem_SendEvent;
                mailItem.CloseEvent += mailItem_CloseEvent;
                mailItem.BeforeAutoSaveEvent += mailItem_BeforeAutoSaveEvent;
            }

            if (Document != null)
                documentEventsHandlerProcessor.WordDocumentOpen(Document.AsWordDocument);
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Events are unhooked before the explorer, reply, document and Word wrappers are released;
        /// Unsubscribe may already have run after a close.
        /// </summary>
        public void Dispose() {
            Unsubscribe();

            explorer.Dispose();
            mailItem?.Dispose();
            Document.Dispose();
            word?.Dispose();
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Leaving the folder ends the inline reply; a switch that an earlier handler cancelled is
        /// ignored through the shared Cancel flag.
        /// </summary>
        private void explorer_BeforeFolderSwitchEvent(NetOffice.ICOMObject NewFolder, ref bool Cancel) {
            mailItem_CloseEvent(ref Cancel);
        }

        private void explorer_SelectionChangeEvent() {
            NetOffice.OutlookApi.MailItem firstSelection = null;
            try {
                if (explorer.Selection.Count >= 1)
                    firstSelection = explorer.Selection[1] as MailItem;
            } catch (Exception exc) {
                Logger.Error("Failed to get first selection: " + exc.Message);
            }

            // Only a different first selection closes the reply: both items must be mail and their
            // creation times must differ. For example, with the reply opened on a mail created at
            // time A, selecting one created at time B makes it the remembered item and reports a
            // close, while reselecting the time-A mail reports nothing.
            if (mailInFolderSelection != null && firstSelection != null && firstSelection.CreationTime != mailInFolderSelection.CreationTime) {
                mailInFolderSelection = firstSelection;
                bool cancel = false;
                mailItem_CloseEvent(ref cancel);
            }
        }

        /// <summary>
        /// Autosave and Write both go to the before-save handler. The saveAsUI output is
        /// discarded.
        /// </summary>
        private void mailItem_BeforeAutoSaveEvent(ref bool cancel) {
            if (Document != null) {
                var doc = this.Document.AsWordDocument;
                var saveAsUI = false;
                documentEventsHandlerProcessor.WordDocumentBeforeSave(doc, ref saveAsUI, ref cancel);
            }
        }

        /// <summary>
        /// A close that an earlier handler cancelled leaves the reply open, so nothing is reported
        /// and the events stay hooked. Otherwise unsubscribes before notifying.
        /// </summary>
        private void mailItem_CloseEvent(ref bool cancel) {
            if (cancel)
                return;
            // Unhooking here also stops further explorer, Word and mail events, so a send followed
            // by a close, or a deactivation after a folder switch, reaches this point only once.
            Unsubscribe();

            if (Document != null) {
                var doc = this.Document.AsWordDocument;
                documentEventsHandlerProcessor.WordDocumentBeforeClose(doc, ref cancel);
            }
        }

        /// <summary>
        /// Sending ends the reply, so it is reported as a close under the same cancel check.
        /// </summary>
        private void mailItem_SendEvent(ref bool cancel) {
            mailItem_CloseEvent(ref cancel);
        }

        /// <summary>
        /// Explicit saves take the same before-save path as autosave, and the saveAsUI value
        /// written back is not used.
        /// </summary>
        private void mailItem_WriteEvent(ref bool cancel) {
            if (Document != null) {
                var doc = this.Document.AsWordDocument;
                var saveAsUI = false;
                documentEventsHandlerProcessor.WordDocumentBeforeSave(doc, ref saveAsUI, ref cancel);
            }
        }


        /// <summary>
        /// Removes every handler the constructor added; the Word and mail groups are skipped when
        /// those wrappers are null, matching how they were hooked.
        /// </summary>
        private void Unsubscribe() {
            explorer.SelectionChangeEvent -= explorer_SelectionChangeEvent;
            explorer.BeforeFolderSwitchEvent -= explorer_BeforeFolderSwitchEvent;

            if (word != null) {
                word.WindowSelectionChangeEvent -= word_WindowSelectionChangeEvent;
                word.WindowBeforeRightClickEvent -= word_WindowBeforeRightClickEvent;
                word.WindowDeactivateEvent -= word_WindowDeactivateEvent;
            }

            if (mailItem != null) {
                mailItem.WriteEvent -= mailItem_WriteEvent;
                mailItem.SendEvent -= mailItem_SendEvent;
                mailItem.CloseEvent -= mailItem_CloseEvent;
                mailItem.BeforeAutoSaveEvent -= mailItem_BeforeAutoSaveEvent;
            }
        }

        /// <summary>
        /// Forwarded for any window of the Word application, without comparing the selection's
        /// document to this reply.
        /// </summary>
        private void word_WindowBeforeRightClickEvent(NetOffice.WordApi.Selection sel, ref bool cancel) {
            if (Document != null)
                documentEventsHandlerProcessor.WordWindowBeforeRightClick(sel, ref cancel);
        }

        private void word_WindowDeactivateEvent(NetOffice.WordApi.Document doc, NetOffice.WordApi.Window wn) {
            // IsActiveInlineResponse also returns false when reading the editor throws; either way
            // the reply is treated as closed.
            if (!DocumentExtensions.IsActiveInlineResponse(explorer)) {
                bool cancel = false;
                mailItem_CloseEvent(ref cancel);
            }
        }

        private void word_WindowSelectionChangeEvent(NetOffice.WordApi.Selection sel) {
            if (Document != null)
                documentEventsHandlerProcessor.WordWindowSelectionChange(sel);
        }

        #endregion Private Methods
    }
}
