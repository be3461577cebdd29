/*
 * Wraps user32 and gdi32 calls for finding, sizing and focusing windows by handle, and for reading
 * the screen's DPI. FindChildWindowByClassName chooses between a single FindWindowEx lookup and a
 * full EnumChildWindows walk. QueryDesktopDpi borrows the screen device context and always
 * releases it before returning.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace DesktopApp.Common.Utils
{
    /// <summary>
    /// user32 calls on windows of other programs (Windows only), and the desktop DPI.
    /// </summary>
    public static class WinApiStatics
    {
        /// <summary>
        /// Sequential layout keeps the four ints in the same order as the native RECT that
        /// GetWindowRect fills, in screen coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Callback shape for EnumChildWindows: returning true continues the enumeration and
        /// returning false stops it.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowW(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <summary>
        /// A direct child of that class, or with recursive any descendant; IntPtr.Zero when none.
        /// </summary>
        public static IntPtr FindChildWindowByClassName(IntPtr parent, string className, bool recursive)
        {
            // Without recursion, FindWindowEx returns the first matching direct child after
            // IntPtr.Zero, or IntPtr.Zero when there is none.
            if (!recursive)
            {
                return FindWindowEx(parent, IntPtr.Zero, className, null);
            }

            var found = IntPtr.Zero;
            // EnumChildWindows visits children and their descendants; the lambda writes the first
            // match into the captured local and returns false to end the walk early.
            EnumChildWindows(parent, (hWnd, _) =>
            {
                // Class names longer than the 256-character buffer are cut short, so an overlong
                // className can never match.
                var name = new StringBuilder(256);
                GetClassName(hWnd, name, name.Capacity);
                // The comparison is exact and ordinal, so case must match the window's class name.
                if (name.ToString() != className) return true;
                found = hWnd;
                return false;
            }, IntPtr.Zero);
            return found;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// GetDeviceCaps indices for the horizontal and vertical logical pixels per inch.
        /// </summary>
        private const int LOGPIXELSX = 88, LOGPIXELSY = 90;

        /// <summary>
        /// The desktop's DPI on each axis (96 at 100 %). Without a Windows desktop it is 96.
        /// </summary>
        public static PointF QueryDesktopDpi()
        {
            // Any platform other than Win32NT gets the 100 % value on both axes, and no native
            // call is made.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return new PointF(96, 96);
            }

            // A null window handle asks for the device context of the whole screen; the finally
            // block returns it even if GetDeviceCaps throws.
            var dc = GetDC(IntPtr.Zero);
            try
            {
                return new PointF(GetDeviceCaps(dc, LOGPIXELSX), GetDeviceCaps(dc, LOGPIXELSY));
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, dc);
            }
        }
    }
}
