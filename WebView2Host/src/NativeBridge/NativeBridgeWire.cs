using System;
using System.Collections.Generic;

namespace WebView2Host.NativeBridge
{
    /// <summary>
    /// The string values the contract's "key", "language" and "digraph" types accept. Values are
    /// matched exactly (ordinal), so callers send them lower-cased where the sets are.
    /// </summary>
    public static class NativeBridgeWire
    {
        /// <summary>
        /// What the pop-up forwards for its hover keys: single keys lower-cased, Space as " ",
        /// and "Enter".
        /// </summary>
        public static readonly ISet<string> Keys = new HashSet<string>(StringComparer.Ordinal)
        {
            "1", "2", "3", "c", "r", " ", "Enter"
        };

        /// <summary>
        /// The detected-language codes of the language-detection plugin, lower-cased.
        /// </summary>
        public static readonly ISet<string> Languages = new HashSet<string>(StringComparer.Ordinal)
        {
            "en", "fr", "es", "it", "nl", "pl", "pt", "ro", "de", "ar", "ja", "he", "zh", "ru", "tr",
            "sv", "uk", "ko", "id", "el", "cs", "sl", "sk", "hu", "da", "th", "hi", "fa", "nb"
        };

        /// <summary>
        /// Two-letter codes of the translation languages, accepted as source and target.
        /// </summary>
        public static readonly ISet<string> Digraphs = new HashSet<string>(Languages, StringComparer.Ordinal);
    }
}
