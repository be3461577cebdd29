using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

namespace DesktopApp.Common.Helpers
{
    /// <summary>
    /// Registration of the Office add-in for the current user: the COM classes (as regasm would
    /// write them) and the add-in entry each Office application loads.
    /// </summary>
    public static class OfficeRegistry
    {
        public const string AddinProgId = "GarnoRix.Addin";
        private const string AddinFriendlyName = Consts.ProductName;
        private const string AddinDescription = Consts.ProductName + " Office add-in";

        private static readonly Dictionary<string, string> Executables = new Dictionary<string, string>
        {
            { "Word", "winword.exe" },
            { "Outlook", "outlook.exe" },
            { "PowerPoint", "powerpnt.exe" },
        };

        public sealed class OfficeParameters
        {
            /// <summary>
            /// Each Office application and whether it is installed.
            /// </summary>
            public Dictionary<string, bool> Apps => Consts.OfficeApps.ToDictionary(app => app, IsInstalled);
        }

        public static OfficeParameters OfficeParams { get; } = new OfficeParameters();

        private static string AddinKey(string officeApp) => @"Software\Microsoft\Office\" + officeApp + @"\Addins\" + AddinProgId;

        private static bool IsInstalled(string officeApp)
        {
            var appPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + Executables[officeApp];
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = root.OpenSubKey(appPath))
                {
                    if (key != null) return true;
                }
            }

            return false;
        }

        public static bool IsRegisteredOffice(string officeApp)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(AddinKey(officeApp)))
            {
                return key?.GetValue("LoadBehavior") is int loadBehavior && loadBehavior == 3;
            }
        }

        /// <summary>
        /// LoadBehavior 3: loaded at every start of the application.
        /// </summary>
        public static void RegisterOffice(string officeApp)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(AddinKey(officeApp)))
            {
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                key.SetValue("FriendlyName", AddinFriendlyName);
                key.SetValue("Description", AddinDescription);
            }
        }

        public static void UnregisterOffice(string officeApp)
        {
            Registry.CurrentUser.DeleteSubKeyTree(AddinKey(officeApp), false);
        }

        public static void ComRegister(string clsid, string progId, string fullClassName, string codeBase, string version, string assemblyName)
        {
            var classId = "{" + clsid + "}";
            var assembly = assemblyName + ", Version=" + version + ", Culture=neutral, PublicKeyToken=null";
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\" + classId))
            {
                key.SetValue(null, fullClassName);
                using (var server = key.CreateSubKey("InprocServer32"))
                {
                    server.SetValue(null, "mscoree.dll");
                    server.SetValue("ThreadingModel", "Both");
                    server.SetValue("Class", fullClassName);
                    server.SetValue("Assembly", assembly);
                    server.SetValue("RuntimeVersion", "v4.0.30319");
                    server.SetValue("CodeBase", codeBase);
                    using (var versionKey = server.CreateSubKey(version))
                    {
                        versionKey.SetValue("Class", fullClassName);
                        versionKey.SetValue("Assembly", assembly);
                        versionKey.SetValue("RuntimeVersion", "v4.0.30319");
                        versionKey.SetValue("CodeBase", codeBase);
                    }
                }
                using (var progIdKey = key.CreateSubKey("ProgId"))
                {
                    progIdKey.SetValue(null, progId);
                }
            }
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId))
            {
                key.SetValue(null, fullClassName);
                using (var clsidKey = key.CreateSubKey("CLSID"))
                {
                    clsidKey.SetValue(null, classId);
                }
            }
        }

        public static void ComUnregister(string clsid, string progId)
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\CLSID\{" + clsid + "}", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + progId, false);
        }
    }
}
