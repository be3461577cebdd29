using System;
using System.Windows.Forms;

namespace DesktopApp.OfficeAddin.Control.Common
{
    internal static class DrawingControl
    {
        //Constant for Win32 API calls to suspend a specific messages.
        private const int WM_SETREDRAW = 0x000B;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SendMessage(
            IntPtr hWnd,
            int wMsg,
            bool wParam,
            int lParam);

        //To resume Drawing for target 
        public static void ResumeDrawing(this System.Windows.Forms.Control parent)
        {
            // Turning redraw back on does not repaint what changed while it was off, so Refresh
            // forces a full repaint.
            SendMessage(parent.Handle, WM_SETREDRAW, true, 0);
            parent.Refresh();
        }

        //To suspend drawing of target 
        public static void SuspendDrawing(this System.Windows.Forms.Control parent)
        {
            // The control and its children stop painting until ResumeDrawing runs. The flag is not
            // counted, so one resume undoes any number of suspends.
            SendMessage(parent.Handle, WM_SETREDRAW, false, 0);
        }
    }
}
