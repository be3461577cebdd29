/*
 * Reads the Path value under the current user's Edge default-profile registry key and returns it
 * as a string, or an empty string when the key or the value is absent.
 */
using Microsoft.Win32;

namespace QuickSearchCore
{
    public class EdgeSettingsFilePathGetter
    {
        public static string GetEdgeSettingsFilePath()
        {
            const string subKey = @"SOFTWARE\Microsoft\Edge\Profiles\Default";
            const string keyName = "Path";

            using (var registryKey = Registry.CurrentUser.OpenSubKey(subKey))
            {
                // The null-conditional covers a missing subkey, for which OpenSubKey returns null.
                var keyValue = registryKey?.GetValue(keyName);

                if (keyValue == null)
                {
                    return string.Empty;
                }

                return (string)keyValue;
            }
        }
    }
}
