using Microsoft.Win32;
using System.IO;

namespace DesktopApp.Common.Helpers
{
    /// <summary>
    /// Makes Windows start the app for links of the product's scheme, passing the link as the
    /// first argument.
    /// </summary>
    public static class ProtocolRegistrator
    {
        public static void RegisterUriScheme(string scheme, string processName)
        {
            var exePath = Path.Combine(Consts.AppExeFolder, processName + ".exe");
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + scheme))
            {
                key.SetValue(null, "URL:" + scheme);
                key.SetValue("URL Protocol", string.Empty);
                using (var icon = key.CreateSubKey("DefaultIcon"))
                {
                    icon.SetValue(null, "\"" + exePath + "\",0");
                }
                using (var command = key.CreateSubKey(@"shell\open\command"))
                {
                    command.SetValue(null, "\"" + exePath + "\" \"%1\"");
                }
            }
        }
    }
}
