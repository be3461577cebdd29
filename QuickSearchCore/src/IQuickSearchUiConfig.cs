/*
 * Read-only settings for the quick search UI: popup and WebView folder paths, a dev-tools switch,
 * light, dark and header colors, corporate settings as JSON, icon and menu flags, and the default
 * action.
 */
namespace QuickSearchCore
{
    public interface IQuickSearchUiConfig
    {
        string PopupRunAppPath { get; }

        string PopupBaseFolder { get; }

        string WebViewBrowserExecutableFolder { get; }

        string WebViewUserDataFolder { get; }

        bool OpenDevTools { get; }

        string LightBackgroundColor { get; }

        string DarkBackgroundColor { get; }

        string QSHeaderColor { get; }

        string CorporateSettingsJson { get; }

        bool IsEdgeMiniMenuEnabled { get; }

        QuickSearchAction DefaultAction { get; }

        bool ShowQuillIcon { get; }
    }
}
