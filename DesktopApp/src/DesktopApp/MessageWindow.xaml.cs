/*
 * Message dialog whose OK button, Cancel button and close command each set DialogResult before
 * closing, so a ShowDialog caller gets true only from OK. The constructor stores Caption and
 * Message before InitializeComponent. It hides the Cancel button unless okCancel is set and hides
 * the caption block when the caption is empty. Pressing the left mouse button on the title bar
 * drags the window.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DesktopApp
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window
    {
        public string Caption { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Passes an empty caption, which collapses the caption block.
        /// </summary>
        public MessageWindow(string message, bool okCancel = false)
            : this("", message, okCancel)
        {
        }

        public MessageWindow(string caption, string message, bool okCancel = false)
        {
            // If reading the main window throws, the exception is dropped and the dialog opens
            // with no owner.
            try
            {
                this.Owner = App.Current.MainWindow;
            }
            catch(Exception ex)
            {

            }
            this.Caption = caption;
            this.Message = message;

            InitializeComponent();

            btnCancel.Visibility = okCancel ? Visibility.Visible : Visibility.Collapsed;
            txtCaption.Visibility = !String.IsNullOrEmpty(caption) ? Visibility.Visible : Visibility.Collapsed;

            titleBar.MouseDown += (s, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    this.DragMove();
                }
            };
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Executed_Close(object sender, ExecutedRoutedEventArgs e)
        {
            this.DialogResult = false;
            SystemCommands.CloseWindow(this);
        }
    }
}
