/*
 * Declares four forbidden-text search kinds, numbered 0 to 3 and not flags.
 */
namespace GarnoRix.OfficeAddin.Helpers
{
    public enum ForbiddenTextSearchType
    {
        None,
        Regex,
        HTMLDivider,
        All
    }
}
