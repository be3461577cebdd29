using QuickSearchCore;

namespace QuickSearchRuntime.Services
{
    /// <summary>
    /// The watcher's decision whether a selection is offered, and through which trigger. It reads
    /// only the selection's data and the availability rules, so it holds no UI Automation.
    /// </summary>
    public static class QuickSearchAvailability
    {
        /// <summary>
        /// The trigger to offer, or null for none. A double-click that its mode does not allow
        /// may still show the icon.
        /// </summary>
        public static QSSources? Decide(QSAvailabilityHelper helper, QuickSearchData data, bool isDoubleClick)
        {
            if (helper == null || data == null || string.IsNullOrWhiteSpace(data.Text)
                || data.Text.Length > QuickSearchConsts.QuickSearchTotalSymbolsCount)
            {
                return null;
            }

            if (!helper.IsAppSupported(data.AppName) || (data.IsAppBrowser && !helper.IsDomainSupported(data.DomainName)))
            {
                return null;
            }

            if (isDoubleClick && Allowed(helper, QuickSearchTypeEnum.DoubleClick, data))
            {
                return QSSources.DoubleClick;
            }

            return Allowed(helper, QuickSearchTypeEnum.Icon, data) ? QSSources.Icon : (QSSources?)null;
        }

        private static bool Allowed(QSAvailabilityHelper helper, QuickSearchTypeEnum type, QuickSearchData data)
        {
            return helper.GetIsEnabled(type, data.IsSelectionReadOnly, data.AppName, data.DomainName)
                && !helper.GetIsUrlFromExceptionList(type, data.IsSelectionReadOnly, data.BrowserUrl);
        }
    }
}
