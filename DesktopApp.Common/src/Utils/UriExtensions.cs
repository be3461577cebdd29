using System;
using System.Text;

namespace DesktopApp.Common.Utils
{
    /// <summary>
    /// Base64url (RFC 4648 §5) of UTF-8 text, used for the sign-in state.
    /// </summary>
    public static class UriExtensions
    {
        /// <summary>
        /// '+' and '/' become '-' and '_', and the '=' padding is dropped.
        /// </summary>
        public static string ToBase64UrlString(this string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? string.Empty))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Accepts the text with or without padding; throws FormatException on other input.
        /// </summary>
        public static string FromBase64UrlString(string base64Url)
        {
            var base64 = (base64Url ?? string.Empty).Trim().Replace('-', '+').Replace('_', '/');
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }

            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
