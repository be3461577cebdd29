/*
 * Exposes host theme values and a read-write last quick search mode string.
 */
namespace QuickSearchCore
{
    public interface IQuickSearchHostState
    {
        string BackgroundColor { get; }

        bool UseDarkTheme { get; }

        string LastQsMode { get; set; }
    }
}
