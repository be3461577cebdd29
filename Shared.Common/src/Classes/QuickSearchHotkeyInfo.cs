/*
 * Pairs a VelderixHotkeys value with a friendly key string for display.
 */
using Shared.Common.Enums;

namespace Shared.Common.Classes
{
    public class QuickSearchHotkeyInfo
    {
        public VelderixHotkeys Hotkey { get; set; }
        public string KeyStringFriendly { get; set; }
    }
}
