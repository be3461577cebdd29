/*
 * Decides whether quick search may appear for a given app, browser domain and selection kind. It
 * keeps a per-trigger mode map for icon and double-click, a permanent exclusion list loaded from
 * and saved to local storage under "exclusions", and a time-limited exclusion map that lives only
 * in memory. Callers set modes with SetQuickSearchMode and record exclusions with
 * DisableQSForAppOrDomain. Before showing the UI they query IsAppSupported, IsDomainSupported,
 * GetIsEnabled and GetIsUrlFromExceptionList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Shared.Common.Services;

namespace QuickSearchCore
{
    public class QSAvailabilityHelper
    {
        /// <summary>
        /// Permanent exclusions holding exe names or domains; written back to storage after each
        /// add in DisableQSForAppOrDomain and after every ExcludeUnsupportedApp call.
        /// </summary>
        private readonly List<string> _excludedApps = new List<string>();
        /// <summary>
        /// Maps an app or domain to the moment its temporary exclusion ends; it is kept only in
        /// memory, and IsTimelyExcluded drops expired entries when it meets them.
        /// </summary>
        private readonly Dictionary<string, DateTime> _timelyExcludedApps = new Dictionary<string, DateTime>();

        /// <summary>
        /// Starts with the icon on for reading and writing and double-click on for reading only;
        /// SetQuickSearchMode overwrites both entries.
        /// </summary>
        private readonly Dictionary<QuickSearchTypeEnum, QuickSearchTextTypeEnum> _qsSettings =
            new Dictionary<QuickSearchTypeEnum, QuickSearchTextTypeEnum>
            {
                { QuickSearchTypeEnum.Icon, QuickSearchTextTypeEnum.ReadingAndWriting },
                { QuickSearchTypeEnum.DoubleClick, QuickSearchTextTypeEnum.Reading },
            };

        /// <summary>
        /// Static and internal, so each new instance replaces the storage service seen by every
        /// other instance and by other code in the assembly.
        /// </summary>
        internal static ILocalStorageService _localStorageService;

        public QSAvailabilityHelper(ILocalStorageService localStorageService)
        {
            _localStorageService = localStorageService;

            // .Result blocks the constructor until the stored array is read; a null result leaves
            // the list empty.
            var settings = _localStorageService.GetAsync<string[]>("exclusions").Result;
            if (settings != null)
            {
                _excludedApps.AddRange(settings);
            }
        }

        /// <summary>
        /// The input is lower-cased before the lookup in the lower-case browser list, so the check
        /// ignores case; a null or blank name returns false.
        /// </summary>
        public static bool IsAppBrowser(string app)
        {
            if (string.IsNullOrWhiteSpace(app))
            {
                return false;
            }

            return QuickSearchConsts.QuickSearchBrowsers.Contains(app.ToLower());
        }

        /// <summary>
        /// True when at least one trigger's mode is anything other than Disabled.
        /// </summary>
        public bool GetIsAnyEnabled()
        {
            return _qsSettings[QuickSearchTypeEnum.Icon] != QuickSearchTextTypeEnum.Disabled
                   || _qsSettings[QuickSearchTypeEnum.DoubleClick] != QuickSearchTextTypeEnum.Disabled;
        }

        /// <summary>
        /// Returns whether the overall on/off state flipped, not whether any mode changed: moving
        /// the icon from Reading to Writing while double-click is Disabled is enabled both before
        /// and after, so it returns false. Null or unknown strings become Disabled.
        /// </summary>
        public bool SetQuickSearchMode(string jsIcon, string jsDoubleClick)
        {
            var wasEnabled = GetIsAnyEnabled();
            _qsSettings[QuickSearchTypeEnum.DoubleClick] = ParseJsMode(jsDoubleClick);
            _qsSettings[QuickSearchTypeEnum.Icon] = ParseJsMode(jsIcon);

            return GetIsAnyEnabled() != wasEnabled;
        }

        /// <summary>
        /// Browsers are keyed by domain and other apps by exe name. Apart from the early return for
        /// an existing permanent entry, every mode ends by storing a timed expiry; for Enabled and
        /// DisabledForever the span is zero, so the expiry is the current time and lapses as soon
        /// as the clock moves on.
        /// </summary>
        public void DisableQSForAppOrDomain(QuickSearchModeEnum mode, string app, string domain)
        {
            var appOrDomain = IsAppBrowser(app) ? domain : app;

            if (mode == QuickSearchModeEnum.DisabledForever)
            {
                // An entry that is already excluded forever returns before the timed map is
                // touched, so any timed entry it has stays as it was.
                if (_excludedApps.Contains(appOrDomain))
                {
                    return;
                }

                _excludedApps.Add(appOrDomain);
                // The returned Task is not awaited, so this method does not wait for the write to
                // finish.
                _localStorageService.SetAsync("exclusions", _excludedApps.ToArray());
            }

            if (mode == QuickSearchModeEnum.Enabled)
            {
                // Enabled first lifts both the permanent and the timed exclusion for this key, or
                // for every exe key with this display name, before the zero-span entry below is
                // written.
                ExcludeUnsupportedApp(appOrDomain);
            }

            // DisabledUntilTomorrow adds a full 24 hours rather than ending at midnight. For
            // example, DisabledOneHour stores now plus one hour.
            var timeSpan = TimeSpan.Zero;
            switch (mode)
            {
                case QuickSearchModeEnum.DisabledHalfHour:
                    timeSpan = TimeSpan.FromMinutes(30);
                    break;

                case QuickSearchModeEnum.DisabledOneHour:
                    timeSpan = TimeSpan.FromHours(1);
                    break;

                case QuickSearchModeEnum.DisabledUntilTomorrow:
                    timeSpan = TimeSpan.FromDays(1);
                    break;
            }

            _timelyExcludedApps.Remove(appOrDomain);
            // The indexer overwrites any earlier expiry, so a new choice replaces a previous
            // period rather than extending it.
            _timelyExcludedApps[appOrDomain] = DateTime.Now + timeSpan;
        }

        /// <summary>
        /// Requires the lower-cased exe name to be a key in QuickSearchAvailableApps and to be
        /// absent from both exclusion stores; a null or blank name is unsupported. For example,
        /// "WINWORD" becomes "winword", which is in the table, so the result depends only on the
        /// exclusions.
        /// </summary>
        public bool IsAppSupported(string exeName)
        {
            if (string.IsNullOrWhiteSpace(exeName))
            {
                return false;
            }

            exeName = exeName.ToLower();

            return QuickSearchConsts.QuickSearchAvailableApps.ContainsKey(exeName)
                   && !_excludedApps.Contains(exeName)
                   && !IsTimelyExcluded(exeName);
        }

        /// <summary>
        /// Ignores its argument and returns true for every exe name.
        /// </summary>
        public bool IsAppHotKeySupported(string exeName)
        {
            return true;
        }

        /// <summary>
        /// Unlike apps, a null or blank domain counts as supported, and there is no allow-list: any
        /// domain that is neither excluded permanently nor within a live timed period passes.
        /// </summary>
        public bool IsDomainSupported(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                return true;
            }

            domain = domain.ToLower();

            return !(_excludedApps.Contains(domain) || IsTimelyExcluded(domain));
        }

        /// <summary>
        /// Known exe keys are shown by their display names, so "olk" gives "Outlook"; other
        /// entries, such as domains, are returned unchanged.
        /// </summary>
        public string[] ExcludedAppsAndDomains
        {
            get { return _excludedApps.Select(app => QuickSearchConsts.QuickSearchAvailableApps.ContainsKey(app) ? QuickSearchConsts.QuickSearchAvailableApps[app] : app).ToArray(); }
        }

        /// <summary>
        /// Accepts either a display name or a raw key. A display name removes every exe key mapped
        /// to it, so "Microsoft Teams" clears "teams", "msteams" and "ms-teams"; anything else is
        /// removed as given. The list is saved afterwards even when nothing was removed.
        /// </summary>
        public void ExcludeUnsupportedApp(string app)
        {
            if (QuickSearchConsts.QuickSearchAvailableApps.ContainsValue(app))
            {
                foreach (var entry in QuickSearchConsts.QuickSearchAvailableApps.Where(entry => entry.Value == app))
                {
                    _excludedApps.Remove(entry.Key);
                    _timelyExcludedApps.Remove(entry.Key);
                }
            }
            else
            {
                _excludedApps.Remove(app);
                _timelyExcludedApps.Remove(app);
            }

            _localStorageService.SetAsync("exclusions", _excludedApps.ToArray());
        }

        /// <summary>
        /// Read-only selections pass for Reading or ReadingAndWriting, and editable selections pass
        /// for Writing or ReadingAndWriting, so Disabled never passes; app and domain are not
        /// consulted. For example, double-click at its initial Reading mode on an editable field
        /// returns false.
        /// </summary>
        public bool GetIsEnabled(QuickSearchTypeEnum type, bool isSelectionReadOnly, string app, string domain)
        {
            var mode = _qsSettings[type];

            if (isSelectionReadOnly)
            {
                switch (mode)
                {
                    case QuickSearchTextTypeEnum.Reading:
                    case QuickSearchTextTypeEnum.ReadingAndWriting:
                        return true;
                }
            }

            return !isSelectionReadOnly && (mode == QuickSearchTextTypeEnum.Writing || mode == QuickSearchTextTypeEnum.ReadingAndWriting);
        }

        /// <summary>
        /// Builds one alternation regex from the patterns for this trigger and selection kind plus
        /// the common patterns, and searches the whole URL for it, ignoring case; an empty URL
        /// returns false.
        /// </summary>
        public bool GetIsUrlFromExceptionList(QuickSearchTypeEnum type, bool isSelectionReadOnly, string browserUrl)
        {
            if (string.IsNullOrEmpty(browserUrl))
            {
                return false;
            }

            // Union also removes duplicates, so patterns that appear in both a specific list and
            // the common list occur only once in the alternation.
            var siteExceptions = ((type == QuickSearchTypeEnum.Icon) ?
                    (isSelectionReadOnly ? QuickSearchConsts.QuickSearchIconReadingSiteExceptions : QuickSearchConsts.QuickSearchIconWritingSiteExceptions) :
                    (isSelectionReadOnly ? QuickSearchConsts.QuickSearchDoubleClickReadingSiteExceptions : QuickSearchConsts.QuickSearchDoubleClickWritingSiteExceptions))
                .Union(QuickSearchConsts.QuickSearchCommonSiteExceptions);

            // ReSharper disable once StringLiteralTypo
            var pattern = "(" + string.Join("|", siteExceptions) + ")";

            // For example, an editable double-click selection on a google.com/search page matches,
            // while mail.google.com/search does not, because the (?<!mail) lookbehind fails.
            return Regex.IsMatch(browserUrl, pattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Matching ignores case, and null, blank or unrecognized strings map to Disabled. For
        /// example, "Reading_And_Writing" lower-cases to "reading_and_writing" and gives
        /// ReadingAndWriting.
        /// </summary>
        private QuickSearchTextTypeEnum ParseJsMode(string mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
            {
                return QuickSearchTextTypeEnum.Disabled;
            }

            switch (mode.ToLower())
            {
                case "reading":
                    return QuickSearchTextTypeEnum.Reading;
                case "writing":
                    return QuickSearchTextTypeEnum.Writing;
                case "reading_and_writing":
                    return QuickSearchTextTypeEnum.ReadingAndWriting;
                default:
                    return QuickSearchTextTypeEnum.Disabled;
            }
        }

        /// <summary>
        /// An expiry at or after now still excludes; a past expiry is removed here so the map does
        /// not keep stale entries.
        /// </summary>
        private bool IsTimelyExcluded(string appOrDomain)
        {
            if (!_timelyExcludedApps.TryGetValue(appOrDomain, out var date))
            {
                return false;
            }

            if (date >= DateTime.Now)
            {
                return true;
            }

            _timelyExcludedApps.Remove(appOrDomain);
            return false;
        }
    }
}
