/*
 * Declares how selected text is read as a SelectionSnapshot and replaced with a bool result, plus
 * queries for the mouse position and foreground or active window handles and process ids.
 */
using System;

namespace QuickSearchCore
{
    public interface ISelectionSource
    {
        SelectionSnapshot GetTextSelection(bool ctrlCKeyPressed);

        bool ReplaceTextSelection(QuickSearchData qsHelper, string text);

        bool ReplaceTextSelection(IntPtr handle, string text);

        ScreenPoint GetMousePosition();

        IntPtr GetForegroundWindow();

        IntPtr GetActiveWindow();

        int GetForegroundWindowProcessId();

        int GetActiveWindowProcessId();
    }
}
