/*
 * A small floating icon that appears near the mouse after text is selected; clicking it starts
 * translation or correction of the selection. ShowQuickSearchIcon reads the current selection from
 * AutomationWatcher, chooses a view, starts language detection in the background, places the
 * window above or below the selection and then keeps it inside the working area. The view comes
 * from two flags: writer mode, which is set when the detected language supports writing, and
 * settings visibility, which is set after the pointer rests on the icon for 0.3 seconds.
 * ActivateTranslation hides the icon, copies the text through the clipboard on a background task,
 * and then, back on the dispatcher, sends it to the quick search window, the main app or the Edge
 * alert. The services are injected through settable properties, and SelectionSource and
 * WindowPlacementService are used without null checks.
 */
using QuickSearchCore;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Shared.Common.Services;

namespace QuickSearchUI
{
    /// <summary>
    /// Interaction logic for QuickSearchIcon.xaml
    /// </summary>
    public partial class QuickSearchIcon
    {
        private IHotkeyService? _hotkeyService;
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        private DispatcherTimer? _settingsTimer;

        bool _isReadOnly = false;
        bool _isSettingsVisible = false;
        bool _isWriterMode = false;

        public IQuickSearchHost? QuickSearchHost { get; set; }
        public IAutomationWatcher? AutomationWatcher { get; set; }
        public ISelectionSource? SelectionSource { get; set; }
        public IWindowPlacementService? WindowPlacementService { get; set; }
        public IQuickSearchUiService? QuickSearchUiService { get; set; }
        public ILanguageDetectionService? LanguageDetectionService { get; set; }
        public IQuickSearchShellService? ShellService { get; set; }
        public IQuickSearchUiConfig? UiConfig { get; set; }

        public IHotkeyService? HotkeyService
        { 
            get => _hotkeyService;
            set
            {
                _hotkeyService = value;
                // The shared tooltip source receives the same service whenever this one is
                // assigned.
                TooltipsStrings.Instance.HotkeyService = value;
            }
        }

        /// <summary>
        /// Adds the no-activate style so that clicking the icon does not take focus from the app
        /// that holds the selection.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var helper = new WindowInteropHelper(this);
            SetWindowLong(helper.Handle, GWL_EXSTYLE, GetWindowLong(helper.Handle, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
        }

        /// <summary>
        /// One-shot delay used by HideWindow; the tick handler stops the timer before hiding, so
        /// each HideWindow call hides the window once.
        /// </summary>
        private readonly DispatcherTimer _hideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };

        /// <summary>
        /// Lowercased copy of the last detection result, passed on to the quick search window and
        /// the main app.
        /// </summary>
        public string? DetectedLanguage;
        private string? _detectedLanguage;
        /// <summary>
        /// The text last sent for detection. It is used to throw away results for older text and to
        /// decide whether a new selection can keep the current view.
        /// </summary>
        private string? _detectedString;

        public QuickSearchIcon()
        {
            InitializeComponent();
            DataContext = this;

            // Started on mouse enter and stopped on mouse leave; it is never stopped on tick, so
            // it keeps firing every 0.3 seconds while the pointer stays over the icon.
            _settingsTimer = new DispatcherTimer();
            _settingsTimer.Interval = TimeSpan.FromSeconds(0.3);
            _settingsTimer.Tick += SettingsTimerOnTick;

            _hideTimer.Tick += hideTimerOnTick;
        }

        private void SettingsTimerOnTick(object? sender, EventArgs e)
        {
            _isSettingsVisible = true;
            SetCurrentView();
        }

        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        public IntPtr Handle => new WindowInteropHelper(this).Handle;

        enum QSIconView
        {
            qsDefault,
            qsWrite,
            qsDefaultSettings,
            qsWriteSettings
        }


        private QSIconView _currentView
        {
            get
            {
                // A missing config counts as ShowQuillIcon being true, so writer mode alone picks
                // the writer views.
                if (_isWriterMode && (UiConfig?.ShowQuillIcon ?? true))
                {
                    return _isSettingsVisible ? QSIconView.qsWriteSettings : QSIconView.qsWrite;
                }

                return _isSettingsVisible ? QSIconView.qsDefaultSettings : QSIconView.qsDefault;
            }
        }

