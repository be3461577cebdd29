/*
 * Puts the 64-bit operating-system check behind an interface, so callers need not read Environment
 * directly.
 */
namespace Shared.Common.Helpers
{
    public interface IEnvironment
    {
        bool Is64BitOperatingSystem();
    }
}
