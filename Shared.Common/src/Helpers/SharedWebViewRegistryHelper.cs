/*
 * Reads the "pv" value of an EdgeUpdate client key in the registry as the installed runtime
 * version and compares it with a required version string.
 */
using Microsoft.Win32;
using System;

namespace Shared.Common.Helpers
{
    public class SharedWebViewRegistryHelper
    {
        public static string GetWebViewVersionString()
        {
            const string WOW6432Key = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            const string Key = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

            // Tries the local-machine hive first, with the path chosen by process bitness, then
            // the current-user hive with the plain path; returns null when neither key exists or
            // pv is missing.
            RegistryKey pvKey = Registry.LocalMachine.OpenSubKey(Environment.Is64BitProcess ? WOW6432Key : Key);
            if (pvKey == null)
            {
                pvKey = Registry.CurrentUser.OpenSubKey(Key);
                if (pvKey == null)
                    return null;
            }
            object value = pvKey.GetValue("pv");
            pvKey.Dispose();
            if (value != null)
                return value.ToString();
            return null;
        }

        public static bool IsWebView2Installed(string webView2Version)
        {
            var runtimeVersionString = GetWebViewVersionString();
            if ((runtimeVersionString == null) || string.IsNullOrWhiteSpace(runtimeVersionString))
                return false;

            Version runtimeVersion = new Version(runtimeVersionString);
            Version version = new Version(webView2Version);
            return runtimeVersion.CompareTo(version) >= 0;
        }
    }
}