        public void ActivateTranslation(bool isCorrection, QSModes qsMode)
        {
            var automationData = AutomationWatcher?.CurrentQuickSearchData;
            if (automationData == null) return;

            // For a hyphenated word, the whole range is selected first so that the full word is
            // copied.
            if (automationData.IsFullHyphenWord)
            {
                AutomationWatcher?.SelectCurrentRange();
            }

            automationData.PrepareSelectionForReplace();
            HideWindow();

            var length = automationData.Text.Length;

            // The hieroglyph limit takes priority; otherwise TranslateOption, the hotkey path,
            // uses its own symbol limit.
            var limit = automationData.IsHieroglyph ? QuickSearchConsts.QuickSearchHieroglyphsCount
                : qsMode == QSModes.TranslateOption ? QuickSearchConsts.QuickSearchSymbolsCountHotKey : QuickSearchConsts.QuickSearchSymbolsCount;
            // Text at or under the limit goes to the compact quick search window; longer text goes
            // to the main app.
            var useQS = length <= limit;

            // In hotkey mode, the global switch can send even short text to the full app.
            if (useQS && qsMode == QSModes.TranslateOption && !QuickSearchData.UseQSForShortcut)
            {
                useQS = false;
            }

            automationData.QSMode = qsMode;

            // For Edge with the mini menu enabled, only the alert is shown, and no clipboard copy
            // or further routing happens.
            if (useQS && automationData.AppName == "msedge")
            {
                if (UiConfig?.IsEdgeMiniMenuEnabled ?? false)
                {
                    QuickSearchUiService?.ShowEdgeAlert();
                    return;
                }
            }

            // The clipboard copy runs on a pool thread. The continuation runs after the task ends,
            // whether or not it faulted, and marshals the routing back to the UI thread.
            var task = new Task(() =>
            {
                AutomationWatcher?.UpdateTextUsingClipboard(qsMode);
            });
            task.ContinueWith(_ =>
            {
                Dispatcher.Invoke(() => ActivateTranslationAfterCopy(isCorrection, qsMode, useQS));  
            });
            task.Start();
        }

        /// <summary>
        /// Correction is forced by isCorrection; otherwise the configured default action is used,
        /// or Translate when there is no config. In hotkey mode, short text opens the quick search
        /// window with the detected language, and long text goes to the main app for correction or
        /// to TranslateText otherwise. In other modes, short text opens the quick search window and
        /// long text goes to the main app. The detected language is passed only for correction.
        /// </summary>
        private void ActivateTranslationAfterCopy(bool isCorrection, QSModes qsMode, bool useQS)
        {
            var automationData = AutomationWatcher?.CurrentQuickSearchData;
            if (automationData == null) return;

            var action = !isCorrection ? UiConfig?.DefaultAction ?? QuickSearchAction.Translate : QuickSearchAction.Correct;

            if (qsMode == QSModes.TranslateOption)
            {
                if (useQS)
                {
                    QuickSearchUiService?.ShowWindow(false, DetectedLanguage, automationData);
                }
                else
                {
                    if (action == QuickSearchAction.Correct)
                    {
                        showMainApp(action, DetectedLanguage, automationData);
                        return;
                    }

                    QuickSearchHost?.TranslateText(
                        automationData.Text, string.Empty, -1, automationData.IsSelectionReadOnly,
                        DetectedLanguage, automationData, false, false);

                    ShellService?.BringAppToFront();
                }
            }
            else
            {
                if (action == QuickSearchAction.Correct)
                {
                    if (useQS)
                    {
                        QuickSearchUiService?.ShowWindow(false, DetectedLanguage, automationData);
                        return;
                    }
                    showMainApp(action, DetectedLanguage, automationData);
                    return;
                }

                if (!useQS)
                {
                    showMainApp(action, string.Empty, automationData);
                    return;
                }

                QuickSearchUiService?.ShowWindow(false, string.Empty, automationData);
            }
        }

