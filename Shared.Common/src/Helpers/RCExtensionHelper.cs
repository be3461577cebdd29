/*
 * Reports whether one browser extension, identified by a fixed ID, is enabled in Chrome or Edge by
 * reading the browser's profile JSON files. isExtensionEnabled finds the last-used profile in the
 * Local State file and asks checkEnabled to inspect Preferences, then Secure Preferences. The two
 * public properties keep each browser's answer in static fields and start a background refresh
 * when no check has finished yet or the last one is over ten minutes old, so until the first check
 * completes they return false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Shared.Common.Helpers
{
    public static class RCExtensionHelper
    {
        private static bool _extensionEnabledChrome;
        private static bool _extensionEnabledEdge;
        private static DateTime? _lastCheckTimeChrome;
        private static DateTime? _lastCheckTimeEdge;

        public static bool isExtensionEnabled(bool isEdge)
        {
            try
            {
                string profileFolder;
                // Stays "Default" if the Local State read throws before assigning, e.g. when the
                // file has no "profile" object and indexing into null throws.
                string profileName = "Default";
                string userDataFolder = "";

                try
                {
                    // ApplicationData is the roaming folder, so adding "..", then "Local", makes
                    // the path resolve under the local application-data folder.
                    userDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    if(!isEdge)
                        userDataFolder = Path.Combine(userDataFolder, "..", "Local", "Google", "Chrome", "User Data");
                    else
                        userDataFolder = Path.Combine(userDataFolder, "..", "Local", "Microsoft", "Edge", "User Data");

                    string localStatePath = Path.Combine(userDataFolder, "Local State");
                    // With no Local State file the answer is false, and neither profile file is
                    // opened.
                    if (!File.Exists(localStatePath))
                        return false;
                    using (StreamReader file = File.OpenText(localStatePath))
                    {
                        using (JsonTextReader reader = new JsonTextReader(file))
                        {
                            JObject localState = (JObject)JToken.ReadFrom(reader);
                            profileName = localState["profile"]["last_used"]?.ToString();
                        }
                    }

                    // A missing last_used entry gives null from ?.ToString(), which falls back
                    // here to the Default profile.
                    if (string.IsNullOrWhiteSpace(profileName))
                        profileName = "Default";
                }
                catch
                {

                }

                profileFolder = Path.Combine(userDataFolder, profileName);

                bool isInstalled;
                bool isEnabled;

                // Preferences decides only when it lists the extension; a parsed file without the
                // entry falls through to Secure Preferences.
                if (checkEnabled("Preferences", profileFolder, out isInstalled, out isEnabled) && isInstalled)
                    return isEnabled;

                // Here any successful parse decides, so an extension absent from Secure
                // Preferences yields false.
                if (checkEnabled("Secure Preferences", profileFolder, out isInstalled, out isEnabled))
                    return isEnabled;

                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the file exists and has an extensions.settings object, whether or not
        /// the extension is listed, and the outs then describe its entry; a missing file, bad JSON
        /// or no settings object returns false with both outs false.
        /// </summary>
        private static bool checkEnabled(string filename, string prefspath, out bool isInstalled, out bool isEnabled)
        {
            isInstalled = false;
            isEnabled = false;
            const string MyExtensionID = "kdfieneakcjfaiglcfcgkidlkmlijjnh";
            try
            {
                prefspath = Path.Combine(prefspath, filename);

                if (!File.Exists(prefspath))
                    return false;

                using (var file = File.OpenText(prefspath))
                using (var reader = new JsonTextReader(file))
                {
                    JObject preferences = (JObject)JToken.ReadFrom(reader);
                    var extensionSettings = preferences["extensions"]?["settings"];
                    if (extensionSettings == null)
                        return false;

                    var myExtensionObject = extensionSettings[MyExtensionID];
                    if (myExtensionObject != null)
                    {
                        isInstalled = true;
                        var disableReasons = myExtensionObject["disable_reasons"];
                        var state = myExtensionObject["state"];
                        
                        // An explicit state wins, and only "1" means enabled, so state 0 gives
                        // false; without state, an absent or empty disable_reasons counts as
                        // enabled, e.g. [] gives true and [1] gives false.
                        if (state != null)
                            isEnabled = state.ToString() == "1";
                        else
                            isEnabled = (disableReasons == null) || (!disableReasons.Any());
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsRCExtensionEnabledInChrome
        {
            get
            {
                // Starts a refresh when no check has finished or the last one finished over ten
                // minutes ago; the getter does not wait for it.
                if (!_lastCheckTimeChrome.HasValue || _lastCheckTimeChrome.Value.AddMinutes(10) < DateTime.Now) {
                    Task.Factory.StartNew(() => {
                        _extensionEnabledChrome = isExtensionEnabled(false);
                        _lastCheckTimeChrome = DateTime.Now;
                    });
                }
                
                // Returns the cached value at once, which is false until the first background
                // check stores its result.
                return _extensionEnabledChrome;
            }
        }
        public static bool IsRCExtensionEnabledInEdge
        {
            get
            {
                // Same caching rule as Chrome but with its own fields, so the two browsers refresh
                // independently.
                if (!_lastCheckTimeEdge.HasValue || _lastCheckTimeEdge.Value.AddMinutes(10) < DateTime.Now) {
                    Task.Factory.StartNew(() => {
                        _extensionEnabledEdge = isExtensionEnabled(true);
                        _lastCheckTimeEdge = DateTime.Now;
                    });
                }

                return _extensionEnabledEdge;
            }
        }
    }
}
