/*
 * Combinable modifier flags with KeyModifiers' bit values, minus the no-repeat flag.
 */
using System;

namespace Shared.Common.Enums
{
    [Flags()]
    public enum Modifiers
    {
        NoMod = 0,
        Alt = 1,
        Ctrl = 2,
        Shift = 4,
        Win = 8
    }
}
