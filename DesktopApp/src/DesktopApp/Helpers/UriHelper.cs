/*
 * Opens a URL through the shell on a background task, then polls the started process up to 20
 * times, 100 ms apart (about two seconds). Once the process reports a main window, that window is
 * brought to the foreground. Errors are logged, not thrown.
 */
using DesktopApp.Common.Utils;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using NLog;

namespace DesktopApp.Helpers
{
    /// <summary>
    /// Helper class for Uri
    /// </summary>
    public static class UriHelper
    {
        /// <summary>
        /// Open Web url in default browser.
        /// </summary>
        /// <param name="url">Web url</param>
        public static async Task OpenWebUrl(string url)
        {
            // The blocking polling and sleeps run off the caller's thread.
            await Task.Factory.StartNew(() =>
            {
                var process = new Process();
                try
                {
                    // Shell execute lets the system pick the URL's default handler instead of
                    // treating it as an executable.
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.FileName = url;
                    process.Start();
                    // Stays zero until the process reports a window, which ends the loop early.
                    var handle = IntPtr.Zero;
                    for (int i = 0; i < 20; i++)
                    {
                        try
                        {
                            // Can throw, for example when the process has already exited; the
                            // exception is ignored and polling continues.
                            handle = process.MainWindowHandle;
                        }
                        catch
                        {
                            //do nothing
                        }
                        if (handle.ToInt32() > 0)
                        {
                            WinApiStatics.SetForegroundWindow(handle);
                            break;
                        }
                        Thread.Sleep(100);
                    }
                }
                catch (Exception e)
                {
                    LogManager.GetCurrentClassLogger().Error("Cannot open Url: " + e.Message);
                }
                finally
                {
                    // Releases only the Process object; the opened application keeps running.
                    process.Dispose();
                }
            });
        }

        /// <summary>
        /// Match a query parameter in deeplink url.
        /// </summary>
        private static readonly Regex _regex = new Regex(@"[?&](\w[\w.]*)=([^?&]+)");
    }
}
