/*
 * Windows releases that a version check can report; Unknown comes first, so it is the enum's
 * default value of zero.
 */
namespace Shared.Common.Helpers
{
	public enum OperatingSystem
	{
		Unknown,
		Windows2000,
		WindowsXP,
		WindowsXPProx64,	
		WindowsHomeServer,	
		WindowsServer2003,
		WindowsServer2003R2,
		WindowsVista,
		WindowsServer2008, 
		WindowsServer2008R2,
		Windows7,
		WindowsServer2012,
		Windows8,
		Windows81,
		WindowsServer2012R2,
		WindowsServer20162019,
		Windows10
	}
}
