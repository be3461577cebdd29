/*
 * Presents an Outlook reading-pane inline reply as an IOfficeWindow, so its Word editor can be
 * handled like other Office windows. The constructor hooks Explorer, Word application and MailItem
 * events, which forward saves, closes, right-clicks and selection changes to the shared
 * IDocumentEventsHandler. It then reports the document as opened. Several routes end the reply:
 * send, close, a folder switch, selecting a different mail, and Word deactivating while no inline
 * response is active. Each of these goes through mailItem_CloseEvent, which unhooks every event
 * before reporting the close. Geometry comes from the Win32 rectangle of the Word text-area child
 * window, whose handle is cached once found.
 */
using System;
using System.Drawing;
using GarnoRix.Common.Utils;
using GarnoRix.OfficeAddin.Helpers;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using NetOffice.WordApi;
using NLog;
using Application = NetOffice.WordApi.Application;
using Document = NetOffice.WordApi.Document;
using Window = NetOffice.WordApi.Window;
using Selection = NetOffice.WordApi.Selection;

namespace GarnoRix.OfficeAddin
{
    public class OutlookInlineResponseInspector : IOfficeWindow
    {
        private readonly Application word;
        private readonly Explorer explorer;
        private readonly MailItem mailItem;
        private readonly IDocumentEventsHandler documentEventsHandlerProcessor;

        /// <summary>
        /// Cached text-area handle; zero means not found yet, so TextAreaHwnd searches again on the
        /// next call.
        /// </summary>
        private IntPtr textAreaHwnd;

        /// <summary>
        /// Mail selected in the explorer, compared by CreationTime to detect the user moving to
        /// another message.
        /// </summary>
        private MailItem mailInFolderSelection;

        private ILogger Logger
        {
            get { return LogManager.GetCurrentClassLogger(); }
        }

        public OutlookInlineResponseInspector(_Explorer explorer, 
            PointF dpi, 
            IDocumentEventsHandler documentEventsHandlerProcessor,
            Action<IOfficeWindow> addToCache)
        {
            this.Dpi = dpi;
            this.explorer = new Explorer(explorer);

            try
            {
                // Selection is one-based and only a MailItem is kept; other item kinds give null,
                // and an exception is logged and leaves the field null.
                this.mailInFolderSelection = this.explorer.Selection.Count >= 1
                    ? (this.explorer.Selection[1] as MailItem)
                    : null;
            }
            catch (Exception ex)
            {
                this.Logger.Error("Failed to get first selection: " + ex.Message);
            }

            this.explorer.SelectionChangeEvent += this.explorer_SelectionChangeEvent;
            this.explorer.BeforeFolderSwitchEvent += this.explorer_BeforeFolderSwitchEvent;

            this.documentEventsHandlerProcessor = documentEventsHandlerProcessor;

            // A missing or non-Document editor gives null here; the OfficeDocument is still
            // created, and word stays null so no Word events are hooked.
            var wordDoc = this.explorer.ActiveInlineResponseWordEditor as Document;

            this.Document = new OfficeDocument(wordDoc);

            // The window is registered in the cache before the Word and mail events are hooked and
            // before WordDocumentOpen is reported.
            addToCache(this);

            this.word = wordDoc != null ? wordDoc.Application : null;

            if (this.word != null)
            {
                this.word.WindowSelectionChangeEvent += word_WindowSelectionChangeEvent;
                word.WindowBeforeRightClickEvent += this.word_WindowBeforeRightClickEvent;
                word.WindowDeactivateEvent += this.word_WindowDeactivateEvent;
            }

            this.mailItem = this.explorer.ActiveInlineResponse as MailItem;

            if (this.mailItem != null)
            {
                this.mailItem.WriteEvent += this.mailItem_WriteEvent;
                this.mailItem.SendEvent += this.mailItem_SendEvent;
                this.mailItem.CloseEvent += this.mailItem_CloseEvent;
                this.mailItem.BeforeAutoSaveEvent += this.mailItem_BeforeAutoSaveEvent;
            }

            if (this.Document != null)
            {
                this.documentEventsHandlerProcessor.WordDocumentOpen(this.Document.AsWordDocument);
            }
        }

        /// <summary>
        /// Events are unhooked before the COM wrappers are released.
        /// </summary>
        public void Dispose()
        {
            this.Unsubscribe();

            this.explorer.Dispose();
            this.mailItem?.Dispose();
            this.Document.Dispose();
            this.word?.Dispose();
        }

        /// <summary>
        /// Switching folders counts as closing the reply; a Cancel already set by another handler
        /// makes this do nothing.
        /// </summary>
        private void explorer_BeforeFolderSwitchEvent(NetOffice.ICOMObject NewFolder, ref bool Cancel)
        {
            mailItem_CloseEvent(ref Cancel);
        }
        
