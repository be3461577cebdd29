/*
 * Wraps user32 monitor and DPI calls for placing the quick-search windows in device pixels.
 * ConvertToScreen scales a window's device-independent units by its DPI, FixChromiumCoordinates
 * turns logical points into physical ones, and GetPlacementInfo pairs a visual's DPI scale with
 * the working area of the monitor nearest a window. MonitorInfo is the helper the monitor queries
 * share.
 */
using QuickSearchCore;
using QuickSearchRuntime.Helpers;
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// Screen placement of the quick-search windows: monitor working areas and DPI, and native
    /// positioning in device pixels.
    /// </summary>
    public class WindowPlacementService : IWindowPlacementService
    {
        /// <summary>
        /// -1 is the HWND_TOPMOST value of SetWindowPos, passed as zOrder to keep a window above
        /// non-topmost windows.
        /// </summary>
        public IntPtr TopmostHandle { get; } = new IntPtr(-1);

        public bool IsPrimaryScreen()
        {
            NativeMethods.GetCursorPos(out var point);
            // With MONITOR_DEFAULTTONEAREST a cursor outside every monitor still maps to the
            // closest one.
            var info = MonitorInfo(NativeMethods.MonitorFromPoint(point, NativeMethods.MONITOR_DEFAULTTONEAREST));
            return (info.dwFlags & 1) != 0; // MONITORINFOF_PRIMARY
        }

        /// <summary>
        /// Chromium-based programs report selection bounds in the logical coordinates of their
        /// window's monitor; these give the screen pixels.
        /// </summary>
        public ScreenPoint GetChromiumCoordinates(int x, int y)
        {
            return FixChromiumCoordinates(NativeMethods.GetForegroundWindow(), x, y);
        }

        public ScreenPoint FixChromiumCoordinates(IntPtr windowHandle, int x, int y)
        {
            var point = new NativeMethods.POINT { X = x, Y = y };
            // When the conversion fails, the input point is returned unchanged.
            return NativeMethods.LogicalToPhysicalPointForPerMonitorDPI(windowHandle, ref point)
                ? new ScreenPoint(point.X, point.Y)
                : new ScreenPoint(x, y);
        }

        public WindowPlacementInfo GetPlacementInfo(Visual visual, IntPtr handle)
        {
            var dpi = VisualTreeHelper.GetDpi(visual);
            // rcWork is the monitor area without the taskbar and docked bars, in screen pixels.
            var work = MonitorInfo(NativeMethods.MonitorFromWindow(handle, NativeMethods.MONITOR_DEFAULTTONEAREST)).rcWork;
            return new WindowPlacementInfo
            {
                DpiScaleX = dpi.DpiScaleX,
                DpiScaleY = dpi.DpiScaleY,
                WorkingAreaLeft = work.Left,
                WorkingAreaTop = work.Top,
                WorkingAreaRight = work.Right,
                WorkingAreaBottom = work.Bottom,
            };
        }

        /// <summary>
        /// From the window's device-independent units to screen pixels.
        /// </summary>
        public ScreenPoint ConvertToScreen(IntPtr handle, int x, int y)
        {
            var dpi = NativeMethods.GetDpiForWindow(handle);
            // 96 DPI is 100% scale: at 144 DPI the scale is 1.5, so (100, 40) becomes (150, 60).
            // GetDpiForWindow returns 0 for an invalid handle, which leaves the coordinates as
            // given.
            var scale = dpi == 0 ? 1.0 : dpi / 96.0;
            return new ScreenPoint((int)Math.Round(x * scale), (int)Math.Round(y * scale));
        }

        public void SetWindowPos(IntPtr handle, IntPtr zOrder, int left, int top, int width, int height)
        {
            // SWP_NOACTIVATE moves and shows the window without taking activation from the
            // foreground program.
            NativeMethods.SetWindowPos(handle, zOrder, left, top, width, height, NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
        }

        private static NativeMethods.MONITORINFO MonitorInfo(IntPtr monitor)
        {
            // cbSize must hold the struct's size before GetMonitorInfo; if the call fails, the
            // fields keep their zero defaults.
            var info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf(typeof(NativeMethods.MONITORINFO)) };
            NativeMethods.GetMonitorInfo(monitor, ref info);
            return info;
        }
    }
}
