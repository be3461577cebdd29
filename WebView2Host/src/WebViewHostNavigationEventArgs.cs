/*
 * Navigation details for OnNavigationStarting; Uri is null when unparseable, and Cancel goes back
 * to WebView2.
 */
using System;

namespace WebView2Host
{
    public sealed class WebViewHostNavigationEventArgs : EventArgs
    {
        public WebViewHostNavigationEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
        public bool Cancel { get; set; }
    }
}
