/*
 * Tests for the desktop program: parsing of velderix deep links for sign-in, search and
 * correction, reading an update feed, detecting the language of a selection, and the Word tutorial
 * that ships with the program. Each instance creates a temporary folder for feed files and deletes
 * it in Dispose. DeepLinkParser.TryParse reports an action name and a data dictionary, and when it
 * refuses a link, that dictionary is empty.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DesktopApp.Helpers;
using DesktopApp.Services;
using Xunit;

namespace DesktopApp.Tests
{
    public class DesktopProgramTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "desktopapp-feed-" + Guid.NewGuid().ToString("N"));

        public DesktopProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Sign_in_links_keep_the_token_verbatim_and_prefer_the_refresh_token()
        {
            // The refresh token wins over token and is stored under the token key without
            // decoding, so '+' and '%2F' survive; state is kept as sent.
            Assert.True(DeepLinkParser.TryParse("velderix://auth?refreshToken=a+b%2Fc&token=old&state=bG9jPTE", out var action, out var data));
            Assert.Equal("auth", action);
            Assert.Equal("a+b%2Fc", data["token"]);
            Assert.Equal("bG9jPTE", data["state"]);

            // The form without slashes is accepted too, and a missing state reads as null.
            Assert.True(DeepLinkParser.TryParse("velderix:auth?token=t", out action, out data));
            Assert.Null(data["state"]);

            // A link without a token, or with an empty one, is refused.
            Assert.False(DeepLinkParser.TryParse("velderix://auth?state=x", out _, out _));
            Assert.False(DeepLinkParser.TryParse("velderix://auth?token=&state=x", out _, out _));
        }

        [Fact]
        public void Search_and_correct_links_carry_text_and_known_languages()
        {
            // Text is plus- and percent-decoded, while language codes keep the case they were sent
            // in.
            Assert.True(DeepLinkParser.TryParse("velderix://search?text=good+morning%21&srclang=EN&trglang=de", out var action, out var data));
            Assert.Equal("search", action);
            Assert.Equal("good morning!", data["text"]);
            Assert.Equal("EN", data["srclang"]);
            Assert.Equal("de", data["trglang"]);

            // An unknown source language or a missing target language refuses the whole link.
            Assert.False(DeepLinkParser.TryParse("velderix://search?text=hi&srclang=xx&trglang=de", out _, out _));
            Assert.False(DeepLinkParser.TryParse("velderix://search?text=hi&srclang=en", out _, out _));

            // The link names fr, yet the data hold en for lang.
            Assert.True(DeepLinkParser.TryParse("velderix://correct?text=I+has&lang=fr", out action, out data));
            Assert.Equal("correct", action);
            Assert.Equal("I has", data["text"]);
            Assert.Equal("en", data["lang"]);
        }

        [Theory]
        [InlineData("not a uri")]
        [InlineData("velderix://open?text=x")]                 // unknown action
        [InlineData("velderix://search/extra?text=x&srclang=en&trglang=de")]
        [InlineData("velderix://correct:8080?text=x")]         // a port
        [InlineData("velderix://user@correct?text=x")]
        [InlineData("velderix://correct?text=x#frag")]
        [InlineData("velderix://correct")]                     // no query
        [InlineData("velderix://correct?text=x&Text=y")]       // duplicate key
        [InlineData("velderix://correct?=x")]
        [InlineData("velderix://correct?text=%zz")]            // broken escape
        public void Malformed_links_are_refused(string link)
        {
            // A refused link leaves an empty dictionary rather than null, which Assert.Empty
            // requires.
            Assert.False(DeepLinkParser.TryParse(link, out _, out var data));
            Assert.Empty(data);
        }

        /// <summary>
        /// Writes the items into an RSS channel file in the test folder and returns its file URI,
        /// so relative enclosure URLs resolve against that folder.
        /// </summary>
        private Uri Feed(string items)
        {
            var path = Path.Combine(folder, "appcast.xml");
            File.WriteAllText(path, "<?xml version=\"1.0\"?><rss version=\"2.0\" xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>" + items + "</channel></rss>");
            return new Uri(path);
        }

        [Fact]
        public async Task The_feed_offers_the_newest_windows_update_newer_than_the_app()
        {
            var feed = Feed(
                "<item><enclosure url=\"setup-1.1.exe\" sparkle:version=\"1.1.0\" sparkle:os=\"windows\"/></item>" +
                "<item><enclosure url=\"https://updates.example.org/setup-1.3.exe\" sparkle:version=\"1.3.0\" sparkle:os=\"windows-x64\" sparkle:installerArguments=\"/silent\"/><sparkle:criticalUpdate/></item>" +
                "<item><enclosure url=\"setup-2.0.dmg\" sparkle:version=\"2.0.0\" sparkle:os=\"macos\"/></item>" +
                "<item><title>no installer</title><sparkle:version>9.0</sparkle:version></item>");

            // Trace from 1.0.0: the 1.1 and 1.3 Windows items are both newer, the macOS item is
            // skipped, and the 9.0 item has no enclosure, so 1.3 wins. Its criticalUpdate element
            // makes it mandatory.
            var update = await Updater.ReadFeedAsync(feed, new Version(1, 0, 0));

            Assert.Equal(new Version(1, 3, 0), update.Version);
            Assert.Equal("https://updates.example.org/setup-1.3.exe", update.InstallerUrl.ToString());
            Assert.Equal("/silent", update.InstallerArguments);
            Assert.True(update.Mandatory);
        }

        [Fact]
        public async Task An_up_to_date_app_gets_no_update_and_relative_installers_resolve_against_the_feed()
        {
            // Here the version is a child element rather than an attribute of the enclosure.
            var feed = Feed("<item><sparkle:version>1.2.0</sparkle:version><enclosure url=\"setup.exe\"/></item>");

            // An equal version gives no update; from 1.1.9 the update's setup.exe resolves beside
            // appcast.xml.
            Assert.Null(await Updater.ReadFeedAsync(feed, new Version(1, 2, 0)));
            var update = await Updater.ReadFeedAsync(feed, new Version(1, 1, 9));
            Assert.Equal(Path.Combine(folder, "setup.exe"), update.InstallerUrl.LocalPath);
            Assert.False(update.Mandatory);
        }

        [Theory]
        [InlineData("The weather is nice and it is warm in the city", "en")]
        [InlineData("Das Wetter ist schön und ich gehe mit dir in die Stadt", "de")]
        [InlineData("Погода сегодня хорошая", "ru")]
        [InlineData("Погода сьогодні гарна і тепла", "uk")]
        [InlineData("今日はいい天気ですね", "ja")]
        public async Task The_language_of_a_selection_is_detected(string text, string language)
        {
            // The result is lower-cased through ToString; a null result compares as null.
            Assert.Equal(language, (await LangDetection.DetectLanguage(text))?.ToString().ToLower());
        }

        [Fact]
        public async Task Correction_is_offered_for_english_and_samples_stop_at_a_word()
        {
            Assert.True(LangDetection.IsWriterLanguageSupported("en"));
            Assert.False(LangDetection.IsWriterLanguageSupported("de"));
            // Input with no letters gives no language.
            Assert.Null(await LangDetection.DetectLanguage("12345 !!!"));

            // The input is 100 words joined by two spaces, 598 characters; the sample must be at
            // most 200 characters and end on a whole word.
            var sample = LangDetection.TextToDetect(string.Join("  ", System.Linq.Enumerable.Repeat("word", 100)));
            Assert.True(sample.Length <= 200);
            Assert.EndsWith("word", sample);
        }

        [Fact]
        public void The_office_tutorial_ships_beside_the_program_as_a_word_document()
        {
            // Where office.showTutorial falls back to when the UI language has no tutorial: in the
            // program's folder (the tests' output, which the program's content is copied to).
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tutorial/tutorial-en.docx");
            using (var package = System.IO.Packaging.Package.Open(File.OpenRead(path), FileMode.Open, FileAccess.Read))
            {
                var main = package.GetRelationshipsByType("http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
                // The target of the officeDocument relationship is resolved against the package
                // root to find the main part.
                var part = package.GetPart(System.IO.Packaging.PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), System.Linq.Enumerable.Single(main).TargetUri));
                Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml", part.ContentType);
                // The text of the main part's XML must contain Correct.
                Assert.Contains("Correct", System.Xml.Linq.XDocument.Load(part.GetStream()).Root.Value);
            }
        }
    }
}
