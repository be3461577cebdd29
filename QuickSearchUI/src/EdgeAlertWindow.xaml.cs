/*
 * Shows a small popup next to the end of the current text selection and keeps one shared instance
 * of it. Callers get the window through Instance and call ShowEdgeAlertWindow with the selection
 * data and a placement service. That call places the window under the selection, raises it above
 * other windows, and then pulls it back inside the monitor's working area. Every close path
 * (Escape, the close button, HideEdgeWindow, CloseEdgeWindow) closes the window and clears the
 * shared instance, so the next Instance access builds a fresh window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using QuickSearchCore;

namespace QuickSearchUI
{
	public partial class EdgeAlertWindow : Window
    {
        /// <summary>
        /// The one shared window, or null after any close; a closed WPF window cannot be shown
        /// again, which is why every close path resets this.
        /// </summary>
        private static EdgeAlertWindow _instance = null;

        private QuickSearchData? _qsData;
        private IWindowPlacementService? _windowPlacementService;

        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        
        private const int GWL_EXSTYLE = -20;

        /// <summary>
        /// Extended window style flag that stops clicks on the popup from taking activation away
        /// from the window that holds the selection.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// The style is set here because the native window handle exists only once the source is
        /// initialized.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var helper = new WindowInteropHelper(this);
            SetWindowLong(helper.Handle, GWL_EXSTYLE, GetWindowLong(helper.Handle, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
        }

        /// <summary>
        /// Created on first access and again on the first access after each close.
        /// </summary>
        public static EdgeAlertWindow Instance 
        {
            get 
            { 
                if (_instance == null)
                {
                    _instance = new EdgeAlertWindow();
                }

                return _instance;
            }
        }

        private void EdgeAlertWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                _instance = null;
            }
        }

        /// <summary>
        /// Gives IntPtr.Zero until the native window exists, which is why ShowEdgeAlertWindow calls
        /// Show before it uses the handle.
        /// </summary>
        public IntPtr Handle => new WindowInteropHelper(this).Handle;

        public static readonly DependencyProperty BackgroundColorProperty =
            DependencyProperty.Register(nameof(BackgroundColor), typeof(string), typeof(EdgeAlertWindow),
                new PropertyMetadata(null));

        public string BackgroundColor
        {
            get => (string)GetValue(BackgroundColorProperty);
            set => SetValue(BackgroundColorProperty, value);
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
            _instance = null;
        }

        /// <summary>
        /// FindResource throws if SurfaceBrush cannot be found, and the cast to SolidColorBrush
        /// followed by ! expects that resource to be a solid brush.
        /// </summary>
        public EdgeAlertWindow()
        {
            InitializeComponent();

            var found = this.FindResource("SurfaceBrush") as System.Windows.Media.SolidColorBrush;
            var color = found!.Color;
            // Formats the colour as #RRGGBB and drops alpha; for example, R=32 G=33 B=36 gives
            // "#202124".
            BackgroundColor = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }

        /// <summary>
        /// Both arguments are stored before the null check, so FixOutsideWindowPosition sees the
        /// same values and also returns early when either is null.
        /// </summary>
        public void ShowEdgeAlertWindow(QuickSearchData? qsData, IWindowPlacementService? windowPlacementService)
        {
            _qsData = qsData;
            _windowPlacementService = windowPlacementService;
            if (_qsData == null || _windowPlacementService == null) return;
            // Hiding first means a popup that is already on screen is shown again at the new
            // selection.
            if (IsVisible)
            {
                Hide();
            }

            Left = _qsData.LastSelectionLeft - 15;
            Top = _qsData.LastSelectionTop + _qsData.LastSelectionHeight - 15;
            Show();

            var placement = _windowPlacementService.GetPlacementInfo(this, Handle);

            // Converts the size to physical pixels for SetWindowPos; a Width of 300 at DpiScaleX
            // 1.5 becomes 450.
            var width = Convert.ToInt32(Width * placement.DpiScaleX);
            var height = Convert.ToInt32(Height * placement.DpiScaleY);

            var monitorX = _qsData.LastSelectionLeft - 15;
            var monitorY = _qsData.LastSelectionTop + _qsData.LastSelectionHeight - 15;

            _windowPlacementService.SetWindowPos(Handle, _windowPlacementService.TopmostHandle, monitorX, monitorY, width, height);
            // Setting Topmost and then clearing it brings the window to the front without leaving
            // it always on top.
            Topmost = true;
            Topmost = false;

            FixOutsideWindowPosition();
        }

        /// <summary>
        /// Working-area bounds are divided by the DPI scale so they can be compared with Left, Top,
        /// Width and Height. The right-edge check runs after the left-edge check, so it wins when
        /// the window is wider than the area.
        /// </summary>
        private void FixOutsideWindowPosition()
        {
            if (_qsData == null || _windowPlacementService == null) return;

            var placement = _windowPlacementService.GetPlacementInfo(this, Handle);
            if (Left < placement.WorkingAreaLeft / placement.DpiScaleX)
            {
                Left = placement.WorkingAreaLeft / placement.DpiScaleX;
            }

            if (Left + Width > placement.WorkingAreaRight / placement.DpiScaleX)
            {
                Left = placement.WorkingAreaRight / placement.DpiScaleX - Width;
            }

            // The bottom check allows 8 units of overhang before the window counts as outside.
            var isAboveBottom = (Top + (Height - 8)) >
                                placement.WorkingAreaBottom / placement.DpiScaleY;
            var isBelowTop = Top < placement.WorkingAreaTop / placement.DpiScaleY;

            if (isBelowTop || isAboveBottom)
            {
                // Moves the window above the first selected line; with FirstSelectionTop 900,
                // DpiScaleY 1.5 and Height 100, Top becomes 500.
                Top = (_qsData.FirstSelectionTop / placement.DpiScaleY) - Height;
            }
        }

        /// <summary>
        /// Behaves the same as CloseEdgeWindow: it closes the window and drops the instance, and
        /// does nothing when no instance exists.
        /// </summary>
        public static void HideEdgeWindow()
        {
			if (_instance == null) return;
			Instance.Close();
            _instance = null;
        }

        public static void CloseEdgeWindow()
        {
            if (_instance == null) return;
            Instance.Close();
            _instance = null;
        }

        /// <summary>
        /// False when no instance exists, so checking visibility never creates a window.
        /// </summary>
        public static bool IsEdgeWindowVisible => _instance?.IsVisible ?? false;
    }
}
