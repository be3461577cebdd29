namespace Shared.Common.Helpers
{
    /// <summary>
    /// Indexes for user32's GetSystemMetrics that the version detection reads.
    /// </summary>
    public enum SystemMetric
    {
        SM_SERVERR2 = 89
    }
}
