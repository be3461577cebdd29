/*
 * Contract for registering hotkeys from key strings, attaching handlers, enabling them and
 * handling key presses; OnKeyPressed also sets an out flag asking the caller to stop the event's
 * propagation.
 */
using Shared.Common.Enums;
using System;

namespace Shared.Common.Services
{
    public interface IHotkeyService
    {
        bool CtrlCKeyInHotkey { get; }
        void SetHandler(VelderixHotkeys hotKey, Action<VelderixHotkeys> handler);
        void SetEnabled(VelderixHotkeys hotKey, bool isEnabled);
        void Register(VelderixHotkeys hotKey, string key);
        string GetKeyStringFriendly(VelderixHotkeys hotKey);
        bool OnKeyPressed(Keys key, KeyModifiers mod, out bool stopEventPropagation);
    }
}
