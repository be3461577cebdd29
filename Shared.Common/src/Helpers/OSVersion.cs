/*
 * Detects the Windows release through the replaceable Win32 and Environment properties, which
 * default to native implementations. Every property read makes a fresh RtlGetVersion call; nothing
 * is cached. OperatingSystem maps the major and minor numbers and the product type to a named
 * release, and QuickSearchAvailable accepts only the two major-10 results.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Common.Helpers
{
    /// <summary>
    /// Windows version detection from RtlGetVersion, which, unlike Environment.OSVersion, is not
    /// capped by the application manifest.
    /// </summary>
    public static class OSVersion
    {
        /// <summary>
        /// Static and settable: replacing it changes every later version query in the process.
        /// </summary>
        public static IWin32API Win32 { get; set; } = new Win32API();

        public static IEnvironment Environment { get; set; } = new EnvironmentProvider();

        /// <summary>
        /// Throws when the native call fails, so a wrong version is never reported.
        /// </summary>
        public static OSVERSIONINFOEX GetVersionInfo()
        {
            // The size is the marshalled size of the struct, which RtlGetVersion checks before
            // filling it.
            var info = new OSVERSIONINFOEX { dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX)) };
            var status = Win32.RtlGetVersion(ref info);
            if (status != NTSTATUS.STATUS_SUCCESS)
            {
                throw new InvalidOperationException("RtlGetVersion failed: " + status);
            }

            return info;
        }

        /// <summary>
        /// Throws like GetVersionInfo when the native call fails.
        /// </summary>
        public static int BuildNumber => GetVersionInfo().dwBuildNumber;

        public static OperatingSystem OperatingSystem
        {
            get
            {
                var info = GetVersionInfo();
                // Any product type other than workstation, such as server or domain controller,
                // selects the server name.
                var workstation = info.wProductType == ProductType.Workstation;
                switch (info.dwMajorVersion)
                {
                    case 10:
                        // Windows 11 also reports major version 10, so it yields Windows10 here.
                        return workstation ? OperatingSystem.Windows10 : OperatingSystem.WindowsServer20162019;
                    case 6:
                        switch (info.dwMinorVersion)
                        {
                            case 0: return workstation ? OperatingSystem.WindowsVista : OperatingSystem.WindowsServer2008;
                            case 1: return workstation ? OperatingSystem.Windows7 : OperatingSystem.WindowsServer2008R2;
                            case 2: return workstation ? OperatingSystem.Windows8 : OperatingSystem.WindowsServer2012;
                            case 3: return workstation ? OperatingSystem.Windows81 : OperatingSystem.WindowsServer2012R2;
                        }
                        // A minor number not listed, such as 6.4, falls through to Unknown.
                        break;
                    case 5:
                        switch (info.dwMinorVersion)
                        {
                            case 0: return OperatingSystem.Windows2000;
                            case 1: return OperatingSystem.WindowsXP;
                            case 2:
                                // The checks run in order: a 64-bit workstation first, then the
                                // home-server suite bit, then the R2 system metric.
                                if (workstation && Environment.Is64BitOperatingSystem()) return OperatingSystem.WindowsXPProx64;
                                if ((info.wSuiteMask & SuiteMask.VER_SUITE_WH_SERVER) != 0) return OperatingSystem.WindowsHomeServer;
                                return Win32.GetSystemMetrics(SystemMetric.SM_SERVERR2) != 0 ? OperatingSystem.WindowsServer2003R2 : OperatingSystem.WindowsServer2003;
                        }
                        break;
                }

                return OperatingSystem.Unknown;
            }
        }

        /// <summary>
        /// Quick search relies on UI Automation text patterns and the WinRT text-scale settings,
        /// both present from Windows 10 (and its server editions) on.
        /// </summary>
        public static bool QuickSearchAvailable
        {
            get
            {
                var os = OperatingSystem;
                // Any version the switch does not name, including an unlisted major number, gives
                // Unknown and so false.
                return os == OperatingSystem.Windows10 || os == OperatingSystem.WindowsServer20162019;
            }
        }
    }
}
