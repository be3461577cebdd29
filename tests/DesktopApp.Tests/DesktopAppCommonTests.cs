/*
 * Tests for the shared desktop library. They cover base64url helpers for the sign-in state, the
 * JSON settings store that two processes share through one file, and the app and domain
 * availability rules kept in that store. They also cover hotkey matching, including the timed
 * Ctrl+C+C pair, and the shared-memory channel for auth and settings records. Each test instance
 * gets its own temporary folder, so every settings file starts absent unless a test writes one.
 * Hotkey tests collect fired handlers through a blocking recorder, because the asserts must wait
 * for calls made on other threads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DesktopApp.Common;
using DesktopApp.Common.Services;
using DesktopApp.Common.Utils;
using QuickSearchCore;
using Shared.Common.Classes;
using Shared.Common.Enums;
using Xunit;

namespace DesktopApp.Tests
{
    public class DesktopAppCommonTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this GUID-suffixed folder gives every test
        /// its own settings file; Dispose removes it afterwards.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "desktopapp-tests-" + Guid.NewGuid().ToString("N"));
        private string SettingsFile => Path.Combine(folder, "settings.json");

        public void Dispose()
        {
            // The check covers tests that never cause the folder to be created, such as the hotkey
            // and shared-memory ones.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void The_sign_in_state_survives_base64url_both_ways()
        {
            var state = "initiator=3f2a?b>&loc=12";
            var encoded = state.ToBase64UrlString();

            // The encoded form must hold none of '=', '+' or '/', and decoding it must give back
            // the exact input, punctuation included.
            Assert.DoesNotContain('=', encoded);
            Assert.DoesNotContain('+', encoded);
            Assert.DoesNotContain('/', encoded);
            Assert.Equal(state, UriExtensions.FromBase64UrlString(encoded));
            // The web flow may send it padded and escaped.
            Assert.Equal("loc=1", UriExtensions.FromBase64UrlString(Uri.UnescapeDataString("bG9jPTE%3D")));
            // One character cannot make up a whole byte in base64, so decoding it throws
            // FormatException instead of returning a partial string.
            Assert.Throws<FormatException>(() => UriExtensions.FromBase64UrlString("a"));
        }

        [Fact]
        public async Task Two_processes_share_the_settings_file()
        {
            var desktop = new LocalStorageService(SettingsFile);
            var addin = new LocalStorageService(SettingsFile);
            // This read makes the second store load the file before the first one writes, so its
            // cached view is stale for the asserts below.
            await addin.GetAsync<string>("Token");

            await desktop.SetAsync("Token", "abc");
            await desktop.SetAsync("WindowPosition", (10.5, 20.0));

            // GetAsync answers from the stale cache, so Token is still null; GetFreshAsync rereads
            // the file and finds it. That reread also refreshes the cache, which is why the plain
            // GetAsync after it sees WindowPosition as the same two doubles.
            Assert.Null(await addin.GetAsync<string>("Token"));
            Assert.Equal("abc", await addin.GetFreshAsync<string>("Token"));
            Assert.Equal((10.5, 20.0), await addin.GetAsync<(double, double)>("WindowPosition"));

            // A write by one keeps what the other wrote meanwhile.
            await addin.SetAsync("UILanguage", "de");
            // A brand-new store reads only the file, so finding Token here shows the second
            // store's write merged with the key the first store wrote.
            Assert.Equal("abc", await new LocalStorageService(SettingsFile).GetAsync<string>("Token"));
            // The first store has to use GetFreshAsync because its cache predates the other
            // store's write of UILanguage.
            Assert.Equal("de", await desktop.GetFreshAsync<string>("UILanguage"));
        }

        [Fact]
        public async Task Delete_and_clear_are_saved()
        {
            var storage = new LocalStorageService(SettingsFile);
            await storage.SetAsync("Token", "abc");
            await storage.SetAsync("AppId", "42");

            // Deletion is written through: a new store on the same file no longer sees Token,
            // while AppId is untouched.
            await storage.DeleteAsync("Token");
            Assert.Null(await new LocalStorageService(SettingsFile).GetAsync<string>("Token"));
            Assert.Equal("42", await new LocalStorageService(SettingsFile).GetAsync<string>("AppId"));

            // Clear is synchronous, yet its effect is also in the file, since a new store then
            // finds no AppId.
            storage.Clear();
            Assert.Null(await new LocalStorageService(SettingsFile).GetAsync<string>("AppId"));
        }

        [Fact]
        public async Task A_corrupt_settings_file_starts_empty_and_is_repaired_on_write()
        {
            Directory.CreateDirectory(folder);
            // Content that is not valid JSON must not throw: the store treats it as empty.
            File.WriteAllText(SettingsFile, "{ not json");

            var storage = new LocalStorageService(SettingsFile);
            Assert.Null(await storage.GetAsync<string>("Token"));

            // The write replaces the broken content with JSON that a fresh store can read.
            await storage.SetAsync("Token", "x");
            Assert.Equal("x", await new LocalStorageService(SettingsFile).GetAsync<string>("Token"));
        }

        [Fact]
        public async Task Availability_rules_follow_the_saved_exclusions()
        {
            var storage = new LocalStorageService(SettingsFile);
            var helper = new QSAvailabilityHelper(storage);

            Assert.True(helper.IsAppSupported("Notepad"));
            // With nothing saved, Notepad is supported and calc is not, so the default rules
            // already exclude some apps.
            Assert.False(helper.IsAppSupported("calc"));

            helper.DisableQSForAppOrDomain(QuickSearchModeEnum.DisabledForever, "notepad", null);
            helper.DisableQSForAppOrDomain(QuickSearchModeEnum.DisabledForever, "chrome", "www.example.org");
            helper.DisableQSForAppOrDomain(QuickSearchModeEnum.DisabledOneHour, "slack", null);

            Assert.False(helper.IsAppSupported("notepad"));
            // Excluding a domain leaves its app supported, and the domain check ignores case: it
            // was saved lowercase and is queried with an uppercase prefix.
            Assert.True(helper.IsAppSupported("chrome"));
            Assert.False(helper.IsDomainSupported("WWW.example.org"));
            Assert.False(helper.IsAppSupported("slack"));
            // The list holds only the two permanent entries, with the app shown as Notepad though
            // it was disabled as notepad; the timed slack entry is absent.
            Assert.Equal(new[] { "Notepad", "www.example.org" }, helper.ExcludedAppsAndDomains);

            // Permanent exclusions are saved; a new helper on the same file still has them, the
            // timed one is gone.
            await Task.Delay(50);
            // A new helper over a new store sees only what reached the file: notepad stays
            // excluded, while slack, excluded for an hour only, is supported again.
            var restarted = new QSAvailabilityHelper(new LocalStorageService(SettingsFile));
            Assert.False(restarted.IsAppSupported("notepad"));
            Assert.True(restarted.IsAppSupported("slack"));

            // After this call notepad is supported again, and the array saved under the exclusions
            // key keeps the domain alone.
            restarted.ExcludeUnsupportedApp("Notepad");
            Assert.True(restarted.IsAppSupported("notepad"));
            Assert.Equal(new[] { "www.example.org" }, await new LocalStorageService(SettingsFile).GetAsync<string[]>("exclusions"));
        }

        [Fact]
        public void Trigger_modes_decide_for_read_only_and_editable_text()
        {
            var helper = new QSAvailabilityHelper(new LocalStorageService(SettingsFile));

            // With the default modes, double-click triggers only when the boolean flag is true.
            Assert.True(helper.GetIsEnabled(QuickSearchTypeEnum.DoubleClick, true, "chrome", null));
            Assert.False(helper.GetIsEnabled(QuickSearchTypeEnum.DoubleClick, false, "chrome", null));

            // Setting the writing mode to disabled returns false. Afterwards the icon trigger
            // works only with the flag false, and double-click stops working with it true.
            Assert.False(helper.SetQuickSearchMode("writing", "disabled"));
            Assert.False(helper.GetIsEnabled(QuickSearchTypeEnum.Icon, true, "chrome", null));
            Assert.True(helper.GetIsEnabled(QuickSearchTypeEnum.Icon, false, "chrome", null));
            Assert.False(helper.GetIsEnabled(QuickSearchTypeEnum.DoubleClick, true, "chrome", null));

            // An unknown mode with a null value returns true and leaves no trigger enabled at all.
            Assert.True(helper.SetQuickSearchMode("nonsense", null));
            Assert.False(helper.GetIsAnyEnabled());

            // The exception list matches the double-click trigger on the search URL of that exact
            // host; another subdomain, or the icon trigger, does not match.
            Assert.True(helper.GetIsUrlFromExceptionList(QuickSearchTypeEnum.DoubleClick, false, "https://www.google.com/search?q=x"));
            Assert.False(helper.GetIsUrlFromExceptionList(QuickSearchTypeEnum.DoubleClick, false, "https://mail.google.com/search"));
            Assert.False(helper.GetIsUrlFromExceptionList(QuickSearchTypeEnum.Icon, false, "https://www.google.com/search?q=x"));
        }

        /// <summary>
        /// Builds a service with a 300 ms delay and points every given definition at one recorder,
        /// which the caller also gets through the out parameter.
        /// </summary>
        private static HotkeyService Service(out BlockingCollectionRecorder fired, params HotkeyDefinition[] definitions)
        {
            var service = new HotkeyService(delay: 300, hotkeyDefinitions: definitions);
            var recorder = fired = new BlockingCollectionRecorder();
            foreach (var d in definitions) service.SetHandler(d.Hotkey, recorder.Record);
            return service;
        }

        [Fact]
        public void Hotkeys_match_their_modifiers_and_can_be_disabled()
        {
            var service = Service(out var fired,
                new HotkeyDefinition(VelderixHotkeys.ForwardHover) { KeyString = "1", IsEnabled = false, StopEventPropagation = true },
                new HotkeyDefinition(VelderixHotkeys.EditHover) { KeyString = Keys.Space.ToString(), StopEventPropagation = true });
            service.Register(VelderixHotkeys.QuickSearchHotKey, "ctrl+alt+x");
            service.SetHandler(VelderixHotkeys.QuickSearchHotKey, fired.Record);

            // Control alone does not match Ctrl+Alt+X. The full chord matches, and because this
            // hotkey was registered without StopEventPropagation, the out flag stays false.
            Assert.False(service.OnKeyPressed(Keys.X, KeyModifiers.Control, out _));
            Assert.True(service.OnKeyPressed(Keys.X, KeyModifiers.Control | KeyModifiers.Alt, out var stop));
            Assert.False(stop);
            Assert.Equal(VelderixHotkeys.QuickSearchHotKey, fired.Next());

            // ForwardHover starts disabled, so its key is ignored until SetEnabled turns it on;
            // once on, it asks for the event to stop.
            Assert.False(service.OnKeyPressed(Keys.D1, KeyModifiers.none, out _));
            service.SetEnabled(VelderixHotkeys.ForwardHover, true);
            Assert.True(service.OnKeyPressed(Keys.D1, KeyModifiers.none, out stop));
            Assert.True(stop);
            Assert.Equal(VelderixHotkeys.ForwardHover, fired.Next());

            Assert.True(service.OnKeyPressed(Keys.Space, KeyModifiers.none, out _));
            Assert.Equal(VelderixHotkeys.EditHover, fired.Next());

            // The friendly form capitalises each part and joins them with '+'; a lone key shows as
            // its name.
            Assert.Equal("Ctrl+Alt+X", service.GetKeyStringFriendly(VelderixHotkeys.QuickSearchHotKey));
            Assert.Equal("Space", service.GetKeyStringFriendly(VelderixHotkeys.EditHover));
            // A trailing '+' with no key is rejected, while an empty string is accepted and leaves
            // the hotkey with nothing to match.
            Assert.Throws<ArgumentException>(() => service.Register(VelderixHotkeys.QuickSearchHotKey, "ctrl+"));
            service.Register(VelderixHotkeys.QuickSearchHotKey, "");
            Assert.False(service.OnKeyPressed(Keys.X, KeyModifiers.Control | KeyModifiers.Alt, out _));
        }

        [Fact]
        public void Ctrl_c_c_fires_only_when_the_second_stroke_comes_within_the_delay()
        {
            var service = Service(out var fired);
            service.Register(VelderixHotkeys.QuickSearchHotKey, "ctrl+c+c");
            service.SetHandler(VelderixHotkeys.QuickSearchHotKey, fired.Record);

            Assert.True(service.CtrlCKeyInHotkey);
            // The first Ctrl+C is not consumed and does not ask to stop the event; only a second
            // one inside the 300 ms delay fires the handler.
            Assert.False(service.OnKeyPressed(Keys.C, KeyModifiers.Control, out var stop));
            Assert.False(stop);
            Assert.True(service.OnKeyPressed(Keys.C, KeyModifiers.Control, out _));
            Assert.Equal(VelderixHotkeys.QuickSearchHotKey, fired.Next());

            // Timing trace: a first stroke, then a 400 ms pause, which is longer than the 300 ms
            // delay, so the next stroke does not fire.
            Assert.False(service.OnKeyPressed(Keys.C, KeyModifiers.Control, out _));
            Thread.Sleep(400);
            Assert.False(service.OnKeyPressed(Keys.C, KeyModifiers.Control, out _));

            // Another key between the strokes breaks the pair.
            Assert.False(service.OnKeyPressed(Keys.V, KeyModifiers.Control, out _));
            Assert.False(service.OnKeyPressed(Keys.C, KeyModifiers.Control, out _));
            Assert.True(service.OnKeyPressed(Keys.C, KeyModifiers.Control, out _));
            Assert.Equal(VelderixHotkeys.QuickSearchHotKey, fired.Next());
            // Waits 200 ms to show no further call came in, so exactly two firings happened in
            // this test.
            Assert.False(fired.Any());
        }

        [Fact]
        public void Shared_memory_hands_the_last_record_to_a_reader()
        {
            using (var server = new AuthMmfServer())
            using (var client = new AuthMmfClient())
            {
                server.SetData(new AuthData("token-1", "pane-7"));
                // A second AuthData replaces the first, and the SettingsData record is kept apart
                // from it, so the reader gets the last record of each type.
                server.SetData(new AuthData("token-2", "pane-8"));
                server.SetData(new SettingsData("fr"));

                var auth = client.TryGet<AuthData>();
                Assert.Equal("token-2", auth.Value.Code);
                Assert.Equal("pane-8", auth.Value.AuthInitiator);
                Assert.Equal("fr", client.TryGet<SettingsData>().Value.UiLang);
                // A type that was never written reads as null, not as an empty record.
                Assert.Null(client.TryGet<RibbonStateData>());
            }
        }

        /// <summary>
        /// Handlers run on the thread pool; this waits for each call.
        /// </summary>
        private sealed class BlockingCollectionRecorder
        {
            private readonly System.Collections.Concurrent.BlockingCollection<VelderixHotkeys> calls = new System.Collections.Concurrent.BlockingCollection<VelderixHotkeys>();

            public void Record(VelderixHotkeys hotkey) => calls.Add(hotkey);

            public VelderixHotkeys Next()
            {
                // Waits up to five seconds for the next call and fails the test if none arrives.
                Assert.True(calls.TryTake(out var hotkey, 5000));
                return hotkey;
            }

            /// <summary>
            /// Returns whether another call arrives within 200 ms, and removes that call if one
            /// does.
            /// </summary>
            public bool Any() => calls.TryTake(out _, 200);
        }
    }
}
