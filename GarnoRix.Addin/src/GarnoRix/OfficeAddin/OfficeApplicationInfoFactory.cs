/*
 * Wraps a host COM application object in an OfficeApplicationInfo only when its reported name
 * contains the requested application type's name, ignoring case. Otherwise it returns null; if
 * anything throws, it logs the error and also returns null. The caller supplies the typed
 * NetOffice wrapper constructor and the name and version accessors, so one generic path serves
 * different Office applications.
 */
using System;

namespace GarnoRix.OfficeAddin
{
    internal class OfficeApplicationInfoFactory
    {
        private static NLog.ILogger Logger
        {
            get { return NLog.LogManager.GetCurrentClassLogger(); }
        }

        public static IOfficeApplicationInfo GetAppInstance<T>(Func<object, T> createInstance, 
            Func<T, string> getVersion,
            Func<T, string> getAppName, 
            OfficeApplicationType appType,
            object application,
            bool connectModeIsStartup) where T : NetOffice.COMObject
        {
            IOfficeApplicationInfo appInfo = null;

            try
            {
                var tempInstance = createInstance(application);

                if (getAppName(tempInstance).ToLower().Contains(appType.ToString().ToLower()))
                {
                    Version version;

                    try
                    {
                        // A version string that cannot be parsed falls back to an empty Version
                        // (0.0) instead of rejecting the application.
                        version = new Version(getVersion(tempInstance));
                    }
                    catch (Exception)
                    {
                        version = new Version();
                    }

                    appInfo = new OfficeApplicationInfo(appType, version, tempInstance);
                }
            }
            catch (Exception err)
            {
                Logger.Error(err, "Error obtaining application instance.");
            }

            return appInfo;
        }
    }
}
