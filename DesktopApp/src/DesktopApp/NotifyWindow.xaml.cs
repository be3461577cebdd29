/*
 * Notification popup placed in the bottom-right corner of the work area when it is constructed.
 * Its button raises OnSearch and its properties command raises OnProperties, so the creator can
 * react, and each then closes the window. The close command only closes it, raising neither
 * handler.
 */
namespace DesktopApp
{
    using System;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for NotifyWindow.xaml
    /// </summary>
    public partial class NotifyWindow : Window
    {
        public static RoutedCommand PropertiesCommand = new RoutedCommand();
        
        public string Caption { get; set; }

        public string Word { get; set; }

        public string Message { get; set; }

        public string WordLang { get; set; }
        internal EventHandler OnSearch;
        internal EventHandler OnProperties;

        public NotifyWindow()
        {
            this.InitializeComponent();
            this.SetWindowSizeAndPosition();
            this.wordLang.Visibility = String.IsNullOrEmpty(this.WordLang) ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Left and Top are the work-area size minus this window's size; for example, a 1920x1040
        /// work area and a 300x150 window give Left 1620 and Top 890. This runs after
        /// InitializeComponent so that Width and Height already hold their XAML values.
        /// </summary>
        private void SetWindowSizeAndPosition()
        {

            var height = System.Windows.SystemParameters.WorkArea.Height;
            var width = System.Windows.SystemParameters.WorkArea.Width;

            this.Left = width - this.Width;
            this.Top = height - this.Height;

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.OnSearch?.Invoke(this, new EventArgs());
            this.Close();
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_Close(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }
        private void CommandBinding_Executed_Properties(object sender, ExecutedRoutedEventArgs e)
        {
            this.OnProperties?.Invoke(this, new EventArgs());
            this.Close();
        }
    }
}
