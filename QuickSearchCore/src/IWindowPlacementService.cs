/*
 * Declares window placement helpers: a topmost handle, a primary-screen check, Chromium coordinate
 * lookup and correction, DPI and working-area data via WindowPlacementInfo, and positioning a
 * window by handle and z-order.
 */
using System;
using System.Windows.Media;

namespace QuickSearchCore
{
    public interface IWindowPlacementService
    {
        IntPtr TopmostHandle { get; }

        bool IsPrimaryScreen();

        ScreenPoint GetChromiumCoordinates(int x, int y);

        ScreenPoint FixChromiumCoordinates(IntPtr windowHandle, int x, int y);

        WindowPlacementInfo GetPlacementInfo(Visual visual, IntPtr handle);

        ScreenPoint ConvertToScreen(IntPtr handle, int x, int y);

        void SetWindowPos(IntPtr handle, IntPtr zOrder, int left, int top, int width, int height);
    }
}
