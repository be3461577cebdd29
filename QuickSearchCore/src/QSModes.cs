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
        // Names the UI code uses for the same three values; qsRouting accepts only 0..2.
        Translate = qmTranslateIconClick,
        ModeTranslator = qmTranslateIconClick,
        Correct = qmCorrectIconClick,
        QuillIcon = qmCorrectIconClick,
        TranslateOption = qmHotkey,
    }
}
