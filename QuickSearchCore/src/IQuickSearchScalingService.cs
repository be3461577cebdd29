/*
 * Exposes the current scaling factor as a read-only double.
 */
namespace QuickSearchCore
{
    public interface IQuickSearchScalingService
    {
        double CurrentScaling { get; }
    }
}
