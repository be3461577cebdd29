using NLog;
using QuickSearchCore;
using System;
using System.Windows;
using System.Windows.Threading;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// The global quick-search shortcut: the foreground program's selection is copied and shown
    /// in the pop-up, or in the main window when it is long or the user chose so; without a
    /// selection the main window opens.
    /// </summary>
    public class QuickSearchHotkeyHelper
    {
        private static ILogger Logger => LogManager.GetCurrentClassLogger();
        private readonly QuickSearchModule _module;

        internal QuickSearchHotkeyHelper(QuickSearchModule module)
        {
            _module = module;
        }

        public void HotKeyPressed(Dispatcher dispatcher)
        {
            var options = _module.Options;
            var host = options.QuickSearchHost;
            try
            {
                var watcher = (AutomationWatcher)_module.AutomationWatcher;
                var selection = _module.SelectionSource;
                // A selection of its own: nothing of the last one the watcher saw is kept but the
                // source the host set for this press.
                var data = new AutomationQuickSearchData
                {
                    QSSource = watcher.CurrentQuickSearchData.QSSource,
                    Hwnd = selection.GetForegroundWindow(),
                    AppName = Helpers.NativeMethods.GetProcessName(selection.GetForegroundWindowProcessId()),
                    QSMode = QSModes.qmHotkey,
                };

                if (!(_module.QSAvailabilityHelper?.IsAppHotKeySupported(data.AppName) ?? true))
                {
                    dispatcher.Invoke(() => host?.QuickSearchNotAvailable());
                    return;
                }

                // The focused element's selection gives the bounds and whether it can be replaced;
                // without it the pop-up is placed at the mouse.
                watcher.TryGetFocusedSelectionContext(out var context);
                data.IsSelectionReadOnly = context?.IsSelectionReadOnly ?? false;
                var bounds = context?.Bounds ?? new double[0];
                watcher.SetBounds(data, bounds.Length < 4 ? new Rect[0] : new[] { new Rect(bounds[0], bounds[1], bounds[2], bounds[3]) });
                watcher.CurrentQuickSearchData = data;

                watcher.UpdateTextUsingClipboard(QSModes.qmHotkey);
                if (string.IsNullOrWhiteSpace(data.Text))
                {
                    dispatcher.Invoke(() =>
                    {
                        options.ShellService?.BringAppToFront();
                        host?.AppActivate(true);
                    });
                    return;
                }

                // The icon's branch for the shortcut: the pop-up, the Edge alert, or the main window.
                dispatcher.Invoke(() => _module.Icon.ActivateTranslation(false, QSModes.TranslateOption));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Quick search shortcut failed");
            }
        }
    }
}
