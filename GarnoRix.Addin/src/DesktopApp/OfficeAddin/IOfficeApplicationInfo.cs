/*
 * Describes the running Office host: its raw instance and type, NetOffice wrappers for Word,
 * Outlook and PowerPoint, and flags for host kind and Office version.
 */
using NetOffice.WordApi;

namespace DesktopApp.OfficeAddin
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public interface IOfficeApplicationInfo
    {
        Application AsWordApplication { get; }
        NetOffice.OutlookApi.Application AsOutlookApplication { get; }
        NetOffice.PowerPointApi.Application AsPowerPointApplication { get; }

        object ApplicationInstance { get; }
        OfficeApplicationType ApplicationType { get; }

        bool IsOutlook { get; }
        bool IsWord { get; }
        bool IsPowerPoint { get; }
        bool IsOffice2013OrLater { get; }
        bool IsOffice2010OrLater { get; }
        bool IsOffice2007 { get; }
    }
}
