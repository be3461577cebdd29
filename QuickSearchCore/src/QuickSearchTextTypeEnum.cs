/*
 * Which selections a trigger accepts: read-only, editable, both, or none.
 */
namespace QuickSearchCore
{
    public enum QuickSearchTextTypeEnum
    {
        Reading,
        Writing,
        ReadingAndWriting,
        Disabled
    }
}
