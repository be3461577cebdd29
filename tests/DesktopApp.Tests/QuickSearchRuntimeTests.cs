/*
 * Tests the browser mini-menu check, the size of the native keystroke record, and the availability
 * rules. They run against the real current-user registry and a temporary folder. Each test gets
 * its own folder, and Dispose removes the shared profile key and the folder afterwards. EdgeHelper
 * reads the profile path from the registry and the Preferences JSON inside it.
 * QuickSearchAvailability.Decide combines a prepared selection with rules kept in a settings file
 * in the same folder. It returns the source that should open the pop-up, or null when nothing is
 * offered.
 */
using System;
using System.IO;
using DesktopApp.Common.Services;
using Microsoft.Win32;
using QuickSearchCore;
using QuickSearchRuntime.Helpers;
using QuickSearchRuntime.Services;
using Xunit;

namespace DesktopApp.Tests
{
    public class QuickSearchRuntimeTests : IDisposable
    {
        /// <summary>
        /// The key path is fixed, not per test, so every test writing a profile uses and then
        /// deletes the same key.
        /// </summary>
        private const string EdgeProfileKey = @"SOFTWARE\Microsoft\Edge\Profiles\Default";
        /// <summary>
        /// xUnit creates a new instance for each test, and the GUID in "N" form (32 hex digits, no
        /// dashes) gives each one a separate folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "desktopapp-qs-" + Guid.NewGuid().ToString("N"));

        public QuickSearchRuntimeTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Passing false means no exception when a test never created the key. The recursive
            // folder delete also removes Preferences and settings.json.
            Registry.CurrentUser.DeleteSubKeyTree(EdgeProfileKey, false);
            Directory.Delete(folder, true);
        }

        private void EdgeProfile(string preferences)
        {
            // CreateSubKey opens the key if it already exists, so calling EdgeProfile repeatedly
            // only overwrites Path.
            using (var key = Registry.CurrentUser.CreateSubKey(EdgeProfileKey))
            {
                key.SetValue("Path", folder);
            }
            var file = Path.Combine(folder, "Preferences");
            // Null deletes Preferences. File.Delete does not throw when the file is absent, which
            // covers the first call.
            if (preferences == null) File.Delete(file);
            else File.WriteAllText(file, preferences);
        }

        [Fact]
        public void The_edge_mini_menu_is_read_from_the_profile_preferences()
        {
            // This first check depends on the key being absent, which holds because Dispose
            // deletes it after each test.
            Assert.False(EdgeHelper.IsMenuEdgeEnabled); // no profile

            EdgeProfile(null);
            Assert.False(EdgeHelper.IsMenuEdgeEnabled); // no Preferences file

            EdgeProfile("{\"browser\":{}}");
            // A Preferences file without the quick-search section counts as enabled, while an
            // unreadable file counts as disabled.
            Assert.True(EdgeHelper.IsMenuEdgeEnabled); // never changed: on

            EdgeProfile("{\"edge_quick_search\":{\"show_mini_menu\":false}}");
            Assert.False(EdgeHelper.IsMenuEdgeEnabled);

            EdgeProfile("{\"edge_quick_search\":{\"show_mini_menu\":true}}");
            Assert.True(EdgeHelper.IsMenuEdgeEnabled);

            EdgeProfile("{ broken");
            Assert.False(EdgeHelper.IsMenuEdgeEnabled);
        }

        [Fact]
        public void Copy_and_paste_keystrokes_go_out_in_the_record_size_that_SendInput_checks()
        {
            // Windows' INPUT: 28 bytes in a 32-bit process, 40 in a 64-bit one; SendInput sends
            // nothing for another size.
            var input = typeof(EdgeHelper).Assembly.GetType("QuickSearchRuntime.Helpers.NativeMethods+INPUT");
            // Marshal.SizeOf gives the unmanaged size of the nested struct. IntPtr.Size is 8 only
            // in a 64-bit process.
            Assert.Equal(IntPtr.Size == 8 ? 40 : 28, System.Runtime.InteropServices.Marshal.SizeOf(input));
        }

        /// <summary>
        /// Each call builds a new helper over the same settings.json path, so rules saved by one
        /// helper can be read back by another.
        /// </summary>
        private QSAvailabilityHelper Rules() => new QSAvailabilityHelper(new LocalStorageService(Path.Combine(folder, "settings.json")));

        /// <summary>
        /// The selection defaults to read-only, unlike the data tests. PrepareText's result is
        /// ignored here because Decide makes the offering decision.
        /// </summary>
        private static QuickSearchData Selection(string app, string text = "some words", bool readOnly = true, string domain = null, string url = null)
        {
            var data = new QuickSearchData { AppName = app, IsSelectionReadOnly = readOnly, DomainName = domain, BrowserUrl = url };
            data.PrepareText(text);
            return data;
        }

        [Fact]
        public void Selections_are_offered_only_in_supported_apps_and_sites()
        {
            var rules = Rules();

            // An editable selection in notepad gives Icon, an unsupported app gives null, and a
            // 2001-character selection gives null.
            Assert.Equal(QSSources.Icon, QuickSearchAvailability.Decide(rules, Selection("notepad", readOnly: false), false));
            Assert.Null(QuickSearchAvailability.Decide(rules, Selection("calc"), false));
            Assert.Null(QuickSearchAvailability.Decide(rules, Selection("notepad", new string('a', 2001)), false));

            // The rule is stored for the app and domain pair, so only that chrome domain is
            // blocked and another domain still gets Icon.
            rules.DisableQSForAppOrDomain(QuickSearchModeEnum.DisabledHalfHour, "chrome", "news.example.org");
            Assert.Null(QuickSearchAvailability.Decide(rules, Selection("chrome", domain: "news.example.org"), false));
            Assert.Equal(QSSources.Icon, QuickSearchAvailability.Decide(rules, Selection("chrome", domain: "docs.example.org"), false));
        }

        [Fact]
        public void A_double_click_opens_the_pop_up_only_where_its_mode_allows()
        {
            var rules = Rules();

            // By default double-click works on read-only text; on editable text the icon stays.
            Assert.Equal(QSSources.DoubleClick, QuickSearchAvailability.Decide(rules, Selection("chrome", domain: "a.org", url: "https://a.org/x"), true));
            // The last Decide argument marks a double click. On editable text under the default
            // mode it still yields only Icon.
            Assert.Equal(QSSources.Icon, QuickSearchAvailability.Decide(rules, Selection("chrome", readOnly: false, domain: "a.org"), true));

            // Sites on the exception list keep double-click off in editable text.
            rules.SetQuickSearchMode("reading_and_writing", "reading_and_writing");
            // After switching both modes to reading and writing, editable text on an ordinary site
            // gets DoubleClick, but the exception-list site still gets Icon.
            Assert.Equal(QSSources.DoubleClick, QuickSearchAvailability.Decide(rules, Selection("chrome", readOnly: false, domain: "a.org", url: "https://a.org/"), true));
            Assert.Equal(QSSources.Icon, QuickSearchAvailability.Decide(rules, Selection("chrome", readOnly: false, domain: "www.youtube.com", url: "https://www.youtube.com/watch"), true));

            rules.SetQuickSearchMode("disabled", "disabled");
            // With the mode disabled, Decide returns null even for a double click on read-only
            // text.
            Assert.Null(QuickSearchAvailability.Decide(rules, Selection("chrome", domain: "a.org"), true));
        }
    }
}
