/*
 * Creates and removes a shortcut (.lnk) in the user's Start menu Programs folder that points at
 * this assembly's file. Both operations work on the same path from GetShortcutPath. Creation makes
 * the vendor folder if needed and leaves an existing shortcut alone. Both operations log failures
 * instead of throwing them.
 */
using NLog;
using System;
using System.IO;
using System.Reflection;

namespace DesktopApp.Helpers
{
    public class ShortcutHelper
    {
        /// <summary>
        /// Expression-bodied, so the logger is looked up on every access rather than cached.
        /// </summary>
        static NLog.ILogger Logger => LogManager.GetCurrentClassLogger();

        public static string AutoStartPath => GetExePath();

        /// <summary>
        /// Location is the file path of the executing assembly; it is the default shortcut target
        /// and the AutoStartPath.
        /// </summary>
        static string GetExePath() => Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Dots are stripped from the vendor name for the subfolder (e.g. "A.B" becomes "AB"), and
        /// ".lnk" is appended after the product name.
        /// </summary>
        public static string GetShortcutPath() => Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Common.Consts.VendorName.Replace(".", "")), Common.Consts.ProductName) + ".lnk";

        public static void CreateShortcut()
        {
            string filePath = GetShortcutPath();
            // The bool result is discarded, so the debug line is logged even when creation failed.
            CreateShortcut(filePath);
            Logger.Debug("CreateShortcut: " + filePath);
        }

        static bool CreateShortcut(String shortcutFileName, string targetFileName = null)
        {
            // An existing file counts as success and is not overwritten, even if it points
            // elsewhere.
            if (System.IO.File.Exists(shortcutFileName))
            {
                return true;
            }
            try
            {
                // Saving would fail if the vendor subfolder did not exist yet.
                CreateDirectory(shortcutFileName);

                if (string.IsNullOrEmpty(targetFileName))
                {
                    targetFileName = ShortcutHelper.GetExePath();
                }
                using (var shortcut = new ShellLink())
                {
                    shortcut.TargetPath = targetFileName;
                    shortcut.Arguments = "";
                    shortcut.Save(shortcutFileName);
                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "Shortcut creating error.");
                // Any failure, including folder creation, yields false after logging.
                return false;
            }
            return true;
        }

        public void RemoveShortcut()
        {
            var path = GetShortcutPath();
            if (System.IO.File.Exists(path))
            {
                try
                {
                    System.IO.File.Delete(path);
                    Logger.Debug("RemoveShortcut: " + path);
                }
                catch (Exception exc) { Logger.Error(exc, "Shortcut removing error."); }
            }
        }

        private static void CreateDirectory(String file)
        {
            var dir = Path.GetDirectoryName(file);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
    }
}
