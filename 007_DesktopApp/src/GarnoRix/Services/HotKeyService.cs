using GarnoRix.Common.Helpers;
using NLog;
using System;
using System.Linq;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace GarnoRix.Services
{
    class HotKeyService
    {
        private static ILogger Logger => LogManager.GetCurrentClassLogger();
        private static HotKeyService _Instance => Singleton<HotKeyService>.Instance;

        public static bool Register(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                _Instance.UnregisterHotKey();
            }
            else
                return _Instance.RegisterHotKey(key);
            return false;
        }

        private void UnregisterHotKey()
        {
            Logger.Debug(string.Format("HotKeyService UnregisterHotKey"));
            App.Current.HotKeyManager.UnHook();
        }

        private bool RegisterHotKey(string key)
        {
            Logger.Debug(string.Format("HotKeyService RegisterHotKey {0}", key));
            var splitted = key.Split('+');
            var mod = ModifierKeys.None;
            if (splitted.Any(x => x == "ctrl"))
            {
                mod |= ModifierKeys.Control;
            }
            if (splitted.Any(x => x == "alt"))
            {
                mod |= ModifierKeys.Alt;
            }
            if (splitted.Any(x => x == "shift"))
            {
                mod |= ModifierKeys.Shift;
            }
            if (mod == ModifierKeys.None)
            {
                throw new ArgumentException("invalid key combination");
            }

            var keys = splitted
                .Where(x => x.Length == 1)
                .Select(x => (Forms.Keys?)Enum.Parse(typeof(Forms.Keys), x, true))
                .ToList();
            var first = keys.FirstOrDefault();
            var second = keys.Skip(1).FirstOrDefault();

            if (first == null)
            {
                throw new ArgumentException("invalid key combination");
            }

            App.Current.HotKeyManager.UnHook();
            if (mod == ModifierKeys.Control && first == Forms.Keys.C)
            {
                App.Current.HotKeyManager.SetHook(Forms.Keys.C, ModifierKeys.Control, Forms.Keys.C, ModifierKeys.Control);

            }
            else if (second != null)
                App.Current.HotKeyManager.SetHook(first.Value, mod, second.Value, mod);
            else
                App.Current.HotKeyManager.SetHook(first.Value, mod);

            return true;
        }
    }
}
