using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WebView2Host.NativeBridge;

namespace DesktopApp.Helpers
{
    /// <summary>
    /// DeepLinkParser handles actions from command-line deep links
    /// </summary>
    public static class DeepLinkParser
    {
        /// <summary>
        /// Validates if a command-line argument is a deep link, and attempts to extract the action and parameters from it.
        /// </summary>
        /// <param name="argument">The command-line argument to check and parse.
        /// This should be a URI string</param>
        /// <param name="action">The action extracted from the deep link (e.g., "auth", "search", "correct"). Null if the argument is not a valid deep link.</param>
        /// <param name="parameters">A dictionary of parameters extracted from the deep link query string. Keys are case-insensitive. Empty if the argument is not a valid deep link.</param>
        /// <returns>True if the argument is a valid deep link with a supported action and required parameters, false otherwise</returns>
        public static bool TryParse(string argument, out string action, out Dictionary<string, string> parameters)
        {
            // case-insensitive for keys (most browsers lowercase already)
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The out values are set before any early return, so callers always get a non-null
            // dictionary.
            action = null;
            parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Must be a well-formed absolute URI
            if (!Uri.TryCreate(argument, UriKind.Absolute, out var uri)) return false;

            // The action is taken from the host, or from the path when there is no host.
            action = string.IsNullOrEmpty(uri.Host)
                       ? uri.AbsolutePath.Trim('/').ToLowerInvariant()
                       : uri.Host.ToLowerInvariant();

            // reject unknown actions early
            if (action != "auth" && action != "search" && action != "correct")
                return false;

            // Reject a host together with a path, a non-default port, userinfo or a fragment.
            if ((!string.IsNullOrEmpty(uri.Host) && uri.AbsolutePath != "" && uri.AbsolutePath != "/")
                || !uri.IsDefaultPort
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Fragment))
                return false;

            // Take the raw query from the original argument, starting at the first '?'.
            int qIdx = argument.IndexOf('?');
            // Without a query, no action can carry its required parameters.
            if (qIdx < 0) return false;
            string q = argument.Substring(qIdx + 1);

            // Reject a '%' that is not a valid %XX escape.
            if (Regex.IsMatch(q, @"%(?![0-9A-Fa-f]{2})"))
                return false;

            try
            {
                foreach (var part in q.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var index = part.IndexOf('=');
                    // A part with no '=' or with an empty key makes the whole link invalid.
                    if (index <= 0) return false;
                    // Decode the key, treating '+' as a space.
                    var key = Uri.UnescapeDataString(part.Substring(0, index).Replace("+", " "));
                    var value = part.Substring(index + 1);
                    if (string.IsNullOrWhiteSpace(key)) return false;
                    // The check runs after key decoding and ignores case, so "Text" and "text"
                    // count as duplicates.
                    if (values.ContainsKey(key)) return false;           // duplicate => reject, never overwrite
                    // Values are decoded with '+' as a space, except for auth, where the token is kept verbatim.
                    if (action != "auth")
                        value = Uri.UnescapeDataString(value.Replace("+", " "));
                    values.Add(key, value);
                }
            }
            catch (FormatException)
            {
                // Any decoding failure in the query rejects the whole link.
                return false;
            }

            // per-action extraction rules
            switch (action)
            {
                case "auth":
                    // "refreshToken" is preferred over "token", and both are stored under "token".
                    if ((!values.TryGetValue("refreshToken", out var token) && !values.TryGetValue("token", out token))
                        || string.IsNullOrWhiteSpace(token))
                        return false;
                    parameters["token"] = token;
                    // "state" is optional, so the stored value may be null.
                    values.TryGetValue("state", out var state);
                    parameters["state"] = state;
                    break;

                case "search":
                    if (!values.TryGetValue("text", out var text) || string.IsNullOrWhiteSpace(text))
                        return false;
                    parameters["text"] = text;
                    // The language is checked after trimming and lowercasing, but the raw value is
                    // what gets stored.
                    if (!values.TryGetValue("srclang", out var srclang) || string.IsNullOrWhiteSpace(srclang)
                        || !NativeBridgeWire.Digraphs.Contains(srclang.Trim().ToLowerInvariant()))
                        return false;
                    parameters["srclang"] = srclang;
                    if (!values.TryGetValue("trglang", out var trglang) || string.IsNullOrWhiteSpace(trglang)
                        || !NativeBridgeWire.Digraphs.Contains(trglang.Trim().ToLowerInvariant()))
                        return false;
                    parameters["trglang"] = trglang;
                    break;

                case "correct":
                    if (!values.TryGetValue("text", out var ctext) || string.IsNullOrWhiteSpace(ctext))
                        return false;
                    parameters["text"] = ctext;
                    // 'lang' is always English, regardless of any 'lang' in the query.
                    parameters["lang"] = "en";
                    break;

                // Not reachable, because unknown actions were rejected above. It keeps the switch
                // total.
                default:
                    return false;
            }
            return true;                                          // exact action & required params present
        }
    }
}
