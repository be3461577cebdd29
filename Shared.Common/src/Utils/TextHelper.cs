using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Shared.Common.Utils
{
    /// <summary>
    /// Clean-up steps for text taken from a selection in another program, and for a result
    /// written back into it. Line breaks are kept as '\r', the paragraph mark Office uses.
    /// </summary>
    public static class TextHelper
    {
        private static readonly Regex BreaksPattern = new Regex("\r\n|\n|\u2028|\u2029|\v|\f");
        private static readonly Regex SpacesPattern = new Regex("[ \t\u00A0\u1680\u2000-\u200A\u202F\u205F\u3000]+");
        private static readonly Regex ClearWordPattern = new Regex(@"^[\p{L}\p{M}]+(?:['\-][\p{L}\p{M}]+)*$");

        public static string SanitizeBreaks(string text)
        {
            return BreaksPattern.Replace(text ?? string.Empty, "\r");
        }

        /// <summary>
        /// Dash and hyphen variants become '-'; soft hyphens are dropped.
        /// </summary>
        public static string NormalizeHyphens(string text)
        {
            return Map(text, "\u2010\u2011\u2012\u2013\u2014\u2015\u2212\uFE58\uFE63\uFF0D", '-').Replace("\u00AD", string.Empty);
        }

        public static string NormalizeQuotes(string text)
        {
            return Map(text, "\u201C\u201D\u201E\u201F\u00AB\u00BB\u2033\u301D\u301E\uFF02", '"');
        }

        public static string NormalizeApostrophes(string text)
        {
            return Map(text, "\u2018\u2019\u201A\u201B\u0060\u00B4\u2032\uFF07", '\'');
        }

        public static string TrimStartingApostrophe(string text)
        {
            return text.StartsWith("'", StringComparison.Ordinal) ? text.Substring(1) : text;
        }

        /// <summary>
        /// Removes quotes only in pairs, so a quotation inside the text keeps its marks.
        /// </summary>
        public static string TrimQuotes(string text)
        {
            var trimmed = text.Trim();
            while (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
            {
                trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();
                text = trimmed;
            }

            return text;
        }

        /// <summary>
        /// Opening brackets before the text, closing brackets and joining punctuation after it.
        /// </summary>
        public static string TrimBracketsAndEtc(string text)
        {
            return text.Trim().TrimStart('(', '[', '{', '<', '\u00BF', '\u00A1').TrimEnd(')', ']', '}', '>', ',', ';', ':');
        }

        /// <summary>
        /// Every run of spaces, tabs and other space characters becomes one space; zero-width
        /// characters are dropped. Line breaks are kept.
        /// </summary>
        public static string NormalizeSpaces(string text)
        {
            text = text.Replace("\u200B", string.Empty).Replace("\uFEFF", string.Empty);
            return SpacesPattern.Replace(text, " ");
        }

        /// <summary>
        /// List-bullet variants become '•', which the callers trim.
        /// </summary>
        public static string NormalizeBullets(string text)
        {
            return Map(text, "\u25E6\u25AA\u25AB\u2023\u25CF\u25CB\u25A0\u25A1\u2043\u2219", '\u2022');
        }

        public static int GetWordsCount(string text)
        {
            return string.IsNullOrWhiteSpace(text)
                ? 0
                : text.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// True when the text holds Chinese, Japanese or Korean characters.
        /// </summary>
        public static bool IsHieroglyph(string text)
        {
            return !string.IsNullOrEmpty(text) && text.Any(c =>
                (c >= '\u3040' && c <= '\u30FF')      // Hiragana, Katakana
                || (c >= '\u3400' && c <= '\u4DBF')   // CJK extension A
                || (c >= '\u4E00' && c <= '\u9FFF')   // CJK unified ideographs
                || (c >= '\uF900' && c <= '\uFAFF')   // CJK compatibility ideographs
                || (c >= '\u1100' && c <= '\u11FF')   // Hangul Jamo
                || (c >= '\u3130' && c <= '\u318F')   // Hangul compatibility Jamo
                || (c >= '\uAC00' && c <= '\uD7AF')); // Hangul syllables
        }

        public static bool IsHebrew(string text)
        {
            return !string.IsNullOrEmpty(text) && text.Any(c => (c >= '\u0590' && c <= '\u05FF') || (c >= '\uFB1D' && c <= '\uFB4F'));
        }

        /// <summary>
        /// A word of letters, with inner apostrophes or hyphens ("don't", "well-known"); digits,
        /// symbols and outer punctuation make it unclear.
        /// </summary>
        public static bool IsClearWord(string text)
        {
            return !string.IsNullOrEmpty(text) && ClearWordPattern.IsMatch(text.Trim());
        }

        /// <summary>
        /// Prepares a result for insertion into Office: line breaks become paragraph marks and
        /// other control and zero-width characters are dropped.
        /// </summary>
        public static string SanitizeText(string text)
        {
            var builder = new StringBuilder();
            foreach (var c in SanitizeBreaks(text))
            {
                if ((char.IsControl(c) && c != '\r' && c != '\t') || c == '\u200B' || c == '\uFEFF')
                {
                    continue;
                }

                builder.Append(c);
            }

            return builder.ToString();
        }

        private static string Map(string text, string variants, char target)
        {
            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (variants.IndexOf(chars[i]) >= 0)
                {
                    chars[i] = target;
                }
            }

            return new string(chars);
        }
    }
}
