using NLog;
using QuickSearchCore;
using System;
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
                var data = _module.AutomationWatcher.CurrentQuickSearchData;
                var selection = _module.SelectionSource;
                data.Hwnd = selection.GetForegroundWindow();
                data.AppName = Helpers.NativeMethods.GetProcessName(selection.GetForegroundWindowProcessId());
                data.QSMode = QSModes.qmHotkey;

                if (!(_module.QSAvailabilityHelper?.IsAppHotKeySupported(data.AppName) ?? true))
                {
                    dispatcher.Invoke(() => host?.QuickSearchNotAvailable());
                    return;
                }

                _module.AutomationWatcher.UpdateTextUsingClipboard(QSModes.qmHotkey);
                if (string.IsNullOrWhiteSpace(data.Text))
                {
                    dispatcher.Invoke(() =>
                    {
                        options.ShellService?.BringAppToFront();
                        host?.AppActivate(true);
                    });
                    return;
                }

                // Placed at the mouse, since the copy gives no selection bounds.
                var mouse = selection.GetMousePosition();
                data.FirstSelectionLeft = data.LastSelectionLeft = mouse.X;
                data.FirstSelectionTop = data.LastSelectionTop = mouse.Y;
                data.FirstSelectionHeight = data.LastSelectionHeight = 16;
                data.IsOneSelection = true;

                var limit = data.IsHieroglyph ? QuickSearchConsts.QuickSearchHieroglyphsCount : QuickSearchConsts.QuickSearchSymbolsCountHotKey;
                if (QuickSearchData.UseQSForShortcut && data.Text.Length <= limit)
                {
                    _module.UiService.ShowWindow(false, string.Empty, data);
                    return;
                }

                dispatcher.Invoke(async () =>
                {
                    if (host != null)
                    {
                        await host.TranslateText(data.Text, string.Empty, -1, data.IsSelectionReadOnly, null, data);
                    }
                    options.ShellService?.BringAppToFront();
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Quick search shortcut failed");
            }
        }
    }
}
