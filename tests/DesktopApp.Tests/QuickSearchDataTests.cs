/*
 * Checks how QuickSearchData turns a raw selection into searchable text. PrepareText decides
 * whether the selection is offered and fills Text, WordsCount, IsHieroglyph and the whitespace
 * kept in TextPrefix and TextSuffix. PrepareTextToReplace then builds the text written back for a
 * result, and that output depends on the app name.
 */
using QuickSearchCore;
using Xunit;

namespace DesktopApp.Tests
{
    public class QuickSearchDataTests
    {
        /// <summary>
        /// The read-only flag and app name are set before PrepareText because they change its
        /// result: read-only text loses enclosing brackets, and the app name decides how
        /// replacements are cleaned.
        /// </summary>
        private static QuickSearchData Prepare(string selection, out bool offered, bool readOnly = false, string app = "notepad")
        {
            var data = new QuickSearchData { IsSelectionReadOnly = readOnly, AppName = app };
            offered = data.PrepareText(selection);
            return data;
        }

        [Fact]
        public void A_single_word_loses_its_quotes_and_punctuation()
        {
            // The outer spaces, curly quotes and full stop are all removed because the selection
            // is one word, while InitialText keeps the selection exactly as given.
            var data = Prepare(" \u201CHello.\u201D ", out var offered);

            Assert.True(offered);
            Assert.Equal("Hello", data.Text);
            Assert.Equal(1, data.WordsCount);
            Assert.Equal(" \u201CHello.\u201D ", data.InitialText);
        }

        [Fact]
        public void A_sentence_keeps_its_punctuation_and_gets_its_surroundings_back_on_replace()
        {
            // The NBSP and space become a one-space prefix, and "\r\n" becomes a "\r" suffix. The
            // curly apostrophe becomes ', the non-breaking hyphen becomes -, and the double space
            // collapses. The final "!" stays because this is a sentence of four words.
            var data = Prepare("\u00A0 It\u2019s a well\u2011known  fact!\r\n", out var offered);

            Assert.True(offered);
            Assert.Equal("It's a well-known fact!", data.Text);
            Assert.Equal(4, data.WordsCount);
            Assert.Equal(" ", data.TextPrefix);
            Assert.Equal("\r", data.TextSuffix);
            // The replacement is wrapped in the stored surroundings: " " + "C'est connu!" + "\r".
            Assert.Equal(" C'est connu!\r", data.PrepareTextToReplace("C'est connu!"));
        }

        [Fact]
        public void Office_results_are_sanitized_and_other_apps_get_a_trailing_break_doubled()
        {
            var office = Prepare("Hello world", out _, app: "WINWORD");
            var other = Prepare("Hello world", out _, app: "notepad");

            // For the Word app name, "\r\n" becomes "\r", and the U+0007 and zero-width space are
            // removed.
            Assert.Equal("Hallo\rWelt", office.PrepareTextToReplace("Hallo\r\nWelt\u0007\u200B"));
            // For other apps a trailing "\n" is doubled to "\n\n".
            Assert.Equal("Hallo Welt\n\n", other.PrepareTextToReplace("Hallo Welt\n"));
        }

        [Theory]
        [InlineData("a")]              // shorter than the minimum
        [InlineData("abc123")]         // one token that is no clear word
        [InlineData("12 345,00")]      // numbers only
        [InlineData("info@example.org")]
        [InlineData("https://example.org/page")]
        public void Selections_that_are_no_text_are_not_offered(string selection)
        {
            // Each case must come back not offered. Only the return flag is checked, not the
            // fields.
            Prepare(selection, out var offered);
            Assert.False(offered);
        }

        [Fact]
        public void Cjk_and_hebrew_skip_the_minimum_length()
        {
            // A single CJK or Hebrew character is offered even though it is below the minimum
            // length. Only the CJK one sets IsHieroglyph, and a single Latin "x" is refused.
            var cjk = Prepare("\u6771", out var cjkOffered);
            var hebrew = Prepare("\u05D0", out var hebrewOffered);
            var latin = Prepare("x", out var latinOffered);

            Assert.True(cjkOffered);
            Assert.True(cjk.IsHieroglyph);
            Assert.True(hebrewOffered);
            Assert.False(hebrew.IsHieroglyph);
            Assert.False(latinOffered);
        }

        [Fact]
        public void Brackets_are_trimmed_from_read_only_text_only()
        {
            // The same input gives "see the docs" when read-only and keeps its parentheses when
            // editable.
            var readOnly = Prepare("(see the docs)", out _, readOnly: true);
            var editable = Prepare("(see the docs)", out _, readOnly: false);

            Assert.Equal("see the docs", readOnly.Text);
            Assert.Equal("(see the docs)", editable.Text);
        }

        [Fact]
        public void Bullets_and_line_breaks_are_normalised()
        {
            var data = Prepare("\u25CF first item\n\u25CF second item\u2028\u25CF", out var offered);

            Assert.True(offered);
            Assert.Equal("\u2022 first item\r\u2022 second item", data.Text);
        }
    }
}
