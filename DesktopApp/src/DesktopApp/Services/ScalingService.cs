/*
 * Follows the Windows text scale factor and resizes the main window to match. UISettings is
 * reached by reflection at run time, and its TextScaleFactorChanged event is bound through a
 * delegate compiled for the event's own handler type. Changes are marshalled to the main window's
 * dispatcher and debounced for 500 ms. A resize requested while the window is minimized or
 * maximized is held in _pendingTextScale until the window returns to Normal. Dispose removes the
 * event subscription.
 */
using DesktopApp;
using Shared.Common.Helpers;
using System;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DesktopApp.Services
{
    public class ScalingService : IDisposable
    {
        private readonly Action<double> _onChanged;
        private object _uiSettings;          // instance of Windows.UI.ViewManagement.UISettings
        private Type _uiSettingsType;        // resolved at runtime
        private Delegate _handler;           // the actual CLR delegate instance we register
        private MethodInfo _addMethod;       // add_TextScaleFactorChanged
        private MethodInfo _removeMethod;    // remove_TextScaleFactorChanged
        /// <summary>
        /// Token returned by the add method and needed to unsubscribe in Dispose; _isSubscribed is
        /// set only when such a token came back.
        /// </summary>
        private EventRegistrationToken _token;
        private bool _isSubscribed;
        private double MaxScaling = 1.6; //maximum allowed scaling factor
        private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// Raw scale waiting to be applied; 0 means nothing is pending.
        /// </summary>
        private double _pendingTextScale;
        /// <summary>
        /// Baseline width at 100% text scale, multiplied by the scale in ApplyTextScaleResize.
        /// </summary>
        private double _mainWindowWidth;

        /// <summary>
        /// Returns at once when quick search is unavailable, leaving the timer and event unset;
        /// CurrentScaling then reports 1.0.
        /// </summary>
        ScalingService(double mainWindowWidth)
        {
            if (!OSVersion.QuickSearchAvailable)
                return;

            _mainWindowWidth = mainWindowWidth;

            // Each tick stops the timer and applies only the latest pending scale, so it fires
            // once per burst of changes.
            _debounce.Tick += (_, __) =>
            {
                _debounce.Stop();
                ApplyTextScaleResize(_pendingTextScale);
            };

            // Restoring to Normal applies a scale that arrived while the window was minimized or
            // maximized.
            MainWindow.Instance.StateChanged += (sender, __) =>
            {
                var wnd = (Window)sender;
                if (wnd.WindowState == WindowState.Normal && _pendingTextScale > 0)
                    ApplyTextScaleResize(_pendingTextScale);
            };

            // Tries the WindowsRuntime-qualified name first, then the plain one; with neither,
            // scaling stays at 1.0 while the state hook above is already attached.
            _uiSettingsType =
                Type.GetType("Windows.UI.ViewManagement.UISettings, Windows, ContentType=WindowsRuntime", false) ??
                Type.GetType("Windows.UI.ViewManagement.UISettings, Windows", false);

            if (_uiSettingsType == null) return;

            try
            {
                _uiSettings = Activator.CreateInstance(_uiSettingsType);

                var ev = _uiSettingsType.GetEvent("TextScaleFactorChanged", BindingFlags.Public | BindingFlags.Instance);
                if (ev == null) return;

                // Build a CLR delegate that matches TextScaleFactorChangedEventHandler:
                // 'void(object sender, object args)'
                _handler = CreateWinRtEventHandler(ev, UiSettings_TextScaleFactorChanged);

                _addMethod = ev.GetAddMethod(true);
                _removeMethod = ev.GetRemoveMethod(true);
                if (_addMethod == null || _removeMethod == null) return;

                var result = _addMethod.Invoke(_uiSettings, new object[] { _handler });

                // Only a real EventRegistrationToken marks the subscription as live.
                if (result is EventRegistrationToken tok)
                {
                    _token = tok;
                    _isSubscribed = true;
                }
            }
            catch
            {
                // Any failure, including an unsupported handler shape, clears all reflection
                // state, so later reads fall back to 1.0.
                Cleanup();
            }

            //Call it for the first time
            if (CurrentScaling > 0)
                ApplyTextScaleResize(CurrentScaling);
        }

        /// <summary>
        /// Adapts an Action&lt;object, object&gt; to whatever delegate type the event declares by
        /// compiling an expression that converts both arguments to object; a handler type without
        /// exactly two parameters throws NotSupportedException.
        /// </summary>
        static Delegate CreateWinRtEventHandler(EventInfo ev, Action<object, object> callback)
        {
            var handlerType = ev.EventHandlerType ?? throw new InvalidOperationException("EventHandlerType is null.");
            var invoke = handlerType.GetMethod("Invoke") ?? throw new InvalidOperationException("No Invoke() on handler type.");
            var ps = invoke.GetParameters();
            if (ps.Length != 2)
                throw new NotSupportedException("Expected a 2-parameter WinRT handler.");

            // (objParam, argParam) => callback(sender as object, args as object)
            // We pass parameters as object explicitly so we don’t need to know the concrete WinRT types.
            var p0 = Expression.Parameter(ps[0].ParameterType, "sender");   // e.g. System.Object or some WinRT type
            var p1 = Expression.Parameter(ps[1].ParameterType, "args");
            var callbackConst = Expression.Constant(callback);
            var body = Expression.Invoke(callbackConst, Expression.Convert(p0, typeof(object)), Expression.Convert(p1, typeof(object)));
            var lambda = Expression.Lambda(handlerType, body, p0, p1);
            return lambda.Compile(); // returns a delegate that satisfies the runtime handler type
        }

        public static ScalingService Instance { get; private set; }
        /// <summary>
        /// Creates the shared instance; the constructor reads MainWindow.Instance, so the main
        /// window must already exist.
        /// </summary>
        public static void Init(double mainWindowWidth)
        {
            Instance = new ScalingService(mainWindowWidth);
        }

        /// <summary>
        /// Text Scale Factor (1.0 = 100%), as reported by Windows.
        /// </summary>
        public double CurrentScaling
        {
            // Capped at MaxScaling: a Windows factor of 2.0 reads as 1.6, while 1.25 passes
            // through.
            get
            {
                if (!OSVersion.QuickSearchAvailable) return 1.0;
                return Math.Min(MaxScaling, ReadTextScaleFactor());
            }
        }

        /// <summary>
        /// Reads TextScaleFactor by reflection each time; a missing piece, a non-double value or an
        /// exception gives 1.0, and the result is not capped.
        /// </summary>
        private double ReadTextScaleFactor()
        {
            try
            {
                if (_uiSettings == null || _uiSettingsType == null) return 1.0;
                var prop = _uiSettingsType.GetProperty("TextScaleFactor", BindingFlags.Public | BindingFlags.Instance);
                if (prop == null) return 1.0;
                var v = prop.GetValue(_uiSettings, null);
                return v is double d ? d : 1.0;
            }
            catch
            {
                return 1.0;
            }
        }

        /// <summary>
        /// The DispatcherTimer and the window are touched only on the main window's dispatcher;
        /// each change restarts the 500 ms wait, so only the last value in a burst is applied.
        /// </summary>
        private void UiSettings_TextScaleFactorChanged(object sender, object args)
        {
            MainWindow.Instance.Dispatcher.BeginInvoke(new Action(() =>
            {
                _pendingTextScale = ReadTextScaleFactor();
                _debounce.Stop();
                _debounce.Start();
            }));
        }

        /// <summary>
        /// With a 500 DIP baseline and scale 1.25 on a 1920x1040 work area, the size becomes 625 by
        /// 850. Scale 0.9 gives a width of 450, raised to 480, and a height of 612, raised to 680.
        /// </summary>
        private void ApplyTextScaleResize(double newScale)
        {
            if (newScale <= 0) return;

            var window = MainWindow.Instance;

            // Don't manipulate positions, width or heights while minimized
            if (window.WindowState != WindowState.Normal)
            {
                // un-latch so we'll try again on restore
                _pendingTextScale = newScale;
                return;
            }

            // Compute intended size from baseline + scale, then clamp to current work area.
            var effective = newScale > MaxScaling ? MaxScaling : newScale;

            // Get work area of the monitor hosting the window - in WPF units (DIPs)
            var hwnd = new WindowInteropHelper(window).Handle;
            // Uses the work area of the monitor nearest the window, so a window on a secondary
            // screen stays on that screen.
            Rect work = GetWorkAreaInDips(hwnd);

            // Keep center anchored
            double centerX = window.Left + window.Width / 2;
            // The center comes from the size before resizing, so the window grows evenly around
            // its old center.
            double centerY = window.Top + window.Height / 2;

            // Intended width/height
            double targetW = Clamp(_mainWindowWidth * effective, 480, work.Width);
            // Height starts from 680 and never drops below it, even when the scale is under 1.0;
            // on a work area shorter than 680, Clamp still returns 680 because its minimum wins.
            double targetH = Clamp(680 * effective, 680, work.Height);

                window.Width = targetW;
                window.Height = targetH;

                // Recenter, then clamp into work area so the whole window remains visible
                window.Left = Clamp(centerX - targetW / 2.0, work.Left, work.Right - targetW);
                // Keeps the whole window inside the work area; a center 100 DIPs from the left
                // edge with targetW 625 gives -212.5, which is pulled back to work.Left.
                window.Top = Clamp(centerY - targetH / 2.0, work.Top, work.Bottom - targetH);

            _pendingTextScale = 0; // applied
        }
        /// <summary>
        /// When max is below min, min wins, because Math.Max is applied last.
        /// </summary>
        private static double Clamp(double v, double min, double max)
            => Math.Max(min, Math.Min(max, v));

        // ---- P/Invoke ----

        private struct RECT 
        { 
            public int left, top, right, bottom; 
        }

        /// <summary>
        /// Layout matches the Win32 MONITORINFO; cbSize must hold the struct size before
        /// GetMonitorInfo is called.
        /// </summary>
        private struct MONITORINFO
        {
            public int cbSize;      
            public RECT rcMonitor;  
            public RECT rcWork;     
            public uint dwFlags;    
        }
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Picks the nearest monitor when the window lies on none.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        /// <summary>
        /// At 144 DPI the scale is 1.5, so a work rectangle from 0,0 to 2560,1400 pixels becomes
        /// 0,0 with size 1706.67 by 933.33 DIPs; the window's DPI is used for the conversion.
        /// </summary>
        private static Rect GetWorkAreaInDips(IntPtr hwnd)
        {
            var hMon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (!GetMonitorInfo(hMon, ref mi))
            {
                // Fallback: primary screen work area in DIPs
                return SystemParameters.WorkArea;
            }

            // Convert physical pixels → WPF DIPs
            var dpi = GetDpiForWindow(hwnd); // e.g., 96 * scale
            var scale = dpi / 96.0;

            double left = mi.rcWork.left / scale;
            double top = mi.rcWork.top / scale;
            double right = mi.rcWork.right / scale;
            double bottom = mi.rcWork.bottom / scale;

            return new Rect(left, top, right - left, bottom - top);
        }
        /// <summary>
        /// Unsubscribes with the stored token when a subscription is live; errors are ignored and
        /// Cleanup always runs, after which reads return 1.0.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_uiSettings != null && _isSubscribed && _removeMethod != null)
                {
                    _removeMethod.Invoke(_uiSettings, new object[] { _token });
                }
            }
            catch { }
            finally { Cleanup(); }
        }

        /// <summary>
        /// Drops the reflection objects, so ReadTextScaleFactor falls back to 1.0 and Dispose has
        /// nothing left to remove.
        /// </summary>
        private void Cleanup()
        {
            _isSubscribed = false;
            _handler = null;
            _addMethod = null;
            _removeMethod = null;
            _uiSettings = null;
            _uiSettingsType = null;
        }
    }
}
