/*
 * Selects how FindReplyEmailDivisionLine locates a quoted reply's start.
 */
namespace DesktopApp.OfficeAddin.Helpers
{
    public enum DocumentEndSearchType
    {
        None,
        Regex,
        HTMLDivider,
        All,
    }
}
