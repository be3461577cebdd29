/*
 * Office host kinds matching IOfficeApplicationInfo's Word, Outlook and PowerPoint accessors, plus
 * Unknown.
 */
namespace DesktopApp.OfficeAddin
{
    [System.Runtime.InteropServices.ComVisible(false)]
#pragma warning disable CS1591
    public enum OfficeApplicationType
    {
        Word,
        Outlook,
        PowerPoint,
        Unknown
    }
}
