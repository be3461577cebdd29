/*
 * Declares the contract for a component that hosts a WebView2 browser inside a WPF Panel. The
 * contract covers initialization into a container, restart, script execution and invocation,
 * navigation, focus, repaint, visibility and the browser process id, and the file also enumerates
 * host failure reasons.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Application = System.Windows.Application;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Process = System.Diagnostics.Process;
using Window = System.Windows.Window;

namespace WebView2Host {
    public interface IWebViewHost : IDisposable {
        bool IsInitialized { get; }
        /// <summary>
        /// This is nullable, so an implementation can report that it has no browser process id.
        /// </summary>
        int? BrowserProcessId { get; }
        Task InitializeAsync(Panel container);
        Task RestartAsync();
        Task<string> ExecuteScriptAsync(string script);
        Task<string> InvokeScriptAsync(string functionName, params object[] arguments);
        void Navigate(Uri source);
        void Focus();
        void InvalidateVisual();
        void SetVisibility(bool isVisible);
    }

    /// <summary>
    /// Values are fixed explicitly, and Unknown is 0, so default(WebViewHostFailureReason) reads as
    /// Unknown.
    /// </summary>
    public enum WebViewHostFailureReason { Unknown = 0, RuntimeNotFound = 1, EnvironmentCreationFailed = 2, ControlInitializationFailed = 3 }
}
