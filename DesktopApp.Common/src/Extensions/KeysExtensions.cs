using Shared.Common.Enums;

namespace DesktopApp.Common.Extensions
{
    public static class KeysExtensions
    {
        /// <summary>
        /// Modifier keys are reported with a shortcut's key, not as a key of their own.
        /// </summary>
        public static bool IsModifierKey(this Keys key)
        {
            switch (key)
            {
                case Keys.ShiftKey:
                case Keys.ControlKey:
                case Keys.Menu:
                case Keys.LShiftKey:
                case Keys.RShiftKey:
                case Keys.LControlKey:
                case Keys.RControlKey:
                case Keys.LMenu:
                case Keys.RMenu:
                case Keys.LWin:
                case Keys.RWin:
                    return true;
                default:
                    return false;
            }
        }
    }
}
