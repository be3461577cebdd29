/*
 * Hosts the app's WebView2 page in a WPF window and connects it to native features: the tray icon,
 * global hotkeys, the quick-search module, window sizing and placement, sign-in, startup
 * registration and shutdown. Messages to the page go out as named events through the WebViewHost,
 * and calls from the page arrive through the routes registered in ConfigureNativeBridge. The
 * constructor creates the browser and starts a background OnStart that waits on contentReadyEvent
 * until Inject signals that the page has loaded. Loaded wires the hotkeys and builds the
 * quick-search module, and queued deep links are delivered only once the window is loaded and
 * scripts are injected. Closing is two-phase: a confirmation, then an app.quitting event to the
 * page before the window really closes.
 */
#nullable disable
#pragma warning restore CS1591
using DesktopApp.Common;
using DesktopApp.Common.Enums;
using DesktopApp.Common.Helpers;
using DesktopApp.Common.Services;
using DesktopApp.Helpers;
using DesktopApp.QuickSearchServices;
using DesktopApp.Common.Utils;
using DesktopApp.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using QuickSearchCore;
using QuickSearchUI;
using Shared.Common;
using Shared.Common.Consts;
using Shared.Common.Enums;
using Shared.Common.Helpers;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Color = System.Windows.Media.Color;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using Point = System.Windows.Point;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

using DesktopApp.Resources;
using QuickSearchRuntime.Services;
using Shared.Common.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Rect = System.Windows.Rect;
using SystemParameters = System.Windows.SystemParameters;
using WebView2Host;
using WebView2Host.NativeBridge;
using Win32 = Microsoft.Win32;

