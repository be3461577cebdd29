namespace Shared.Common.Enums
{
    /// <summary>
    /// Identifiers for the app's configurable shortcuts.
    /// </summary>
    public enum VelderixHotkeys
    {
        hkTranslate,
        hkReplace,
        hkTab1,
        hkTab2,
        hkTab3,
        hkCopy,
        hkOpenMainApp,
        hkRephrase,
        hkEsc,
        // The names the quick-search code uses. A name that is the same key as an older one
        // shares its value; the pop-up's other hover keys follow.
        QuickSearchHotKey = hkTranslate,
        MainHotKey = hkEsc,
        hotkeyClose = hkEsc,
        ForwardHover = hkTab1,
        RephraseHover = hkTab2,
        BackTranslationHover = hkTab3,
        SearchHover = hkEsc + 1,
        EditHover,
        ReportHover,
        IconHover
    }
}
