using System.Runtime.InteropServices;

namespace Shared.Common.Helpers
{
    /// <summary>
    /// Argument of ntdll's RtlGetVersion; dwOSVersionInfoSize must be set to the struct's size
    /// before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OSVERSIONINFOEX
    {
        public int dwOSVersionInfoSize;
        public int dwMajorVersion;
        public int dwMinorVersion;
        public int dwBuildNumber;
        public int dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public ushort wServicePackMajor;
        public ushort wServicePackMinor;
        public SuiteMask wSuiteMask;
        public ProductType wProductType;
        public byte wReserved;
    }
}
