using Shared.Common.Consts;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace DesktopApp.Common.Services
{
    /// <summary>
    /// Broadcasts the global window message to every top-level window, those of this process
    /// included.
    /// </summary>
    public static class WMSender
    {
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        private static readonly ConditionalWeakTable<object, object> Ids = new ConditionalWeakTable<object, object>();
        private static int _next;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// A stable id for the object, never 0 (0 means "handle always"). It holds the process id
        /// and fits in 31 bits, so it survives a 32-bit lParam.
        /// </summary>
        public static long GetSenderId(object sender)
        {
            return (long)Ids.GetValue(sender, _ =>
                (object)(long)((Process.GetCurrentProcess().Id & 0x3FFF) << 16 | (Interlocked.Increment(ref _next) & 0xFFFF) | 1 << 30));
        }

        public static void SendMessage(long senderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES type)
        {
            if (!WindowsMessageListenerService.IsWindows)
            {
                // No window messages here: the broadcast reaches this process's listeners only.
                WindowsMessageListenerService.Deliver(MessageConsts.GlobalMessageName, (int)type, senderId);
                return;
            }

            var message = RegisterWindowMessage(MessageConsts.GlobalMessageName);
            PostMessage(HWND_BROADCAST, message, new IntPtr((int)type), new IntPtr(senderId));
        }
    }
}
