/*
 * Records which Office application the add-in is running in, its version and the raw NetOffice
 * application object, and derives convenience checks from them. The As* properties cast the stored
 * instance, so they only succeed for the matching application type; OfficeApplicationInfoFactory
 * creates instances after checking the application name.
 */
using System;
using NetOffice;
using NetOffice.OutlookApi;
using NetOffice.PowerPointApi;
using NetOffice.WordApi;
using NLog;

namespace DesktopApp.OfficeAddin
{
    /// <summary>
    /// The details of our current running office application
    /// </summary>
    internal class OfficeApplicationInfo : IOfficeApplicationInfo
    {
        #region public readonly fields

        public object ApplicationInstance { get;  }

        public OfficeApplicationType ApplicationType { get;  }

        public bool IsOutlook => ApplicationType == OfficeApplicationType.Outlook;

        public bool IsWord => ApplicationType == OfficeApplicationType.Word;

        public bool IsPowerPoint => ApplicationType == OfficeApplicationType.PowerPoint;

        /// <summary>
        /// A direct cast: asking for the Outlook view of a Word host throws InvalidCastException
        /// rather than returning null.
        /// </summary>
        public NetOffice.OutlookApi.Application AsOutlookApplication => (NetOffice.OutlookApi.Application)ApplicationInstance;
        public NetOffice.WordApi.Application AsWordApplication => (NetOffice.WordApi.Application)ApplicationInstance;

        public NetOffice.PowerPointApi.Application AsPowerPointApplication => (NetOffice.PowerPointApi.Application)ApplicationInstance;

        #endregion

        #region constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public OfficeApplicationInfo(OfficeApplicationType applicationType, Version applicationVersion, object applicationInstance)
        {
            ApplicationType = applicationType;
            ApplicationInstance = applicationInstance;
            ApplicationVersion = applicationVersion;
        }

        #endregion

        #region public properties

        /// <summary>
        /// The version of the running office application
        /// </summary>
        public Version ApplicationVersion { get; }

        /// <summary>
        /// Every version check reads only Major and would throw NullReferenceException on a null
        /// version. Example: 15.0 makes IsOffice2013 and IsOffice2013OrLater true and IsOffice2016
        /// false; the factory's 0.0 fallback makes every check false.
        /// </summary>
        public bool IsOffice2007 => ApplicationVersion.Major == 12;

        public bool IsOffice2007OrLater => ApplicationVersion.Major >= 12;

        public bool IsOffice2010OrLater => ApplicationVersion.Major >= 14;

        public bool IsOffice2013 => ApplicationVersion.Major == 15;

        public bool IsOffice2013OrLater => ApplicationVersion.Major >= 15;

        public bool IsOffice2016 => ApplicationVersion.Major == 16;

        #endregion
    }
}
