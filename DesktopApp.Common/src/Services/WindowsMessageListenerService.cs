using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DesktopApp.Common.Services
{
    public class WindowsMessageEventArgs : EventArgs
    {
        public WindowsMessageEventArgs(string name, long senderId, int messageId)
        {
            Name = name;
            SenderId = senderId;
            MessageId = messageId;
        }

        public string Name { get; }

        public long SenderId { get; }

        public int MessageId { get; }
    }

    /// <summary>
    /// Receives registered window messages through a hidden top-level window (broadcasts do not
    /// reach message-only windows). Create it on a thread that pumps messages.
    /// </summary>
    public class WindowsMessageListenerService : IDisposable
    {
        internal static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        /// <summary>
        /// Weak references let a listener that is never disposed still be collected.
        /// </summary>
        private static readonly List<WeakReference<WindowsMessageListenerService>> Listeners = new List<WeakReference<WindowsMessageListenerService>>();

        private readonly Dictionary<int, string> _messages = new Dictionary<int, string>();
        private readonly ListenerWindow _window;

        public event EventHandler<WindowsMessageEventArgs> Message;

        public WindowsMessageListenerService()
        {
            if (IsWindows)
            {
                _window = new ListenerWindow(this);
                // With no Parent set, this is a top-level window, and it belongs to the calling
                // thread.
                _window.CreateHandle(new CreateParams { Caption = "WindowsMessageListener" });
            }
            else
            {
                lock (Listeners)
                {
                    Listeners.Add(new WeakReference<WindowsMessageListenerService>(this));
                }
            }
        }

        public void RegisterMessage(string name)
        {
            // Off Windows, the id is the name's hash, and Deliver computes it the same way. This
            // id is only ever compared inside this process.
            var id = IsWindows ? (int)WMSender.RegisterWindowMessage(name) : name.GetHashCode();
            lock (_messages)
            {
                _messages[id] = name;
            }
        }

        private void OnMessage(int msg, IntPtr wParam, IntPtr lParam)
        {
            string name;
            lock (_messages)
            {
                // The window procedure sees every message, so ids that were never registered are
                // dropped here.
                if (!_messages.TryGetValue(msg, out name)) return;
            }

            Message?.Invoke(this, new WindowsMessageEventArgs(name, lParam.ToInt64(), wParam.ToInt32()));
        }

        /// <summary>
        /// Where there are no window messages, a broadcast goes to the live listeners of this
        /// process that registered its name.
        /// </summary>
        internal static void Deliver(string name, int messageId, long senderId)
        {
            List<WindowsMessageListenerService> live;
            lock (Listeners)
            {
                Listeners.RemoveAll(x => !x.TryGetTarget(out _));
                // The listeners are copied out of the lock so that handlers run without holding
                // it, while other threads may still create or dispose listeners.
                live = Listeners.Select(x => x.TryGetTarget(out var l) ? l : null).Where(x => x != null).ToList();
            }

            foreach (var listener in live)
            {
                // Every live listener is called, and OnMessage keeps the message only where
                // RegisterMessage was called with this name.
                listener.OnMessage(name.GetHashCode(), new IntPtr(messageId), new IntPtr(senderId));
            }
        }

        public void Dispose()
        {
            _window?.DestroyHandle();
            lock (Listeners)
            {
                // Dead references are pruned along with this one.
                Listeners.RemoveAll(x => !x.TryGetTarget(out var l) || l == this);
            }
        }

        private sealed class ListenerWindow : NativeWindow
        {
            private readonly WindowsMessageListenerService _owner;

            public ListenerWindow(WindowsMessageListenerService owner)
            {
                _owner = owner;
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                _owner.OnMessage(m.Msg, m.WParam, m.LParam);
                // Default handling still runs for every message, this one included.
                base.WndProc(ref m);
            }
        }
    }
}
