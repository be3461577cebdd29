/*
 * Binds RtlGetVersion from ntdll and GetSystemMetrics from user32 through P/Invoke and exposes
 * them as IWin32API members, so OSVersion reaches them through a replaceable interface.
 */
using System.Runtime.InteropServices;

namespace Shared.Common.Helpers
{
    /// <summary>
    /// The native implementation of IWin32API (Windows only).
    /// </summary>
    public class Win32API : IWin32API
    {
        /// <summary>
        /// The struct is passed by ref, so the native call fills the caller's copy in place.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion")]
        private static extern NTSTATUS NativeRtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        private static extern int NativeGetSystemMetrics(SystemMetric smIndex);

        public NTSTATUS RtlGetVersion(ref OSVERSIONINFOEX versionInfo) => NativeRtlGetVersion(ref versionInfo);

        public int GetSystemMetrics(SystemMetric smIndex) => NativeGetSystemMetrics(smIndex);
    }
}
