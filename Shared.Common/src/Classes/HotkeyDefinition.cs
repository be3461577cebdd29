using System.Linq;
using Shared.Common.Enums;

namespace Shared.Common.Classes
{
    /// <summary>
    /// One shortcut for the hotkey service: its key string ("1", "Space", "ctrl+alt+x", or the
    /// two-stroke "ctrl+c+c"), whether it is on, and whether a press is swallowed.
    /// </summary>
    public class HotkeyDefinition
    {
        public HotkeyDefinition(VelderixHotkeys hotkey)
        {
            Hotkey = hotkey;
        }

        public VelderixHotkeys Hotkey { get; }

        public string KeyString { get; set; }

        public bool IsEnabled { get; set; } = true;

        public bool StopEventPropagation { get; set; }

        /// <summary>
        /// The key string for display, each part capitalised: "ctrl+alt+x" gives "Ctrl+Alt+X" and
        /// "Space" stays "Space".
        /// </summary>
        public string KeyStringFriendly => string.IsNullOrEmpty(KeyString)
            ? string.Empty
            : string.Join("+", KeyString.Split('+').Select(x => x.Length == 0 ? x : char.ToUpperInvariant(x[0]) + x.Substring(1)));
    }
}