        /// <summary>
        /// Sends "2" for correction and "1" for other actions, and inverts the read-only flag into
        /// an editable flag. When called on the UI thread, InvokeAsync queues the call, so
        /// BringAppToFront runs before QSShowMore starts.
        /// </summary>
        private void showMainApp(QuickSearchAction action, string lang, QuickSearchData? automationData)
        {
            if (automationData == null) return;
            Dispatcher.InvokeAsync(async () =>
            {
                if (QuickSearchHost != null)
                {
                    await QuickSearchHost.QSShowMore(
                    action == QuickSearchAction.Correct ? "2" : "1", automationData.Text,
                    string.Empty, !automationData.IsSelectionReadOnly, lang, string.Empty,
                    automationData.QSSource, string.Empty, automationData);
                }
            });

            ShellService?.BringAppToFront();
        }

        /// <summary>
        /// Runs on the detection continuation, which may be off the UI thread, so the view update
        /// is marshalled. Only a switch into writer mode refreshes the view; a false result waits
        /// for the next SetCurrentView.
        /// </summary>
        private void languageDetected(string language)
        {
            _detectedLanguage = language?.ToLower();
            DetectedLanguage = _detectedLanguage;
            _isWriterMode = LanguageDetectionService?.IsWriterLanguageSupported(language) ?? false;

            if (_isWriterMode)
            {
                Dispatcher.Invoke(SetCurrentView);
            }
        }

