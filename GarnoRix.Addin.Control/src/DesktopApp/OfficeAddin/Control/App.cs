using System.IO;
using DesktopApp.Common;
using DesktopApp.Common.Helpers;
using DesktopApp.Common.Services;
using Shared.Common.Services;

namespace DesktopApp.OfficeAddin.Control
{
    /// <summary>
    /// What the panes of one Office process share, as the desktop program's App holds it: the
    /// settings.json store both programs use, and the WebView2 runtime check.
    /// </summary>
    internal static class App
    {
        private static ILocalStorageService _localStorage;
        private static WebViewRegistryHelper _webViewRegistryHelper;

        public static ILocalStorageService LocalStorage =>
            _localStorage ?? (_localStorage = new LocalStorageService(Path.Combine(Consts.UserAppDataFolder, "settings.json")));

        public static WebViewRegistryHelper WebViewRegistryHelper =>
            _webViewRegistryHelper ?? (_webViewRegistryHelper = new WebViewRegistryHelper());
    }
}
