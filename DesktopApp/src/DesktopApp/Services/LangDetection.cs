/*
 * Guesses a language code from text on a worker thread. TextToDetect first trims the input to a
 * sample of at most 200 characters. Detect then tries scripts: any kana gives Japanese, and
 * otherwise a script that holds more than half of the letters wins. Failing that, each
 * Latin-script language is scored by its frequent words and its typical letters, and the highest
 * positive score wins. The word lists and letter sets are fixed tables read only by Detect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DesktopApp.Services
{
    /// <summary>
    /// Detects the language of a selection among the languages the product knows
    /// (DetectedLanguageLanguage): by script where a script names the language, otherwise by
    /// frequent words and letters particular to a language.
    /// </summary>
    public static class LangDetection
    {
        /// <summary>
        /// Longest sample in characters; longer text is cut back to the last space before this
        /// point.
        /// </summary>
        private const int SampleLength = 200;
        /// <summary>
        /// Letters and apostrophes form one word, so "don't" stays whole while digits and
        /// punctuation split words.
        /// </summary>
        private static readonly Regex Words = new Regex(@"[\p{L}']+");

        /// <summary>
        /// The correction is offered for English only; its deep link, too, always corrects English.
        /// </summary>
        private static readonly HashSet<string> WriterLanguages = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "en" };

        /// <summary>
        /// Each matching word in the sample adds 2 to its language's score. A word found in several
        /// lists, such as "det" in Sv, Da and Nb, scores for all of them.
        /// </summary>
        private static readonly Dictionary<DetectedLanguageLanguage, string[]> FrequentWords = new Dictionary<DetectedLanguageLanguage, string[]>
        {
            { DetectedLanguageLanguage.En, new[] { "the", "and", "is", "of", "to", "in", "it", "you", "that", "this", "with", "are", "was", "for", "have", "not", "be" } },
            { DetectedLanguageLanguage.De, new[] { "der", "die", "das", "und", "ist", "nicht", "ich", "mit", "ein", "eine", "zu", "den", "sie", "es", "auf", "auch", "wir" } },
            { DetectedLanguageLanguage.Fr, new[] { "le", "la", "les", "et", "est", "un", "une", "des", "je", "que", "pas", "pour", "dans", "vous", "nous", "du", "ce", "sur" } },
            { DetectedLanguageLanguage.Es, new[] { "el", "la", "los", "las", "y", "es", "que", "un", "una", "por", "con", "para", "del", "no", "se", "muy", "pero" } },
            { DetectedLanguageLanguage.It, new[] { "il", "la", "che", "di", "e", "un", "una", "non", "per", "con", "sono", "gli", "della", "questo", "molto", "anche" } },
            { DetectedLanguageLanguage.Pt, new[] { "o", "a", "os", "as", "que", "um", "uma", "não", "para", "com", "muito", "mas", "você", "isso", "está", "é" } },
            { DetectedLanguageLanguage.Nl, new[] { "de", "het", "een", "en", "is", "niet", "van", "ik", "je", "dat", "met", "op", "zijn", "wij", "ook", "maar" } },
            { DetectedLanguageLanguage.Pl, new[] { "i", "nie", "to", "jest", "się", "na", "że", "w", "z", "jak", "ale", "tak", "co", "dla" } },
            { DetectedLanguageLanguage.Ro, new[] { "și", "este", "nu", "un", "o", "cu", "pe", "la", "ce", "pentru", "sunt", "din", "mai" } },
            { DetectedLanguageLanguage.Tr, new[] { "ve", "bir", "bu", "da", "de", "için", "ile", "çok", "ne", "değil", "ben", "sen", "var" } },
            { DetectedLanguageLanguage.Sv, new[] { "och", "är", "att", "det", "en", "ett", "inte", "jag", "på", "med", "som", "för", "har" } },
            { DetectedLanguageLanguage.Da, new[] { "og", "er", "at", "det", "en", "et", "ikke", "jeg", "på", "med", "som", "for", "har", "af" } },
            { DetectedLanguageLanguage.Nb, new[] { "og", "er", "å", "det", "en", "et", "ikke", "jeg", "på", "med", "som", "for", "har", "av" } },
            { DetectedLanguageLanguage.Id, new[] { "dan", "yang", "di", "ini", "itu", "tidak", "saya", "dengan", "untuk", "ada", "akan", "dari" } },
            { DetectedLanguageLanguage.Cs, new[] { "a", "je", "to", "se", "na", "že", "ale", "jsem", "není", "jak", "pro", "tak" } },
            { DetectedLanguageLanguage.Sk, new[] { "a", "je", "to", "sa", "na", "že", "ale", "som", "nie", "ako", "pre", "tak" } },
            { DetectedLanguageLanguage.Sl, new[] { "in", "je", "to", "se", "na", "da", "ni", "sem", "kot", "za", "tudi", "pa" } },
            { DetectedLanguageLanguage.Hu, new[] { "a", "az", "és", "hogy", "nem", "egy", "is", "van", "meg", "ez", "de", "csak" } },
        };

        /// <summary>
        /// Each occurrence of one of these characters adds 1; En, Nl and Id have no entry and score
        /// by words alone.
        /// </summary>
        private static readonly Dictionary<DetectedLanguageLanguage, string> TypicalLetters = new Dictionary<DetectedLanguageLanguage, string>
        {
            { DetectedLanguageLanguage.De, "äöüß" },
            { DetectedLanguageLanguage.Fr, "éèêàçœùû" },
            { DetectedLanguageLanguage.Es, "ñ¿¡áíóú" },
            { DetectedLanguageLanguage.Pt, "ãõçâêô" },
            { DetectedLanguageLanguage.It, "àèìòù" },
            { DetectedLanguageLanguage.Pl, "łąęśźżńć" },
            { DetectedLanguageLanguage.Ro, "șțăâî" },
            { DetectedLanguageLanguage.Tr, "şğıçö" },
            { DetectedLanguageLanguage.Sv, "åäö" },
            { DetectedLanguageLanguage.Da, "æøå" },
            { DetectedLanguageLanguage.Nb, "æøå" },
            { DetectedLanguageLanguage.Cs, "řěůčšž" },
            { DetectedLanguageLanguage.Sk, "ľĺôŕäčšž" },
            { DetectedLanguageLanguage.Sl, "čšž" },
            { DetectedLanguageLanguage.Hu, "őűáéö" },
        };

        /// <summary>
        /// The start of the text, up to a word boundary, with its whitespace collapsed.
        /// </summary>
        public static string TextToDetect(string text)
        {
            // Runs of whitespace, line breaks included, become one space before the length check.
            var sample = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
            if (sample.Length <= SampleLength) return sample;
            // LastIndexOf searches backwards from index 200. For 250 characters with the last
            // space before that point at 195, the sample is the first 195 characters; with no
            // earlier space it is cut at exactly 200.
            var cut = sample.LastIndexOf(' ', SampleLength);
            return sample.Substring(0, cut > 0 ? cut : SampleLength);
        }

        public static bool IsWriterLanguageSupported(string lang)
        {
            // The set ignores case, so "EN" and "en" both pass, while null or empty returns false.
            return !string.IsNullOrEmpty(lang) && WriterLanguages.Contains(lang);
        }

        /// <summary>
        /// Null when no language is recognised.
        /// </summary>
        public static Task<DetectedLanguageLanguage?> DetectLanguage(string text)
        {
            // Detection runs on the thread pool, so a caller on the UI thread is not blocked by
            // the regex work.
            return Task.Run(() => Detect(TextToDetect(text)));
        }

        private static DetectedLanguageLanguage? Detect(string text)
        {
            // Only letters count; a sample of digits, spaces and punctuation returns null.
            var letters = text.Where(char.IsLetter).ToList();
            if (letters.Count == 0) return null;

            // Counts letters within an inclusive range of UTF-16 code units.
            int Count(char from, char to) => letters.Count(c => c >= from && c <= to);
            // Each entry pairs a language with its number of letters in that script. For Arabic
            // script, any letter from the short list switches the answer to Fa; for Cyrillic, any
            // of the listed letters switches it to Uk.
            var scripts = new List<(DetectedLanguageLanguage? Language, int Count)>
            {
                (DetectedLanguageLanguage.He, Count('\u0590', '\u05FF')),
                (letters.Any(c => "\u067E\u0686\u0698\u06AF\u06A9\u06CC".IndexOf(c) >= 0) ? DetectedLanguageLanguage.Fa : DetectedLanguageLanguage.Ar, Count('\u0600', '\u06FF')),
                (DetectedLanguageLanguage.Ja, Count('\u3040', '\u30FF')),
                (DetectedLanguageLanguage.Ko, Count('\uAC00', '\uD7AF') + Count('\u1100', '\u11FF')),
                (DetectedLanguageLanguage.Zh, Count('\u4E00', '\u9FFF')),
                (DetectedLanguageLanguage.Th, Count('\u0E00', '\u0E7F')),
                (DetectedLanguageLanguage.Hi, Count('\u0900', '\u097F')),
                (DetectedLanguageLanguage.El, Count('\u0370', '\u03FF')),
                (letters.Any(c => "іїєґІЇЄҐ".IndexOf(c) >= 0) ? DetectedLanguageLanguage.Uk : DetectedLanguageLanguage.Ru, Count('\u0400', '\u04FF')),
            };
            // Japanese mixes kanji with kana: any kana makes it Japanese.
            if (scripts.Single(s => s.Language == DetectedLanguageLanguage.Ja).Count > 0) return DetectedLanguageLanguage.Ja;
            // The first entry with the highest count is taken; when no script letters occur this
            // is He with 0, which fails the test below.
            var script = scripts.OrderByDescending(s => s.Count).First();
            // A script needs more than half the letters: with 10 letters, 6 Cyrillic give 12 > 10
            // and win, while 5 give 10 and fall through to word scoring.
            if (script.Count * 2 > letters.Count) return script.Language;

            // The words and the letter count below both use invariant lower case, matching the
            // lower-case tables.
            var words = Words.Matches(text.ToLowerInvariant()).Cast<Match>().Select(m => m.Value).ToList();
            var lower = text.ToLowerInvariant();
            // Example: "the cat is here" scores En 4, since "the" and "is" give 2 each, while Nl
            // gets 2 from "is" alone.
            var scores = FrequentWords.ToDictionary(
                pair => pair.Key,
                pair => words.Count(pair.Value.Contains) * 2
                    + (TypicalLetters.TryGetValue(pair.Key, out var typical) ? lower.Count(c => typical.IndexOf(c) >= 0) : 0));
            // OrderByDescending is stable, so a tie keeps the order of the scores dictionary; a
            // best score of 0 means nothing matched, and null is returned.
            var best = scores.OrderByDescending(s => s.Value).First();
            return best.Value > 0 ? best.Key : (DetectedLanguageLanguage?)null;
        }
    }
}