        /// <summary>
        /// Detects the selection's language in the background; the result turns writer mode on
        /// for the languages the correction supports. A result for text no longer shown is dropped.
        /// </summary>
        private void DetectLanguage(string text)
        {
            if (LanguageDetectionService == null) return;
            var toDetect = LanguageDetectionService.TextToDetect(text);
            // Recorded before detection starts, so a later call replaces it and the earlier result
            // fails the equality check at completion.
            _detectedString = toDetect;
            LanguageDetectionService.DetectLanguageAsync(toDetect).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && _detectedString == toDetect)
                {
                    languageDetected(t.Result);
                }
            });
        }

        public void ShowQuickSearchIcon(bool isReadOnly)
        {
            var automationData = AutomationWatcher?.CurrentQuickSearchData;
            if (automationData == null) return;

            _isReadOnly = isReadOnly;

            // The settings button is hidden again every time the icon is shown.
            _isSettingsVisible = false;
            // When the new selection no longer contains the text that was detected, the view is
            // reset. The reset clears _detectedString, so detection runs again below.
            if (_detectedString != null && !automationData.Text.Contains(_detectedString))
            {
                SetDefaultView();
            }
            else
            {
                SetCurrentView();
            }

            // A selection that still contains the previously detected text reuses that result
            // without starting a new detection.
            if (_detectedString == null)
            {
                DetectLanguage(automationData.Text);
            }

            Show();
            TooltipsStrings.Instance.UpdateTooltips();
            
            var mousePosition = SelectionSource.GetMousePosition();

            var dpi = VisualTreeHelper.GetDpi(this);
            var dpix = dpi.PixelsPerInchX;
            var dpiy = dpi.PixelsPerInchY;

            // Converts to device pixels from 96 DPI; at 144 DPI the factor is 1.5, so a Width of
            // 40 becomes 60.
            var width  = Convert.ToInt32(Width * (dpix / 96.0));
            var height = Convert.ToInt32(Height* (dpiy / 96.0));

            // With FirstSelectionTop 200, LastSelectionTop 260 and LastSelectionHeight 20, the
            // extent is 80 and middleTop is 240.
            var selectionHeight = automationData.LastSelectionTop + automationData.LastSelectionHeight - automationData.FirstSelectionTop;
            var middleTop = automationData.FirstSelectionTop + (selectionHeight / 2);

            // The icon goes above the first line, overlapping it by 12, when the mouse is in the
            // upper half of a multi-line selection and the app is not in the always-bottom list.
            // Otherwise it goes 12 above the bottom of the last line. Using the numbers above, a
            // mouse Y of 230 places it above.
            WindowPlacementService.SetWindowPos(Handle, 
                WindowPlacementService.TopmostHandle,
                mousePosition.X - 10,
                mousePosition.Y <= middleTop && !automationData.IsOneSelection && QuickSearchConsts.QuickSearchAlwaysBottomIconApps.All(a => a != automationData.AppName)
                    ? automationData.FirstSelectionTop - height + 12
                    : automationData.LastSelectionTop + automationData.LastSelectionHeight - 12,
                width,
                height);

            // Brings the icon to the front without leaving it always on top.
            Topmost = true;
            Topmost = false;

            FixOutsideWindowPosition();
        }

        /// <summary>
        /// Also runs on every view change. A window pushed past the top moves below the selection.
        /// The bottom check runs last, so if both checks fire, the position above the selection
        /// wins.
        /// </summary>
        private void FixOutsideWindowPosition()
        {
            var qsData = AutomationWatcher?.CurrentQuickSearchData;
            if (qsData == null) return;

            var placement = WindowPlacementService.GetPlacementInfo(this, Handle);
            if (Left < placement.WorkingAreaLeft / placement.DpiScaleX)
            {
                Left = placement.WorkingAreaLeft / placement.DpiScaleX;
            }

            if (Left + Width > placement.WorkingAreaRight / placement.DpiScaleX)
            {
                Left = placement.WorkingAreaRight / placement.DpiScaleX - Width;
            }

            if (Top < placement.WorkingAreaTop / placement.DpiScaleY)
            {
                Top = (qsData.LastSelectionTop + qsData.LastSelectionHeight - 12) / placement.DpiScaleY;
            }

            if (Top + Height > placement.WorkingAreaBottom / placement.DpiScaleY)
            {
                Top = qsData.FirstSelectionTop / placement.DpiScaleY - Height;
            }
        }

        private void IconBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            _settingsTimer?.Start();
        }

        private void IconBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            _settingsTimer?.Stop();
        }

        /// <summary>
        /// Clears writer mode, settings visibility and the detection state, so the next
        /// ShowQuickSearchIcon starts detection again.
        /// </summary>
        private void SetDefaultView()
        {
            _isWriterMode = false;
            _isSettingsVisible = false;
            _detectedLanguage = null;
            _detectedString = null;
            SetCurrentView();
        }

        private void SetCurrentView()
        {
            if (_currentView == QSIconView.qsWrite || _currentView == QSIconView.qsWriteSettings)
            {
                IconBorderWriter.Visibility = Visibility.Visible;
                IconBorder.Visibility = Visibility.Hidden;
            }
            else
            {
                IconBorder.Visibility = Visibility.Visible;
                IconBorderWriter.Visibility = Visibility.Hidden;
            }

            if (_currentView == QSIconView.qsWriteSettings || _currentView == QSIconView.qsDefaultSettings)
            {
                // The settings button sits at a left margin of 40 beside the default icon and 68
                // beside the writer icon, 28 from the top.
                var leftMargin = _currentView == QSIconView.qsDefaultSettings ? 40 : 68;
                IconBorderSettings.Margin = new Thickness(leftMargin, 28, 0, 0);
                IconBorderSettings.Visibility = Visibility.Visible;
            }
            else
            {
                IconBorderSettings.Visibility = Visibility.Hidden;
            }

            FixOutsideWindowPosition();
        }

        private void IconWindow_Deactivated(object sender, EventArgs e)
        {
            SetDefaultView();
        }

        /// <summary>
        /// The view is reset at once, but the window itself is hidden when _hideTimer ticks.
        /// </summary>
        public void HideWindow()
        {
            SetDefaultView();
            _hideTimer.Start();
        }

        private void hideTimerOnTick(object? sender, EventArgs e)
        {
            _hideTimer.Stop();
            Dispatcher.Invoke(Hide);
        }

        private void ButtonSettings_OnClick(object sender, RoutedEventArgs e)
        {
            HideWindow();

            // The icon is hidden before the settings open; OpenSettings is called without a null
            // check on QuickSearchUiService.
            Dispatcher.Invoke(async () => await QuickSearchUiService.OpenSettings());
        }

        /// <summary>
        /// The default icon starts a normal translation.
        /// </summary>
        private void VelderixButtonClick(object sender, RoutedEventArgs e)
        {
            ActivateTranslation(false, QSModes.Translate);
        }
        
        /// <summary>
        /// The quill icon starts a correction.
        /// </summary>
        private void ButtonQuill_OnClick(object sender, RoutedEventArgs e)
        {
            ActivateTranslation(true, QSModes.Correct);
        }
    }
}
