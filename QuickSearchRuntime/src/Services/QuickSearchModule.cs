/*
 * Composes quick search from the host's options: the constructor builds the selection source,
 * placement service and watcher on the calling thread, then creates the window, icon and UI
 * service inside a call on the host's dispatcher, since WPF objects belong to the thread that
 * creates them. Initialize must follow construction: it hands the availability rules to the
 * module, the watcher and the window, wires the shortcut handlers and starts watching. Shutdown
 * stops watching, then closes both windows and hides the alert on the UI thread.
 */
using NLog;
using QuickSearchCore;
using QuickSearchUI;
using Shared.Common.Enums;
using System;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// Builds quick search for the host: the selection source, window placement, the automation
    /// watcher, the icon and pop-up with their services, and the hover and close keys.
    /// </summary>
    public class QuickSearchModule
    {
        private static ILogger Logger => LogManager.GetCurrentClassLogger();
        private readonly AutomationWatcher _watcher;

        public QuickSearchModule(QuickSearchModuleOptions options)
        {
            Options = options ?? throw new ArgumentNullException(nameof(options));
            SelectionSource = new SelectionSource();
            WindowPlacementService = new WindowPlacementService();
            // The lambda defers reading UiService, which is still null here and is assigned only
            // by the dispatcher call below.
            _watcher = new AutomationWatcher(options, SelectionSource, WindowPlacementService, () => UiService);
            // The helper keeps the module itself and reads its watcher, selection source, rules
            // and icon at press time, so it can be built before all of them are set.
            Helper = new QuickSearchHotkeyHelper(this);

            // Dispatcher.Invoke is synchronous, so Window, Icon and UiService are all set by the
            // time the constructor returns.
            options.Dispatcher.Invoke(() =>
            {
                Window = new QuickSearchWindow
                {
                    QuickSearchHost = options.QuickSearchHost,
                    SelectionSource = SelectionSource,
                    WindowPlacementService = WindowPlacementService,
                    HotkeyService = options.HotkeyService,
                    AutomationWatcher = _watcher,
                    UiConfig = options.UiConfig,
                    ScalingService = options.ScalingService,
                    ShellService = options.ShellService,
                };
                Icon = new QuickSearchIcon
                {
                    QuickSearchHost = options.QuickSearchHost,
                    AutomationWatcher = _watcher,
                    SelectionSource = SelectionSource,
                    WindowPlacementService = WindowPlacementService,
                    LanguageDetectionService = options.LanguageDetectionService,
                    ShellService = options.ShellService,
                    UiConfig = options.UiConfig,
                    HotkeyService = options.HotkeyService,
                };
                // The service needs the window and the icon, and the icon gets the service back
                // afterwards, so the two refer to each other through this property.
                UiService = new QuickSearchUiService(options, Window, Icon);
                Icon.QuickSearchUiService = UiService;
            });
        }

        internal QuickSearchModuleOptions Options { get; }

        public IQuickSearchUiService UiService { get; private set; }

        public IAutomationWatcher AutomationWatcher => _watcher;

        public ISelectionSource SelectionSource { get; }

        public IWindowPlacementService WindowPlacementService { get; }

        public QuickSearchWindow Window { get; private set; }

        public QuickSearchIcon Icon { get; private set; }

        public QuickSearchHotkeyHelper Helper { get; }

        /// <summary>
        /// Null until Initialize runs; the hotkey helper then treats every app as supported for the
        /// shortcut.
        /// </summary>
        public QSAvailabilityHelper QSAvailabilityHelper { get; private set; }

        /// <summary>
        /// Hands the availability rules over and starts watching. The host calls it again with new
        /// rules; watching is then kept.
        /// </summary>
        public void Initialize(QSAvailabilityHelper helper)
        {
            QSAvailabilityHelper = helper;
            _watcher.Helper = helper;
            // The window is a WPF object, so its property is set through the dispatcher like its
            // creation.
            Options.Dispatcher.Invoke(() => Window.QuickSearchAvailabilityHelper = helper);

            var hotkeys = Options.HotkeyService;
            if (hotkeys != null)
            {
                foreach (var hotkey in QuickSearchHotkeyDefinition.GetQuickSearchHotkeys())
                {
                    // Every quick-search shortcut goes to the same window handler, which receives
                    // the pressed hotkey.
                    hotkeys.SetHandler(hotkey.Hotkey, Window.OnQSKeyPressed);
                }

                // Esc closes the pop-up; the pop-up turns the key on only while it is shown.
                hotkeys.Register(VelderixHotkeys.hotkeyClose, Keys.Escape.ToString());
                hotkeys.SetEnabled(VelderixHotkeys.hotkeyClose, false);
                hotkeys.SetHandler(VelderixHotkeys.hotkeyClose, _ => Window.HideWindow());
            }

            try
            {
                // A failure is logged and not rethrown, so the rules and shortcuts set above stay
                // in place even when watching cannot start.
                _watcher.RegisterQuickSearch();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Quick search could not start watching selections");
            }
        }

        public void Shutdown()
        {
            // Watching stops on the calling thread first; the windows are then closed on the UI
            // thread, and the host's hide action runs only if one was given.
            _watcher.UnregisterQuickSearch();
            Options.Dispatcher.Invoke(() =>
            {
                Window.Close();
                Icon.Close();
                Options.HideEdgeAlert?.Invoke();
            });
        }
    }
}
