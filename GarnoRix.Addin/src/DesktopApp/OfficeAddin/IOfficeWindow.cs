using DesktopApp.OfficeAddin.Helpers;
using System;

namespace DesktopApp.OfficeAddin
{
    public interface IOfficeWindow : IDisposable
    {
        /// <summary>
        /// Reply to message was sent from Addin to Host with ID, used to recognise which window to respond to when client responds
        /// </summary>
        long WMSenderId { get; set; }
        /// <summary>
        /// Document Reply method based on email client, None means to search the complete email.
        /// </summary>
        DocumentEndSearchType DocumentEndSearchType { get; }
        string Caption { get; }

        /// <summary>
        /// The underlying Office window object, kept untyped so one contract serves every host.
        /// </summary>
        object COMObject { get; }
        OfficeDocument Document { get; }
        bool IsActiveWindowAvailable { get; }
        /// <summary>
        /// True when the mail is edited inside the Outlook main window rather than in its own
        /// window.
        /// </summary>
        bool IsOutlookInline { get; }
    }
}
