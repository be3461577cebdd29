/*
 * Describes an intercepted request for ResolveWebResource; Uri is null when the request URI is not
 * absolute.
 */
using System;

namespace WebView2Host
{
    public sealed class WebViewHostResourceRequest
    {
        public WebViewHostResourceRequest(Uri uri, string method)
        {
            Uri = uri;
            Method = method;
        }

        public Uri Uri { get; }
        public string Method { get; }
    }
}
