/*
 * Carries a web message's raw JSON text to the OnWebMessageReceived callback.
 */
using System;

namespace WebView2Host
{
    public sealed class WebViewHostMessageEventArgs : EventArgs
    {
        public WebViewHostMessageEventArgs(string json)
        {
            Json = json;
        }

        public string Json { get; private set; }
    }
}
