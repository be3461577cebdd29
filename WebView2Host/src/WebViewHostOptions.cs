/*
 * Holds configuration for a WebView2 host as plain settable properties: folders and start URL,
 * browser flags, feature switches, and callbacks for messages, navigation, loading, process
 * failure, resource requests and bridge setup. It contains no logic. Five switches default to true
 * and AdditionalBrowserArguments to empty. Every other member stays null or false until set.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;

namespace WebView2Host
{
    public sealed class WebViewHostOptions
    {
        public string BrowserExecutableFolder { get; set; }
        public string UserDataFolder { get; set; }
        public Uri Source { get; set; }
        public bool? AreBrowserAcceleratorKeysEnabled { get; set; }
        public string AdditionalBrowserArguments { get; set; } = string.Empty;
        public bool OpenDevToolsWindow { get; set; }
        public bool RestartOnProcessFailed { get; set; } = true;
        public bool InjectDefaultHostScripts { get; set; } = true;
        public bool InjectAlertOverride { get; set; } = true;
        public bool SetHostReadyFlag { get; set; } = true;
        public bool DisableDefaultContextMenus { get; set; } = true;
        /// <summary>
        /// These nullable members separate "not set" from an explicit true, false or number.
        /// </summary>
        public bool? AreDevToolsEnabled { get; set; }
        public bool? Focusable { get; set; }
        public int? GridRow { get; set; }
        public Color? DefaultBackgroundColor { get; set; }
        public Func<string, bool> IsNavigationAllowed { get; set; }
        public Action OnInitialized { get; set; }
        public Action<WebViewHostMessageEventArgs> OnWebMessageReceived { get; set; }
        public Action<WebViewHostNavigationEventArgs> OnNavigationStarting { get; set; }
        public Func<Task> OnNavigationCompletedAsync { get; set; }
        public Func<Task> OnDomContentLoadedAsync { get; set; }
        public Func<WebViewHostProcessFailedEventArgs, Task> OnProcessFailedAsync { get; set; }
        public Func<WebViewHostResourceRequest, WebViewHostResourceResponse> ResolveWebResource { get; set; }
        /// <summary>
        /// Receives the NativeBridgeEndpoint, whose Register method gives commands their handlers.
        /// </summary>
        public Action<NativeBridge.NativeBridgeEndpoint> ConfigureNativeBridge { get; set; }
        public string CorporateSettingsJson { get; set; }
    }
}
