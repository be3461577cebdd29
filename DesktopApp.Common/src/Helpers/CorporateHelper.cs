using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.IO;

namespace DesktopApp.Common.Helpers
{
    /// <summary>
    /// Settings an organisation deploys by policy: the JSON in the value "CorporateSettings" under
    /// HKLM (or HKCU) Software\Policies\&lt;vendor&gt;\&lt;product&gt;. The pages receive it as is; the add-in
    /// takes its ribbon icons from it (base64 images under "velderixIcon", "rephraseIcon",
    /// "correctIcon"). Without a policy every member is null.
    /// </summary>
    public static class CorporateHelper
    {
        private const string PolicyKey = @"Software\Policies\" + Consts.VendorName + @"\" + Consts.ProductName;

        private static readonly Lazy<string> settings = new Lazy<string>(ReadSettings);
        private static readonly Lazy<Bitmap> velderixIcon = new Lazy<Bitmap>(() => ReadIcon("velderixIcon"));
        private static readonly Lazy<Bitmap> rephraseIcon = new Lazy<Bitmap>(() => ReadIcon("rephraseIcon"));
        private static readonly Lazy<Bitmap> correctIcon = new Lazy<Bitmap>(() => ReadIcon("correctIcon"));

        public static string CorporateSettings => settings.Value;

        public static Bitmap CorporateSettingsVelderixIcon => velderixIcon.Value;

        public static Bitmap CorporateSettingsRephraseIcon => rephraseIcon.Value;

        public static Bitmap CorporateSettingsCorrectIcon => correctIcon.Value;

        private static string ReadSettings()
        {
            try
            {
                foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                {
                    using (var key = hive.OpenSubKey(PolicyKey))
                    {
                        if (key?.GetValue("CorporateSettings") is string json && !string.IsNullOrWhiteSpace(json))
                        {
                            return json;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        private static Bitmap ReadIcon(string name)
        {
            try
            {
                var base64 = CorporateSettings == null ? null : (string)JObject.Parse(CorporateSettings)[name];
                if (string.IsNullOrEmpty(base64)) return null;
                using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
                {
                    return new Bitmap(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