namespace DesktopApp
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Taken from the module at the end of CreateQuickSearch and null until then, so the hotkey
        /// handlers reach it only through null-conditional checks.
        /// </summary>
        IQuickSearchUiService _quickSearchUiService;
        /// <summary>
        /// Created once with this window; the ?? in CreateQuickSearch keeps the same host if the
        /// module is built again.
        /// </summary>
        MainWindowQuickSearchHost _quickSearchHost;
        /// <summary>
        /// Created once by CreateQuickSearch; most quick-search calls in this class go through it
        /// with ?. because it is null until Loaded runs.
        /// </summary>
        QuickSearchModule _quickSearchModule;

        /// <summary>
        /// Set by QSShowMore and TranslateText and cleared for each delivered deep link;
        /// TextSelectionReplace returns false while it is null.
        /// </summary>
        QuickSearchData _qsHelper; //store Browser selection specific data  (like sibling handle)            
        /// <summary>
        /// Replaced on every CreateQuickSearch call; bridge routes that read it call
        /// RequireQuickSearch first, which throws while it is null.
        /// </summary>
        QSAvailabilityHelper _qsAvailabilityHelper;
        /// <summary>
        /// Holds the title-bar color as a string; the BackgroundColor wrapper writes
        /// ForegroundColorProperty to match whenever it is set.
        /// </summary>
        public static readonly DependencyProperty BackgroundColorProperty = DependencyProperty.Register("BackgroundColor", typeof(string), typeof(MainWindow), new PropertyMetadata(null));
        public static readonly DependencyProperty ForegroundColorProperty = DependencyProperty.Register("ForegroundColor", typeof(string), typeof(MainWindow), new PropertyMetadata(null));
        /// <summary>
        /// Builds the quick-search module from this window's dispatcher, host, hotkey service and
        /// helper services, then initializes it and exposes its UI service. The edge-alert
        /// callbacks read the module at call time rather than at construction. Called from
        /// MainWindow_Loaded.
        /// </summary>
        private void CreateQuickSearch(ILocalStorageService localStorageService)
        {
            _qsAvailabilityHelper = new QSAvailabilityHelper(localStorageService);
            // MainWindow_Loaded creates the hotkey service before calling here, so ?? keeps that
            // instance and the handlers it already set stay attached.
            _hotkeyService = _hotkeyService ?? new HotkeyService(delay: 2000,
                           hotkeyDefinitions: QuickSearchHotkeyDefinition.QSHotkeys);

            _quickSearchHost = _quickSearchHost ?? new MainWindowQuickSearchHost(this);

            // Declared before the options so the ShowEdgeAlert lambda can capture the variable; it
            // is assigned a few lines later, before Initialize runs.
            QuickSearchModule module = null;
            var quickSearchModuleOptions = new QuickSearchModuleOptions
            {
                Dispatcher = Dispatcher,
                QuickSearchHost = _quickSearchHost,
                HotkeyService = _hotkeyService,
                LanguageDetectionService = new QuickSearchLanguageDetectionService(),
                ScalingService = new QuickSearchScalingService(),
                ShellService = new QuickSearchShellService(),
                UiConfig = new QuickSearchUiConfig(App.WebViewRegistryHelper),
                ShutdownHandle = App.Current?.CTS?.Token.WaitHandle,

                IsEdgeAlertVisible = () => { return EdgeAlertWindow.IsEdgeWindowVisible; },
                ShowEdgeAlert = () =>
                {
                    // The ?. chain keeps the callback from throwing if it runs while the module,
                    // its watcher or its current data is missing.
                    EdgeAlertWindow.Instance.ShowEdgeAlertWindow(
                        module?.AutomationWatcher?.CurrentQuickSearchData,
                        module?.WindowPlacementService);
                },

                HideEdgeAlert = () => { EdgeAlertWindow.HideEdgeWindow(); },
            };

            // A module that already exists is reused, but it still receives the new options'
            // values only if it was created now; later calls keep the first module.
            _quickSearchModule = _quickSearchModule ?? new QuickSearchModule(quickSearchModuleOptions);
            module = _quickSearchModule;
            // Initialize is handed the freshly built availability helper, which is the same object
            // the bridge routes read through _qsAvailabilityHelper.
            _quickSearchModule.Initialize(_qsAvailabilityHelper);
            _quickSearchUiService = _quickSearchModule.UiService;
        }

        /// <summary>
        /// Called only from OnClosing, which wraps it in a try that discards any exception.
        /// </summary>
        private void RemoveQuickSearch()
        {
            _quickSearchModule?.Shutdown();
        }

        /// <summary>
        /// Assigned at the end of the constructor, so it stays null while the constructor's own
        /// calls run.
        /// </summary>
        public static MainWindow Instance;
        public ScalingService ScalingServiceInstance;
        /// <summary>
        /// Re-entrancy guard for ProcessDeepLinksAsync; set while its loop is running and cleared
        /// in its finally block.
        /// </summary>
        private bool _processingDeepLinks;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// When true, OnClosing skips the confirmation dialog; Exit sets it from its argument and
        /// OnClosing sets it once the user has confirmed.
        /// </summary>
        private bool exitConfirmed = false;
        /// <summary>
        /// Remembered by SetWindowSizeDouble so SetSettingsSize can return to double width, not
        /// single width, when the wide settings view closes.
        /// </summary>
        private bool _isDoubleSize;

        private IHotkeyService _hotkeyService;

        /// <summary>
        /// Starts as App.Current.RunMinimized; the first Activated consumes it to hide the window,
        /// and deep-link delivery clears it so a link-driven activation is not hidden.
        /// </summary>
        private bool _needHide = false;
        /// <summary>
        /// True when the window's right edge sat exactly on the working area's right edge just
        /// before a widening, so FixOutsideWindowPosition re-docks it right.
        /// </summary>
        private bool isWindowDockedRight = false;
        /// <summary>
        /// Base width in device-independent pixels, before doubling and scaling; set once by
        /// SetWindowSizeAndPosition.
        /// </summary>
        private double windowWidth;
        /// <summary>
        /// Left position from before a widening moved the window; restored and cleared on
        /// narrowing, and cleared by a title-bar drag so a manual move is not undone.
        /// </summary>
        private double? oldLeft;
        private WindowsMessageListenerService _wmListener;

        /// <summary>
        /// Quick-search hotkey handler: hides any visible quick-search window and icon on the
        /// dispatcher, marks the current selection source as Generic, then hands the press to the
        /// module's helper.
        /// </summary>
        private void OnHotKeyPressed(VelderixHotkeys hotKey)
        {
            try
            {
                // Exceptions from the hide calls are swallowed so the source reset and the helper
                // call below still run.
                this.Dispatcher.Invoke(() =>
                {
                    if (_quickSearchUiService?.IsWindowVisible ?? false)
                    {
                        _quickSearchUiService.HideWindow();
                    }

                    if (_quickSearchUiService?.IsIconVisible ?? false)
                    {
                        _quickSearchUiService.HideIcon();
                    }
                });
            }
            catch
            {
                //
            }

            // Resets the source so the data for this press is not attributed to an earlier icon
            // click.
            if (_quickSearchModule?.AutomationWatcher != null)
            {
                _quickSearchModule.AutomationWatcher.CurrentQuickSearchData.QSSource = QSSources.Generic;
            }

            _quickSearchModule?.Helper?.HotKeyPressed(Dispatcher);
        }

        private QSAvailabilityHelper QSAvailabilityHelperInstance
        {
            get
            {
                return _quickSearchModule.QSAvailabilityHelper;
            }
        }

        /// <summary>
        /// Bound in MainWindow_Loaded to the MainHotKey entry; it hides only a visible quick-search
        /// window and leaves the icon alone.
        /// </summary>
        private void OnEscKeyPressed(VelderixHotkeys hotKey)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (_quickSearchUiService?.IsWindowVisible ?? false) _quickSearchUiService.HideWindow();
                });
            }
            catch
            {
                //
            }
        }

        /// <summary>
        /// One-shot flag: refreshWebView hides and shows the web view at most once for this window.
        /// </summary>
        bool _webViewRefreshed = false;
        /// <summary>
        /// Rebuilt by InitializeBrowser; nearly every App* method publishes its event through it
        /// and only logs when that fails.
        /// </summary>
        WebViewHost _webViewHost;
        /// <summary>
        /// Set by Inject on DOM content loaded, cleared when a navigation starts and is not
        /// cancelled or when the browser process fails; ProcessDeepLinksAsync delivers nothing
        /// while it is false.
        /// </summary>
        public bool WebViewScriptsInjected { get; set; }
        /// <summary>
        /// When non-empty, GetQsStorageItem includes it in the storage payload sent to the page.
        /// </summary>
        public string LastQsMode { get; set; }

        /// <summary>
        /// Returns false when no selection context is stored; otherwise the helper prepares the
        /// text and the module's selection source performs the replacement, with false also when
        /// the module or its source is missing.
        /// </summary>
        private bool TextSelectionReplace(string text)
        {
            if (_qsHelper != null) text = _qsHelper.PrepareTextToReplace(text);
            else return false;
            return _quickSearchModule?.SelectionSource?.ReplaceTextSelection(_qsHelper, text) ?? false;
        }

        /// <summary>
        /// Stores qsHelper so a later replace request from the page targets that selection, then
        /// publishes navigation.showMoreRequested.
        /// </summary>
        public async Task QSShowMore(string tab, string text, string sentence = "", bool canInsert = false, string lang = "", string target = "", QSSources qsSource = QSSources.Icon, string qsRephrase = "", QuickSearchData qsHelper = null)
        {
            _qsHelper = qsHelper;

            try
            {
                // Null strings become empty. isFromIcon is true only for QSSources.Icon;
                // qsRephrase is true only for "true" in any case, so "TRUE" gives true and "yes"
                // gives false; isFromQuillIcon stays null unless the configured default action is
                // the chat action and a helper was passed.
                await _webViewHost.PublishNativeEventAsync(
                    "navigation.showMoreRequested",
                    new ShowMoreRequestedPayload
                    {
                        tab = tab,
                        text = text,
                        sentence = sentence ?? string.Empty,
                        replace = canInsert,
                        lang = lang ?? string.Empty,
                        target = target ?? string.Empty,
                        isFromIcon = qsSource == QSSources.Icon,
                        qsRephrase = string.Equals(qsRephrase, "true", StringComparison.OrdinalIgnoreCase),
                        isFromQuillIcon = AppConfig.DefaultQuickSearchAction == QuickSearchAction.VelderixChat && qsHelper != null ? (bool?)(qsHelper.QSMode == QSModes.QuillIcon) : null,
                    });
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller's task still completes normally.
                await OnException(ex);
            }
        }

        /// <summary>
        /// Tells the page that quick search cannot run, through an event with an empty payload.
        /// </summary>
        public async Task QuickSearchNotAvailable()
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync(
                    "quickSearch.unavailable",
                    new EmptyPayload());
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        /// <summary>
        /// Looks the logger up on every access instead of caching it.
        /// </summary>
        private static ILogger Logger
        {
            get
            {
                return LogManager.GetCurrentClassLogger();
            }
        }
        /// <summary>
        /// Auto-reset event set by Inject; the background OnStart waits on it once, so only the
        /// first injection releases that wait.
        /// </summary>
        AutoResetEvent contentReadyEvent = new AutoResetEvent(false);
        /// <summary>
        /// Becomes true after the first injection; Activated and refreshWebView do nothing
        /// page-related before then.
        /// </summary>
        private bool contentReady { get; set; } = false;

        /// <summary>
        /// Language code placed in the sign-in URLs and tutorial file names; "en" until
        /// SetUILanguage changes it.
        /// </summary>
        private string uiLanguage { get; set; } = "en";

        /// <summary>
        /// Sets the window up in order: theme color, minimized flag, XAML, tray icon, size and
        /// position, broadcast listener and event handlers, then the browser and two background
        /// tasks.
        /// </summary>
        public MainWindow()
        {
            // Chosen before InitializeComponent; InitializeBrowser later reads the same value as
            // the web view's default background.
            BackgroundColor = RegistryHelper.isDarkTheme() ? AppConfig.DarkBackgroundColor : AppConfig.LightBackgroundColor;
            _needHide = App.Current.RunMinimized;
            InitializeComponent();
            InitNotifyIcon();
            // Also computes windowWidth, which MainWindow_Loaded later hands to
            // ScalingService.Init.
            SetWindowSizeAndPosition();
            ListenBroadCastMessages();

            App.Current.AuthReceived += AuthReceived;
            App.WOWSearch += App_WOWSearch;
            App.PropertiesClick += (s, e) =>
            {
                // AppParameters runs through the dispatcher and publishes settings.openRequested
                // to the page.
                this.Dispatcher.InvokeAsync(AppParameters);
            };

            Loaded += MainWindow_Loaded;

            Closed += (s, e) =>
            {
                // Saves the final position for SetWindowSizeAndPosition to restore on the next
                // start.
                StoreWindowPosition(Left, Top);
            };

            // The first activation of a minimized start hides the window. Once content is ready,
            // each activation refreshes and reactivates the page and quick search, and forwards
            // any stored auth token once.
            Activated += (s, e) =>
            {
                if (_needHide)
                {
                    _needHide = false;
                    if (App.Current.RunMinimized)
                    {
                        Hide();
                    }
                }

                if (contentReady)
                {
                    // The async lambda is an Action, so Invoke returns at its first await and the
                    // remaining steps continue later on the dispatcher.
                    this.Dispatcher.Invoke(async () =>
                    {
                        _webViewHost?.InvalidateVisual();
                        refreshWebView();
                        await AppActivate(false);
                        _quickSearchModule?.AutomationWatcher?.ReactivateQuickSearch();

                    });

                    if (!string.IsNullOrEmpty(App.Current?.AuthToken))
                    {
                        // The token is read when AppAuth is called, before its first await, so
                        // clearing it below does not change that call.
                        this.Dispatcher.Invoke(async () =>
                        {
                            await AppAuth(App.Current.AuthToken, App.Current.AuthEventLocation);
                        });

                        App.Current.AuthToken = null;
                    }

                    // Undoes the ShowInTaskbar = false that MainWindow_Loaded sets for a minimized
                    // start.
                    ShowInTaskbar = true;
                }
            };

            titleBar.MouseDown += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                    // A manual drag forgets the pre-widening position, so narrowing keeps where
                    // the user put the window.
                    oldLeft = null;
                }
            };

            // InitializeBrowser is async void; the constructor continues once it reaches its first
            // await.
            InitializeBrowser();

            // OnStart blocks its pool thread until the page signals it is ready.
            Task.Factory.StartNew(async () => { await OnStart(); });

            // Another process can ask this one to exit by setting a named manual-reset event; the
            // task waits for that event or app cancellation and exits without confirmation only
            // when the event fired.
            Task.Factory.StartNew(() =>
            {
                var cancellationToken = App.Current.CTS.Token;
                EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.ManualReset, "VelderixExit");
                WaitHandle.WaitAny(new WaitHandle[] { handle, cancellationToken.WaitHandle });
                // When cancellation woke the wait, the app is already shutting down and nothing
                // more is done.
                if (!cancellationToken.IsCancellationRequested)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        
                        Exit(exitConfirmed: true);
                    });
                }
            });

            Instance = this;
            // Resume re-arms quick search; display changes may move the window back on-screen.
            Win32.SystemEvents.PowerModeChanged += OnPowerChange;
            Win32.SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
        }

        private void DisplaySettingsChanged(object sender, EventArgs e)
        {
            // if ontly multiple monitors are used do nothing
            var screens = System.Windows.Forms.Screen.AllScreens;
            if (screens.Length > 1) return;
            // check if current screen been removed
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
            if (screens.Any(x => x.DeviceName == screen.DeviceName)) return;
            // Moves the window inside the remaining screen's working area.
            FixOutsideWindowPosition();
        }

        /// <summary>
        /// Only PowerModes.Resume does anything: it logs and re-arms quick search after the machine
        /// wakes.
        /// </summary>
        private void OnPowerChange(object s, Win32.PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case Win32.PowerModes.StatusChange:
                    break;
                case Win32.PowerModes.Resume:
                    Logger.Log(LogLevel.Debug, $"OnPowerChange Resume");
                    _quickSearchModule?.AutomationWatcher?.ReactivateQuickSearch();
                    break;
                case Win32.PowerModes.Suspend:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Copies the main WebView2 profile folder to the add-in folder, only when the add-in
        /// folder does not exist yet; failures are logged at debug level and startup continues.
        /// </summary>
        private void CopyWebView2AddinFolder()
        {
            var addInPath = Path.Combine(Consts.UserAppDataFolder, Consts.WebView2AddinUserDataFolder);
            var profilePath = Path.Combine(Consts.UserAppDataFolder, Consts.WebView2UserDataFolder);
            try
            {
                if (!Directory.Exists(addInPath))
                {
                    FileUtils.CopyFilesRecursively(profilePath, addInPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Error copying profile", ex);
            }
        }

        async Task OnStart()
        {
            // Blocks this pool thread until Inject sets the event after the page's DOM content has
            // loaded.
            contentReadyEvent.WaitOne();
            contentReady = true;
            Logger.Log(LogLevel.Debug, $"Ready");
            // Runs after the page has loaded, so the profile folder being copied has already been
            // used by the main web view.
            CopyWebView2AddinFolder();
            // The console log and activation need the dispatcher because they publish through the
            // web view host.
            await this.Dispatcher.InvokeAsync(async () =>
            {
                await AppConsoleLog("ready");
                await AppActivate(false);
            });

            // Queued without awaiting; the updater check below does not wait for it.
            this.Dispatcher.InvokeAsync(() =>
            {
                _webViewHost?.InvalidateVisual();
            });

            // A non-positive interval means the updater is never started.
            if (AppConfig.CheckForUpdatesEveryMinutes > 0)
            {
                await Services.Updater.Instance.Start();
            }
        }

        /// <summary>
        /// Blocks on the storage read; SetWindowSizeAndPosition treats the default (0, 0) pair as
        /// no saved position.
        /// </summary>
        private (double X, double Y) GetLastWindowPosition()
        {
            return App.LocalStorage.GetAsync<(double X, double Y)>("WindowPosition").ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private void StoreWindowPosition(double left, double top)
        {
            var data = (left, top);
            // The write is not awaited; ConfigureAwait only wraps the task, so the window closes
            // without waiting for storage.
            App.LocalStorage.SetAsync("WindowPosition", data).ConfigureAwait(false);
        }

        /// <summary>
        /// Doubles or restores the window width. With windowWidth 480 and scaling 1.25, doubling
        /// gives 480 × 2 × 1.25 = 1200 and restoring gives 600. Widening keeps the window on screen
        /// and remembers the old Left; narrowing puts it back.
        /// </summary>
        private void SetWindowSizeDouble(bool x2)
        {
            _isDoubleSize = x2;
            // Docking is measured before the width changes: the right edge must equal the working
            // area's right edge exactly.
            isWindowDockedRight = x2 && GetScreenRatio().Screen.WorkingArea.Right == Left + Width;
            var newWidth = (x2 ? windowWidth * 2 : windowWidth) * DesktopApp.Services.ScalingService.Instance.CurrentScaling;
            // Returns early when nothing changes, so a repeated call does not overwrite oldLeft
            // with an already-moved position.
            if (Width == newWidth) return;
            Width = newWidth;
            if (x2)
            {
                // Left is captured before FixOutsideWindowPosition moves it, and stored after, so
                // the move itself is not what gets remembered.
                var oldL = Left;
                FixOutsideWindowPosition(dockedRight: isWindowDockedRight);
                oldLeft = oldL;
            }
            else
            {
                // Only a position remembered from a widening is restored; after a manual drag
                // oldLeft is null and Left stays put.
                if (oldLeft != null)
                {
                    Left = oldLeft.Value;
                    oldLeft = null;
                }
            }
        }

        /// <summary>
        /// Same pattern as SetWindowSizeDouble for the settings view: wide is a fixed 960 times
        /// scaling, so 1440 at 1.5; narrow returns to the double or single width according to
        /// _isDoubleSize.
        /// </summary>
        private void SetSettingsSize(bool isWide)
        {
            isWindowDockedRight = isWide && GetScreenRatio().Screen.WorkingArea.Right == Left + Width;
            var newWidth = (isWide ? 960 : (_isDoubleSize ? windowWidth * 2 : windowWidth)) * DesktopApp.Services.ScalingService.Instance.CurrentScaling;
            if (Width == newWidth) return;
            Width = newWidth;
            if (isWide)
            {
                var oldL = Left;
                FixOutsideWindowPosition(dockedRight: isWindowDockedRight);
                oldLeft = oldL;
            }
            else
            {
                if (oldLeft != null)
                {
                    Left = oldLeft.Value;
                    oldLeft = null;
                }
            }
        }

        /// <summary>
        /// Width is a third of the work area, clamped to 480–540: 1920 gives 640 then 540, 1536
        /// gives 512, 1280 gives about 427 then 480. Height is fixed at 680, and the default
        /// position is the work area's bottom-right corner.
        /// </summary>
        private void SetWindowSizeAndPosition()
        {
            var workArea = SystemParameters.WorkArea;
            // WPF's units are device-independent pixels, which are 1/96th of an inch.
            var screenHeight = workArea.Height;
            var screenWidth = workArea.Width;
            var newWindowWidth = (screenWidth / 3);
            newWindowWidth = newWindowWidth < 480 ? 480 : newWindowWidth;
            // windowWidth keeps this unscaled base width for later doubling and scaling.
            windowWidth = Width = newWindowWidth < 540 ? newWindowWidth : 540;
            Height = 680;
            MinHeight = 680;

            var restoreTop = screenHeight - Height;
            var restoreLeft = screenWidth - Width;

            var (x, y) = GetLastWindowPosition();
            // A stored (0, 0) cannot be told apart from nothing stored, so it also falls back to
            // the bottom-right corner.
            if ((x, y).Equals(default((double, double))))
            {
                Left = restoreLeft;
                Top = restoreTop;
            }
            else
            {
                Left = x;
                Top = y;
            }
        }

        /// <summary>
        /// Returns the screen that holds most of the window, from its native handle, together with
        /// the window's DPI scale.
        /// </summary>
        private (System.Windows.Forms.Screen Screen, double DpiScale) GetScreenRatio()
        {
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);

            var dpi = VisualTreeHelper.GetDpi(this);
            var screenRatio = Math.Max(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);
            // The returned ratio is the window's horizontal DPI scale, for example 1.5 at 144 DPI.
            screenRatio = dpi.DpiScaleX;
            return (screen, screenRatio);
        }

        /// <summary>
        /// Converts the screen's pixel working area to device-independent units by dividing by the
        /// ratio, then snaps an off-screen window back. With a right edge of 2880 px at ratio 1.5
        /// the bound is 1920, so a 540-wide window gets Left 1380.
        /// </summary>
        private void FixOutsideWindowPosition(bool? dockedRight = null)
        {
            var (screen, screenRatio) = GetScreenRatio();
            var rectangle = screen.WorkingArea;
            // Left is also reset whenever dockedRight is true, which keeps a right-docked window
            // docked after it widens.
            if (Left < (rectangle.Left / screenRatio) || Left + this.Width > (rectangle.Right / screenRatio) || dockedRight == true)
                Left = rectangle.Right / screenRatio - this.Width;
            // The bottom check keeps a 20-unit margin: a window whose bottom comes within 20 of
            // the working area's bottom is moved so its bottom sits exactly on it.
            if (Top < (rectangle.Top / screenRatio) || Top + this.Height > (rectangle.Bottom / screenRatio - 20))
                Top = rectangle.Bottom / screenRatio - this.Height;
        }

        /// <summary>
        /// Called from the constructor and on every language change; the tray icon itself is
        /// created only once, while its image and menu are rebuilt with the current localized
        /// strings.
        /// </summary>
        private void InitNotifyIcon()
        {
            var menuOpen = new System.Windows.Forms.MenuItem(LocalizationStrings.TrayMenu_Open, OpenApp);
            // This uses the Exit(object, EventArgs) overload, which asks for confirmation before
            // closing.
            var menuExit = new System.Windows.Forms.MenuItem(LocalizationStrings.TrayMenu_Exit, Exit);
            menuOpen.DefaultItem = true;
            if (notifyIcon == null)
            {
                notifyIcon = new System.Windows.Forms.NotifyIcon();
                notifyIcon.Click += OpenApp;
                notifyIcon.Visible = true;
            }
            // A missing embedded icon throws, which stops the constructor.
            var iconInfo = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Application.ico", UriKind.Absolute))
                ?? throw new InvalidOperationException("Embedded application icon was not found.");
            // The icon and menu being replaced are released once the new ones are in place.
            var oldIcon = notifyIcon.Icon;
            var oldMenu = notifyIcon.ContextMenu;
            using (var sourceIcon = new Icon(iconInfo.Stream))
            {
                // The clone outlives the using block, which disposes the icon built from the
                // stream.
                notifyIcon.Icon = (Icon)sourceIcon.Clone();
            }
            notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new System.Windows.Forms.MenuItem[] { menuOpen, menuExit });
            oldIcon?.Dispose();
            oldMenu?.Dispose();
            notifyIcon.Text = LocalizationStrings.AppTitle;
        }

        /// <summary>
        /// Listens for a registered broadcast window message. Messages whose sender id is this
        /// instance's own are ignored, so this app's own WMSender broadcasts do not loop back; a
        /// sender id of 0 is always handled.
        /// </summary>
        private void ListenBroadCastMessages()
        {
            var name = MessageConsts.GlobalMessageName;
            _wmListener = new WindowsMessageListenerService();
            _wmListener.RegisterMessage(name);

            _wmListener.Message += (s, e) =>
            {
                if (e.Name == name)
                {
                    if (e.SenderId == 0 || e.SenderId != App.Current.WMSenderId)
                    {
                        switch (e.MessageId)
                        {
                            // Another instance signed out: the stored token is dropped so it is
                            // not forwarded on the next activation.
                            case (int)Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.SIGN_OUT:
                                App.Current.AuthToken = null;
                                break;
                            case (int)Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.DISABLE_QUICK_SEARCH:
                                // Another instance asked to disable quick search: the watcher
                                // skips its current selection change.
                                _quickSearchModule?.AutomationWatcher?.SkipSelectionChange();
                                break;
                        }
                    }
                }
            };

        }

        /// <summary>
        /// Hides and then shows the web view once, two seconds after the first activation with
        /// ready content; any exception is discarded.
        /// </summary>
        private void refreshWebView()
        {
            try
            {
                if (!IsActive) return;
                if (!contentReady) return;
                if (_webViewRefreshed) return;
                // The flag is set before the delay, so activations during the delay do not
                // schedule a second toggle.
                _webViewRefreshed = true;

                // The continuation runs on a pool thread, hence the dispatcher call for the
                // visibility changes.
                Task.Delay(new TimeSpan(0, 0, 2)).ContinueWith((o) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        _webViewHost?.SetVisibility(false);
                        _webViewHost?.SetVisibility(true);
                    });
                });
            }
            catch (Exception) { }
        }

        private async void OpenApp(object sender, EventArgs e)
        {
            // Right clicks on the tray icon are ignored so they open the context menu without
            // raising the window.
            if (e is MouseEventArgs mouseEvent && mouseEvent.Button == System.Windows.Forms.MouseButtons.Right) return;
            try
            {
                App.Current.BringToFront();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Tray Exit menu item; goes through the confirmation dialog.
        /// </summary>
        private async void Exit(object sender, System.EventArgs e)
        {
            ExitWithConfirm();
        }

        /// <summary>
        /// Marshals the received refresh token to the dispatcher and forwards it to the page as
        /// auth.completed.
        /// </summary>
        private void AuthReceived(object sender, AuthReceivedArgs e)
        {
            this.Dispatcher.Invoke(async () =>
            {
                await AppAuth(e.RefreshToken, e.EventLocation);
            });
        }

        /// <summary>
        /// Brings the app to the front and sends the word to the page as a read-only translation,
        /// so no replacement is offered.
        /// </summary>
        private async void App_WOWSearch(object sender, WOWArgs e)
        {
            await this.Dispatcher.Invoke(async () =>
            {
                App.Current.BringToFront();
                await TranslateText(e.Word, "", null, true, e.Lang, isFromWoW: true, needSyncQSMode: false);
            });
        }

        /// <summary>
        /// Wires the hotkey manager and handlers, applies a minimized start, builds quick search,
        /// reapplies the saved UI language, initializes scaling and tries to deliver deep links.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _hotkeyService = _hotkeyService ?? new HotkeyService(delay: 2000,
                           hotkeyDefinitions: QuickSearchHotkeyDefinition.QSHotkeys);

            // The cast needs the concrete HotkeyService, which is what both creation points
            // construct.
            App.Current.HotKeyManager = new HotKeyManager(this, hotkeyService: (HotkeyService)_hotkeyService);
            _hotkeyService.SetHandler(VelderixHotkeys.MainHotKey, OnEscKeyPressed);
            _hotkeyService.SetHandler(VelderixHotkeys.QuickSearchHotKey, OnHotKeyPressed);

            if (App.Current.RunMinimized)
            {
                WindowState = WindowState.Minimized;
                // Activated sets ShowInTaskbar back to true once content is ready.
                ShowInTaskbar = false;
            }

            // Runs after the hotkey handlers are set, so the module receives a service that is
            // already wired.
            CreateQuickSearch(App.LocalStorage);
            // The UI language the page last applied, until it applies one again.
            var savedLanguage = App.LocalStorage.GetAsync<string>("UILanguage").GetAwaiter().GetResult();
            // Runs after CreateQuickSearch so the quick-search window's strings are updated too.
            if (!string.IsNullOrEmpty(savedLanguage)) SetUILanguage(savedLanguage);
            ScalingService.Init(windowWidth);

            // Returns at once while scripts are not injected; Inject calls it again after
            // injection, so links queued at startup are not lost.
            _ = ProcessDeepLinksAsync();
        }

        /// <summary>
        /// Replacement is offered only when the text is editable and a selection context is passed;
        /// App_WOWSearch passes readOnly true with no context, so replace is false.
        /// </summary>
        public async Task TranslateText(string text, string paragraph, int? pos, bool readOnly, string lang = null, QuickSearchData qsHelper = null, bool isFromWoW = false, bool needSyncQSMode = false)
        {
            _qsHelper = qsHelper;
            var canReplace = !readOnly && qsHelper != null;

            // When requested, the last quick-search mode is sent to the page before the
            // translation request.
            if (needSyncQSMode)
            {
                await GetQsStorageItem();
            }

            await AppTranslate(text, paragraph, canReplace, lang, isFromIcon: false, isFromWow: isFromWoW);
        }

        /// <summary>
        /// Registers the quick-search hotkey string on the dispatcher thread.
        /// </summary>
        public async Task RegisterHotKey(string key)
        {
            await this.Dispatcher.InvokeAsync(() =>
            {
                _hotkeyService.Register(VelderixHotkeys.QuickSearchHotKey, key);
            });
        }

        /// <summary>
        /// Upper-cases the input before comparing, so "#1e1e1e" matches a configured "#1E1E1E"; a
        /// null color throws.
        /// </summary>
        public bool isDarkMode(string backgroundColor)
        {
            return backgroundColor.ToUpper() == AppConfig.DarkBackgroundColor;
        }

        public string BackgroundColor
        {
            get { return (string)GetValue(BackgroundColorProperty); }
            set
            {
                // Foreground is chosen from the new background, so the two properties always match
                // after this setter.
                SetValue(BackgroundColorProperty, value);
                if (isDarkMode(value))
                {
                    SetValue(ForegroundColorProperty, AppConfig.DarkForegroundColor);
                }
                else
                {
                    SetValue(ForegroundColorProperty, AppConfig.LightForegroundColor);
                }
            }
        }

        public bool UseDarkTheme { get { return isDarkMode(BackgroundColor); } }

        /// <summary>
        /// Derived from BackgroundColor each time rather than read from ForegroundColorProperty.
        /// </summary>
        public string ForegroundColor
        {
            get
            {
                if (isDarkMode(BackgroundColor)) return AppConfig.DarkForegroundColor;
                else return AppConfig.LightForegroundColor;
            }
        }

        /// <summary>
        /// Returns IntPtr.Zero until the window's native window exists.
        /// </summary>
        public IntPtr Handle
        {
            get { return new WindowInteropHelper(this).Handle; }
        }

        private WebViewRegistryHelper _webViewRegistryHelper { get { return App.WebViewRegistryHelper; } }

        /// <summary>
        /// Disposes any previous host and builds a new WebView2 host with its event hooks. A
        /// missing runtime halts the app with a message; any other initialization failure shows an
        /// error and ends the process with code 1.
        /// </summary>
        private async void InitializeBrowser()
        {
            WebViewScriptsInjected = false;
            _webViewHost?.Dispose();

            // A null executable folder uses the installed runtime; otherwise the runtime bundled
            // next to the executable is used.
            var browserExecutableFolder = _webViewRegistryHelper.IsWebView2Installed() ? null : Path.Combine(
                Consts.AppExeFolder, Consts.WebView2InstallFolder);
            var userDataFolder = Path.Combine(Consts.UserAppDataFolder, Consts.WebView2UserDataFolder);

            // With OpenDevTools set, AreDevToolsEnabled is null (left at its default) and the
            // tools window opens; otherwise dev tools are turned off.
            _webViewHost = new WebViewHost(new WebViewHostOptions
            {
                BrowserExecutableFolder = browserExecutableFolder,
                UserDataFolder = userDataFolder,
                Source = GetWebViewSource(AppConfig.RunAppPath),
                AreDevToolsEnabled = AppConfig.OpenDevTools ? (bool?)null : false,
                OpenDevToolsWindow = AppConfig.OpenDevTools,
                DefaultBackgroundColor = ColorTranslator.FromHtml(BackgroundColor),
                DisableDefaultContextMenus = true,
                AreBrowserAcceleratorKeysEnabled = false,
                InjectDefaultHostScripts = false,
                GridRow = 1,
                ConfigureNativeBridge = ConfigureNativeBridge,
                OnNavigationStarting = args =>
                {
                    // A cancelled navigation keeps the current page and its scripts, so the flag
                    // is left as it is.
                    if (!args.Cancel) WebViewScriptsInjected = false;
                },
                OnDomContentLoadedAsync = Inject,
                OnProcessFailedAsync = args =>
                {
                    // After a process failure the page must inject again before deep links are
                    // delivered.
                    WebViewScriptsInjected = false;
                    Logger.Info("WebView Process down => restarting WebView");
                    return Task.CompletedTask;
                },
            });

            try
            {
                await _webViewHost.InitializeAsync(parentContainer);
            }
            catch (WebViewHostInitializationException ex)
            {
                if (ex.InnerException != null) Logger.Error(ex.InnerException);

                // Halt shows a modal message and exits without further confirmation.
                if (ex.FailureReason == WebViewHostFailureReason.RuntimeNotFound)
                {
                    Logger.Error(ex);
                    Halt("It seems that Microsoft WebView 2 component was uninstalled from your system. Please reinstall Scribely.");
                    return;
                }

                Logger.Error("WebView2 v:" + (ex.RuntimeVersionInfo ?? string.Empty) + "; " + (ex.FrameworkDescription ?? string.Empty));
                Logger.Error("CoreWebView2 not initialized");
                // The message box blocks until dismissed, then Environment.Exit ends the process
                // without running the normal close sequence.
                MessageBox.Show("Internal Error in Microsoft WebView. Please reinstall Scribely.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Blank paths give null. Paths starting with "http" (including "https") become absolute
        /// URIs; others are joined to the executable folder with exactly one separator, after
        /// trimming slashes on both sides. Invalid paths are logged and give null.
        /// </summary>
        private Uri GetWebViewSource(string runAppPath)
        {
            if (string.IsNullOrWhiteSpace(runAppPath)) return null;
            try
            {
                return runAppPath.StartsWith("http") ? new Uri(runAppPath) : new Uri(Consts.AppExeFolder.TrimEnd('\\', '/') + "/" + runAppPath.TrimStart('\\', '/'));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Shows a modal message, then closes with exitConfirmed so no second dialog appears.
        /// </summary>
        private void Halt(string message)
        {
            MessageWindow window = new MessageWindow(message, false);
            window.ShowDialog();
            Exit(exitConfirmed: true);
        }

        /// <summary>
        /// Runs on each DOM content load: logs to the page console, releases OnStart through the
        /// event, focuses the web view, marks scripts injected and only then delivers pending deep
        /// links, which require that flag.
        /// </summary>
        private async Task Inject()
        {
            await AppConsoleLog("injected");
            contentReadyEvent.Set();
            Logger.Log(LogLevel.Debug, $"JS Injected");
            this.UpdateLayout();
            _webViewHost.Focus();
            WebViewScriptsInjected = true;
            await ProcessDeepLinksAsync();
        }
        /// <summary>
        /// JSON shape read with ToObject; field names match the keys the page sends.
        /// </summary>
        private class ApiToggleWindowSizeArgs
        {
            public bool? visible;
            public bool state;
        }
        /// <summary>
        /// Calls the page function named by onErrorMethod with the exception message; with no name
        /// nothing is sent, and a failure of that call is only logged.
        /// </summary>
        private async Task OnApiException(Exception ex, string onErrorMethod = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(onErrorMethod))
                {
                    await _webViewHost.InvokeScriptAsync(onErrorMethod, ex.Message);
                }
            }
            catch (Exception ex2)
            {
                Logger.Log(LogLevel.Error, "OnError:" + onErrorMethod, ex2);
            }
        }

        /// <summary>
        /// Deserializes the page's arguments and applies the double-width state.
        /// </summary>
        private async Task ApiToggleWindowSize(JObject data, string onError)
        {
            try
            {
                var param = data.ToObject<ApiToggleWindowSizeArgs>();
                ApplySizeWindowButtonState(param.state, param.visible);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Unregisters the add-in only when the name matches an entry in Consts.OfficeApps; an
        /// unknown name still runs the success callback.
        /// </summary>
        private async void ApiUnregisterAddin(string officeAppName, string onSuccess, string onError)
        {
            try
            {
                foreach (var appName in Consts.OfficeApps)
                {
                    if (officeAppName == appName) OfficeRegistry.UnregisterOffice(appName);
                }

                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await _webViewHost.InvokeScriptAsync(onSuccess);
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        private string GetVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Reports the system theme from the registry, not the window's current color, as "dark" or
        /// "light".
        /// </summary>
        private async void ApiGetTheme(string onSuccess, string onError)
        {
            try
            {
                var isDarkMode = RegistryHelper.isDarkTheme();

                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await _webViewHost.InvokeScriptAsync(onSuccess, isDarkMode ? "dark" : "light");
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Stores the language, applies it app-wide, then rebuilds the tray menu, tooltips and
        /// quick-search strings so all of them pick up the new culture.
        /// </summary>
        private void SetUILanguage(string lang)
        {
            uiLanguage = lang;
            App.Current.SetUILang(lang);
            InitNotifyIcon();
            UpdateLocalizedStrings();
            _quickSearchModule?.Window?.UpdateLocalizedStrings();
        }

        private void UpdateLocalizedStrings()
        {
            buttonMinimize.ToolTip = LocalizationStrings.TooltipButtonMinimize;
            buttonClose.ToolTip = LocalizationStrings.TooltipButtonClose;
        }

        private async Task ApiCheckUpdates(string onError)
        {
            try
            {
                await Updater.Instance.CheckUpdates();
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        private class ApiRegisterArgs
        {
            public enum LoginTypes
            {
                na = 0, Mail = 1, Login = 1, FaceBook = 2, Google = 3, Register = 4, Apple = 5
            }
            /// <summary>
            /// Deserialized from the page's JSON; na is rejected by ApiRegister.
            /// </summary>
            public LoginTypes loginType;
            public int? eventLocation;
        }

        /// <summary>
        /// Builds a sign-in URL from the template for the login type and opens it in the browser;
        /// errors go to the page's onError callback.
        /// </summary>
        public async Task ApiRegister(JObject data, string onError)
        {
            try
            {
                var param = data.ToObject<ApiRegisterArgs>();
                if (param.loginType == ApiRegisterArgs.LoginTypes.na) throw new ArgumentException("loginType " + param.loginType.ToString());

                string url = "";
                var version = GetVersion();

                // The event location is base64url-encoded after "loc=", prefixed with "&state=",
                // and the whole string is URI-escaped; a null location gives just "loc=".
                var state = Uri.EscapeDataString("&state=" + ("loc=" + param.eventLocation).ToBase64UrlString());
                // Each template receives language, event location, version and state as arguments
                // 0–3.
                switch (param.loginType)
                {
                    case ApiRegisterArgs.LoginTypes.Mail:
                        url = string.Format(Consts.AuthLoginUrlTemplate, uiLanguage, param.eventLocation, version, state);
                        break;
                    case ApiRegisterArgs.LoginTypes.Register:
                        url = string.Format(Consts.AuthRegisterUrlTemplate, uiLanguage, param.eventLocation, version, state);
                        break;
                    case ApiRegisterArgs.LoginTypes.FaceBook:
                        url = string.Format(Consts.AuthFaceBookUrlTemplate, uiLanguage, param.eventLocation, version, state);
                        break;
                    case ApiRegisterArgs.LoginTypes.Google:
                        url = string.Format(Consts.AuthGoogleUrlTemplate, uiLanguage, param.eventLocation, version, state);
                        break;
                    case ApiRegisterArgs.LoginTypes.Apple:
                        url = string.Format(Consts.AuthAppleUrlTemplate, uiLanguage, param.eventLocation, version, state);
                        break;
                }
                await UriHelper.OpenWebUrl(url);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Clears the in-memory and stored token, then broadcasts SIGN_OUT to other instances; this
        /// instance's own listener ignores it because of the sender id.
        /// </summary>
        private async Task ApiNotifyLogout(string onError)
        {
            try
            {
                App.Current.AuthToken = null;
                await App.LocalStorage.SetAsync("Token", "");// clearing access token so token refresh will not be triggered by quick search
                // Other instances react by clearing their stored AuthToken.
                WMSender.SendMessage(App.Current.WMSenderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.SIGN_OUT);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Does nothing unless a UI language is given; then it updates the auth server's data,
        /// broadcasts SETTINGS_UPDATED and notifies the quick-search window.
        /// </summary>
        private async Task ApiNotifySettingsUpdated(string onError, string uiLanguage = "")
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(uiLanguage))
                {
                    App.Current._authServerInstance.SetData(new SettingsData(uiLanguage));
                    WMSender.SendMessage(App.Current.WMSenderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.SETTINGS_UPDATED);

                    if (_quickSearchModule?.Window != null)
                    {
                        await _quickSearchModule.Window.AppNotifySettingsUpdated();
                    }
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        private async Task ApiOpenUrl(string url, string onError)
        {
            try
            {
                await UriHelper.OpenWebUrl(url);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Blocks the caller with a modal message box; null text shows an empty box.
        /// </summary>
        private async Task ApiAlert(string text)
        {
            MessageBox.Show(text ?? "");
        }

        /// <summary>
        /// Logs only; the App* methods use it so publishing failures never reach their callers.
        /// </summary>
        private async Task OnException(Exception ex)
        {
            Logger.Error(ex);
        }

        /// <summary>
        /// Publishes app.activateRequested with the hotkey flag, then focuses the web view.
        /// </summary>
        public async Task AppActivate(bool byHotKey)
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync("app.activateRequested", new { byHotKey });
                _webViewHost.Focus();
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        /// <summary>
        /// Publishes auth.completed with the refresh token and the event location parsed by
        /// NativeBridgeContract.
        /// </summary>
        private async Task AppAuth(string refreshToken, string eventLocation)
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync(
                    "auth.completed",
                    new
                    {
                        refreshToken = refreshToken,
                        eventLocation = NativeBridgeContract.ParseEventLocation(eventLocation),
                    });
                Logger.Debug("'auth' called");
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        /// <summary>
        /// Writes the message to the page console through eval; called with the fixed strings
        /// "ready" and "injected".
        /// </summary>
        private async Task AppConsoleLog(string message)
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("eval", "console.log(\"" + message + "\")");
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        /// <summary>
        /// Asks the page for the next notification word.
        /// </summary>
        private async Task AppGetNextNotification(string word)
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync(
                    "notification.nextWordRequested",
                    new
                    {
                        word = word,
                    });
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        private async Task AppParameters()
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync("settings.openRequested", new EmptyPayload());
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        /// <summary>
        /// Delivers queued deep links to the page one by one as navigation.showMoreRequested
        /// events. It must run on the dispatcher thread and returns early while another run is
        /// active, before load, before injection, without a host or during shutdown.
        /// </summary>
        internal async Task ProcessDeepLinksAsync()
        {
            Dispatcher.VerifyAccess();
            if (
                _processingDeepLinks ||
                !IsLoaded ||
                !WebViewScriptsInjected ||
                _webViewHost == null ||
                App.Current.CTS.IsCancellationRequested)
            {
                return;
            }

            // A call arriving during an await below returns early, and links it would have handled
            // are picked up by this loop, which re-reads the queue count.
            _processingDeepLinks = true;
            try
            {
                while (App.Current.PendingDeepLinks.Count > 0 &&
                    WebViewScriptsInjected &&
                    _webViewHost != null &&
                    !App.Current.CTS.IsCancellationRequested)
                {
                    // The link is removed before delivery, so a failed delivery drops it instead
                    // of retrying.
                    var handoff = App.Current.PendingDeepLinks.Dequeue();
                    try
                    {
                        // Clearing _needHide keeps the next Activated from hiding a window that a
                        // link has just shown.
                        _needHide = false;
                        ShowInTaskbar = true;
                        App.Current.BringToFront();
                        // Deep links carry no selection, so a later replace request is refused.
                        _qsHelper = null;
                        await _webViewHost.PublishNativeEventAsync(
                            "navigation.showMoreRequested",
                            new
                            {
                                tab = handoff.tab,
                                text = handoff.text,
                                sentence = string.Empty,
                                replace = false,
                                lang = handoff.lang,
                                target = handoff.target,
                                isFromIcon = false,
                                qsRephrase = false,
                            });
                        // Injection may have been reset during the await, so focus is moved only
                        // if the page is still ready.
                        if (WebViewScriptsInjected)
                        {
                            _webViewHost.Focus();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the exception type is logged, and the loop continues with the next
                        // link.
                        Logger.Warn("Deep link delivery failed ({0}).", ex.GetType().Name);
                    }
                }
            }
            finally
            {
                // Cleared in finally so an exception or shutdown does not block later runs.
                _processingDeepLinks = false;
            }
        }

        /// <summary>
        /// Publishes content.translateRequested; null sentence and language become empty strings.
        /// </summary>
        public async Task AppTranslate(string word, string sentence = "", bool canInsert = false, string lang = "", bool isFromIcon = false, bool isFromWow = false)
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync(
                    "content.translateRequested",
                    new
                    {
                        text = word,
                        sentence = sentence ?? string.Empty,
                        replace = canInsert,
                        lang = lang ?? string.Empty,
                    });
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        public async Task GetQsStorageItem()
        {
            try
            {
                // Sent empty when no last mode is known, so the page still receives the event.
                var storage = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(LastQsMode))
                {
                    storage["Velderix_extension_last-service-used-QS"] = LastQsMode;
                }
                await _webViewHost.PublishNativeEventAsync(
                    "quickSearch.storageRequested",
                    new { storage = storage });
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        /// <summary>
        /// Publishes the same settings.openRequested event as AppParameters.
        /// </summary>
        public async Task OpenSettings()
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync("settings.openRequested", new EmptyPayload());
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        public async Task OpenFeedback()
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync("feedback.openRequested", new EmptyPayload());
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        public async Task AppNotifySettingsUpdated()
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync("settings.syncRequested", new EmptyPayload());
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        /// <summary>
        /// The page receives the number as text, so 2 becomes tab "2".
        /// </summary>
        public async Task AppSwitchMode(int nav)
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync(
                    "navigation.modeChangeRequested",
                    new
                    {
                        tab = nav.ToString(),
                    });
            }
            catch (Exception ex)
            {
                await OnException(ex);
            }
        }

        /// <summary>
        /// Anything other than a true result counts as not registered.
        /// </summary>
        private bool IsRegisteredOnStartUp()
        {
            return RegistryHelper.IsRegisteredOnStartUp(ShortcutHelper.AutoStartPath) == true;
        }

        /// <summary>
        /// Enabling registers the quoted autostart path with a -minimized argument; disabling
        /// removes the autostart entry.
        /// </summary>
        private void RegisterOnStartUp(bool on)
        {
            if (on)
                RegistryHelper.InstallMeOnStartUp($"\"{ShortcutHelper.AutoStartPath}\" -minimized");
            else
                RegistryHelper.RemoveAutoStart();
        }

        /// <summary>
        /// Starts the path as a process on a pool thread and completes when the start call returns.
        /// </summary>
        private async Task OpenFile(string path)
        {
            await Task.Factory
                    .StartNew(() =>
                    {
                        System.Diagnostics.Process.Start(path);
                    });
        }

        /// <summary>
        /// The close command only hides the window; the app keeps running in the tray.
        /// </summary>
        private void HideToTray()
        {
            Hide();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
        }

        /// <summary>
        /// Set once CompleteNativeClose has started, so a second close during the wait does not
        /// publish app.quitting again.
        /// </summary>
        private bool _nativeClosePending;
        /// <summary>
        /// Set when the page has been told about quitting; only then does OnClosing let the window
        /// close.
        /// </summary>
        private bool _nativeCloseReady;
        /// <summary>
        /// True while the exit dialog is open, so a second close request cannot open another
        /// dialog.
        /// </summary>
        private bool _exitDialogActive;

        /// <summary>
        /// Trace of a tray Exit: exitConfirmed is false, so the dialog shows; on yes, the close is
        /// cancelled, exitConfirmed set and CompleteNativeClose started. That later calls Close
        /// again, which skips the dialog, finds the close ready and disposes the host, tray icon
        /// and quick search.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // A declined dialog cancels the close and leaves everything running.
            if (!exitConfirmed && !ExitConfirm())
            {
                e.Cancel = true;
                return;
            }

            if (!_nativeCloseReady)
            {
                // Marks the exit as confirmed so the Close queued by CompleteNativeClose does not
                // ask again.
                exitConfirmed = true;
                e.Cancel = true;
                if (!_nativeClosePending)
                {
                    _nativeClosePending = true;
                    CompleteNativeClose();
                }

                return;
            }

            // Runs only on the final pass, after the page was told the app is quitting.
            _webViewHost?.Dispose();
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
            try
            {
                RemoveQuickSearch();
            }
            catch (Exception)
            {
                //
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Sends app.quitting to the page, then marks the close ready and queues Close; the finally
        /// block does this even if the publish fails.
        /// </summary>
        private async void CompleteNativeClose()
        {
            try
            {
                if (_webViewHost != null)
                {
                    await _webViewHost.PublishNativeEventAsync("app.quitting", new EmptyPayload());
                }
            }
            catch (Exception)
            {
                // Shutdown continues when the host has already stopped accepting the final event.
            }
            finally
            {
                _nativeCloseReady = true;
                // Queued with BeginInvoke because WPF does not allow Close to be called while the
                // window is already handling Closing.
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }

        /// <summary>
        /// Every command bound to this handler is always enabled.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_Close(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            HideToTray();
        }

        /// <summary>
        /// Minimizes without hiding, so the window stays on the taskbar.
        /// </summary>
        private void CommandBinding_Executed_Minimize(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Changes only the calling thread's culture; an unknown language code throws
        /// CultureNotFoundException.
        /// </summary>
        public void SetUILang(string lang)
        {
            var culture = new CultureInfo(lang);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        /// <summary>
        /// Returns false without a dialog while one is already open, so the second close request is
        /// cancelled; otherwise true only when the dialog returns true.
        /// </summary>
        public bool ExitConfirm()
        {
            if (_exitDialogActive) return false;
            var exitWindow = new MessageWindow(LocalizationStrings.ExitConfirm_Message, true);
            _exitDialogActive = true;
            var result = exitWindow.ShowDialog() == true;
            _exitDialogActive = false;
            return result;
        }

        public void ExitWithConfirm()
        {
            Exit(restart: false, exitConfirmed: false);
        }

        /// <summary>
        /// Records whether the app should restart, sets whether confirmation is skipped and calls
        /// Close; an exception from Close is logged at debug level and discarded.
        /// </summary>
        public void Exit(bool restart = false, bool exitConfirmed = true)
        {
            App.Current.ToRestart = restart;
            this.exitConfirmed = exitConfirmed;
            try
            {
                Logger.Log(LogLevel.Debug, $"Before Close");
                Close();
                Logger.Log(LogLevel.Debug, $"After Close");
            }
            catch (Exception exc)
            {
                Logger.Log(LogLevel.Debug, exc);
                //
            }
        }

        /// <summary>
        /// Only the checked state is applied; it switches between single and double width.
        /// </summary>
        private void ApplySizeWindowButtonState(bool isChecked, bool? visible = null)
        {
            SetWindowSizeDouble(isChecked);
        }

        private void CommandBinding_Executed_Size(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {

        }

        /// <summary>
        /// Pulls the window into its screen's working area, for example when the stored position
        /// belonged to a monitor that is no longer attached.
        /// </summary>
        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            FixOutsideWindowPosition();
        }

        /// <summary>
        /// Escape hides the window rather than closing it.
        /// </summary>
        private void MainWindow_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Hide();
            }
        }

        /// <summary>
        /// Maps each bridge operation to a lambda that gets the payload p and a cancellation token
        /// ct. A lambda reports failure by throwing NativeBridgeException with a code such as
        /// NATIVE_UNAVAILABLE or OPERATION_FAILED; a null result means nothing to return.
        /// </summary>
        private void ConfigureNativeBridge(NativeBridgeEndpoint bridge)
        {
            NativeBridgeRoutes.Configure(bridge, new NativeBridgeOperations
            {
                HostGetCapabilities = (p, ct) => Task.FromResult<object>(NativeCapabilities(bridge)),
                AppGetVersion = (p, ct) => Task.FromResult<object>(new { version = GetVersion() ?? string.Empty }),
                AppClearData = (p, ct) =>
                {
                    App.LocalStorage.Clear();
                    return Task.FromResult<object>(null);
                },
                AppActivate = (p, ct) =>
                {
                    App.Current.BringToFront();
                    return Task.FromResult<object>(null);
                },
                AppQuitRequested = (p, ct) =>
                {
                    // Queued so the bridge call returns at once instead of waiting for the modal
                    // exit dialog.
                    Dispatcher.BeginInvoke(new Action(ExitWithConfirm));
                    return Task.FromResult<object>(null);
                },
                BrowserOpenUrl = async (p, ct) =>
                {
                    await UriHelper.OpenWebUrl(p.url);
                    return null;
                },
                SettingsApply = async (p, ct) =>
                {
                    await NativeApplySettings(p);
                    return null;
                },
                SettingsSetWindowWidth = (p, ct) =>
                {
                    // Replies with the new width and height so the page can lay itself out for
                    // them.
                    SetSettingsSize(p.wide);
                    return Task.FromResult<object>(new { width = Width, height = Height });
                },
                WindowSetTitleColor = (p, ct) =>
                {
                    // The setter also switches the foreground color to match.
                    BackgroundColor = p.color;
                    return Task.FromResult<object>(null);
                },
                ClipboardReadText = (p, ct) =>
                {
                    // Reads the current text selection from the quick-search selection source, not
                    // the clipboard; null means that source is missing.
                    var selection = _quickSearchModule?.SelectionSource?.GetTextSelection(true);
                    if (selection == null)
                    {
                        throw new NativeBridgeException("NATIVE_UNAVAILABLE", "Selection source unavailable");
                    }

                    return Task.FromResult<object>(new { text = selection.Text ?? string.Empty });
                },
                SelectionReplaceText = (p, ct) => Task.FromResult<object>(
                    new { accepted = TextSelectionReplace(p.text) }),
                QuickSearchExclusionsList = (p, ct) =>
                {
                    RequireQuickSearch();
                    return Task.FromResult<object>(
                        new { names = _qsAvailabilityHelper.ExcludedAppsAndDomains });
                },
                QuickSearchExclusionsDelete = (p, ct) =>
                {
                    RequireQuickSearch();
                    _qsAvailabilityHelper.ExcludeUnsupportedApp(p.name);
                    return Task.FromResult<object>(null);
                },
                QuickSearchOpenAccessibilityPreferences = async (p, ct) =>
                {
                    // Windows' own accessibility settings.
                    await UriHelper.OpenWebUrl("ms-settings:easeofaccess");
                    return null;
                },
                QuickSearchReactivate = (p, ct) =>
                {
                    RequireQuickSearch();
                    // Re-arms selection watching, as after a resume from sleep.
                    _quickSearchModule.AutomationWatcher.ReactivateQuickSearch();
                    return Task.FromResult<object>(null);
                },
                AccessibilityRefreshQuickSearch = (p, ct) =>
                {
                    RequireQuickSearch();
                    // The state goes back to the page as a separate event, and the call itself
                    // returns null.
                    NativeEvent(
                        "accessibility.quickSearchStateUpdated",
                        new { enabled = _qsAvailabilityHelper.GetIsAnyEnabled() });
                    return Task.FromResult<object>(null);
                },
                QuickSearchStorageChanged = async (p, ct) =>
                {
                    // Unlike the other quick-search routes this one needs only the window, and
                    // reports PROCESS_NOT_RUNNING when it is absent.
                    var window = _quickSearchModule?.Window;
                    if (window == null)
                    {
                        throw new NativeBridgeException("PROCESS_NOT_RUNNING", "Quick Search is not running");
                    }

                    await window.NativeStorageChanged(p.storage);
                    return null;
                },
                AuthRegisterRequested = async (p, ct) =>
                {
                    await NativeRegister(p);
                    return null;
                },
                AuthLogoutRequested = async (p, ct) =>
                {
                    // Same steps as ApiNotifyLogout, with a cancellation check after the storage
                    // write so a cancelled request does not broadcast the sign-out.
                    App.Current.AuthToken = null;
                    await App.LocalStorage.SetAsync("Token", string.Empty);
                    ct.ThrowIfCancellationRequested();
                    WMSender.SendMessage(App.Current.WMSenderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.SIGN_OUT);
                    return null;
                },
                NotificationShow = (p, ct) =>
                {
                    Singleton<NotificationService>.Instance.ShowWOWToast(
                        p.title,
                        p.word,
                        p.message,
                        p.lang,
                        p.langName);
                    return Task.FromResult<object>(null);
                },
                StartupGetEnabled = (p, ct) => Task.FromResult<object>(
                    new { enabled = IsRegisteredOnStartUp() }),
                StartupSetEnabled = (p, ct) =>
                {
                    // The setting is read back after writing it; a mismatch throws
                    // OPERATION_FAILED instead of reporting a state that was not saved.
                    RegisterOnStartUp(p.enabled);
                    var enabled = IsRegisteredOnStartUp();
                    if (enabled != p.enabled)
                    {
                        throw new NativeBridgeException("OPERATION_FAILED", "Startup setting was not saved");
                    }

                    return Task.FromResult<object>(
                        new { enabled = enabled });
                },
                OfficeGetInfo = (p, ct) => Task.FromResult<object>(new
                {
                    apps = OfficeRegistry.OfficeParams.Apps
                        .Where(x => x.Value)
                        .Select(x => new
                        {
                            app = x.Key,
                            installed = OfficeRegistry.IsRegisteredOffice(x.Key),
                        }).ToArray(),
                }),
                OfficeRegisterAddin = (p, ct) =>
                {
                    // Registers the add-in for the named app and returns whether it is registered
                    // afterwards.
                    OfficeRegistry.RegisterOffice(p.app);
                    return Task.FromResult<object>(OfficeRegistry.IsRegisteredOffice(p.app));
                },
                OfficeShowTutorial = async (p, ct) =>
                {
                    // Tries the tutorial in the current UI language and falls back to English, so
                    // "de" opens Tutorial/tutorial-de.docx or else tutorial-en.docx.
                    var path = Path.Combine(Consts.AppExeFolder, string.Format("Tutorial/tutorial-{0}.docx", uiLanguage));
                    if (!File.Exists(path))
                    {
                        path = Path.Combine(Consts.AppExeFolder, string.Format("Tutorial/tutorial-{0}.docx", "en"));
                    }
                    await OpenFile(path);
                    return null;
                },
            });
        }

        /// <summary>
        /// startupReason is "system" for a minimized start and "user" otherwise; supportedCommands
        /// comes from the bridge endpoint itself.
        /// </summary>
        private HostCapabilities NativeCapabilities(NativeBridgeEndpoint bridge)
        {
            return new HostCapabilities
            {
                osVersionMajor = Environment.OSVersion.Version.Major,
                supportedCommands = bridge.SupportedCommands,
                startupReason = App.Current.RunMinimized ? "system" : "user",
                isContextApp = false,
            };
        }

        /// <summary>
        /// Guard for routes that need both the module's watcher and the availability helper; throws
        /// NATIVE_UNAVAILABLE before Loaded has built them.
        /// </summary>
        private void RequireQuickSearch()
        {
            if (_quickSearchModule?.AutomationWatcher == null || _qsAvailabilityHelper == null)
            {
                throw new NativeBridgeException("NATIVE_UNAVAILABLE", "Quick Search module unavailable");
            }
        }

        /// <summary>
        /// Publishes without awaiting, for use inside synchronous bridge handlers.
        /// </summary>
        private void NativeEvent<T>(string name, T data)
        {
            _webViewHost.PublishNativeEvent(name, data);
        }

        /// <summary>
        /// Applies settings in order: UI language (saved to storage and registry), hotkey, shortcut
        /// flag, app id, quick-search modes, auth-server data, a SETTINGS_UPDATED broadcast and a
        /// notice to the quick-search window.
        /// </summary>
        private async Task NativeApplySettings(SettingsPayload p)
        {
            RequireQuickSearch();
            if (!string.IsNullOrEmpty(p.uiLanguage))
            {
                SetUILanguage(p.uiLanguage);
                await App.LocalStorage.SetAsync("UILanguage", p.uiLanguage);
                RegistryHelper.UpdateRegistrySetting("UILanguage", p.uiLanguage);
            }

            // The hotkey is registered again on every apply, even when it has not changed.
            await RegisterHotKey(p.hotkey);
            QuickSearchData.UseQSForShortcut = p.useQSForShortcut;
            if (!string.IsNullOrEmpty(p.appId))
            {
                await App.LocalStorage.SetAsync("AppId", p.appId);
                RegistryHelper.UpdateRegistrySetting("AppId", p.appId);
            }

            // Only an explicit false disables a mode: isQuickSearchEnabled false sends "disabled",
            // while null or true passes p.quickSearch through; double-click works the same way.
            _qsAvailabilityHelper.SetQuickSearchMode(
                p.isQuickSearchEnabled == false ? "disabled" : p.quickSearch,
                p.isDoubleClickEnabled == false
                    ? "disabled"
                    : p.doubleClick);
            App.Current._authServerInstance.SetData(new SettingsData(p.uiLanguage));
            WMSender.SendMessage(App.Current.WMSenderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.SETTINGS_UPDATED);
            if (_quickSearchModule.Window != null)
            {
                await _quickSearchModule.Window.AppNotifySettingsUpdated();
            }
        }

        /// <summary>
        /// Picks the sign-in URL template for the login type, fills it the same way as ApiRegister
        /// and opens it; unknown types throw UNSUPPORTED before anything opens.
        /// </summary>
        public async Task NativeRegister(AuthPayload p)
        {
            string url;
            switch ((NativeLoginType)p.loginType)
            {
                case NativeLoginType.Login:
                    url = Consts.AuthLoginUrlTemplate;
                    break;
                case NativeLoginType.Facebook:
                    url = Consts.AuthFaceBookUrlTemplate;
                    break;
                case NativeLoginType.Google:
                    url = Consts.AuthGoogleUrlTemplate;
                    break;
                case NativeLoginType.Register:
                    url = Consts.AuthRegisterUrlTemplate;
                    break;
                case NativeLoginType.Apple:
                    url = Consts.AuthAppleUrlTemplate;
                    break;
                default:
                    throw new NativeBridgeException("UNSUPPORTED", "Login type has no native operation");
            }

            var state = Uri.EscapeDataString("&state=" + ("loc=" + p.eventLocation).ToBase64UrlString());
            await UriHelper.OpenWebUrl(string.Format(url, uiLanguage, p.eventLocation, GetVersion(), state));
        }
    }
}
