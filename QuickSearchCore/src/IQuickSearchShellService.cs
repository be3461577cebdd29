/*
 * Declares shell operations: bring the app forward, show dialog or error messages, exit with a
 * code, and open a URL asynchronously.
 */
using System.Threading.Tasks;

namespace QuickSearchCore
{
    public interface IQuickSearchShellService
    {
        void BringAppToFront();

        void ShowDialogMessage(string message, string caption = "");

        void ShowErrorMessage(string message, string caption);

        void ExitApplication(int exitCode);

        Task OpenWebUrl(string url);
    }
}
