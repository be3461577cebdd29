/*
 * Defines the quick search hover hotkeys as a static array and exposes a read-only projection of
 * their hotkey ids and friendly key strings. Every entry starts disabled and stops event
 * propagation; the keys are the digits 1 to 3, the letters C and R, and the Space and Enter key
 * names. The array is public, static and not readonly, so code elsewhere can change it, and the
 * projection reflects its contents at the time of the call.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Common.Classes;
using Shared.Common.Enums;
using Shared.Common.Services;

namespace QuickSearchCore
{
    public class QuickSearchHotkeyDefinition
    {
        public static HotkeyDefinition[] QSHotkeys =
        {
            new HotkeyDefinition(VelderixHotkeys.ForwardHover) {KeyString = "1", IsEnabled = false, StopEventPropagation = true},
            new HotkeyDefinition(VelderixHotkeys.RephraseHover) {KeyString = "2", IsEnabled = false, StopEventPropagation = true},
            new HotkeyDefinition(VelderixHotkeys.BackTranslationHover) {KeyString = "3", IsEnabled = false, StopEventPropagation = true},
            new HotkeyDefinition(VelderixHotkeys.SearchHover) {KeyString = "C", IsEnabled = false, StopEventPropagation = true},
            new HotkeyDefinition(VelderixHotkeys.EditHover) {KeyString = Keys.Space.ToString(), IsEnabled = false, StopEventPropagation = true},
            new HotkeyDefinition(VelderixHotkeys.ReportHover) {KeyString = "R", IsEnabled = false, StopEventPropagation = true},
            new HotkeyDefinition(VelderixHotkeys.IconHover) {KeyString = Keys.Enter.ToString(), IsEnabled = false, StopEventPropagation = true},
        };

        public static IReadOnlyCollection<QuickSearchHotkeyInfo> GetQuickSearchHotkeys()
        {
            // Each call builds a new array of info objects from the current QSHotkeys entries.
            return QSHotkeys.Select(x => new QuickSearchHotkeyInfo() { Hotkey = x.Hotkey, KeyStringFriendly = x.KeyStringFriendly }).ToArray();
        }
    }
}
