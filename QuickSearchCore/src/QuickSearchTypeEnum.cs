/*
 * The two triggers, each with its own entry in QSAvailabilityHelper's mode map.
 */
namespace QuickSearchCore
{
    public enum QuickSearchTypeEnum
    {
        Icon,
        DoubleClick
    }
}
