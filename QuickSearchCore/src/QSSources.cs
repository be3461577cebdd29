/*
 * Three selection sources, each given a second name with the same value.
 */
namespace QuickSearchCore
{
    public enum QSSources
    {
        qsIcon,
        qsDoubleclick,
        qsHotkey,
        Icon = qsIcon,
        DoubleClick = qsDoubleclick,
        Generic = qsHotkey,
    }
}
