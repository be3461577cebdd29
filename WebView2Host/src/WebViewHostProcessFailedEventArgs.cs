/*
 * Describes a failed browser process for OnProcessFailedAsync: the failure kind name, a
 * description or reason name, and an optional exit code.
 */
using System;

namespace WebView2Host
{
    public sealed class WebViewHostProcessFailedEventArgs : EventArgs
    {
        public WebViewHostProcessFailedEventArgs(string kind, string description, int? exitCode = null)
        {
            Kind = kind;
            Description = description;
            ExitCode = exitCode;
        }

        public string Kind { get; }
        public string Description { get; }
        public int? ExitCode { get; }
    }
}
