/*
 * NT status codes as unsigned values; only success, zero, is named.
 */
namespace Shared.Common.Helpers
{
    public enum NTSTATUS : uint
    {
        STATUS_SUCCESS = 0x00000000, 
    }
}
