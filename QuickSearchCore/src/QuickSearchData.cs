/*
 * Carries one quick search selection: its screen rectangles, app, browser and language details,
 * and its text in raw and cleaned forms. PrepareText turns the raw selection into the cleaned
 * Text, counts words, and rejects selections that are too short, not a clear single word, or
 * wholly a number, email or URL. It also records the prefix and suffix that were trimmed away.
 * PrepareTextToReplace later wraps a translation in that same prefix and suffix, so it depends on
 * a successful PrepareText first.
 */
using System;
using System.Linq;
using Shared.Common.Utils;
using Newtonsoft.Json.Linq;

namespace QuickSearchCore
{
    public class QuickSearchData
    {
        public int FirstSelectionLeft { get; set; }

        public int FirstSelectionTop { get; set; }

        public int FirstSelectionWidth { get; set; }

        public int FirstSelectionHeight { get; set; }

        public int LastSelectionLeft { get; set; }

        public int LastSelectionTop { get; set; }

        public int LastSelectionWidth { get; set; }

        public int LastSelectionHeight { get; set; }

        public bool IsOneSelection { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Static, so the value is shared by every instance; it defaults to true.
        /// </summary>
        public static bool UseQSForShortcut { get; set; } = true;

        public bool IsSelectionReadOnly { get; set; }

        /// <summary>
        /// A getter-only auto-property with no initializer and no setter, so it is null unless a
        /// subclass overrides it.
        /// </summary>
        public virtual string AppOrDomainNameForGA { get; }

        /// <summary>
        /// The raw text exactly as passed to PrepareText, before any normalization.
        /// </summary>
        public string InitialText { get; set; }

        public string Sentence { get; set; }

        /// <summary>
        /// Whatever came before the cleaned Text in the normalized text; PrepareTextToReplace puts
        /// it back in front of a translation.
        /// </summary>
        public string TextPrefix { get; set; }

        public string TextSuffix { get; set; }

        public QSSources QSSource { get; set; }

        public int WordsCount { get; set; }

        public string AppName { get; set; }

        public string DomainName { get; set; }

        public string BrowserUrl { get; set; }

        public string BrowserTitle { get; set; }

        /// <summary>
        /// Null in this class for the same reason as AppOrDomainNameForGA.
        /// </summary>
        public virtual string AppOrDomainNameForSettings { get; }

        public string DetectedLanguage { get; set; }

        public bool IsFullHyphenWord { get; set; }

        /// <summary>
        /// Applies the same lower-case browser check as QSAvailabilityHelper.IsAppBrowser to
        /// AppName.
        /// </summary>
        public bool IsAppBrowser
        {
            get
            {
                if (string.IsNullOrWhiteSpace(AppName))
                {
                    return false;
                }

                return QuickSearchConsts.QuickSearchBrowsers.Contains(AppName.ToLower());
            }
        }

        public bool IsAppOffice
        {
            get
            {
                if (string.IsNullOrWhiteSpace(AppName))
                {
                    return false;
                }

                return QuickSearchConsts.QuickSearchOffice.Contains(AppName.ToLower());
            }
        }

        public bool IsHieroglyph { get; set; }

        public IntPtr Hwnd { get; set; }

        public int? OldProcess { get; set; }

        /// <summary>
        /// Base selections report false; a subclass can override this.
        /// </summary>
        public virtual bool IsFromAutomation => false;

        /// <summary>
        /// True for msedge on a chrome-extension: page, or for chrome when Text has more than one
        /// word; for example, chrome with WordsCount 2 gives true and a single word gives false.
        /// Requires a non-null AppName, since ToLower is called on it directly.
        /// </summary>
        public bool AlwaysUseCtrlC
        {
            get
            {
                if (AppName.ToLower() == "msedge")
                {
                    // A null BrowserUrl is treated as empty, so the prefix test is simply false.
                    if ((BrowserUrl ?? string.Empty).ToLower().StartsWith("chrome-extension:"))
                    {
                        return true;
                    }
                }

                if (!string.IsNullOrWhiteSpace(Text)
                    && WordsCount > 1
                    && QuickSearchConsts.AlwaysUseCtrlCApps.Contains(AppName.ToLower()))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Runs the TextHelper normalizations in order, then sets WordsCount, Text and
        /// IsHieroglyph, and finally TextPrefix and TextSuffix. It returns false for selections not
        /// worth looking up; on a false return InitialText and the cleaned fields are updated, but
        /// TextPrefix and TextSuffix keep their previous values.
        /// </summary>
        public bool PrepareText(string text)
        {
            InitialText = text;
            text = TextHelper.SanitizeBreaks(text);

            text = TextHelper.NormalizeHyphens(text);
            text = TextHelper.NormalizeQuotes(text);
            text = TextHelper.NormalizeApostrophes(text);
            text = TextHelper.TrimStartingApostrophe(text);
            text = TextHelper.TrimQuotes(text);
            // Bracket trimming applies only to read-only selections, so IsSelectionReadOnly must
            // be set before this call.
            if (IsSelectionReadOnly)
            {
                text = TextHelper.TrimBracketsAndEtc(text);
            }

            text = TextHelper.NormalizeSpaces(text);
            text = TextHelper.NormalizeBullets(text);

            // WordsCount decides the trimming below and also feeds AlwaysUseCtrlC.
            WordsCount = TextHelper.GetWordsCount(text);

            // A single word also loses leading quotes and trailing punctuation, tabs, bullets and
            // quotes, so "hello!" becomes "hello". Longer text loses only the surrounding
            // whitespace and a trailing CR or bullet, so "Hi there!" stays as it is.
            Text = WordsCount == 1
                ? text.Trim().TrimStart('\'', '"')
                    .TrimEnd('.', ',', '?', '!', ':', ';', '\t', '\r', '•', '\'', '"')
                : text.Trim().TrimEnd('\r', '•');

            IsHieroglyph = TextHelper.IsHieroglyph(Text);
            // Hieroglyph and Hebrew text skip the length check; any other Text under 2 characters
            // is rejected.
            if (!IsHieroglyph
                && !TextHelper.IsHebrew(Text)
                && Text.Length < Math.Min(QuickSearchConsts.QuickSearchIconMinSymbolsCount, QuickSearchConsts.QuickSearchDoubleClickMinSymbolsCount))
            {
                return false;
            }

            // A single space-separated token must pass IsClearWord unless it is hieroglyph text.
            if (Text.Trim().Split(' ').Length == 1
                && !TextHelper.IsClearWord(Text)
                && !IsHieroglyph)
            {
                return false;
            }

            // Rejects selections that are entirely a number-like string, an email address or an
            // http(s) URL.
            if (QuickSearchConsts.numberPattern.IsMatch(Text) ||
                QuickSearchConsts.emailPattern.IsMatch(Text) ||
                QuickSearchConsts.urlPattern.IsMatch(Text))
            {
                return false;
            }

            // Splits the normalized text on the cleaned Text, taking the first piece as what came
            // before it and the last as what came after. For example, if the normalized text is "
            // word." and Text is "word", the prefix is "  " and the suffix is ".".
            var textParts = text.Split(new[] { Text }, StringSplitOptions.None);

            TextPrefix = textParts.FirstOrDefault() ?? string.Empty;
            TextSuffix = textParts.LastOrDefault() ?? string.Empty;

            return true;
        }

        /// <summary>
        /// Wraps the translation in the prefix and suffix saved by PrepareText, sanitizing it first
        /// for Office apps. A result that ends in a newline gets a second one appended, so "x\n"
        /// becomes "x\n\n".
        /// </summary>
        public string PrepareTextToReplace(string translation)
        {
            if (IsAppOffice)
            {
                translation = TextHelper.SanitizeText(translation);
            }

            var text = TextPrefix + translation + TextSuffix;
            if (text.EndsWith("\n"))
            {
                text += "\n";
            }

            return text;
        }

        /// <summary>
        /// The base version reports that no selection was prepared; subclasses can override it.
        /// </summary>
        public virtual bool PrepareSelectionForReplace()
        {
            return false;
        }

        public QSModes QSMode { get; set; }
    }
}
