/*
 * Key strings go in through the constructor or Register and are parsed lazily into strokes, with
 * the results cached. OnKeyPressed, called from the keyboard hook, checks each enabled definition
 * that has a handler and arms or completes two-stroke shortcuts through per-shortcut timestamps.
 * It collects the shortcuts that fired while holding the lock, then queues their handlers after
 * releasing it. All dictionaries, including the parse cache, are shared between callers and are
 * touched only under _lock. A shortcut can fire only after SetHandler has been called for it.
 */
using NLog;
using Shared.Common.Classes;
using Shared.Common.Enums;
using Shared.Common.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DesktopApp.Common.Services
{
    /// <summary>
    /// The app's shortcuts: key strings are parsed into one or two strokes with modifiers, and
    /// each key press from the keyboard hook is matched against the enabled shortcuts. A two-stroke
    /// shortcut ("ctrl+c+c") fires when the second stroke follows the first within the delay.
    /// Handlers run on the thread pool, so the hook returns at once.
    /// </summary>
    public class HotkeyService : IHotkeyService
    {
        private static ILogger Logger => LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Time allowed between the two strokes, in milliseconds, compared against
        /// TotalMilliseconds in OnKeyPressed.
        /// </summary>
        private readonly int _delay;
        private readonly Dictionary<VelderixHotkeys, HotkeyDefinition> _definitions = new Dictionary<VelderixHotkeys, HotkeyDefinition>();
        private readonly Dictionary<VelderixHotkeys, Action<VelderixHotkeys>> _handlers = new Dictionary<VelderixHotkeys, Action<VelderixHotkeys>>();
        /// <summary>
        /// UTC time at which the first stroke of a two-stroke shortcut was seen; the entry is
        /// removed when the shortcut fires, when a non-matching key arrives, or on Register.
        /// </summary>
        private readonly Dictionary<VelderixHotkeys, DateTime> _firstStrokes = new Dictionary<VelderixHotkeys, DateTime>();
        // Key strings parsed once: every key press in the system reaches OnKeyPressed.
        private readonly Dictionary<string, List<Stroke>> _parsed = new Dictionary<string, List<Stroke>>();
        /// <summary>
        /// Guards every dictionary here; Strokes writes to _parsed, so even the read-only property
        /// must hold this lock.
        /// </summary>
        private readonly object _lock = new object();

        public HotkeyService(int delay, HotkeyDefinition[] hotkeyDefinitions)
        {
            _delay = delay;
            // A null array gives no shortcuts; if two definitions share a Hotkey, the later one
            // wins.
            foreach (var definition in hotkeyDefinitions ?? new HotkeyDefinition[0])
            {
                _definitions[definition.Hotkey] = definition;
            }
        }

        /// <summary>
        /// True while an enabled shortcut is pressed with Ctrl+C, so the selection is already on
        /// the clipboard when it fires.
        /// </summary>
        public bool CtrlCKeyInHotkey
        {
            get
            {
                lock (_lock)
                {
                    // A key string that fails to parse caches an empty list, so it never counts
                    // here.
                    return _definitions.Values.Any(d => d.IsEnabled && Strokes(d.KeyString).Any(s => s.Mod == KeyModifiers.Control && s.Key == Keys.C));
                }
            }
        }

        public void SetHandler(VelderixHotkeys hotKey, Action<VelderixHotkeys> handler)
        {
            lock (_lock)
            {
                // One handler per shortcut; a second call replaces the first.
                _handlers[hotKey] = handler;
            }
        }

        public void SetEnabled(VelderixHotkeys hotKey, bool isEnabled)
        {
            lock (_lock)
            {
                // An unknown shortcut is ignored, so this never creates a definition.
                if (_definitions.TryGetValue(hotKey, out var definition))
                {
                    definition.IsEnabled = isEnabled;
                }
            }
        }

        /// <summary>
        /// An empty key removes the shortcut; a key string that names no key is refused.
        /// </summary>
        public void Register(VelderixHotkeys hotKey, string key)
        {
            Logger.Debug(string.Format("HotkeyService Register {0} {1}", hotKey, key));
            lock (_lock)
            {
                // Disarms any pending first stroke so it cannot complete with the new key string.
                _firstStrokes.Remove(hotKey);
                if (string.IsNullOrEmpty(key))
                {
                    _definitions.Remove(hotKey);
                    return;
                }

                // Parsing happens before any change and fills the cache; a bad string throws and
                // leaves the old definition in place.
                var strokes = Strokes(key);
                if (strokes.Count == 0)
                {
                    throw new ArgumentException("invalid key combination");
                }

                if (!_definitions.TryGetValue(hotKey, out var definition))
                {
                    _definitions[hotKey] = definition = new HotkeyDefinition(hotKey);
                }
                definition.KeyString = key;
            }
        }

        public string GetKeyStringFriendly(VelderixHotkeys hotKey)
        {
            lock (_lock)
            {
                return _definitions.TryGetValue(hotKey, out var definition) ? definition.KeyStringFriendly : string.Empty;
            }
        }

        public bool OnKeyPressed(Keys key, KeyModifiers mod, out bool stopEventPropagation)
        {
            stopEventPropagation = false;
            // Parsed strokes never carry NoRepeat, so the flag is stripped to let repeated presses
            // compare equal.
            mod &= ~KeyModifiers.NoRepeat;
            var fired = new List<VelderixHotkeys>();
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                // Definitions without a handler are skipped, so they never arm or fire.
                foreach (var definition in _definitions.Values.Where(d => d.IsEnabled && _handlers.ContainsKey(d.Hotkey)))
                {
                    var strokes = Strokes(definition.KeyString);
                    if (strokes.Count == 0)
                    {
                        continue;
                    }

                    var stroke = new Stroke(key, mod);
                    // The second-stroke test comes first because "ctrl+c+c" has equal strokes.
                    // With a delay of 500, presses at 0 and 300 fire. If the second press comes at
                    // 700, it falls through to the next branch and re-arms at 700.
                    if (strokes.Count > 1
                        && _firstStrokes.TryGetValue(definition.Hotkey, out var first)
                        && (now - first).TotalMilliseconds <= _delay
                        && strokes[1].Equals(stroke))
                    {
                        _firstStrokes.Remove(definition.Hotkey);
                        fired.Add(definition.Hotkey);
                        // A single firing definition that asks to stop propagation stops it, even
                        // if others don't.
                        stopEventPropagation |= definition.StopEventPropagation;
                    }
                    else if (strokes[0].Equals(stroke))
                    {
                        if (strokes.Count > 1)
                        {
                            // The first stroke of two only arms the shortcut; the key goes on to
                            // the program as usual.
                            _firstStrokes[definition.Hotkey] = now;
                        }
                        else
                        {
                            fired.Add(definition.Hotkey);
                            stopEventPropagation |= definition.StopEventPropagation;
                        }
                    }
                    else
                    {
                        // Any other key disarms the shortcut, so both strokes must be consecutive
                        // presses.
                        _firstStrokes.Remove(definition.Hotkey);
                    }
                }
            }

            // Handlers are queued outside the lock, so a handler that calls back into this service
            // doesn't block the hook.
            foreach (var hotKey in fired)
            {
                var handler = _handlers[hotKey];
                // An exception from a handler stays in its task and never reaches the hook.
                Task.Run(() => handler(hotKey));
            }

            return fired.Count > 0;
        }

        /// <summary>
        /// The caller must hold _lock. A null key gives a fresh uncached list, and every other
        /// distinct string, valid or not, stays in the cache.
        /// </summary>
        private List<Stroke> Strokes(string key)
        {
            if (key == null) return new List<Stroke>();
            if (!_parsed.TryGetValue(key, out var strokes)) _parsed[key] = strokes = ParseStrokes(key);
            return strokes;
        }

        /// <summary>
        /// "ctrl+alt+x" gives one stroke, "ctrl+c+c" two strokes with the same modifiers, and a
        /// plain key name ("1", "C", "Space", "Enter") one stroke without modifiers.
        /// </summary>
        internal static List<Stroke> ParseStrokes(string key)
        {
            var result = new List<Stroke>();
            if (string.IsNullOrWhiteSpace(key))
            {
                return result;
            }

            // Lowercasing makes modifier names match in any case; empty parts from doubled '+' are
            // dropped below.
            var parts = key.ToLowerInvariant().Split('+');
            var mod = KeyModifiers.none;
            // Modifiers apply to every stroke wherever they appear, so "c+ctrl+c" parses like
            // "ctrl+c+c".
            if (parts.Any(x => x == "ctrl"))
            {
                mod |= KeyModifiers.Control;
            }
            if (parts.Any(x => x == "alt"))
            {
                mod |= KeyModifiers.Alt;
            }
            if (parts.Any(x => x == "shift"))
            {
                mod |= KeyModifiers.Shift;
            }
            if (parts.Any(x => x == "win"))
            {
                mod |= KeyModifiers.Windows;
            }

            var keys = parts
                .Where(x => x != "ctrl" && x != "alt" && x != "shift" && x != "win" && x.Length > 0)
                .Select(ParseKey)
                .ToList();
            // Any unknown name, or more than two keys, gives an empty list, which Register turns
            // into an exception.
            if (keys.Count == 0 || keys.Count > 2 || keys.Any(x => x == null))
            {
                return result;
            }

            // Both strokes share one modifier set: "ctrl+c+v" means Ctrl+C, then Ctrl+V.
            result.AddRange(keys.Select(x => new Stroke(x.Value, mod)));
            return result;
        }

        private static Keys? ParseKey(string name)
        {
            // Single characters map by offset and rely on letters and digits being consecutive in
            // Keys: "7" gives D0+7 = D7, "x" gives A+23 = X.
            if (name.Length == 1)
            {
                var c = char.ToUpperInvariant(name[0]);
                if (c >= 'A' && c <= 'Z') return Keys.A + (c - 'A');
                if (c >= '0' && c <= '9') return Keys.D0 + (c - '0');
                return null;
            }

            // Enum.TryParse also accepts numeric strings such as "13" as raw values, so those are
            // refused; names match case-insensitively.
            return Enum.TryParse(name, true, out Keys parsed) && !int.TryParse(name, out _) ? parsed : (Keys?)null;
        }

        /// <summary>
        /// Default struct equality compares Key and Mod, which is what the Equals calls in
        /// OnKeyPressed rely on.
        /// </summary>
        internal struct Stroke
        {
            public Stroke(Keys key, KeyModifiers mod)
            {
                Key = key;
                Mod = mod;
            }

            public Keys Key { get; }

            public KeyModifiers Mod { get; }
        }
    }
}
