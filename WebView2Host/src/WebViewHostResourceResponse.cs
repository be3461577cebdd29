/*
 * Response returned by ResolveWebResource, which the host turns into a WebView2 resource response.
 * Status codes must lie from 100 through 599, so 404 is accepted and 600 throws
 * ArgumentOutOfRangeException; content and headers may be null.
 */
using System;
using System.IO;

namespace WebView2Host
{
    public sealed class WebViewHostResourceResponse
    {
        public WebViewHostResourceResponse(
            Stream content,
            int statusCode,
            string reasonPhrase,
            string headers = null)
        {
            if (statusCode < 100 || statusCode > 599)
            {
                throw new ArgumentOutOfRangeException(nameof(statusCode));
            }

            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Headers = headers;
        }

        public Stream Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Headers { get; }
    }
}
