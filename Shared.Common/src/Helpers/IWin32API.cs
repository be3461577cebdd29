/*
 * Declares wrappers named after the Windows RtlGetVersion and GetSystemMetrics calls.
 */
namespace Shared.Common.Helpers
{
    public interface IWin32API
    {
        NTSTATUS RtlGetVersion(ref OSVERSIONINFOEX versionInfo);
        int GetSystemMetrics(SystemMetric smIndex);
    }
}
