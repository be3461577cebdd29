/*
 * Defines the JSON payload shapes, numeric enum codes and handler table for the native side of a
 * page-to-host message bridge, plus checks on which page URIs and local files the host accepts. A
 * caller fills NativeBridgeOperations with async handlers, each taking a typed payload and a
 * cancellation token and returning an object. NativeBridgeRoutes.Configure then registers each
 * non-null handler on a NativeBridgeEndpoint under a dotted command name. NativeDocumentPolicy
 * keeps no state: it compares a page's source string against the expected start URI and confines
 * file resources to the expected document's folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace WebView2Host.NativeBridge {
    /// <summary>
    /// Property names are written in lower camel case, so under Newtonsoft's default settings they
    /// serialize as the same lower camel case JSON keys. The other payload classes follow the same
    /// pattern.
    /// </summary>
    public sealed class NotificationPayload {
        public string title { set; get; }
        public string message { set; get; }
        public string word { set; get; }
        public string lang { set; get; }
        public string langName { set; get; }
    }
    public sealed class OpenAppPayload {
        public string text { set; get; }
        public string tab { set; get; }
        public string lang { set; get; }
        public string target { set; get; }
        public bool qsRephrase { set; get; }
    }
    /// <summary>
    /// The two flags are bool?, so a key absent from incoming JSON deserializes to null and can be
    /// told apart from an explicit false. useQSForShortcut is a plain bool and becomes false when
    /// absent.
    /// </summary>
    public sealed class SettingsPayload {
        public string uiLanguage { set; get; }
        public string hotkey { set; get; }
        public string appId { set; get; }
        public bool? isQuickSearchEnabled { set; get; }
        public bool? isDoubleClickEnabled { set; get; }
        public string doubleClick { set; get; }
        public string quickSearch { set; get; }
        public bool useQSForShortcut { set; get; }
    }
    /// <summary>
    /// platform and startupReason start with fixed defaults, so an instance built without setting
    /// them still serializes "windows" and "user". supportedCommands stays null unless it is
    /// assigned.
    /// </summary>
    public sealed class HostCapabilities {
        public string platform { set; get; } = "windows";
        public string[] supportedCommands { set; get; }
        public bool isContextApp { set; get; }
        public int osVersionMajor { set; get; }
        public string startupReason { set; get; } = "user";
    }
    /// <summary>
    /// String members default to "" rather than null, so a freshly built context serializes each of
    /// them as an empty string instead of null. presentation starts as "translation".
    /// </summary>
    public sealed class QuickSearchContext {
        public string text { set; get; } = "";
        public string appName { set; get; } = "";
        public bool isReadOnly { set; get; }
        public string sourceText { set; get; } = "";
        public string sentence { set; get; } = "";
        public string url { set; get; } = "";
        public string pageTitle { set; get; } = "";
        public string appOrDomainSettings { set; get; } = "";
        public string appOrDomainGa { set; get; } = "";
        public bool isDoubleClick { set; get; }
        public string presentation { set; get; } = "translation";
        /// <summary>
        /// This member and the two marked below carry NullValueHandling.Ignore, so when null they
        /// are left out of the JSON entirely. A null in any other member is written out as null
        /// under default serializer settings.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string languageCode { set; get; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string initialAction { set; get; }
        public int qsRouting { set; get; }
        public long contextId { set; get; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public HostCapabilities capabilities { set; get; }
    }
    public sealed class ShowMoreRequestedPayload {
        public string tab { set; get; }
        public string text { set; get; }
        public string sentence { set; get; }
        public bool replace { set; get; }
        public string lang { set; get; }
        public string target { set; get; }
        public bool isFromIcon { set; get; }
        /// <summary>
        /// This member is nullable and ignored when null, so its key appears in serialized output
        /// only when it was set to true or false. isFromIcon is a plain bool and is written even
        /// when false.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? isFromQuillIcon { set; get; }
        public bool qsRephrase { set; get; }
    }
    /// <summary>
    /// Each enum pins its member values explicitly, so the numbers exchanged with the page stay
    /// fixed whatever the member order.
    /// </summary>
    public enum NativeStartMode { Init=0, StartSpellchecking=1, Rephrase=2, SpeakDocument=3, SpeakSelection=4 }
    public enum NativeLoginType { None=0, Login=1, Facebook=2, Google=3, Register=4, Apple=5 }
    public enum NativeQsRouting { TranslateIcon=0, CorrectIcon=1, Hotkey=2 }
    /// <summary>
    /// Numbering starts at 1, so default(NativeScreenColor) is 0, which names no member.
    /// </summary>
    public enum NativeScreenColor { Dark=1, Light=2, Auto=3 }
    /// <summary>
    /// No member has the value 2, so a 2 converted to this enum stays an unnamed value.
    /// </summary>
    public enum NativeDisableQuick { Enable=0, OneHour=1, UntilTomorrow=3, Forever=4, HalfHour=5 }

    /// <summary>
    /// Holds one optional handler per bridge command. A property left null means Configure never
    /// registers that command.
    /// </summary>
    public sealed class NativeBridgeOperations {
        public Func<EmptyPayload, CancellationToken, Task<object>> AccessibilityRefreshQuickSearch { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> AppActivate { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> AppClearData { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> AppGetVersion { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> AppQuitRequested { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> AuthLogoutRequested { set; get; }
        public Func<AuthPayload, CancellationToken, Task<object>> AuthRegisterRequested { set; get; }
        public Func<UrlPayload, CancellationToken, Task<object>> BrowserOpenUrl { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> ClipboardReadText { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> HostGetCapabilities { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> HostInitialize { set; get; }
        public Func<NotificationPayload, CancellationToken, Task<object>> NotificationShow { set; get; }
        public Func<AddinPayload, CancellationToken, Task<object>> OfficeAddinModeSet { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> OfficeApplicationInfoGet { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> OfficeDeselect { set; get; }
        public Func<DocumentPayload, CancellationToken, Task<object>> OfficeDocumentInfoGet { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> OfficeGetInfo { set; get; }
        public Func<WordRangePayload, CancellationToken, Task<object>> OfficeRangeHighlight { set; get; }
        /// <summary>
        /// Unlike the others, this handler takes an array, so the payload for office.range.replace
        /// is a list of replacements rather than a single object.
        /// </summary>
        public Func<ReplacementPayload[], CancellationToken, Task<object>> OfficeRangeReplace { set; get; }
        public Func<ApplicationPayload, CancellationToken, Task<object>> OfficeRegisterAddin { set; get; }
        public Func<SentencePayload, CancellationToken, Task<object>> OfficeSentenceGet { set; get; }
        public Func<CachePayload, CancellationToken, Task<object>> OfficeSentenceCacheSet { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> OfficeSettingsUpdated { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> OfficeShowTutorial { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> QuickSearchClose { set; get; }
        public Func<DisablePayload, CancellationToken, Task<object>> QuickSearchDisable { set; get; }
        public Func<NamePayload, CancellationToken, Task<object>> QuickSearchExclusionsDelete { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> QuickSearchExclusionsList { set; get; }
        public Func<OpenAppPayload, CancellationToken, Task<object>> QuickSearchOpenApp { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> QuickSearchOpenFeedback { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> QuickSearchOpenAccessibilityPreferences { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> QuickSearchOpenSettings { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> QuickSearchReactivate { set; get; }
        public Func<ModePayload, CancellationToken, Task<object>> QuickSearchRememberMode { set; get; }
        public Func<SizePayload, CancellationToken, Task<object>> QuickSearchSetSize { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> QuickSearchSettingsUpdated { set; get; }
        public Func<StoragePayload, CancellationToken, Task<object>> QuickSearchStorageChanged { set; get; }
        public Func<TextPayload, CancellationToken, Task<object>> SelectionReplaceText { set; get; }
        public Func<SettingsPayload, CancellationToken, Task<object>> SettingsApply { set; get; }
        public Func<WidthPayload, CancellationToken, Task<object>> SettingsSetWindowWidth { set; get; }
        public Func<EmptyPayload, CancellationToken, Task<object>> StartupGetEnabled { set; get; }
        public Func<EnabledPayload, CancellationToken, Task<object>> StartupSetEnabled { set; get; }
        public Func<ColorPayload, CancellationToken, Task<object>> WindowSetTitleColor { set; get; }
    }
    public static class NativeBridgeRoutes {
        /// <summary>
        /// Binds each non-null handler to its fixed command name. For example, with only
        /// SettingsApply and AppGetVersion set, just "settings.apply" and "app.getVersion" are
        /// registered and every other command gets no route. A null operations argument throws
        /// NullReferenceException at the first property read, and so does a null bridge once any
        /// handler is set.
        /// </summary>
        public static void Configure(NativeBridgeEndpoint bridge, NativeBridgeOperations operations) {
            if (operations.AccessibilityRefreshQuickSearch != null) bridge.Register("accessibility.refreshQuickSearch", operations.AccessibilityRefreshQuickSearch);
            if (operations.AppActivate != null) bridge.Register("app.activate", operations.AppActivate);
            if (operations.AppClearData != null) bridge.Register("app.clearData", operations.AppClearData);
            if (operations.AppGetVersion != null) bridge.Register("app.getVersion", operations.AppGetVersion);
            if (operations.AppQuitRequested != null) bridge.Register("app.quitRequested", operations.AppQuitRequested);
            if (operations.AuthLogoutRequested != null) bridge.Register("auth.logoutRequested", operations.AuthLogoutRequested);
            if (operations.AuthRegisterRequested != null) bridge.Register("auth.registerRequested", operations.AuthRegisterRequested);
            if (operations.BrowserOpenUrl != null) bridge.Register("browser.openUrl", operations.BrowserOpenUrl);
            if (operations.ClipboardReadText != null) bridge.Register("clipboard.readText", operations.ClipboardReadText);
            if (operations.HostGetCapabilities != null) bridge.Register("host.getCapabilities", operations.HostGetCapabilities);
            if (operations.HostInitialize != null) bridge.Register("host.initialize", operations.HostInitialize);
            if (operations.NotificationShow != null) bridge.Register("notification.show", operations.NotificationShow);
            if (operations.OfficeAddinModeSet != null) bridge.Register("office.addinMode.set", operations.OfficeAddinModeSet);
            if (operations.OfficeApplicationInfoGet != null) bridge.Register("office.applicationInfo.get", operations.OfficeApplicationInfoGet);
            if (operations.OfficeDeselect != null) bridge.Register("office.deselect", operations.OfficeDeselect);
            if (operations.OfficeDocumentInfoGet != null) bridge.Register("office.documentInfo.get", operations.OfficeDocumentInfoGet);
            if (operations.OfficeGetInfo != null) bridge.Register("office.getInfo", operations.OfficeGetInfo);
            if (operations.OfficeRangeHighlight != null) bridge.Register("office.range.highlight", operations.OfficeRangeHighlight);
            if (operations.OfficeRangeReplace != null) bridge.Register("office.range.replace", operations.OfficeRangeReplace);
            if (operations.OfficeRegisterAddin != null) bridge.Register("office.registerAddin", operations.OfficeRegisterAddin);
            if (operations.OfficeSentenceGet != null) bridge.Register("office.sentence.get", operations.OfficeSentenceGet);
            if (operations.OfficeSentenceCacheSet != null) bridge.Register("office.sentenceCache.set", operations.OfficeSentenceCacheSet);
            if (operations.OfficeSettingsUpdated != null) bridge.Register("office.settingsUpdated", operations.OfficeSettingsUpdated);
            if (operations.OfficeShowTutorial != null) bridge.Register("office.showTutorial", operations.OfficeShowTutorial);
            if (operations.QuickSearchClose != null) bridge.Register("quickSearch.close", operations.QuickSearchClose);
            if (operations.QuickSearchDisable != null) bridge.Register("quickSearch.disable", operations.QuickSearchDisable);
            if (operations.QuickSearchExclusionsDelete != null) bridge.Register("quickSearch.exclusions.delete", operations.QuickSearchExclusionsDelete);
            if (operations.QuickSearchExclusionsList != null) bridge.Register("quickSearch.exclusions.list", operations.QuickSearchExclusionsList);
            if (operations.QuickSearchOpenApp != null) bridge.Register("quickSearch.openApp", operations.QuickSearchOpenApp);
            if (operations.QuickSearchOpenFeedback != null) bridge.Register("quickSearch.openFeedback", operations.QuickSearchOpenFeedback);
            if (operations.QuickSearchOpenAccessibilityPreferences != null) bridge.Register("quickSearch.openAccessibilityPreferences", operations.QuickSearchOpenAccessibilityPreferences);
            if (operations.QuickSearchOpenSettings != null) bridge.Register("quickSearch.openSettings", operations.QuickSearchOpenSettings);
            if (operations.QuickSearchReactivate != null) bridge.Register("quickSearch.reactivate", operations.QuickSearchReactivate);
            if (operations.QuickSearchRememberMode != null) bridge.Register("quickSearch.rememberMode", operations.QuickSearchRememberMode);
            if (operations.QuickSearchSetSize != null) bridge.Register("quickSearch.setSize", operations.QuickSearchSetSize);
            if (operations.QuickSearchSettingsUpdated != null) bridge.Register("quickSearch.settingsUpdated", operations.QuickSearchSettingsUpdated);
            if (operations.QuickSearchStorageChanged != null) bridge.Register("quickSearch.storageChanged", operations.QuickSearchStorageChanged);
            if (operations.SelectionReplaceText != null) bridge.Register("selection.replaceText", operations.SelectionReplaceText);
            if (operations.SettingsApply != null) bridge.Register("settings.apply", operations.SettingsApply);
            if (operations.SettingsSetWindowWidth != null) bridge.Register("settings.setWindowWidth", operations.SettingsSetWindowWidth);
            if (operations.StartupGetEnabled != null) bridge.Register("startup.getEnabled", operations.StartupGetEnabled);
            if (operations.StartupSetEnabled != null) bridge.Register("startup.setEnabled", operations.StartupSetEnabled);
            if (operations.WindowSetTitleColor != null) bridge.Register("window.setTitleColor", operations.WindowSetTitleColor);
        }
    }

    /// <summary>
    /// Checks on URIs: which page sources may talk to the host, which navigations count as the
    /// expected document, and which file URIs a document may load.
    /// </summary>
    public static class NativeDocumentPolicy {
        public static bool IsTrusted(Uri expected, string source) {
            Uri uri;
            // The check fails here, before any path is compared, if the source is unparsable or
            // relative, or if the expected URI is null or relative.
            if (!TryGetSameOriginSource(expected, source, out uri)) return false;
            if (IsSameDocument(expected, uri)) return true;
            // new Uri(expected, ".") resolves to the folder holding the expected file, so this
            // matches only that folder URI itself, not other files in it. The queries must match
            // exactly, including case.
            return expected.IsFile &&
                string.Equals(Path.GetFileName(expected.LocalPath), "index.html", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(uri.AbsolutePath, new Uri(expected, ".").AbsolutePath, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(uri.Query, expected.Query, StringComparison.Ordinal);
        }

        public static bool IsTrustedNavigation(Uri expected, string source) {
            Uri uri;
            return TryGetSameOriginSource(expected, source, out uri) && IsSameDocument(expected, uri);
        }

        private static bool TryGetSameOriginSource(Uri expected, string source, out Uri uri) {
            uri = null;
            return expected != null && expected.IsAbsoluteUri &&
                Uri.TryCreate(source, UriKind.Absolute, out uri) &&
                uri.Scheme == expected.Scheme && uri.Authority == expected.Authority;
        }

        /// <summary>
        /// Compares path plus query and ignores any fragment, so index.html#top matches index.html.
        /// For file URIs case is ignored; other schemes compare ordinally.
        /// </summary>
        private static bool IsSameDocument(Uri expected, Uri uri) {
            return string.Equals(
                uri.PathAndQuery,
                expected.PathAndQuery,
                expected.IsFile ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// Only file URIs are restricted. A null or non-file resource passes, and a file resource
        /// passes only for a file document whose folder contains it at any depth.
        /// </summary>
        public static bool IsAllowedResource(Uri document, Uri resource) {
            if (resource == null || !resource.IsFile) return true;
            if (document == null || !document.IsFile) return false;
            // GetFullPath resolves . and .. segments before the comparison, so
            // C:\app\img\..\..\secret.txt becomes C:\secret.txt and fails the prefix test.
            string directory = Path.GetDirectoryName(Path.GetFullPath(document.LocalPath));
            // The trailing separator stops a sibling folder with a longer name from matching. For
            // the document C:\app\index.html the root is C:\app\, which C:\app\img\a.png starts
            // with but C:\app2\a.png does not.
            string root = directory + Path.DirectorySeparatorChar;
            // The comparison ignores case, so C:\APP\IMG\A.PNG also passes for that root.
            return Path.GetFullPath(resource.LocalPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
