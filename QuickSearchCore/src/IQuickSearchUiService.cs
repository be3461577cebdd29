/*
 * Declares the quick search UI surface: visibility flags for the window, icon and Edge alert,
 * nullable WebViewProcessId and VelderixProcessId, matching show and hide calls, and asynchronous
 * settings opening.
 */
using System.Threading.Tasks;

namespace QuickSearchCore
{
    public interface IQuickSearchUiService
    {
        bool IsWindowVisible { get; }

        bool IsIconVisible { get; }

        bool IsEdgeAlertVisible { get; }

        bool IsAnyVisible { get; }

        int? WebViewProcessId { get; }

        int? VelderixProcessId { get; }

        void ShowWindow(bool showSettings, string language, QuickSearchData qsData);

        void HideWindow();

        void ShowIcon(bool isReadOnly);

        void HideIcon();

        void ShowEdgeAlert();

        void HideEdgeAlert();

        Task OpenSettings();
    }
}
