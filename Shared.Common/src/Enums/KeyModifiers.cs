/*
 * Combinable modifier flags whose values match the Win32 RegisterHotKey MOD_ constants.
 */
using System;

namespace Shared.Common.Enums
{
    [Flags()]
    public enum KeyModifiers
    {
        none = 0,
        Alt = 1,
        Control = 2,
        Shift = 4,
        Windows = 8,
        NoRepeat = 0x4000
    }
}
