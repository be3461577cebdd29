using System;
using System.Runtime.InteropServices;

namespace DesktopApp.Common.Utils
{
    public static class Win32
    {
        /// <summary>
        /// Sends without waiting when the window belongs to another thread.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool SendNotifyMessage(IntPtr hWnd, IntPtr msg, IntPtr wParam, IntPtr lParam);
    }
}
