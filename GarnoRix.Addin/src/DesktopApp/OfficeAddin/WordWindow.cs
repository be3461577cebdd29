/*
 * Presents a Word document window as an office window for the add-in, converting Word's
 * point-based geometry to pixels with the supplied DPI. Its handle is either the window's own Hwnd
 * or a top-level window found by caption, and the text area is searched for as a child of that
 * handle.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using DesktopApp.Common.Utils;
using DesktopApp.OfficeAddin.Helpers;
using NLog;
using NetOffice.WordApi;
using Selection = NetOffice.WordApi.Selection;

namespace DesktopApp.OfficeAddin
{
    class WordWindow : IOfficeWindow
    {
        private readonly NetOffice.WordApi.Window window;
        private readonly bool findHwndByCaption;
        #region Private Properties

        private NLog.ILogger Logger => LogManager.GetCurrentClassLogger();

        #endregion Private Properties

        #region IOfficeWindow implementation

        public long WMSenderId { get; set; }

        public string Caption => window.Caption;

        public object COMObject => window;

        public OfficeDocument Document { get; }

        public PointF Dpi { get; }

        /// <summary>
        /// Points to pixels as points / 72 * Dpi.X; for example, 540 points at 96 DPI gives 720.
        /// Each of the four geometry values uses Dpi.X.
        /// </summary>
        public int Height => (int)(window.Height / 72.0 * Dpi.X);

        public IntPtr Hwnd {
            get {
                var handle = findHwndByCaption ? WinApiStatics.FindWindowW(null, window.Caption + " - " + window.Application.Caption) : new IntPtr(window.Hwnd);
                if (handle == IntPtr.Zero && findHwndByCaption)
                    Logger.Error("Failed to find Word window \"" + window.Caption + " - " + window.Application.Caption + "\"");
                return handle;
            }
        }

        public int Id => window.UnderlyingObject.GetHashCode();

        public bool IsActiveWindowAvailable => true;

        public bool IsOutlookInline => false;

        public int Left => (int)(window.Left / 72.0 * Dpi.X);
        
        public IntPtr TextAreaHwnd {
            get {
                // Recomputed on every read from the current Hwnd.
                var handle = WinApiStatics.FindChildWindowByClassName(Hwnd, "_WwG", false);
                if (handle == IntPtr.Zero)
                    Logger.Error("Failed to find parent window for Word");
                return handle;
            }

        }
        public int Top => (int)(window.Top / 72.0 * Dpi.X);

        public int Width => (int)(window.Width / 72.0 * Dpi.X);

        #endregion IOfficeWindow implementation

        #region Constructors

        public WordWindow(NetOffice.WordApi.Window window, PointF dpi)
        {
            this.window = window;
            Dpi = dpi;
            Document = new OfficeDocument(window.Document);
        }

        #endregion Constructors

        #region Public Methods

        public void Dispose()
        {
            
        }
        #endregion Public Methods

        /// <summary>
        /// None for every Word window, whatever the document holds.
        /// </summary>
        public DocumentEndSearchType DocumentEndSearchType => DocumentEndSearchType.None;
    }
}
