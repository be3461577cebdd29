/*
 * Implements IEnvironment by returning the runtime's Environment.Is64BitOperatingSystem answer.
 */
using System;

namespace Shared.Common.Helpers
{
    public class EnvironmentProvider : IEnvironment
    {
        public bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }
    }
}
