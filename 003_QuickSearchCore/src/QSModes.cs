namespace QuickSearchCore
{
    /// <summary>
    /// How the helper was opened; stored on QuickSearchData.QSMode.
    /// </summary>
    public enum QSModes
    {
        qmTranslateIconClick,
        qmCorrectIconClick,
        qmHotkey,
    }
}
