/*
 * Holds a three-part Version from major, minor and build; its revision stays -1.
 */
using System;

namespace Shared.Common.Helpers
{
    public class VersionInfo
    {
        public Version Version { get; private set; }

        public VersionInfo(int major, int minor, int build)
        {
            Version = new Version(major, minor, build);
        }
    }
}
