using Newtonsoft.Json.Linq;
using QuickSearchCore;
using System;
using System.IO;

namespace QuickSearchRuntime.Helpers
{
    /// <summary>
    /// Whether Microsoft Edge shows its own mini menu over selected text. Then quick search in
    /// Edge shows an alert instead of its pop-up.
    /// </summary>
    public static class EdgeHelper
    {
        /// <summary>
        /// Read from the Preferences file of Edge's default profile (the folder the registry
        /// names). Edge writes "show_mini_menu" under "edge_quick_search" only once the user changes
        /// it; absent, the menu is on. No profile or an unreadable file gives false.
        /// </summary>
        public static bool IsMenuEdgeEnabled
        {
            get
            {
                var profile = EdgeSettingsFilePathGetter.GetEdgeSettingsFilePath();
                if (string.IsNullOrEmpty(profile))
                {
                    return false;
                }

                try
                {
                    var preferences = Path.Combine(profile, "Preferences");
                    if (!File.Exists(preferences))
                    {
                        return false;
                    }

                    var value = JObject.Parse(File.ReadAllText(preferences)).SelectToken("edge_quick_search.show_mini_menu");
                    return value == null || value.Type != JTokenType.Boolean || (bool)value;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
