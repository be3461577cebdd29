/*
 * Builds an IOfficeApplicationInfo from the raw add-in host object, using caller-supplied
 * delegates to wrap it and read its name and version.
 */
using System;
using NLog;

namespace DesktopApp.OfficeAddin
{
    internal class OfficeApplicationInfoFactory
    {
        #region private properties

        private static ILogger Logger => LogManager.GetCurrentClassLogger();

        #endregion

        #region public methods

        /// <summary>
        /// Return the application info if the instance is of the expected application type
        /// </summary>
        public static IOfficeApplicationInfo GetAppInstance<T>(
            Func<object, T> createInstance,
            Func<T, string> getVersion,
            Func<T, string> getAppName,
            OfficeApplicationType appType,
            object application,
            bool connectModeIsStartup) where T : NetOffice.COMObject
        {
            var appInfo = default(IOfficeApplicationInfo);
            try
            {
                var app = createInstance(application);

                // Case-insensitive substring check against the enum name: for
                // OfficeApplicationType.Word, an application name such as "Microsoft Word"
                // matches. On a mismatch the result stays null.
                if (getAppName(app).ToLower().Contains(appType.ToString().ToLower()))
                {
                    Version version;
                    try
                    {
                         version = new Version(getVersion(app));
                    }
                    catch (Exception)
                    {
                        // An unparsable version string falls back to 0.0, so every version check
                        // on the result is false.
                        version = new Version();
                    }
                    appInfo = new OfficeApplicationInfo(appType, version, app);
                }
            }
            catch (Exception e)
            {
                // Any failure while wrapping the object or reading its name is logged and null is
                // returned.
                Logger.Error(e, "Error obtaining application instance.");
            }
            return appInfo;
        }

        #endregion
    }
}
