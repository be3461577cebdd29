/*
 * Byte-sized product type whose values 1 to 3 match the Windows VER_NT_ constants.
 */
namespace Shared.Common.Helpers
{
    public enum ProductType : byte
    {
        Workstation = 1,
        DomainController = 2,
        Server = 3
    }
}