        /// <summary>
        /// Closes only when a different mail, by CreationTime, becomes selected. Selecting a
        /// non-mail item gives null and closes nothing. If no mail was selected at construction,
        /// mailInFolderSelection stays null and this check never passes.
        /// </summary>
        private void explorer_SelectionChangeEvent()
        {
            MailItem currentSelection = null;

            try
            {
                currentSelection = this.explorer.Selection.Count >= 1
                    ? (this.explorer.Selection[1] as MailItem)
                    : null;
            }
            catch (Exception ex)
            {
                this.Logger.Error("Failed to get first selection: " + ex.Message);
            }

            if (this.mailInFolderSelection != null
                && currentSelection != null
                && currentSelection.CreationTime != this.mailInFolderSelection.CreationTime)
            {
                this.mailInFolderSelection = currentSelection;

                var cancel = false;

                this.mailItem_CloseEvent(ref cancel);
            }
        }

        public DocumentEndSearchType DocumentEndSearchType
        {
            get
            {
                if (mailItem == null)
                {
                    return DocumentEndSearchType.All;
                }

                return mailItem.BodyFormat.ToDocumentEndSearchType();
            }
        }

        /// <summary>
        /// Autosave is reported as a save with overwrite false; cancel is passed by ref, so the
        /// handler's decision reaches Outlook.
        /// </summary>
        private void mailItem_BeforeAutoSaveEvent(ref bool cancel)
        {
            if (Document != null)
            {
                var overwrite = false;

                documentEventsHandlerProcessor.WordDocumentBeforeSave(Document.AsWordDocument, ref overwrite, ref cancel);
            }
        }
        
        private void mailItem_CloseEvent(ref bool cancel)
        {
            // A close that an earlier handler cancelled leaves the reply open: nothing is
            // reported and the events stay hooked.
            if (cancel)
            {
                return;
            }

            // Unhooking comes before the handler is told, so this object stops receiving events
            // even if the handler then sets cancel.
            Unsubscribe();

            if (Document != null)
            {
                documentEventsHandlerProcessor.WordDocumentBeforeClose(Document.AsWordDocument, ref cancel);
            }
        }

        /// <summary>
        /// Sending is reported as a close, with the same cancel rule.
        /// </summary>
        private void mailItem_SendEvent(ref bool cancel)
        {
            mailItem_CloseEvent(ref cancel);
        }

        private void mailItem_WriteEvent(ref bool cancel)
        {
            if (Document != null)
            {
                var overwrite = false;

                documentEventsHandlerProcessor.WordDocumentBeforeSave(Document.AsWordDocument, ref overwrite, ref cancel);
            }
        }

        /// <summary>
        /// Reverses every subscription made in the constructor, with the same null checks.
        /// </summary>
        private void Unsubscribe()
        {
            this.explorer.SelectionChangeEvent -= this.explorer_SelectionChangeEvent;
            this.explorer.BeforeFolderSwitchEvent -= this.explorer_BeforeFolderSwitchEvent;

            if (this.word != null)
            {
                this.word.WindowSelectionChangeEvent -= word_WindowSelectionChangeEvent;
                word.WindowBeforeRightClickEvent -= this.word_WindowBeforeRightClickEvent;
                word.WindowDeactivateEvent -= this.word_WindowDeactivateEvent;
            }

            if (this.mailItem != null)
            {
                this.mailItem.WriteEvent -= this.mailItem_WriteEvent;
                this.mailItem.SendEvent -= this.mailItem_SendEvent;
                this.mailItem.CloseEvent -= this.mailItem_CloseEvent;
                this.mailItem.BeforeAutoSaveEvent -= this.mailItem_BeforeAutoSaveEvent;
            }
        }

        /// <summary>
        /// Forwards each Word right-click while a Document wrapper exists, without comparing the
        /// selection's document.
        /// </summary>
        private void word_WindowBeforeRightClickEvent(Selection sel, ref bool cancel)
        {
            if (this.Document != null)
            {
                this.documentEventsHandlerProcessor.WordWindowBeforeRightClick(sel, ref cancel);
            }
        }

        private void word_WindowDeactivateEvent(Document doc, Window wn)
        {
            // there's a bug in Word when transitioning inline response from Reply to ReplyAll, it fires close event then switches the wordDocumentIsBeingClosed to false.
            // Hence this extra code which verifies only one of its kind will work ASSUMING that the transition could be done only 
            // via the context menu of the inline response window
            if (!this.explorer.IsActiveInlineResponse())
            {
                // The flag starts false, so mailItem_CloseEvent goes on to unhook and report the
                // close.
                var closing = false;

                this.mailItem_CloseEvent(ref closing);
            }
        }

