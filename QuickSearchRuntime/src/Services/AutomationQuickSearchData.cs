using QuickSearchCore;
using System;
using System.Windows.Automation.Text;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// A selection read through UI Automation; it keeps the text range so the selection can be
    /// made again before a replacement.
    /// </summary>
    public class AutomationQuickSearchData : QuickSearchData
    {
        /// <summary>
        /// The selected range; after a hyphen fix, the whole hyphenated word.
        /// </summary>
        internal TextPatternRange Range { get; set; }

        public override bool IsFromAutomation => Range != null;

        /// <summary>
        /// Browsers are counted by site, other programs by name.
        /// </summary>
        public override string AppOrDomainNameForGA => IsAppBrowser && !string.IsNullOrEmpty(DomainName) ? DomainName : AppName;

        /// <summary>
        /// What the pop-up names when it offers to turn quick search off here: the site, or the
        /// program's display name.
        /// </summary>
        public override string AppOrDomainNameForSettings
        {
            get
            {
                if (IsAppBrowser && !string.IsNullOrEmpty(DomainName)) return DomainName;
                var app = AppName?.ToLowerInvariant() ?? string.Empty;
                return QuickSearchConsts.QuickSearchAvailableApps.TryGetValue(app, out var name) ? name : AppName;
            }
        }

        /// <summary>
        /// Selects the range again, since focus and selection may have moved while the pop-up was
        /// open; false when the program no longer has it.
        /// </summary>
        public override bool PrepareSelectionForReplace()
        {
            try
            {
                Range?.Select();
                return Range != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
