using System;
using System.IO;

namespace DesktopApp.Common
{
    /// <summary>
    /// Names and folders shared by the desktop app and the Office add-in.
    /// </summary>
    public static class Consts
    {
        public const string VendorName = "Sample Vendor";
        public const string ProductName = "Sample Editor";

        /// <summary>
        /// The deep-link scheme, without "://".
        /// </summary>
        public const string AppProtocol = "velderix";

        public static readonly string UserAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), VendorName, ProductName);

        public static readonly string LogFileFolder = Path.Combine(UserAppDataFolder, "Logs");

        /// <summary>
        /// The install folder: where this library, the app and the add-in lie.
        /// </summary>
        public static readonly string AppExeFolder = Path.GetDirectoryName(typeof(Consts).Assembly.Location);

        /// <summary>
        /// A fixed-version WebView2 runtime under AppExeFolder, used when none is installed.
        /// </summary>
        public const string WebView2InstallFolder = "WebView2Runtime";

        public const string WebView2UserDataFolder = "WebView2";

        public const string WebView2AddinUserDataFolder = "WebView2Addin";

        /// <summary>
        /// The product's settings key under HKEY_CURRENT_USER.
        /// </summary>
        public const string RegistryKey = @"Software\" + VendorName + @"\" + ProductName;

        public static readonly string[] OfficeApps = { "Word", "Outlook", "PowerPoint" };

        /// <summary>
        /// The sign-in site. A setting (registry value "AuthBaseUrl" under RegistryKey) points it
        /// elsewhere; the default is this machine.
        /// </summary>
        public static string AuthBaseUrl => Helpers.RegistryHelper.GetRegistrySetting("AuthBaseUrl") ?? "http://localhost:8080";

        // Sign-in pages: {0} UI language, {1} event location, {2} app version, {3} the escaped
        // "&state=..." that the page hands back through the deep link it redirects to.
        private static string AuthUrl(string page) => AuthBaseUrl.TrimEnd('/') + "/" + page + "?lang={0}&loc={1}&v={2}&redirect_uri=" + Uri.EscapeDataString(AppProtocol + "://auth?") + "{3}";

        public static string AuthLoginUrlTemplate => AuthUrl("login");
        public static string AuthRegisterUrlTemplate => AuthUrl("register");
        public static string AuthFaceBookUrlTemplate => AuthUrl("login/facebook");
        public static string AuthGoogleUrlTemplate => AuthUrl("login/google");
        public static string AuthAppleUrlTemplate => AuthUrl("login/apple");

        /// <summary>
        /// Ids of the messages broadcast as MessageConsts.GlobalMessageName (the message id in
        /// wParam, the sender in lParam). The desktop app and the add-in name the same messages
        /// differently; each pair shares one number so both processes understand it.
        /// </summary>
        public enum GLOBAL_NOTIFY_MESSAGE_TYPES
        {
            /// <summary>A sign-in token is in shared memory (AuthData).</summary>
            REGISTER = 1,
            SIGN_OUT = 2,
            /// <summary>Ignore the next selection change: the add-in is selecting text itself.</summary>
            DISABLE_QUICK_SEARCH = 3,
            /// <summary>Settings are in shared memory (SettingsData).</summary>
            SETTINGS_UPDATED = 4,
            /// <summary>A pane changed the add-in mode (RibbonStateData).</summary>
            RibbonStateChanged = 5,

            RefreshTokenPage = REGISTER,
            Logout = SIGN_OUT,
            SkipSelectionChangedEvent = DISABLE_QUICK_SEARCH,
            SettingsChanged = SETTINGS_UPDATED,
        }
    }
}
