/*
 * Presents a separate Outlook Inspector window whose editor is Word as an IOfficeWindow.
 * Construction resolves the Word document only for a Word-mail inspector and caches itself. It
 * then hooks Word selection and right-click events plus the MailItem save, send, close and
 * autosave events, and reports the document as opened to the shared IDocumentEventsHandler. Word
 * handlers forward only events whose selection belongs to this inspector's document. Position and
 * size come from the Inspector object, while handles come from Win32 window searches.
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
    public class OutlookInspector : IOfficeWindow
    {
        private readonly Inspector inspector;
        /// <summary>
        /// The editor's Word application. Its window events are application-wide, so each inspector
        /// passes on only those of its own document.
        /// </summary>
        private readonly Application word;
        private readonly MailItem mailItem;
        private readonly IDocumentEventsHandler documentEventsHandlerProcessor;

        private ILogger Logger
        {
            get { return LogManager.GetCurrentClassLogger(); }
        }

        public OutlookInspector(_Inspector inspector,
            PointF dpi,
            IDocumentEventsHandler documentEventsHandlerProcessor,
            Action<IOfficeWindow> addToCache)
        {
            Dpi = dpi;

            this.inspector = new Inspector(inspector);

            this.documentEventsHandlerProcessor = documentEventsHandlerProcessor;

            // WordDocument may be null for a non-Word editor or after an error; OfficeDocument is
            // created regardless, so later code checks AsWordDocument.
            this.Document = new OfficeDocument(this.WordDocument);

            addToCache(this);

            // No Word editor, no Word application and no Word events.
            this.word = this.Document.AsWordDocument?.Application;

            if (this.word != null)
            {
                word.WindowSelectionChangeEvent += this.word_WindowSelectionChangeEvent;
                word.WindowBeforeRightClickEvent += this.word_WindowBeforeRightClickEvent;
            }

            // Non-mail items give null, so no mail events are hooked for them.
            this.mailItem = inspector.CurrentItem as MailItem;

            if (this.mailItem != null)
            {
                this.mailItem.WriteEvent += this.mailItem_WriteEvent;
                this.mailItem.SendEvent += this.mailItem_SendEvent;
                this.mailItem.CloseEvent += this.mailItem_CloseEvent;
                this.mailItem.BeforeAutoSaveEvent += this.mailItem_BeforeAutoSaveEvent;
            }

            var doc = this.Document.AsWordDocument;

            if (doc != null)
            {
                this.documentEventsHandlerProcessor.WordDocumentOpen(doc);
            }
        }

        public void Dispose()
        {
            // Removes this inspector's handlers only; other compose windows keep theirs.
            if (this.word != null)
            {
                word.WindowSelectionChangeEvent -= this.word_WindowSelectionChangeEvent;
                word.WindowBeforeRightClickEvent -= this.word_WindowBeforeRightClickEvent;
            }

            if (this.mailItem != null)
            {
                this.mailItem.WriteEvent -= this.mailItem_WriteEvent;
                this.mailItem.SendEvent -= this.mailItem_SendEvent;
                this.mailItem.CloseEvent -= this.mailItem_CloseEvent;
                this.mailItem.BeforeAutoSaveEvent -= this.mailItem_BeforeAutoSaveEvent;
            }

            this.inspector.Dispose();
            this.mailItem?.Dispose();
            this.Document.Dispose();
            this.word?.Dispose();
        }

        private void mailItem_BeforeAutoSaveEvent(ref bool Cancel)
        {
            var doc = this.Document.AsWordDocument;

            if (doc != null)
            {
                var overwrite = false;

                this.documentEventsHandlerProcessor.WordDocumentBeforeSave(doc, ref overwrite, ref Cancel);
            }
        }

        /// <summary>
        /// A close already cancelled by another handler is not reported, and no events are unhooked
        /// here; only Dispose removes them.
        /// </summary>
        private void mailItem_CloseEvent(ref bool cancel)
        {
            var doc = this.Document.AsWordDocument;

            if (doc != null && !cancel)
            {
                this.documentEventsHandlerProcessor.WordDocumentBeforeClose(doc, ref cancel);
            }
        }

        /// <summary>
        /// Sending is reported to the handler as a close of the document, skipped when already
        /// cancelled.
        /// </summary>
        private void mailItem_SendEvent(ref bool cancel)
        {
            var doc = this.Document.AsWordDocument;

            if (doc != null && !cancel)
            {
                this.documentEventsHandlerProcessor.WordDocumentBeforeClose(doc, ref cancel);
            }
        }

        /// <summary>
        /// An explicit save is reported with overwrite false, and cancel is passed by ref so the
        /// handler can stop it.
        /// </summary>
        private void mailItem_WriteEvent(ref bool cancel)
        {
            var doc = this.Document.AsWordDocument;

            if (doc != null)
            {
                var overwrite = false;

                this.documentEventsHandlerProcessor.WordDocumentBeforeSave(doc, ref overwrite, ref cancel);
            }
        }

        /// <summary>
        /// Only right-clicks whose selection belongs to this inspector's document are forwarded.
        /// </summary>
        private void word_WindowBeforeRightClickEvent(Selection Sel, ref bool Cancel)
        {
            if (Sel.Document == this.Document.AsWordDocument)
            {
                this.documentEventsHandlerProcessor.WordWindowBeforeRightClick(Sel, ref Cancel);
            }
        }

        private void word_WindowSelectionChangeEvent(Selection selection)
        {
            if (selection.Document == this.Document.AsWordDocument)
            {
                this.documentEventsHandlerProcessor.WordWindowSelectionChange(selection);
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

        public object COMObject
        {
            get { return this.inspector; }
        }

        public string Caption
        {
            get { return inspector.Caption; }
        }

        /// <summary>
        /// Looks for a top-level window of class rctrl_renwnd32 titled exactly as the inspector
        /// caption; when none exists, zero is logged and returned.
        /// </summary>
        public IntPtr Hwnd
        {
            get
            {
                var hwnd = WinApiStatics.FindWindowW("rctrl_renwnd32\0", this.Caption);

                if (hwnd == IntPtr.Zero)
                {
                    this.Logger.Error("Failed to find parent window \"" + this.Caption + "\" for Outlook");
                }

                return hwnd;
            }
        }

        /// <summary>
        /// Searches the inspector window for the _WwG class without restricting the search to
        /// direct children. The result is not cached, so every call searches again.
        /// </summary>
        public IntPtr TextAreaHwnd
        {
            get
            {
                var textAreaHwnd = WinApiStatics.FindChildWindowByClassName(this.Hwnd,
                    "_WwG", false);

                if (textAreaHwnd == IntPtr.Zero)
                {
                    this.Logger.Error("Failed to find parent window for Outlook");
                }

                return textAreaHwnd;
            }
        }

        /// <summary>
        /// Left, Top, Height and Width are read directly from the Inspector rather than from a
        /// Win32 rectangle.
        /// </summary>
        public int Left
        {
            get
            {
                return inspector.Left;
            }
        }

        public int Top
        {
            get
            {
                return inspector.Top;
            }
        }

        public int Height
        {
            get
            {
                return inspector.Height;
            }
        }

        public int Width
        {
            get
            {
                return inspector.Width;
            }
        }

        public bool IsActiveWindowAvailable => false;
        public bool IsOutlookInline => false;

        /// <summary>
        /// Hash of the underlying Inspector COM object.
        /// </summary>
        public int Id
        {
            get { return this.inspector.UnderlyingObject.GetHashCode(); }
        }

        public OfficeDocument Document { get; }
        public PointF Dpi { get; }

        /// <summary>
        /// Returns the editor document only when the inspector is Word mail using the Word editor.
        /// Otherwise it returns null, and it also returns null after logging any exception.
        /// </summary>
        private Document WordDocument
        {
            get
            {
                try
                {
                    Document doc;
                    if (inspector.IsWordMail() && inspector.EditorType == OlEditorType.olEditorWord)
                    {
                        doc = inspector.WordEditor as Document;
                    }
                    else
                    {
                        doc = null;
                    }

                    return doc;
                }
                catch (Exception e)
                {
                    this.Logger.Error("Couldn't get WordDocument", e);
                }

                return null;
            }
        }
    }
}
