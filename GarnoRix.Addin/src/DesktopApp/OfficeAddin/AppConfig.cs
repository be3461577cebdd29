/*
 * Holds static add-in settings and sets up NLog file logging once per process. ConfigureLogger
 * writes to addin.log under the shared log folder, at levels from LogLevel up to Fatal, either
 * directly or through a bounded asynchronous queue.
 */
using System.IO;
using System.Runtime.InteropServices;
using DesktopApp.Common;
using DesktopApp.Common.Helpers;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace DesktopApp.OfficeAddin
{
    // Don't make this ComVisible
    [ComVisible(false)]
    public class AppConfig
    {
        // Log Settings
        public static bool DebugLog = true;

        // DevTools
        public static bool OpenDevTools = false;

        public static string RunAppPath = "/AddinContent/index.html";

        public static LogLevel LogLevel = LogLevel.Debug;

        public const int MinWidth = 320;

        public const int InitialWidth = 350;
        private static bool initialized = false;

        internal static void ConfigureLogger(bool @async)
        {
            if (initialized)
                return;

            // The flag is set before DebugLog is checked, so if logging is off on the first call,
            // later calls return early and never configure it.
            initialized = true;

            if (DebugLog)
            {
                var logFileName = Path.Combine(Consts.LogFileFolder, @"addin.log");

                var config = new LoggingConfiguration();
                var fileTarget = new FileTarget("logfile") { FileName = logFileName };
              
                if (@async)
                {
                    // Queues up to 1000 events for a background writer; when the queue is full,
                    // further events are discarded.
                    var wrapper = new AsyncTargetWrapper(fileTarget, 1000, AsyncTargetWrapperOverflowAction.Discard);
                    config.AddRule(LogLevel, LogLevel.Fatal, wrapper);
                }
                else
                {
                    config.AddRule(LogLevel, LogLevel.Fatal, fileTarget);

                }
                // Replaces any existing NLog configuration as a whole.
                LogManager.Configuration = config;

            }
        }
    }
}