        private void word_WindowSelectionChangeEvent(Selection sel)
        {
            if (this.Document != null)
            {
                this.documentEventsHandlerProcessor.WordWindowSelectionChange(sel);
            }
        }

        /// <summary>
        /// The Explorer is exposed as the COM object, because the inline reply lives inside the
        /// explorer window.
        /// </summary>
        public object COMObject
        {
            get { return this.explorer; }
        }

        public string Caption
        {
            get { return explorer.Caption; }
        }

        /// <summary>
        /// Looks for a top-level window of class rctrl_renwnd32 whose title equals the explorer
        /// caption; when none exists, zero is logged and returned.
        /// </summary>
        public IntPtr Hwnd
        {
            get
            {
                var hwnd = WinApiStatics.FindWindowW("rctrl_renwnd32\0", this.Caption);

                if (hwnd == IntPtr.Zero)
                {
                    this.Logger.Error("Failed to find parent window \"" + this.Caption + "\" for inline response");
                }

                return hwnd;
            }
        }

        /// <summary>
        /// First finds the explorer window's child of class rctrl_renwnd32, then searches that
        /// window's children for the Word text area class _WwG. A zero at either stage is logged
        /// but the search goes on. Any exception leaves the cache at zero.
        /// </summary>
        public IntPtr TextAreaHwnd
        {
            get
            {
                if (this.textAreaHwnd != IntPtr.Zero)
                {
                    return this.textAreaHwnd;
                }

                try
                {
                    var inlineResponseHwnd = WinApiStatics.FindWindowEx(this.Hwnd,
                    IntPtr.Zero,
                    "rctrl_renwnd32",
                    null);

                    if (inlineResponseHwnd == IntPtr.Zero)
                    {
                        this.Logger.Error("Failed to find inline response window");
                    }

                    var textAreaHwnd = WinApiStatics.FindChildWindowByClassName(inlineResponseHwnd,
                         "_WwG", true); // Search children only, required for inline response

                    if (textAreaHwnd == IntPtr.Zero)
                    {
                        this.Logger.Error("Failed to find TextArea window for Inline response");
                    }

                    this.textAreaHwnd = textAreaHwnd;
                }
                catch (Exception err)
                {
                    this.Logger.Error("Failed to find TextArea window for Inline response", err);

                    this.textAreaHwnd = IntPtr.Zero;
                }

                return this.textAreaHwnd;
            }
        }

        /// <summary>
        /// Screen coordinate of the text area; a failed GetWindowRect, for example on a zero
        /// handle, gives 0.
        /// </summary>
        public int Left
        {
            get
            {
                var rect = new WinApiStatics.RECT();

                if (!WinApiStatics.GetWindowRect(this.TextAreaHwnd, ref rect))
                {
                    return 0;
                }

                return rect.Left;
            }
        }

        public int Top
        {
            get
            {
                var rect = new WinApiStatics.RECT();

                if (!WinApiStatics.GetWindowRect(this.TextAreaHwnd, ref rect))
                {
                    return 0;
                }

                return rect.Top;
            }
        }

        /// <summary>
        /// Bottom minus Top, for example Top 200 and Bottom 650 give 450; the result is 0 if the
        /// rectangle cannot be read.
        /// </summary>
        public int Height
        {
            get
            {
                var rect = new WinApiStatics.RECT();

                if (!WinApiStatics.GetWindowRect(this.TextAreaHwnd, ref rect))
                {
                    return 0;
                }

                return rect.Bottom - rect.Top;
            }
        }

        /// <summary>
        /// Right minus Left, for example Left 100 and Right 900 give 800.
        /// </summary>
        public int Width
        {
            get
            {
                var rect = new WinApiStatics.RECT();

                if (!WinApiStatics.GetWindowRect(this.TextAreaHwnd, ref rect))
                {
                    return 0;
                }

                return rect.Right - rect.Left;
            }
        }

        /// <summary>
        /// No Word ActiveWindow is usable for an inline reply, and IsOutlookInline marks this kind
        /// of window for callers.
        /// </summary>
        public bool IsActiveWindowAvailable => false;
        public bool IsOutlookInline => true;

        /// <summary>
        /// Hash of the underlying Explorer COM object, so it identifies the explorer rather than a
        /// particular reply.
        /// </summary>
        public int Id
        {
            get { return this.explorer.UnderlyingObject.GetHashCode(); }
        }

        public OfficeDocument Document { get; }

        public PointF Dpi { get; }
    }
}
