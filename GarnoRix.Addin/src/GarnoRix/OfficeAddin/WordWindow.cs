/*
 * Presents a Word window as an IOfficeWindow, giving its handle, its text-area child handle and
 * its pixel geometry for a given DPI. Dispose does nothing, so the wrapped Window is not released
 * here.
 */
using System;
using System.Drawing;
using GarnoRix.Common.Utils;
using GarnoRix.OfficeAddin.Helpers;
using NetOffice.WordApi;
using NLog;

namespace GarnoRix.OfficeAddin
{
    internal class WordWindow : IOfficeWindow
    {
        private readonly Window window;
        private readonly bool findHwndByCaption;

        public WordWindow(Window window, PointF dpi)
        {
            this.window = window;
            this.Dpi = dpi;

            this.Document = new OfficeDocument(window.Document);
        }

        public void Dispose()
        {
        }

        private ILogger Logger
        {
            get { return LogManager.GetCurrentClassLogger(); }
        }

        public string Caption
        {
            get { return window.Caption; }
        }

        /// <summary>
        /// With findHwndByCaption false, the handle comes from the window's Hwnd property.
        /// Otherwise a top-level window titled "caption - application caption" is searched for, and
        /// a miss is logged.
        /// </summary>
        public IntPtr Hwnd
        {
            get
            {
                var hwnd = findHwndByCaption
                    ? WinApiStatics.FindWindowW(null, this.window.Caption + " - " + this.window.Application.Caption)
                    : new IntPtr(this.window.Hwnd);

                if (hwnd == IntPtr.Zero && findHwndByCaption)
                {
                    this.Logger.Error("Failed to find Word window \"" + this.window.Caption + " - " + this.window.Application.Caption + "\"");
                }

                return hwnd;
            }
        }

        /// <summary>
        /// Searches the window for the _WwG class on every call, without restricting the search to
        /// direct children; zero is logged.
        /// </summary>
        public IntPtr TextAreaHwnd
        {
            get
            {
                var textAreaHwnd = WinApiStatics.FindChildWindowByClassName(this.Hwnd,
                    "_WwG", false);

                if (textAreaHwnd == IntPtr.Zero)
                {
                    this.Logger.Error("Failed to find parent window for Word");
                }

                return textAreaHwnd;
            }
        }

        /// <summary>
        /// Word reports points (1/72 inch), for example Left 144 at 96 DPI gives 144 / 72 * 96 =
        /// 192 pixels, truncated to an int.
        /// </summary>
        public int Left
        {
            get { return (int)(this.window.Left / 72.0 * this.Dpi.X); }
        }

        public int Top
        {
            get { return (int)(this.window.Top / 72.0 * this.Dpi.X); }
        }

        public int Height
        {
            get { return (int)(this.window.Height / 72.0 * this.Dpi.X); }
        }

        public int Width
        {
            get { return (int)(this.window.Width / 72.0 * this.Dpi.X); }
        }

        public bool IsActiveWindowAvailable => true;
        public bool IsOutlookInline => false;

        /// <summary>
        /// Plain Word documents use no end-of-document search type.
        /// </summary>
        public DocumentEndSearchType DocumentEndSearchType { get => DocumentEndSearchType.None; }

        /// <summary>
        /// Hash of the underlying Word Window COM object.
        /// </summary>
        public int Id
        {
            get { return this.window.UnderlyingObject.GetHashCode(); }
        }

        public OfficeDocument Document { get; }
        public PointF Dpi { get; }

        public object COMObject
        {
            get { return window; }
        }
    }
}
