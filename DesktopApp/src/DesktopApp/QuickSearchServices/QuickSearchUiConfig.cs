/*
 * Supplies quick search with UI settings taken from AppConfig, the app folders and helper classes,
 * reading each value again on every access. The WebView2 registry helper passed in decides which
 * browser folder is reported.
 */
using DesktopApp.Common.Helpers;
using QuickSearchCore;
using System.IO;
using DesktopApp.Common;

namespace DesktopApp.QuickSearchServices
{
    internal sealed class QuickSearchUiConfig : IQuickSearchUiConfig
    {
        private readonly DesktopApp.Common.Helpers.WebViewRegistryHelper _webViewRegistryHelper;

        public QuickSearchUiConfig(DesktopApp.Common.Helpers.WebViewRegistryHelper webViewRegistryHelper)
        {
            _webViewRegistryHelper = webViewRegistryHelper;
        }

        public string PopupRunAppPath => AppConfig.PopupRunAppPath;

        public string PopupBaseFolder => DesktopApp.Common.Consts.AppExeFolder;

        /// <summary>
        /// Null when the registry helper finds WebView2 installed; otherwise the WebView2 folder
        /// beneath the app's exe folder.
        /// </summary>
        public string WebViewBrowserExecutableFolder => _webViewRegistryHelper.IsWebView2Installed()
            ? null
            : Path.Combine(DesktopApp.Common.Consts.AppExeFolder, DesktopApp.Common.Consts.WebView2InstallFolder);

        /// <summary>
        /// User data sits under the per-user app data folder, not next to the executable.
        /// </summary>
        public string WebViewUserDataFolder => Path.Combine(DesktopApp.Common.Consts.UserAppDataFolder, DesktopApp.Common.Consts.WebView2UserDataFolder);

        public bool OpenDevTools => AppConfig.OpenDevTools;

        public string LightBackgroundColor => AppConfig.LightBackgroundColor;

        public string DarkBackgroundColor => AppConfig.DarkBackgroundColor;

        public string QSHeaderColor => AppConfig.QSHeaderColor;

        public string CorporateSettingsJson => CorporateHelper.CorporateSettings;

        public bool IsEdgeMiniMenuEnabled => QuickSearchRuntime.Helpers.EdgeHelper.IsMenuEdgeEnabled;

        public QuickSearchAction DefaultAction => AppConfig.DefaultQuickSearchAction;

        public bool ShowQuillIcon => AppConfig.ShowQuickSearchQuillIcon;
    }
}
