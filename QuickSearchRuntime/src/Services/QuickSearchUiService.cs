/*
 * Wraps the module's pop-up and icon and the host's alert callbacks so that any thread can drive
 * them: each member goes through Options.Dispatcher.Invoke, which blocks until the UI thread has
 * run the delegate and returns its result.
 */
using QuickSearchCore;
using QuickSearchUI;
using System.Threading.Tasks;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// Shows and hides the icon, the pop-up and the Edge alert, on the UI thread whatever thread
    /// asks.
    /// </summary>
    public class QuickSearchUiService : IQuickSearchUiService
    {
        private readonly QuickSearchModuleOptions _options;
        private readonly QuickSearchWindow _window;
        private readonly QuickSearchIcon _icon;

        public QuickSearchUiService(QuickSearchModuleOptions options, QuickSearchWindow window, QuickSearchIcon icon)
        {
            _options = options;
            _window = window;
            _icon = icon;
        }

        public bool IsWindowVisible => _options.Dispatcher.Invoke(() => _window.IsVisible);

        public bool IsIconVisible => _options.Dispatcher.Invoke(() => _icon.IsVisible);

        public bool IsEdgeAlertVisible => _options.Dispatcher.Invoke(() => _options.IsEdgeAlertVisible?.Invoke() ?? false);

        /// <summary>
        /// Each check is its own blocking dispatcher call, made in order window, icon, alert, and
        /// the chain stops at the first that is visible.
        /// </summary>
        public bool IsAnyVisible => IsWindowVisible || IsIconVisible || IsEdgeAlertVisible;

        /// <summary>
        /// These two read the window directly, without going through the dispatcher.
        /// </summary>
        public int? WebViewProcessId => _window.WebViewProcessId;

        public int? VelderixProcessId => _window.VelderixProcessId;

        public void ShowWindow(bool showSettings, string language, QuickSearchData qsData)
        {
            _options.Dispatcher.Invoke(() =>
            {
                // Both steps run in one UI-thread call, so the icon is gone before the pop-up
                // appears.
                _icon.HideWindow();
                _window.ShowQuickSearchWindow(showSettings, language, qsData);
            });
        }

        public void HideWindow() => _options.Dispatcher.Invoke(_window.HideWindow);

        public void ShowIcon(bool isReadOnly) => _options.Dispatcher.Invoke(() => _icon.ShowQuickSearchIcon(isReadOnly));

        public void HideIcon() => _options.Dispatcher.Invoke(_icon.HideWindow);

        public void ShowEdgeAlert() => _options.Dispatcher.Invoke(() => _options.ShowEdgeAlert?.Invoke());

        public void HideEdgeAlert() => _options.Dispatcher.Invoke(() => _options.HideEdgeAlert?.Invoke());

        /// <summary>
        /// Invoke returns the Task that OpenSettings produced; it completes when the settings work
        /// does, not when the dispatcher call returns.
        /// </summary>
        public Task OpenSettings() => _options.Dispatcher.Invoke(_window.OpenSettings);
    }
}
