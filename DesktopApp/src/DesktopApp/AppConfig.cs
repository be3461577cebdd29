using System.IO;
using DesktopApp.Common;
using DesktopApp.Common.Helpers;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using QuickSearchCore;

namespace DesktopApp
{
    /// <summary>
    /// The desktop program's settings.
    /// </summary>
    public static class AppConfig
    {
        // Log Settings
        public static bool DebugLog = true;

        public static LogLevel LogLevel = LogLevel.Debug;

        /// <summary>
        /// The executable's name, which the deep-link scheme starts.
        /// </summary>
        public static string ProcessName = "DesktopApp";

        /// <summary>
        /// Windows 10 1809, the first build with the WebView2 runtime and the UI Automation text
        /// events quick search needs; 0 turns the check off.
        /// </summary>
        public static int WindowsMinBuildNumber = 17763;

        // Window colours, "#RRGGBB" in upper case (the dark theme is recognised by its colour).
        public static string DarkBackgroundColor = "#202020";
        public static string LightBackgroundColor = "#F9F9F9";
        public static string DarkForegroundColor = "#FFFFFF";
        public static string LightForegroundColor = "#1B1B1B";

        /// <summary>
        /// The pop-up header colour in the light theme; null takes the theme's brush.
        /// </summary>
        public static string QSHeaderColor = null;

        public static QuickSearchAction DefaultQuickSearchAction = QuickSearchAction.Translate;

        public static bool ShowQuickSearchQuillIcon = true;

        // Web UI: an http(s) address, or a path under the install folder.
        public static string RunAppPath = "Content/index.html";
        public static string PopupRunAppPath = "Content/index.html";

        // DevTools
        public static bool OpenDevTools = false;

        /// <summary>
        /// 0 turns automatic update checks off.
        /// </summary>
        public static int CheckForUpdatesEveryMinutes = 240;

        /// <summary>
        /// The update feed (an appcast). A setting (registry value "UpdateFeedUrl" under the
        /// product's key) points it elsewhere; the default is this machine.
        /// </summary>
        public static string UpdateFeedUrl => RegistryHelper.GetRegistrySetting("UpdateFeedUrl") ?? "http://localhost:8080/updates/appcast.xml";

        private static bool initialized = false;

        /// <summary>
        /// Logs to app.log in the log folder, through a queue that drops entries when full so
        /// logging never blocks the UI thread. Runs once per process.
        /// </summary>
        public static void ConfigureLogger()
        {
            if (initialized)
                return;

            initialized = true;

            if (DebugLog)
            {
                var config = new LoggingConfiguration();
                var fileTarget = new FileTarget("logfile") { FileName = Path.Combine(Consts.LogFileFolder, @"app.log") };
                var wrapper = new AsyncTargetWrapper(fileTarget, 1000, AsyncTargetWrapperOverflowAction.Discard);
                config.AddRule(LogLevel, LogLevel.Fatal, wrapper);
                LogManager.Configuration = config;
            }
        }
    }
}
