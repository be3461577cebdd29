/*
 * Hosts a no-activate WPF pop-up that shows a web page for a text selection and keeps it placed
 * near that selection. A show records the selection, builds a numbered context, positions and
 * sizes the window in device pixels, then waits for a browser attempt whose page has called
 * host.initialize before it publishes the context. Each browser attempt owns a WebViewHost, a
 * cancellation source and a ready signal, and every callback checks that its attempt is still
 * current. The showVersion counter is bumped by shows, hides and closing, so stale awaits and
 * recoveries quietly drop their work. A polling timer hides the window once the pop-up is no
 * longer the window under its own top-left area.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using QuickSearchCore;
using Shared.Common.Classes;
using Shared.Common.Enums;
using Shared.Common.Services;
using NLog;
using Timer = System.Timers.Timer;
using WebView2Host;
using WebView2Host.NativeBridge;
using NativeBridge = WebView2Host.NativeBridge;

namespace QuickSearchUI
{
    /// <summary>
    /// Interaction logic for QuickSearchWindow.xaml
    /// </summary>
    public partial class QuickSearchWindow : Window
    {
        #region Window Interop
        /// <summary>
        /// Raw Win32 imports; GetWindowLong and SetWindowLong read and write the extended style
        /// used by OnSourceInitialized, and the rest find which top-level window lies under a
        /// screen point.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern IntPtr GetTopWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(POINT Point);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        /// <summary>
        /// Root flag for GetAncestor, so a child window such as the web view's maps to its
        /// top-level window.
        /// </summary>
        const uint GA_ROOT = 2;

        const int GWL_EXSTYLE = -20;
        const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// Runs once the HWND exists, which is the first point where the extended style can be
        /// changed. Adding WS_EX_NOACTIVATE means clicking the pop-up does not activate it, so the
        /// application holding the selection stays in the foreground.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var interopHelper = new WindowInteropHelper(this);
            var windowStyle = GetWindowLong(interopHelper.Handle, GWL_EXSTYLE);
            SetWindowLong(interopHelper.Handle, GWL_EXSTYLE, windowStyle | WS_EX_NOACTIVATE);
        }

        /// <summary>
        /// Built fresh on each read; before the source is initialized WindowInteropHelper returns
        /// IntPtr.Zero here.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return new WindowInteropHelper(this).Handle;
            }
        }
        #endregion

        #region Services
        public IQuickSearchHost QuickSearchHost { get; set; }

        public ISelectionSource SelectionSource { get; set; }

        public IWindowPlacementService WindowPlacementService { get; set; }

        public IHotkeyService HotkeyService { get; set; }

        public IAutomationWatcher AutomationWatcher { get; set; }

        public IQuickSearchUiConfig UiConfig { get; set; }

        public IQuickSearchScalingService ScalingService { get; set; }

        public IQuickSearchShellService ShellService { get; set; }
        #endregion

        #region View
        /// <summary>
        /// Becomes true only when the page's host.initialize call succeeds for the current attempt,
        /// and false whenever an attempt restarts, fails or the window closes.
        /// </summary>
        public bool IsReady { get; private set; } = false;

        public IntPtr ParentHwnd { get; set; }

        /// <summary>
        /// Escape hides the window rather than closing it, so the browser attempt and its page
        /// survive for the next show.
        /// </summary>
        private void QuickSearchWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.HideWindow();
            }
        }
        #endregion

        #region Logger
        private static ILogger Logger => LogManager.GetCurrentClassLogger();

        #endregion

        #region Color
        /// <summary>
        /// In dark theme the host's background color is used; otherwise the "SurfaceBrush" resource
        /// supplies it. FindResource throws if the key is missing.
        /// </summary>
        public Color BackgroundColor
        {
            get
            {
                if (QuickSearchHost?.UseDarkTheme == true)
                {
                    return ReadHostBackgroundColor();
                }
                return ReadPaletteBrushColor("SurfaceBrush");
            }
        }

        /// <summary>
        /// In light theme a configured header color string wins over the palette brush, so a
        /// configured value such as "#FFFFFF" overrides "QuickSearchLightHeaderBrush".
        /// </summary>
        public Color HeaderColor
        {
            get
            {
                if (QuickSearchHost?.UseDarkTheme == true)
                {
                    return ReadHostBackgroundColor();
                }

                var light = UiConfig?.QSHeaderColor;
                if (light == null)
                {
                    return ReadPaletteBrushColor("QuickSearchLightHeaderBrush");
                }

                // ColorConverter accepts names or hex strings and throws a FormatException on
                // anything else.
                return (Color)ColorConverter.ConvertFromString(light);
            }
        }
        #endregion

        #region Construction
        private WebViewHost _webViewHost;
        /// <summary>
        /// Selection data of the latest show; the bridge handlers and the placement code read it,
        /// and RequireContext guards against it being null.
        /// </summary>
        private QuickSearchData _qsData;
        /// <summary>
        /// False only before the first show; the first SetWindowPos orders the window against
        /// ParentHwnd, and later ones use TopmostHandle.
        /// </summary>
        private bool _wasShown;
        /// <summary>
        /// Increases for every new context, whether from a show or a hide, so PresentCurrentContext
        /// can tell whether the page already has the current one.
        /// </summary>
        private long nativeContextId;
        private NativeBridge.NativeBridgeEndpoint nativeBridge;
        private BrowserAttempt _browserAttempt;
        private BrowserState browserState;
        /// <summary>
        /// Stamp of the current show. Async work captures it and only acts while it still matches;
        /// hides and OnClosed also bump it to void pending presentations.
        /// </summary>
        private long showVersion;
        /// <summary>
        /// Bridge and context id last sent as "quickSearch.shown"; a new bridge after a browser
        /// restart forces a resend even for the same context.
        /// </summary>
        private NativeBridge.NativeBridgeEndpoint lastPresentedBridge;
        private long lastPresentedContextId;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, by default every 100 ms; it
        /// runs only between a show and the next hide.
        /// </summary>
        private Timer _closeTimer = new Timer();
        private NativeBridge.QuickSearchContext nativeContext = new NativeBridge.QuickSearchContext();
        /// <summary>
        /// Holds the last fire-and-forget show; its failures are already caught inside
        /// ShowQuickSearchWindowHandledAsync.
        /// </summary>
        private Task _showTask = Task.CompletedTask;

        /// <summary>
        /// Separate budget for each awaited stage in AwaitBrowserTaskAsync, both WebView
        /// initialization and the page's host.initialize.
        /// </summary>
        private static readonly TimeSpan BrowserReadyTimeout = TimeSpan.FromSeconds(15);

        public static readonly DependencyProperty BackgroundColorProperty =
            DependencyProperty.Register("BackgroundColor", typeof(string), typeof(QuickSearchWindow), new PropertyMetadata(null));

        public static readonly DependencyProperty HeaderColorProperty =
            DependencyProperty.Register("HeaderColor", typeof(string), typeof(QuickSearchWindow), new PropertyMetadata(null));

        public QuickSearchWindow()
        {
            InitializeComponent();
            _closeTimer.Elapsed += OnCloseTimerEvent;
        }

        /// <summary>
        /// Checks which top-level window lies 50 DIPs inside the pop-up's top-left corner; if it is
        /// not this window, the pop-up is treated as covered or gone and is hidden.
        /// </summary>
        private void OnCloseTimerEvent(object sender, ElapsedEventArgs e)
        {

            IntPtr target_hWnd = IntPtr.Zero;
            IntPtr self_hWnd = IntPtr.Zero;

            POINT p = new POINT(0, 0);
            // Left, Top and Handle belong to the UI thread, so they are read through the
            // dispatcher from the timer thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var screenPoint = WindowPlacementService.ConvertToScreen(this.Handle, (int)Left + 50, (int)Top + 50);
                p = new POINT(screenPoint.X, screenPoint.Y);
                // The point lies over the web view's child window, so its top-level window is
                // what is compared.
                target_hWnd = GetAncestor(WindowFromPoint(p), GA_ROOT);
                self_hWnd = Handle;
            });

            // If another window has come on top, or the pop-up was hidden so the point falls on
            // whatever lies beneath, the handles differ. The timer stops so hiding happens once.
            if (target_hWnd != self_hWnd)
            {
                _closeTimer.Stop();
                HideWindow();
            }
        }
        public int? WebViewProcessId { get; private set; }
        public int? VelderixProcessId { get; private set; }

        /// <summary>
        /// Host color first, then the configured light background, then the palette brush; the
        /// first non-null string is parsed.
        /// </summary>
        private Color ReadHostBackgroundColor()
        {
            string background = QuickSearchHost?.BackgroundColor
                ?? UiConfig?.LightBackgroundColor;

            if (background == null)
            {
                return ReadPaletteBrushColor("MainWindowLightBackgroundBrush");
            }

            return (Color)ColorConverter.ConvertFromString(background);
        }

        private Color ReadPaletteBrushColor(string key)
        {
            return ((SolidColorBrush)FindResource(key)).Color;
        }

        #endregion

        /// <summary>
        /// Turns the configured run-app path into the WebView source, or null when it is blank or
        /// cannot be parsed. Example: base folder "base\" and path "\index.html" give
        /// "base/index.html"; a path starting with "http" (https too) is used as is.
        /// </summary>
        private Uri GetWebViewSource(string runAppPath)
        {
            if (string.IsNullOrWhiteSpace(runAppPath))
            {
                return null;
            }

            try
            {
                if (runAppPath.StartsWith("http"))
                {
                    return new Uri(runAppPath);
                }

                return new Uri((UiConfig?.PopupBaseFolder ?? string.Empty).TrimEnd('\\', '/') + "/" + runAppPath.TrimStart('\\', '/'));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }





        #region Event Handlers
        /// <summary>
        /// Escapes the message so it sits inside a double-quoted JavaScript string: backslashes
        /// first so later escapes are not doubled, then quotes, CR, LF and the two line-separator
        /// characters that would end a script line. For example, a"b plus a newline becomes a\"b\n.
        /// </summary>
        private async Task VelderixConsoleLog(string message)
        {
            try
            {
                var escaped = (message ?? string.Empty)
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\r", "\\r")
                    .Replace("\n", "\\n")
                    .Replace("\u2028", "\\u2028")
                    .Replace("\u2029", "\\u2029");
                await _webViewHost.InvokeScriptAsync("eval", new string[] { "console.log(\"" + escaped + "\")" });
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Shared failure sink for the page calls here; it only logs, so callers continue as if the
        /// call finished.
        /// </summary>
        private Task OnVelderixException(Exception ex)
        {
            Logger.Error(ex, "Quick Search operation failed");
            return Task.CompletedTask;
        }
        #endregion

        /// <summary>
        /// Asks the page to resync its settings, but only when the WebView has finished
        /// initializing; otherwise nothing is sent.
        /// </summary>
        public async Task AppNotifySettingsUpdated()
        {
            try
            {
                if (_webViewHost?.IsInitialized == true)
                    await _webViewHost.PublishNativeEventAsync("settings.syncRequested", new EmptyPayload());
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Tells the page to clear its state; it is skipped unless the page has completed
        /// host.initialize and the host is initialized.
        /// </summary>
        public async Task AppClean()
        {
            try
            {
                if (IsReady == true)
                {
                    if (_webViewHost?.IsInitialized == true)
                        await _webViewHost.PublishNativeEventAsync("quickSearch.cleanRequested", new EmptyPayload());
                }
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        #region Quick Search Public Interface

        /// <summary>
        /// Fire-and-forget entry point; the task is kept but not awaited, and any failure is logged
        /// and reported through ReportBrowserFailure.
        /// </summary>
        public void ShowQuickSearchWindow(bool showSettings, string language, QuickSearchData qsData)
        {
            _showTask = ShowQuickSearchWindowHandledAsync(showSettings, language, qsData);
        }

        /// <summary>
        /// Must run on the UI thread. Empty or whitespace text is ignored, and a closed window
        /// throws OperationCanceledException, which ShowQuickSearchWindowHandledAsync then ignores
        /// because the state is Closed.
        /// </summary>
        public async Task ShowQuickSearchWindowAsync(bool showSettings, string language, QuickSearchData qsData)
        {
            Dispatcher.VerifyAccess();
            if (qsData == null || string.IsNullOrWhiteSpace(qsData.Text))
            {
                return;
            }
            if (browserState == BrowserState.Closed)
            {
                throw new OperationCanceledException();
            }

            // Taking a new version before any await makes any earlier show or recovery still
            // waiting on the browser skip its presentation.
            long version = ++showVersion;
            _qsData = qsData;
            _qsData.DetectedLanguage = language;
            // Builds the new context with a fresh id while the page may still be loading;
            // HostInitialize returns this same object later if the page starts after this point.
            UpdateNativeContext(showSettings);
            ParentHwnd = _qsData.Hwnd;
            contentGrid.Background = new SolidColorBrush(BackgroundColor);
            QuickSearchBorder.Background = new SolidColorBrush(BackgroundColor);
            QsHeader.Background = new SolidColorBrush(HeaderColor);
            Show();

            var placementInfo = WindowPlacementService.GetPlacementInfo(this, Handle);

            // Each dimension uses its own DPI scale. For example, at scaling 1.0 and DPI scale 1.5
            // the width is (450 + 30) * 1.5 = 720 and the height is (229 + 26) * 1.5 = 382.5,
            // which rounds to 382.
            var qs_width = Convert.ToInt32(QuickSearchDefaultWidth * placementInfo.DpiScaleX);
            var qs_height = Convert.ToInt32(QuickSearchDefaultHeight * placementInfo.DpiScaleY);

            // Device-pixel position just under the selection, pulled 15 pixels up and left.
            // Example: a selection at left 300, top 200 and height 20 gives left 285 and top 205.
            var left = _qsData.LastSelectionLeft - 15;
            var top = _qsData.LastSelectionTop + _qsData.LastSelectionHeight - 15;

            top = fixInitialTopPosition(top);

            // Until the page is presented only the close hotkey stays active.
            SetLoadingHotkeys();
            WindowPlacementService.SetWindowPos(Handle, _wasShown ? WindowPlacementService.TopmostHandle : ParentHwnd, left, top, qs_width, qs_height);
            _wasShown = true;
            // Setting Topmost true and then false outside translator mode brings the window
            // forward once; only translator mode keeps it topmost.
            Topmost = true;
            if (qsData.QSMode != QSModes.ModeTranslator)
            {
                Topmost = false;
            }

            // Runs after SetWindowPos so Left, Top, Width and Height reflect the new placement in
            // DIPs.
            FixOutsideWindowPosition();
            _closeTimer.Start();

            try
            {
                // Cancellation is swallowed only if the window closed or a newer show or hide
                // replaced this one; timeouts and other failures reach the caller.
                await InitializeUiAsync();
                PresentCurrentContext(version);
            }
            catch (OperationCanceledException) when (browserState == BrowserState.Closed
                || version != showVersion)
            {
            }
        }

        /// <summary>
        /// Turns on or off the close hotkey and every quick-search hotkey together; it does nothing
        /// without a hotkey service.
        /// </summary>
        private void enableHotkeys(bool enable)
        {
            if (HotkeyService == null)
            {
                return;
            }

            HotkeyService?.SetEnabled(Shared.Common.Enums.VelderixHotkeys.hotkeyClose, enable);
            foreach (QuickSearchHotkeyInfo hk in QuickSearchHotkeyDefinition.GetQuickSearchHotkeys())
            {
                HotkeyService?.SetEnabled(hk.Hotkey, enable);
            }
        }
        /// <summary>
        /// Working-area edges are device pixels, so each is divided by the DPI scale to compare
        /// with DIP positions. Example: right edge 1920 at scale 1.5 is 1280 DIPs, so a 480-wide
        /// window at Left 1000 moves to Left 800.
        /// </summary>
        private void FixOutsideWindowPosition()
        {
            var placementInfo = WindowPlacementService.GetPlacementInfo(this, Handle);


            if (Left < placementInfo.WorkingAreaLeft / placementInfo.DpiScaleX)
            {
                Left = placementInfo.WorkingAreaLeft / placementInfo.DpiScaleX;
            }
            if (Left + Width > placementInfo.WorkingAreaRight / placementInfo.DpiScaleX)
            {
                Left = placementInfo.WorkingAreaRight / placementInfo.DpiScaleX - Width;
            }
            // The vertical check uses a fixed 414 DIPs rather than Height. When the window pokes
            // out, or sits above the first selection line, it moves above that line:
            // FirstSelectionTop 600 at scale 1.5 with Height 255 gives 400 − 255 − 10 = 135, and a
            // negative result is clamped to 0.
            if (Top < placementInfo.WorkingAreaTop / placementInfo.DpiScaleY ||
                Top + 414 > placementInfo.WorkingAreaBottom / placementInfo.DpiScaleY ||
                Top < _qsData.FirstSelectionTop / placementInfo.DpiScaleY)
            {
                var newTop = _qsData.FirstSelectionTop / placementInfo.DpiScaleY - Height - 10d;
                if (newTop < 0)
                {
                    newTop = 0;
                }
                Top = newTop;
            }
        }

        /// <summary>
        /// Works in device pixels before the window is moved. If the largest possible height would
        /// pass the working-area bottom, the window goes above the selection instead. Example: min
        /// height 255 and DPI scale 1.5 give (255 − 10) × 1.5 = 367.5, truncated to 367, so
        /// FirstSelectionTop 500 gives top 133. A negative result is clamped to 0.
        /// </summary>
        private int fixInitialTopPosition(int top)
        {
            var placementInfo = WindowPlacementService.GetPlacementInfo(this, Handle);

            if (top + QuickSearchWindowMaxHeight * placementInfo.DpiScaleY
                > placementInfo.WorkingAreaBottom)
            {
                top = _qsData.FirstSelectionTop - (int)((QuickSearchWindowMinHeight - 10) * placementInfo.DpiScaleY);
                if (top < 0)
                {
                    top = 0;
                }
            }

            return top;
        }

        /// <summary>
        /// The minimum and default heights use the same formula; the maximum only swaps in the
        /// larger web view height. All three scale the web view part by the app's zoom and add the
        /// fixed chrome size unscaled.
        /// </summary>
        public double QuickSearchWindowMinHeight => QuickSearchConsts.QuickSearchDefaultWebViewHeight * (ScalingService?.CurrentScaling ?? 1.0) + QuickSearchConsts.QuickSearchAdditionalHeight;
        public double QuickSearchWindowMaxHeight => QuickSearchConsts.QuickSearchMaxWebViewHeight * (ScalingService?.CurrentScaling ?? 1.0) + QuickSearchConsts.QuickSearchAdditionalHeight;
        public double QuickSearchDefaultHeight => QuickSearchConsts.QuickSearchDefaultWebViewHeight * (ScalingService?.CurrentScaling ?? 1.0) + QuickSearchConsts.QuickSearchAdditionalHeight;
        public double QuickSearchDefaultWidth => 450 * (ScalingService?.CurrentScaling ?? 1.0) + QuickSearchConsts.QuickSearchAdditionalWidth;

        public QSAvailabilityHelper QuickSearchAvailabilityHelper { get; set; }

        public void UpdateLocalizedStrings()
        {
        }

        /// <summary>
        /// Can be called from the timer thread or from bridge handlers, so UI-bound work goes
        /// through the dispatcher. Bumping showVersion and giving the context a new id make pending
        /// presentations drop out and make the next show republish.
        /// </summary>
        public void HideWindow()
        {
            _closeTimer.Stop();
            showVersion++;
            nativeContext = new NativeBridge.QuickSearchContext { contextId = ++nativeContextId };
            AutomationWatcher?.StopTimers();
            enableHotkeys(false);

            // Dispatcher.Invoke returns the Task that AppClean produces without awaiting it, so
            // hiding goes ahead without waiting for the page.
            Dispatcher.Invoke(AppClean);

            // Restores the constant default width after QuickSearchSetSize may have widened the
            // window.
            Dispatcher.Invoke(() => Width = QuickSearchConsts.QuickSearchDefaultWidth);

            Dispatcher.Invoke(Hide);
        }

        /// <summary>
        /// Reopens the pop-up on its settings view, preferring the watcher's current selection data
        /// and falling back to the last shown data. Its failures are handled like any other show.
        /// </summary>
        public async Task OpenSettings()
        {
            await ShowQuickSearchWindowHandledAsync(
                settings: true,
                language: "",
                data: AutomationWatcher?.CurrentQuickSearchData ?? _qsData);
        }


        /// <summary>
        /// Hotkeys arrive off the UI thread. Before the page is presented a press only re-applies
        /// the loading hotkey set. Otherwise the key name goes to the page: "Space" becomes " ",
        /// single characters are lowercased ("A" to "a") and longer names such as "Enter" pass
        /// through unchanged.
        /// </summary>
        public void OnQSKeyPressed(VelderixHotkeys hotkey)
        {
            Dispatcher.Invoke(() =>
            {
                if (!IsVisible || IsReady != true)
                {
                    SetLoadingHotkeys();
                    return;
                }
                var key = HotkeyService?.GetKeyStringFriendly(hotkey) ?? String.Empty;
                if (key == "Space")
                {
                    key = " ";
                }

                _webViewHost.PublishNativeEvent("keyboard.shortcutRequested", new { key = key.Length == 1 ? key.ToLowerInvariant() : key });
            });
        }

        #endregion

        #region Native Bridge
        /// <summary>
        /// Rebuilt on each call from the given bridge's command list and the OS major version.
        /// </summary>
        private NativeBridge.HostCapabilities NativeCapabilities(NativeBridge.NativeBridgeEndpoint bridge) => new NativeBridge.HostCapabilities
        {
            osVersionMajor = Environment.OSVersion.Version.Major,
            supportedCommands = bridge.SupportedCommands,
            isContextApp = false,
        };

        /// <summary>
        /// Called with each new bridge for an attempt, and ignored for stale or canceled attempts.
        /// Each call swaps in a fresh ready signal and cancels the old one, so
        /// WaitForDocumentReadyAsync waits for host.initialize on this bridge. The handler table
        /// below is what the page's commands run.
        /// </summary>
        private void ConfigureNativeBridge(BrowserAttempt attempt, NativeBridge.NativeBridgeEndpoint bridge)
        {
            if (!ReferenceEquals(attempt, _browserAttempt) || attempt.Token.IsCancellationRequested)
            {
                return;
            }
            IsReady = false;
            browserState = BrowserState.Initializing;
            attempt.DocumentReady.TrySetCanceled();
            var ready = NewReadySignal();
            attempt.DocumentReady = ready;
            nativeBridge = bridge;
            NativeBridge.NativeBridgeRoutes.Configure(bridge, new NativeBridge.NativeBridgeOperations
            {
                HostGetCapabilities = (p, ct) => Task.FromResult<object>(NativeCapabilities(bridge)),
                HostInitialize = (p, ct) => {
                    // The page completes initialization here. A call from an old attempt or a
                    // replaced bridge is refused with cancellation so it cannot mark the current
                    // attempt ready.
                    ct.ThrowIfCancellationRequested();
                    if (!ReferenceEquals(attempt, _browserAttempt) || !ReferenceEquals(bridge, nativeBridge))
                        throw new OperationCanceledException();
                    IsReady = true;
                    nativeContext.capabilities = NativeCapabilities(bridge);
                    ready.TrySetResult(true);
                    return Task.FromResult<object>(nativeContext);
                },
                BrowserOpenUrl = async (p, ct) => {
                    // The URL is opened before hiding; a cancellation between the two leaves the
                    // window as it is.
                    RequireShell();
                    await ShellService.OpenWebUrl(p.url);
                    ct.ThrowIfCancellationRequested();
                    HideWindow();
                    return null;
                },
                SelectionReplaceText = (p, ct) => {
                    RequireContext();
                    if (SelectionSource == null)
                        throw new NativeBridgeException("NATIVE_UNAVAILABLE", "Selection source unavailable");
                    // A read-only selection short-circuits, so nothing is replaced and the page
                    // receives accepted = false; the window hides either way.
                    var result = !_qsData.IsSelectionReadOnly && SelectionSource.ReplaceTextSelection(ParentHwnd, _qsData.PrepareTextToReplace(p.text));
                    HideWindow();
                    return Task.FromResult<object>(new { accepted = result });
                },
                QuickSearchOpenApp = async (p, ct) => {
                    RequireContext();
                    RequireHost();
                    HideWindow();
                    // Hides first, then forwards the page's tab, text, language and target along
                    // with the stored sentence and source. The rephrase flag travels as the string
                    // "true" or "false".
                    await QuickSearchHost.QSShowMore(p.tab, p.text, _qsData.Sentence ?? "", !_qsData.IsSelectionReadOnly, p.lang ?? "", p.target ?? "", _qsData.QSSource, p.qsRephrase ? "true" : "false", _qsData);
                    ct.ThrowIfCancellationRequested();
                    RequireShell();
                    ShellService.BringAppToFront();
                    return null;
                },
                QuickSearchDisable = async (p, ct) => {
                    RequireContext();
                    RequireHost();
                    if (QuickSearchAvailabilityHelper == null)
                        throw new NativeBridgeException("NATIVE_UNAVAILABLE", "Quick Search settings unavailable");
                    // The page sends the mode as a number, which is cast straight to
                    // QuickSearchModeEnum; the host is then told that settings changed.
                    QuickSearchAvailabilityHelper.DisableQSForAppOrDomain((QuickSearchModeEnum)p.mode, _qsData.AppName, _qsData.DomainName);
                    await QuickSearchHost.VelderixNotifySettingsUpdated();
                    return null;
                },
                QuickSearchOpenFeedback = async (p, ct) => {
                    RequireHost();
                    RequireShell();
                    HideWindow();
                    ShellService.BringAppToFront();
                    await QuickSearchHost.OpenFeedback();
                    return null;
                },
                QuickSearchOpenSettings = async (p, ct) => {
                    RequireHost();
                    RequireShell();
                    HideWindow();
                    ShellService.BringAppToFront();
                    await QuickSearchHost.OpenSettings();
                    return null;
                },
                QuickSearchSettingsUpdated = async (p, ct) => {
                    RequireHost();
                    await QuickSearchHost.VelderixNotifySettingsUpdated();
                    return null;
                },
                AuthRegisterRequested = async (p, ct) => {
                    RequireHost();
                    HideWindow();
                    await QuickSearchHost.RegisterNative(p.loginType, p.eventLocation);
                    return null;
                },
                QuickSearchRememberMode = (p, ct) => {
                    RequireHost();
                    QuickSearchHost.LastQsMode = p.lastUsedServices;
                    return Task.FromResult<object>(null);
                },
                QuickSearchClose = (p, ct) => {
                    HideWindow();
                    return Task.FromResult<object>(null);
                },
                AppQuitRequested = async (p, ct) => {
                    RequireHost();
                    RequireShell();
                    HideWindow();
                    ShellService.BringAppToFront();
                    await QuickSearchHost.VelderixClosing();
                    return null;
                },
                AppActivate = (p, ct) => Task.FromResult<object>(null),
                QuickSearchSetSize = (p, ct) => {
                    // The page speaks in unzoomed web view units. Example: width 400 at zoom 1.25
                    // becomes 500 plus the fixed additional width. Omitted dimensions keep their
                    // current value.
                    double zoom = ScalingService?.CurrentScaling ?? 1.0;
                    if (p.width.HasValue)
                    {
                        Width = p.width.Value * zoom + QuickSearchConsts.QuickSearchAdditionalWidth;
                    }
                    if (p.height.HasValue)
                    {
                        Height = p.height.Value * zoom + QuickSearchConsts.QuickSearchAdditionalHeight;
                    }
                    // After resizing, the window is pushed back inside the working area; without a
                    // show's data that step is skipped.
                    if (_qsData != null)
                    {
                        FixOutsideWindowPosition();
                    }

                    // Reports the size converted back to page units, so a dimension the page did
                    // not send comes back as the window currently has it.
                    return Task.FromResult<object>(new
                    {
                        width = (Width - QuickSearchConsts.QuickSearchAdditionalWidth) / zoom,
                        height = (Height - QuickSearchConsts.QuickSearchAdditionalHeight) / zoom
                    });
                },
            });
            // Also refreshes the context's capabilities for the new bridge, so a context built
            // before this bridge existed is not sent without them.
            nativeContext.capabilities = NativeCapabilities(bridge);
        }
        private void RequireContext()
        {
            if (_qsData == null)
                throw new NativeBridge.NativeBridgeException("NATIVE_UNAVAILABLE", "Quick Search context unavailable");
        }
        private void RequireHost()
        {
            if (QuickSearchHost == null)
                throw new NativeBridge.NativeBridgeException("NATIVE_UNAVAILABLE", "Desktop host unavailable");
        }
        private void RequireShell()
        {
            if (ShellService == null)
                throw new NativeBridge.NativeBridgeException("NATIVE_UNAVAILABLE", "Shell service unavailable");
        }

        /// <summary>
        /// Snapshots the selection into a new context with the next id. Missing strings become "".
        /// The language is kept only if the bridge's language list contains it, and the
        /// presentation is "settings" or "translation".
        /// </summary>
        private void UpdateNativeContext(bool settings)
        {
            RequireContext();
            var language = _qsData.DetectedLanguage;
            nativeContext = new NativeBridge.QuickSearchContext
            {
                contextId = ++nativeContextId,
                text = _qsData.Text ?? "",
                isReadOnly = _qsData.IsSelectionReadOnly,
                appName = _qsData.AppName ?? "",
                isDoubleClick = _qsData.QSSource == QSSources.DoubleClick,
                sourceText = _qsData.InitialText ?? "",
                sentence = _qsData.Sentence ?? "",
                url = _qsData.BrowserUrl ?? "",
                pageTitle = _qsData.BrowserTitle ?? "",
                appOrDomainSettings = _qsData.AppOrDomainNameForSettings ?? "",
                appOrDomainGa = _qsData.AppOrDomainNameForGA ?? "",
                languageCode = language != null && NativeBridge.NativeBridgeWire.Languages.Contains(language) ? language : null,
                qsRouting = (int)_qsData.QSMode,
                initialAction = UiConfig?.DefaultAction == QuickSearchAction.Speller ? "speller" : null,
                presentation = settings ? "settings" : "translation",
                capabilities = nativeBridge == null ? null : NativeCapabilities(nativeBridge),
            };
        }

        /// <summary>
        /// Unlike the fire-and-forget notifications above, this throws a bridge error when the page
        /// cannot receive the event, so the caller learns the change was not delivered.
        /// </summary>
        public Task NativeStorageChanged(string storage)
        {
            if (!IsReady || browserState == BrowserState.Closed || _webViewHost?.IsInitialized != true)
                throw new NativeBridgeException("PROCESS_NOT_RUNNING", "Quick Search document is not ready");
            return _webViewHost.PublishNativeEventAsync("quickSearch.storageSyncRequested", new { storage });
        }

        #endregion

        /// <summary>
        /// The state is set to Closed first so every pending await that is canceled by stopping the
        /// attempt takes its "closed" path, and the version bump voids pending presentations.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            browserState = BrowserState.Closed;
            IsReady = false;
            showVersion++;
            enableHotkeys(false);
            _closeTimer.Stop();
            _closeTimer.Dispose();
            StopBrowserAttempt(_browserAttempt);
            nativeBridge = null;
            base.OnClosed(e);
        }

        /// <summary>
        /// Continuations run asynchronously so that completing the signal inside HostInitialize
        /// does not run waiting code inline within the bridge call.
        /// </summary>
        private static TaskCompletionSource<bool> NewReadySignal() => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Reuses an attempt that is initializing or ready and starts a new one only when there is
        /// none or the last one failed; a closed window returns an already canceled task.
        /// </summary>
        public Task InitializeUiAsync()
        {
            Dispatcher.VerifyAccess();
            if (browserState == BrowserState.Closed)
            {
                return Task.FromCanceled(new CancellationToken(true));
            }
            if (_browserAttempt == null || browserState == BrowserState.Failed)
            {
                StartBrowserInitialization();
            }
            return WaitForBrowserReadyAsync();
        }

        /// <summary>
        /// Stops the previous attempt before creating the next. Every callback closes over this
        /// attempt and compares it with _browserAttempt, so events from old hosts are ignored.
        /// </summary>
        private void StartBrowserInitialization()
        {
            StopBrowserAttempt(_browserAttempt);
            IsReady = false;
            nativeBridge = null;
            WebViewProcessId = null;
            browserState = BrowserState.Initializing;
            var attempt = new BrowserAttempt();
            _browserAttempt = attempt;
            attempt.Host = new WebViewHost(new WebViewHostOptions
            {
                Source = GetWebViewSource(UiConfig?.PopupRunAppPath),
                BrowserExecutableFolder = UiConfig?.WebViewBrowserExecutableFolder,
                UserDataFolder = UiConfig?.WebViewUserDataFolder,
                Focusable = false,
                DefaultBackgroundColor = System.Drawing.Color.Transparent,
                AreDevToolsEnabled = UiConfig?.OpenDevTools == true ? (bool?)null : false,
                OpenDevToolsWindow = UiConfig?.OpenDevTools == true,
                DisableDefaultContextMenus = true,
                InjectDefaultHostScripts = false,
                RestartOnProcessFailed = false,
                CorporateSettingsJson = UiConfig?.CorporateSettingsJson,
                ConfigureNativeBridge = bridge => ConfigureNativeBridge(attempt, bridge),
                OnProcessFailedAsync = args => RecoverBrowserAsync(attempt),
                OnInitialized = () => {
                    if (!ReferenceEquals(attempt, _browserAttempt) || attempt.Token.IsCancellationRequested)
                    {
                        return;
                    }
                    WebViewProcessId = attempt.Host.BrowserProcessId;
                    VelderixProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
                }
            });
            _webViewHost = attempt.Host;
            // Starts at once; InitializeBrowserAsync runs synchronously until its first await, and
            // WaitForBrowserReadyAsync awaits this task.
            attempt.Initialization = InitializeBrowserAsync(attempt);
        }

        /// <summary>
        /// Host initialization and the page's host.initialize each get their own timeout. On any
        /// failure a still-current attempt is marked Failed, so the next InitializeUiAsync starts
        /// over; the attempt is stopped and the error rethrown.
        /// </summary>
        private async Task InitializeBrowserAsync(BrowserAttempt attempt)
        {
            try
            {
                await AwaitBrowserTaskAsync(
                    attempt.Host.InitializeAsync(contentGrid),
                    attempt,
                    "WebView initialization");
                await WaitForDocumentReadyAsync(attempt);
                if (ReferenceEquals(attempt, _browserAttempt))
                {
                    browserState = BrowserState.Ready;
                }
            }
            catch
            {
                if (ReferenceEquals(attempt, _browserAttempt) && browserState != BrowserState.Closed)
                {
                    IsReady = false;
                    nativeBridge = null;
                    WebViewProcessId = null;
                    browserState = BrowserState.Failed;
                }
                StopBrowserAttempt(attempt);
                throw;
            }
        }

        /// <summary>
        /// Re-reads _browserAttempt on each pass, so if recovery swapped in a new attempt while
        /// this one was awaited, the loop waits on the new one instead of failing. Only a failure
        /// of the current attempt is rethrown, after marking it Failed.
        /// </summary>
        private async Task WaitForBrowserReadyAsync()
        {
            while (browserState != BrowserState.Closed)
            {
                var attempt = _browserAttempt;
                try
                {
                    await attempt.Initialization;
                    await WaitForDocumentReadyAsync(attempt);
                    if (!ReferenceEquals(attempt, _browserAttempt))
                    {
                        continue;
                    }
                    attempt.Token.ThrowIfCancellationRequested();
                    browserState = BrowserState.Ready;
                    return;
                }
                catch (Exception) when (!ReferenceEquals(attempt, _browserAttempt))
                {
                    continue;
                }
                catch
                {
                    if (browserState != BrowserState.Closed)
                    {
                        IsReady = false;
                        nativeBridge = null;
                        WebViewProcessId = null;
                        browserState = BrowserState.Failed;
                    }
                    StopBrowserAttempt(attempt);
                    throw;
                }
            }
            throw new OperationCanceledException();
        }

        /// <summary>
        /// Waits until the signal it waited on is still the attempt's current one. A signal
        /// canceled because a new bridge replaced it is skipped and the new one awaited; a canceled
        /// attempt lets the exception escape.
        /// </summary>
        private async Task WaitForDocumentReadyAsync(BrowserAttempt attempt)
        {
            while (true)
            {
                var ready = attempt.DocumentReady;
                try
                {
                    await AwaitBrowserTaskAsync(ready.Task, attempt, "JavaScript host.initialize");
                    if (ReferenceEquals(ready, attempt.DocumentReady))
                    {
                        return;
                    }
                }
                catch (OperationCanceledException) when (!attempt.Token.IsCancellationRequested
                    && !ReferenceEquals(ready, attempt.DocumentReady))
                {
                }
            }
        }

        /// <summary>
        /// Races the task against a 15-second delay tied to the attempt's token. When the attempt
        /// is stopped, the delay ends early and cancellation is thrown instead of a timeout. On
        /// success the delay is canceled and the task awaited so its own exception surfaces.
        /// </summary>
        private static async Task AwaitBrowserTaskAsync(Task task, BrowserAttempt attempt, string stage)
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(
                attempt.Token))
            {
                var timeout = Task.Delay(BrowserReadyTimeout, deadline.Token);
                if (await Task.WhenAny(task, timeout) != task)
                {
                    ObserveLateBrowserTask(task);
                    attempt.Token.ThrowIfCancellationRequested();
                    throw new TimeoutException(
                        "Quick Search timed out waiting for " + stage + ".");
                }
                deadline.Cancel();
                await task;
                attempt.Token.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Reading Exception marks a late fault as observed, so an abandoned task does not raise
        /// UnobservedTaskException.
        /// </summary>
        private static void ObserveLateBrowserTask(Task task)
        {
            task.ContinueWith(
                completed => { var _ = completed.Exception; },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Idempotent through the Stopped flag. The token is canceled before the host is disposed,
        /// so callbacks running during disposal already see the attempt as canceled.
        /// </summary>
        private static void StopBrowserAttempt(BrowserAttempt attempt)
        {
            if (attempt == null || attempt.Stopped)
            {
                return;
            }
            attempt.Stopped = true;
            attempt.Cancellation.Cancel();
            attempt.DocumentReady.TrySetCanceled();
            attempt.Host?.Dispose();
            attempt.Cancellation.Dispose();
        }

        /// <summary>
        /// Runs when the current attempt's browser process fails. It captures showVersion before
        /// restarting, so the context is presented again only if no show or hide happened
        /// meanwhile, and a failed restart is reported against that same version.
        /// </summary>
        private async Task RecoverBrowserAsync(BrowserAttempt failedAttempt)
        {
            if (!ReferenceEquals(failedAttempt, _browserAttempt)
                || browserState == BrowserState.Closed)
            {
                return;
            }
            Logger.Info("Quick Search WebView process failed; restarting browser");
            long version = showVersion;
            SetLoadingHotkeys();
            StartBrowserInitialization();
            try
            {
                await WaitForBrowserReadyAsync();
                PresentCurrentContext(version);
            }
            catch (OperationCanceledException) when (browserState == BrowserState.Closed)
            {
            }
            catch (Exception ex)
            {
                ReportBrowserFailure(ex, version);
            }
        }

        /// <summary>
        /// The browser could not be started or recovered for a show. Only the show still current
        /// hides the pop-up and tells the host, whose page reports quick search unavailable.
        /// </summary>
        private void ReportBrowserFailure(Exception ex, long version)
        {
            Logger.Error(ex, "Quick Search browser failed");
            if (version != showVersion || browserState == BrowserState.Closed)
            {
                return;
            }

            HideWindow();
            QuickSearchHost?.QuickSearchNotAvailable();
        }

        /// <summary>
        /// Shows or restarts the browser in a state where only the close hotkey works, and only
        /// while the window is visible.
        /// </summary>
        private void SetLoadingHotkeys()
        {
            enableHotkeys(false);
            if (IsVisible)
            {
                HotkeyService?.SetEnabled(VelderixHotkeys.hotkeyClose, true);
            }
        }

        /// <summary>
        /// Presents only for the current, visible, ready show. The "quickSearch.shown" event is
        /// sent again only when the bridge or the context id changed, so repeated calls just redraw
        /// and re-enable the hotkeys.
        /// </summary>
        private void PresentCurrentContext(long version)
        {
            if (browserState == BrowserState.Closed || version != showVersion
                || !IsVisible || !IsReady)
            {
                return;
            }
            if (lastPresentedBridge != nativeBridge
                || lastPresentedContextId != nativeContext.contextId)
            {
                nativeBridge.Publish("quickSearch.shown", nativeContext);
                lastPresentedBridge = nativeBridge;
                lastPresentedContextId = nativeContext.contextId;
            }
            _webViewHost.InvalidateVisual();
            enableHotkeys(true);
        }

        /// <summary>
        /// ShowQuickSearchWindowAsync bumps showVersion before its first await, so reading the
        /// version after the call captures this show's own stamp; a failure is reported only while
        /// this show is still current.
        /// </summary>
        private async Task ShowQuickSearchWindowHandledAsync(
            bool settings, string language, QuickSearchData data)
        {
            var show = ShowQuickSearchWindowAsync(settings, language, data);
            long version = showVersion;
            try
            {
                await show;
            }
            catch (Exception ex)
            {
                ReportBrowserFailure(ex, version);
            }
        }

        /// <summary>
        /// Mirrors the Win32 POINT layout of two 32-bit ints, which WindowFromPoint takes by value.
        /// </summary>
        public struct POINT
        {
            public int X;
            public int Y;

            public POINT(int x, int y)
            {
                X = x;
                Y = y;
            }

            public static implicit operator System.Drawing.Point(POINT p)
            {
                return new System.Drawing.Point(p.X, p.Y);
            }

            public static implicit operator POINT(System.Drawing.Point p)
            {
                return new POINT(p.X, p.Y);
            }

            public override string ToString()
            {
                return string.Format("X: {0}, Y: {1}", X, Y);
            }
        }

        /// <summary>
        /// One browser start. The token is fixed at construction and DocumentReady is replaced per
        /// bridge; Stopped guards StopBrowserAttempt. Host and Initialization are filled in by
        /// StartBrowserInitialization.
        /// </summary>
        private sealed class BrowserAttempt
        {
            public readonly CancellationToken Token;
            public WebViewHost Host;
            public Task Initialization;
            public bool Stopped;
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            public TaskCompletionSource<bool> DocumentReady = NewReadySignal();

            public BrowserAttempt()
            {
                Token = Cancellation.Token;
            }
        }

        /// <summary>
        /// Failed lets InitializeUiAsync start a new attempt; Closed is final and makes every wait
        /// end in cancellation.
        /// </summary>
        private enum BrowserState
        {
            NotStarted = 0,
            Initializing = 1,
            Ready = 2,
            Failed = 3,
            Closed = 4,
        }
    }

}
