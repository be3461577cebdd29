/*
 * Static tables and limits shared by the quick search code: the map from exe name to display name
 * for supported apps, app groups checked by lower-case name, URL exception patterns, size limits,
 * and regexes that PrepareText uses to reject numbers, emails and URLs. The arrays and regexes are
 * public static fields that are not readonly, so any code can replace them; the dictionary
 * reference is readonly, but its contents can still change.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QuickSearchCore
{
    public class QuickSearchConsts
    {
        /// <summary>
        /// Keys are lower-case names matched against lower-cased exe names in IsAppSupported.
        /// Several keys share one display name, three for Teams and two for Outlook, and
        /// ExcludeUnsupportedApp relies on that to clear all of them at once.
        /// </summary>
        public static readonly Dictionary<string, string> QuickSearchAvailableApps =
            new Dictionary<string, string>
            {
                { "chrome", "Google Chrome" },
                { "msedge", "Microsoft Edge" },
                { "firefox", "FireFox" },
                { "winword", "Microsoft Word" }, // Office
                { "powerpnt", "PowerPoint" }, // Office
                { "outlook", "Outlook" }, // Office
                { "olk", "Outlook" },
                { "onenote", "OneNote" }, // Office
                { "onenoteim", "OneNote for Windows 10" }, // Universal
                { "notepad", "Notepad" },
                { "teams", "Microsoft Teams" },
                { "msteams", "Microsoft Teams" },
                { "ms-teams", "Microsoft Teams" },
                { "slack", "Slack" },
                { "notion", "Notion" },
                { "whatsapp", "WhatsApp" },
                { "facebook", "Facebook" },
                { "messenger", "Messenger" },
                { "discord", "Discord" },
                { "front", "Front" },
                { "hxoutlook", "Windows Mail" },
            };

        public const int QuickSearchSymbolsCount = 450;
        public const int QuickSearchSymbolsCountHotKey = 300;
        public const int QuickSearchHieroglyphsCount = 100;
        public const int QuickSearchTotalSymbolsCount = 2000;
        public const int QuickSearchWriterSymbolsCount = 450;
        /// <summary>
        /// PrepareText rejects Text that is neither hieroglyph nor Hebrew and is shorter than the
        /// smaller of the icon and double-click minimums, Min(2, 3) = 2, so single characters are
        /// rejected.
        /// </summary>
        public const int QuickSearchIconMinSymbolsCount = 2;
        public const int QuickSearchDoubleClickMinSymbolsCount = 3;
        /// <summary>
        /// The default height of 255 equals the default WebView height of 229 plus the additional
        /// 26, and the window maximum of 426 is the WebView maximum of 400 plus 26.
        /// </summary>
        public const int QuickSearchDefaultHeight = 255;
        public const int QuickSearchDefaultWebViewHeight = 229;
        public const int QuickSearchMaxWebViewHeight = 400;
        public const int QuickSearchWindowMaxHeight = 426;
        public const int QuickSearchWindowMinHeight = 255;
        public const int QuickSearchAdditionalHeight = 26;
        public const int QuickSearchAdditionalWidth = 30;
        public const int QuickSearchDefaultWidth = 480;

        // ReSharper disable once StringLiteralTypo
        public static string[] QuickSearchNeedFixPosApps = { "chrome", "msedge", "firefox", "teams", "slack" };
        /// <summary>
        /// Used by IsAppBrowser in both QSAvailabilityHelper and QuickSearchData; entries must be
        /// lower-case because the input is lower-cased before Contains.
        /// </summary>
        public static string[] QuickSearchBrowsers = { "chrome", "msedge", "firefox" };
        /// <summary>
        /// Checked by QuickSearchData.IsAppOffice, which makes PrepareTextToReplace sanitize the
        /// translation first.
        /// </summary>
        public static string[] QuickSearchOffice = { "winword", "powerpnt", "outlook", "olk" };
        /// <summary>
        /// Apps for which AlwaysUseCtrlC becomes true once the cleaned selection has more than one
        /// word.
        /// </summary>
        public static string[] AlwaysUseCtrlCApps = { "chrome" };
        public static string[] QuickSearchEmptyNameExclusions = { "www.reddit.com", "www.velderix.net", "www.raltevo.com", "teams.live.com" };
        public static string[] QuickSearchAlwaysBottomIconApps = { "winword", "powerpnt", "outlook", "onenote", "onenoteim", "whatsapp" };

        /// <summary>
        /// Regex fragments joined with '|' by GetIsUrlFromExceptionList for every trigger and
        /// selection kind; the dots are escaped so they match literally.
        /// </summary>
        public static string[] QuickSearchCommonSiteExceptions = { @"(velderix\.net)", @"(raltevo\.com)" };

        // ReSharper disable once StringLiteralTypo
        public static string[] QuickSearchIconReadingSiteExceptions = { };
        /// <summary>
        /// Empty lists add nothing to the alternation, so in these cases only the common patterns
        /// apply.
        /// </summary>
        public static string[] QuickSearchIconWritingSiteExceptions = { };

        // ReSharper disable once StringLiteralTypo
        public static string[] QuickSearchDoubleClickReadingSiteExceptions = { };
        /// <summary>
        /// Applies to editable selections under double-click. The (?&lt;!mail) lookbehinds keep
        /// mail subdomains out of the google and yahoo patterns, and [a-zA-Z]* lets the top-level
        /// domain vary.
        /// </summary>
        public static string[] QuickSearchDoubleClickWritingSiteExceptions = { @"(velderix\.net)", @"(raltevo\.com)", @"((?<!mail)\.google\.[a-zA-Z]*\/search)", @"((?<!mail)\.yahoo\.)", @"(wikipedia\.[a-zA-Z]*)", @"(youtube\.[a-zA-Z]*)", @"(bing\.[a-zA-Z]*\/search)", @"(amazon\.[a-zA-Z]*)" };

        public static Regex emailPattern = new Regex(@"^\S+@\S+\.\S+$");
        // ReSharper disable once StringLiteralTypo
        public static Regex numberPattern = new Regex(@"^[0-9 _#!@#\$\-(/)\+%,.]*$");
        /// <summary>
        /// Requires http or https at the start, ignoring case through (?i), and no whitespace after
        /// that; (?:\/|\b)$ makes the string end in a slash or a word character, so a trailing "!"
        /// fails the match.
        /// </summary>
        public static Regex urlPattern = new Regex(@"^(?i)https?:\/\/(?:www\.)?\S+(?:\/|\b)$");
    }
}
