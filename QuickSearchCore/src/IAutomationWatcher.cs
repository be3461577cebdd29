/*
 * Declares what a watcher exposes: the current QuickSearchData, calls to register, unregister,
 * reactivate and update quick search, and Try-style queries for the focused selection context or a
 * nullable process id.
 */
namespace QuickSearchCore
{
    public interface IAutomationWatcher
    {
        QuickSearchData CurrentQuickSearchData { get; }

        void RegisterQuickSearch();

        void UnregisterQuickSearch();

        void UpdateEvents();

        void StopTimers();

        void SkipSelectionChange();

        void SelectCurrentRange();

        void ReactivateQuickSearch();

        void HideTooltip();

        void UpdateTextUsingClipboard(QSModes qsMode);

        bool TryGetFocusedSelectionContext(out AutomationSelectionContext context);

        int? TryGetFocusedElementProcessId();
    }
}
