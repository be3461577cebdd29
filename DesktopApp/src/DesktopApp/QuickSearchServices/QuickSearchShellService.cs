/*
 * Gives the quick search component access to app windows, message dialogs, URL opening and process
 * exit.
 */
using DesktopApp.Helpers;
using QuickSearchCore;
using System.Threading.Tasks;
using System.Windows;

namespace DesktopApp.QuickSearchServices
{
    internal sealed class QuickSearchShellService : IQuickSearchShellService
    {
        public void BringAppToFront()
        {
            // Failures while raising the window are swallowed, so quick search callers are not
            // interrupted.
            try
            {
                App.Current.BringToFront();
            }
            catch
            {
            }
        }

        public void ShowDialogMessage(string message, string caption = "")
        {
            // Without a caption the message-only constructor is used; the dialog blocks until it
            // is closed.
            MessageWindow wnd = string.IsNullOrEmpty(caption) ? new MessageWindow(message, false) : new MessageWindow(caption, message, false);
            wnd.ShowDialog();
        }

        public void ShowErrorMessage(string message, string caption)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ExitApplication(int exitCode)
        {
            System.Environment.Exit(exitCode);
        }

        public Task OpenWebUrl(string url)
        {
            return UriHelper.OpenWebUrl(url);
        }
    }
}
