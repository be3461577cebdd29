using NLog;
using QuickSearchCore;
using QuickSearchRuntime.Helpers;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Timer = System.Timers.Timer;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// Watches, through UI Automation, the text selection of the focused element in other
    /// programs. A selection that settles is read with its bounds, program and site, prepared, and
    /// checked against the availability rules; then the icon (or, for a double-click, the pop-up)
    /// is shown. A low-level mouse hook tells double-clicks apart.
    /// </summary>
    public class AutomationWatcher : IAutomationWatcher
    {
        private static ILogger Logger => LogManager.GetCurrentClassLogger();
        private const int SelectionSettleMs = 300;
        private const int SkipSelectionMs = 1000;
        private const int HyphenWordLimit = 50;

        private readonly QuickSearchModuleOptions _options;
        private readonly ISelectionSource _selectionSource;
        private readonly IWindowPlacementService _placement;
        private readonly Func<IQuickSearchUiService> _uiService;
        private readonly int _ownProcessId = Process.GetCurrentProcess().Id;
        private readonly Timer _selectionTimer = new Timer(SelectionSettleMs) { AutoReset = false };
        private readonly object _lock = new object();

        private AutomationElement _watchedElement;
        private AutomationEventHandler _selectionHandler;
        private AutomationFocusChangedEventHandler _focusHandler;
        private NativeMethods.HookProc _mouseProc;
        private IntPtr _mouseHook = IntPtr.Zero;
        private bool _registered;
        private DateTime _skipUntil = DateTime.MinValue;
        private DateTime _lastButtonUp = DateTime.MinValue;
        private DateTime _lastDoubleClick = DateTime.MinValue;

        public AutomationWatcher(QuickSearchModuleOptions options, ISelectionSource selectionSource, IWindowPlacementService placement, Func<IQuickSearchUiService> uiService)
        {
            _options = options;
            _selectionSource = selectionSource;
            _placement = placement;
            _uiService = uiService;
            _selectionTimer.Elapsed += (s, e) => ProcessSelection();
        }

        /// <summary>
        /// The rules that decide where quick search shows; set by the module.
        /// </summary>
        public QSAvailabilityHelper Helper { get; set; }

        public QuickSearchData CurrentQuickSearchData { get; internal set; } = new AutomationQuickSearchData();

        private bool IsShuttingDown => _options.ShutdownHandle?.WaitOne(0) == true;

        public void RegisterQuickSearch()
        {
            lock (_lock)
            {
                if (_registered) return;
                _registered = true;
            }

            _focusHandler = OnFocusChanged;
            Automation.AddAutomationFocusChangedEventHandler(_focusHandler);
            _options.Dispatcher.Invoke(() =>
            {
                _mouseProc = MouseHook;
                _mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _mouseProc, NativeMethods.GetModuleHandle(null), 0);
            });
            UpdateEvents();
        }

        public void UnregisterQuickSearch()
        {
            lock (_lock)
            {
                if (!_registered) return;
                _registered = false;
            }

            StopTimers();
            try
            {
                Automation.RemoveAllEventHandlers();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Removing automation handlers");
            }

            _watchedElement = null;
            _options.Dispatcher.Invoke(() =>
            {
                if (_mouseHook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(_mouseHook);
                _mouseHook = IntPtr.Zero;
            });
        }

        /// <summary>
        /// Watches the element that has the focus now.
        /// </summary>
        public void UpdateEvents()
        {
            try
            {
                Watch(AutomationElement.FocusedElement);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "No focused element");
            }
        }

        public void StopTimers()
        {
            _selectionTimer.Stop();
        }

        /// <summary>
        /// The next selection change is someone else's (the Office add-in selecting text), so it
        /// shows nothing.
        /// </summary>
        public void SkipSelectionChange()
        {
            _skipUntil = DateTime.UtcNow.AddMilliseconds(SkipSelectionMs);
            StopTimers();
        }

        public void SelectCurrentRange()
        {
            (CurrentQuickSearchData as AutomationQuickSearchData)?.PrepareSelectionForReplace();
        }

        public void ReactivateQuickSearch()
        {
            UnregisterQuickSearch();
            RegisterQuickSearch();
        }

        public void HideTooltip()
        {
            var ui = _uiService();
            if (ui?.IsIconVisible == true)
            {
                _options.Dispatcher.Invoke(ui.HideIcon);
            }
        }

        /// <summary>
        /// Takes the selection through the clipboard where UI Automation is not enough: for the
        /// shortcut (nothing was read yet) and in programs whose automation text is unreliable.
        /// The shortcut's selection is copied once: the icon's branch it goes on to finds the text
        /// taken.
        /// </summary>
        public void UpdateTextUsingClipboard(QSModes qsMode)
        {
            var data = CurrentQuickSearchData;
            if (qsMode != QSModes.qmHotkey && !(data.AppName != null && data.AlwaysUseCtrlC)
                || qsMode == QSModes.qmHotkey && data.InitialText != null)
            {
                return;
            }

            var ctrlCPressed = qsMode == QSModes.qmHotkey && (_options.HotkeyService?.CtrlCKeyInHotkey ?? false);
            var selection = _selectionSource.GetTextSelection(ctrlCPressed);
            if (!string.IsNullOrWhiteSpace(selection?.Text))
            {
                data.PrepareText(selection.Text);
            }
            else if (qsMode == QSModes.qmHotkey)
            {
                data.Text = string.Empty;
            }
        }

        public bool TryGetFocusedSelectionContext(out AutomationSelectionContext context)
        {
            context = null;
            try
            {
                var element = AutomationElement.FocusedElement;
                var range = element == null ? null : SelectedRange(element);
                if (range == null) return false;
                var rects = range.GetBoundingRectangles();
                var bounds = rects.Length == 0 ? Rect.Empty : rects.Aggregate(Rect.Union);
                context = new AutomationSelectionContext
                {
                    Bounds = bounds.IsEmpty ? new double[0] : new[] { bounds.Left, bounds.Top, bounds.Width, bounds.Height },
                    IsSelectionReadOnly = IsReadOnly(element, NativeMethods.GetProcessName(element.Current.ProcessId)),
                    FocusedProcessId = element.Current.ProcessId,
                };
                return true;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "No selection context");
                return false;
            }
        }

        public int? TryGetFocusedElementProcessId()
        {
            try
            {
                return AutomationElement.FocusedElement?.Current.ProcessId;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void OnFocusChanged(object sender, AutomationFocusChangedEventArgs e)
        {
            if (IsShuttingDown) return;
            try
            {
                Watch(sender as AutomationElement);
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Focus change");
            }
        }

        /// <summary>
        /// Moves the selection handler to the element, if it has text. Elements of this process
        /// (the pop-up, the main window) are not watched.
        /// </summary>
        private void Watch(AutomationElement element)
        {
            if (element == null || element.Current.ProcessId == _ownProcessId) return;

            lock (_lock)
            {
                if (!_registered) return;
                if (_watchedElement != null && _selectionHandler != null)
                {
                    try
                    {
                        Automation.RemoveAutomationEventHandler(TextPattern.TextSelectionChangedEvent, _watchedElement, _selectionHandler);
                    }
                    catch (Exception)
                    {
                        // The element may be gone already.
                    }
                }

                _watchedElement = null;
                if (!(bool)element.GetCurrentPropertyValue(AutomationElement.IsTextPatternAvailableProperty))
                {
                    return;
                }

                _watchedElement = element;
                _selectionHandler = (s, args) =>
                {
                    if (IsShuttingDown || DateTime.UtcNow < _skipUntil) return;
                    _selectionTimer.Stop();
                    _selectionTimer.Start();
                };
                Automation.AddAutomationEventHandler(TextPattern.TextSelectionChangedEvent, element, TreeScope.Element, _selectionHandler);
            }
        }

        private IntPtr MouseHook(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && wParam.ToInt32() == NativeMethods.WM_LBUTTONUP)
            {
                var now = DateTime.UtcNow;
                if ((now - _lastButtonUp).TotalMilliseconds <= NativeMethods.GetDoubleClickTime())
                {
                    _lastDoubleClick = now;
                }
                _lastButtonUp = now;
            }

            return NativeMethods.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        }

        private void ProcessSelection()
        {
            if (IsShuttingDown || DateTime.UtcNow < _skipUntil) return;
            var element = _watchedElement;
            var ui = _uiService();
            try
            {
                var data = element == null ? null : ReadSelection(element);
                var isDoubleClick = (DateTime.UtcNow - _lastDoubleClick).TotalMilliseconds < SelectionSettleMs + 700;
                var source = data == null ? null : QuickSearchAvailability.Decide(Helper, data, isDoubleClick);
                if (source == null)
                {
                    if (ui?.IsIconVisible == true) _options.Dispatcher.Invoke(ui.HideIcon);
                    return;
                }

                data.QSSource = source.Value;
                CurrentQuickSearchData = data;
                _options.Dispatcher.Invoke(() =>
                {
                    if (ui == null || ui.IsWindowVisible) return;
                    if (source == QSSources.DoubleClick)
                    {
                        data.QSMode = QSModes.qmTranslateIconClick;
                        ui.ShowWindow(false, string.Empty, data);
                    }
                    else
                    {
                        ui.ShowIcon(data.IsSelectionReadOnly);
                    }
                });
            }
            catch (Exception ex)
            {
                // The element may have gone or stopped answering; nothing is shown.
                Logger.Debug(ex, "Reading the selection failed");
            }
        }

        /// <summary>
        /// Null when there is no usable selection.
        /// </summary>
        private AutomationQuickSearchData ReadSelection(AutomationElement element)
        {
            var range = SelectedRange(element);
            if (range == null) return null;
            var text = range.GetText(QuickSearchConsts.QuickSearchTotalSymbolsCount + 1);
            if (string.IsNullOrWhiteSpace(text)) return null;

            var processId = element.Current.ProcessId;
            var data = new AutomationQuickSearchData
            {
                Range = range,
                Hwnd = _selectionSource.GetForegroundWindow(),
                AppName = NativeMethods.GetProcessName(processId),
                OldProcess = processId,
            };
            data.IsSelectionReadOnly = IsReadOnly(element, data.AppName);
            if (data.IsAppBrowser) ReadBrowserAddress(data);
            if (!data.PrepareText(text)) return null;
            if (data.WordsCount == 1) ExtendToHyphenatedWord(data);

            var paragraph = range.Clone();
            paragraph.ExpandToEnclosingUnit(TextUnit.Paragraph);
            data.Sentence = paragraph.GetText(QuickSearchConsts.QuickSearchTotalSymbolsCount);

            SetBounds(data, range.GetBoundingRectangles());
            return data;
        }

        private static TextPatternRange SelectedRange(AutomationElement element)
        {
            if (!(element.GetCurrentPattern(TextPattern.Pattern) is TextPattern pattern)
                || pattern.SupportedTextSelection == SupportedTextSelection.None)
            {
                return null;
            }

            var ranges = pattern.GetSelection();
            return ranges.Length == 0 ? null : ranges[0];
        }

        /// <summary>
        /// Writable when the element says so through its value, or when it is an edit box or an
        /// Office document; everything else (web pages, viewers) is read only.
        /// </summary>
        private static bool IsReadOnly(AutomationElement element, string appName)
        {
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var value))
            {
                return ((ValuePattern)value).Current.IsReadOnly;
            }

            return element.Current.ControlType != ControlType.Edit
                && !QuickSearchConsts.QuickSearchOffice.Contains(appName ?? string.Empty);
        }

        /// <summary>
        /// The browser's address bar: the first edit box of its window that holds an address.
        /// </summary>
        private static void ReadBrowserAddress(QuickSearchData data)
        {
            try
            {
                var window = AutomationElement.FromHandle(data.Hwnd);
                data.BrowserTitle = window.Current.Name;
                var edits = window.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
                foreach (AutomationElement edit in edits)
                {
                    if (!edit.TryGetCurrentPattern(ValuePattern.Pattern, out var value)) continue;
                    var address = ((ValuePattern)value).Current.Value;
                    if (string.IsNullOrWhiteSpace(address) || address.Contains(" ")) continue;
                    if (!address.Contains("://")) address = "https://" + address;
                    if (Uri.TryCreate(address, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host))
                    {
                        data.BrowserUrl = uri.ToString();
                        data.DomainName = uri.Host.ToLowerInvariant();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "No browser address");
            }
        }

        /// <summary>
        /// A double-click selects only part of "well-known"; the whole word is taken, and selected
        /// again before a replacement.
        /// </summary>
        private static void ExtendToHyphenatedWord(AutomationQuickSearchData data)
        {
            var range = data.Range.Clone();
            var grown = false;
            foreach (var endpoint in new[] { TextPatternRangeEndpoint.Start, TextPatternRangeEndpoint.End })
            {
                var direction = endpoint == TextPatternRangeEndpoint.Start ? -1 : 1;
                for (int i = 0; i < HyphenWordLimit; i++)
                {
                    var probe = range.Clone();
                    if (probe.MoveEndpointByUnit(endpoint, TextUnit.Character, direction) == 0) break;
                    var text = probe.GetText(-1);
                    var added = endpoint == TextPatternRangeEndpoint.Start ? text.FirstOrDefault() : text.LastOrDefault();
                    if (!char.IsLetter(added) && added != '-') break;
                    range = probe;
                    grown = true;
                }
            }

            var word = range.GetText(-1).Trim('-');
            if (grown && word.Contains("-") && word.Length > data.Text.Length)
            {
                data.IsFullHyphenWord = true;
                data.Range = range;
                data.PrepareText(word);
            }
        }

        internal void SetBounds(QuickSearchData data, Rect[] rects)
        {
            if (rects.Length == 0)
            {
                var mouse = _selectionSource.GetMousePosition();
                rects = new[] { new Rect(mouse.X, mouse.Y, 1, 16) };
            }

            var fix = QuickSearchConsts.QuickSearchNeedFixPosApps.Contains(data.AppName ?? string.Empty);
            Rect Fixed(Rect r)
            {
                if (!fix) return r;
                var topLeft = _placement.FixChromiumCoordinates(data.Hwnd, (int)r.Left, (int)r.Top);
                var bottomRight = _placement.FixChromiumCoordinates(data.Hwnd, (int)r.Right, (int)r.Bottom);
                return new Rect(new Point(topLeft.X, topLeft.Y), new Point(bottomRight.X, bottomRight.Y));
            }

            var first = Fixed(rects[0]);
            var last = Fixed(rects[rects.Length - 1]);
            data.FirstSelectionLeft = (int)first.Left;
            data.FirstSelectionTop = (int)first.Top;
            data.FirstSelectionWidth = (int)first.Width;
            data.FirstSelectionHeight = (int)first.Height;
            data.LastSelectionLeft = (int)last.Left;
            data.LastSelectionTop = (int)last.Top;
            data.LastSelectionWidth = (int)last.Width;
            data.LastSelectionHeight = (int)last.Height;
            data.IsOneSelection = rects.Length == 1;
        }
    }
}
