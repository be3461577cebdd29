/*
 * Enabled is 0 and DisabledOneHour is 1; the rest are fixed at 3, 4 and 5.
 */
namespace QuickSearchCore
{
    public enum QuickSearchModeEnum
    {
        Enabled,
        DisabledOneHour,
        DisabledUntilTomorrow = 3,
        DisabledForever = 4,
        DisabledHalfHour = 5
    }
}
