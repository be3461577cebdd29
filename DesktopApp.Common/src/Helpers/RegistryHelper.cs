using Microsoft.Win32;
using System;

namespace DesktopApp.Common.Helpers
{
    /// <summary>
    /// The product's settings under HKEY_CURRENT_USER (plain strings, shared with the add-in), the
    /// Windows app theme, and the run-at-login entry.
    /// </summary>
    public static class RegistryHelper
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>
        /// Null when the value does not exist.
        /// </summary>
        public static string GetRegistrySetting(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Consts.RegistryKey))
            {
                return key?.GetValue(name)?.ToString();
            }
        }

        public static void UpdateRegistrySetting(string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Consts.RegistryKey))
            {
                key.SetValue(name, value ?? string.Empty, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Without a name every setting is deleted.
        /// </summary>
        public static void DeleteRegistrySettings(string name = null)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Consts.RegistryKey, true))
            {
                if (key == null) return;
                foreach (var valueName in name == null ? key.GetValueNames() : new[] { name })
                {
                    key.DeleteValue(valueName, false);
                }
            }
        }

        /// <summary>
        /// Windows apps use the dark theme when AppsUseLightTheme is 0.
        /// </summary>
        public static bool isDarkTheme()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey))
            {
                return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
            }
        }

        public static bool IsRegisteredOnStartUp(string exePath)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                var command = key?.GetValue(Consts.ProductName) as string;
                return command != null && command.IndexOf(exePath, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public static void InstallMeOnStartUp(string commandLine)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                key.SetValue(Consts.ProductName, commandLine, RegistryValueKind.String);
            }
        }

        public static void RemoveAutoStart()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                key?.DeleteValue(Consts.ProductName, false);
            }
        }
    }
}
