/*
 * Reports the text scale factor, falling back to 1 before ScalingService is initialized.
 */
using DesktopApp.Services;
using QuickSearchCore;

namespace DesktopApp.QuickSearchServices
{
    internal sealed class QuickSearchScalingService : IQuickSearchScalingService
    {
        public double CurrentScaling => ScalingService.Instance?.CurrentScaling ?? 1;
    }
}
