/*
 * Hosts a WPF WebView2 control inside a caller-supplied panel and builds it from a
 * WebViewHostOptions: environment, settings, event handlers, an optional native bridge with its
 * page-side script, and a first navigation. InitializeAsync records the panel and RestartAsync
 * rebuilds the view into it. Both go through CreateAndInitializeViewAsync, which first tears down
 * the previous view with DisposeView. Every event handler first checks that its sender is the
 * current view or core, so events from a replaced view are ignored. When ConfigureNativeBridge is
 * set, navigations, resource requests and web messages are filtered by NativeDocumentPolicy
 * against the configured Source, and each document loaded after the first gets a fresh
 * NativeBridgeEndpoint.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace WebView2Host
{
    /// <summary>
    /// DisposeView resets the per-view state fields together, so a restart or a failed build never
    /// keeps a bridge, trust flag or environment from the previous view.
    /// </summary>
    public sealed class WebViewHost : IWebViewHost, IDisposable
    {
        /// <summary>
        /// Wildcard filter registered for all resource contexts, so WebResourceRequested fires for
        /// every request the page makes.
        /// </summary>
        private const string WebResourceFilter = "*";
        private readonly WebViewHostOptions _options;
        /// <summary>
        /// Admits one restart at a time; a restart that arrives while another is running waits for
        /// it and then rebuilds the view again.
        /// </summary>
        private readonly SemaphoreSlim _restartLock = new SemaphoreSlim(1, 1);
        private Panel _container;
        /// <summary>
        /// The core the wildcard filter was added to, so DetachEventHandlers removes the filter
        /// only from that core and only once.
        /// </summary>
        private CoreWebView2 _webResourceFilterCore;
        private bool _disposed;
        /// <summary>
        /// Endpoint for the current document; null before initialization, after a process failure
        /// and after DisposeView, and the publish methods then throw NATIVE_UNAVAILABLE.
        /// </summary>
        private WebView2Host.NativeBridge.NativeBridgeEndpoint _bridge;
        /// <summary>
        /// Stays false until the first document of a view loads; later documents then replace
        /// the bridge so a new document never inherits the previous document's endpoint.
        /// </summary>
        private bool _documentStarted;
        /// <summary>
        /// Set only by ContentLoading, for the document being loaded, so messages from a document
        /// that is not trusted are dropped.
        /// </summary>
        private bool _trustedDocumentLoaded;

        public WebViewHost(WebViewHostOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        private WebView2 View { get; set; }
        private CoreWebView2 CoreWebView2 => View?.CoreWebView2;
        private CoreWebView2Environment Environment { get; set; }
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Null until a core exists; the core's unsigned id goes through Convert.ToInt32, which
        /// throws on overflow.
        /// </summary>
        public int? BrowserProcessId => CoreWebView2 is null ? (int?)null : Convert.ToInt32(CoreWebView2.BrowserProcessId);

        public async Task InitializeAsync(Panel container)
        {
            if (container is null)
            {
                throw new ArgumentNullException(nameof(container));
            }

            ThrowIfDisposed();
            // The panel is kept so RestartAsync can add the replacement view to the same place.
            _container = container;
            await CreateAndInitializeViewAsync();
        }

        public async Task RestartAsync()
        {
            ThrowIfDisposed();
            // Only InitializeAsync sets _container, so a restart before it has nowhere to place
            // the view.
            if (_container is null)
            {
                throw new InvalidOperationException("WebViewHost must be initialized before restart.");
            }

            await _restartLock.WaitAsync();
            try
            {
                await CreateAndInitializeViewAsync();
            }
            finally
            {
                _restartLock.Release();
            }
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (script is null)
            {
                throw new ArgumentNullException(nameof(script));
            }

            // GetInitializedView throws ObjectDisposedException after Dispose and
            // InvalidOperationException before initialization completes or while a rebuild has
            // torn the view down.
            return GetInitializedView().ExecuteScriptAsync(script);
        }

        public Task<string> InvokeScriptAsync(string functionName, params object[] arguments)
        {
            if (string.IsNullOrWhiteSpace(functionName))
            {
                throw new ArgumentException("Function name is required.", nameof(functionName));
            }

            // Example: ("show", 2, "x") runs show(2, "x"); and a null argument array gives
            // show();.
            return GetInitializedView().ExecuteScriptAsync(BuildFunctionInvocation(functionName, arguments ?? new object[0]));
        }

        public void PublishNativeEvent<T>(string name, T data)
        {
            ThrowIfDisposed();
            // Publishing fails fast while no bridge exists, for example right after a renderer
            // process failure.
            if (_bridge == null)
            {
                throw new WebView2Host.NativeBridge.NativeBridgeException("NATIVE_UNAVAILABLE", "WebView bridge unavailable");
            }
            _bridge.Publish(name, data);
        }

        public async Task PublishNativeEventAsync<T>(string name, T data)
        {
            ThrowIfDisposed();
            if (_bridge == null)
            {
                throw new WebView2Host.NativeBridge.NativeBridgeException("NATIVE_UNAVAILABLE", "WebView bridge unavailable");
            }
            Task delivery = _bridge.PublishAsync(name, data);
            // Delivery races a three-second delay; if the delay wins, TIMEOUT is thrown and the
            // delivery task is left running.
            if (await Task.WhenAny(delivery, Task.Delay(TimeSpan.FromSeconds(3))) != delivery)
            {
                throw new WebView2Host.NativeBridge.NativeBridgeException("TIMEOUT", "WebView event delivery timed out");
            }
            // Awaiting the finished delivery rethrows its own exception, if it has one.
            await delivery;
        }

        public void Navigate(Uri source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            GetInitializedView().Source = source;
        }

        public void Focus()
        {
            GetInitializedView().Focus();
        }

        public void InvalidateVisual()
        {
            GetInitializedView().InvalidateVisual();
        }

        public void SetVisibility(bool isVisible)
        {
            // Hidden rather than Collapsed, so the control keeps its layout space.
            GetInitializedView().Visibility = isVisible ? Visibility.Visible : Visibility.Hidden;
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (_disposed)
            {
                return;
            }

            // The view is torn down first, the lock after it, and the flag is set last.
            DisposeView();
            _restartLock.Dispose();
            _disposed = true;
        }

        /// <summary>
        /// Builds a new view in the stored panel: old view torn down, control created and added to
        /// the visual tree, environment created, core initialized, configuration and bridge
        /// applied, IsInitialized set, and the start page navigated last. Any failure tears the new
        /// view down and surfaces as WebViewHostInitializationException.
        /// </summary>
        private async Task CreateAndInitializeViewAsync()
        {
            DisposeView();

            var view = new WebView2();

            if (_options.GridRow.HasValue)
            {
                Grid.SetRow(view, _options.GridRow.Value);
            }

            if (_options.Focusable.HasValue)
            {
                view.Focusable = _options.Focusable.Value;
            }

            View = view;
            _container.Children.Add(view);
            _container.UpdateLayout();

            // Continuations run asynchronously so the awaiting code does not resume inline inside
            // the control's event raise.
            var initCompleted = new TaskCompletionSource<CoreWebView2InitializationCompletedEventArgs>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            EventHandler<CoreWebView2InitializationCompletedEventArgs> initializationCompleted = null;
            // The handler unsubscribes itself on its first call; it is registered before
            // EnsureCoreWebView2Async so the completion event cannot be missed.
            initializationCompleted = (sender, args) =>
            {
                view.CoreWebView2InitializationCompleted -= initializationCompleted;
                initCompleted.TrySetResult(args);
            };

            view.CoreWebView2InitializationCompleted += initializationCompleted;

            // Tracks the stage reached, environment creation until the environment exists and
            // control initialization after it, so a generic exception is tagged with the stage it
            // came from.
            var failureReason = WebViewHostFailureReason.EnvironmentCreationFailed;
            try
            {
                var environment = await CreateEnvironmentAsync();
                // Each ThrowIfDisposed after an await stops the build if the host was disposed
                // meanwhile; the general catch below wraps that ObjectDisposedException.
                ThrowIfDisposed();
                Environment = environment;

                failureReason = WebViewHostFailureReason.ControlInitializationFailed;

                await view.EnsureCoreWebView2Async(environment);
                ThrowIfDisposed();

                // Both EnsureCoreWebView2Async and the event are awaited; the event's args carry
                // IsSuccess and the initialization exception.
                var result = await initCompleted.Task;
                ThrowIfDisposed();

                if (!result.IsSuccess || view.CoreWebView2 == null)
                {
                    throw BuildInitializationException(result.InitializationException, WebViewHostFailureReason.ControlInitializationFailed);
                }

                // Handlers attach here, before the bridge and before Source is set, so the first
                // navigation already passes NavigationStarting's checks.
                ApplyBaseConfiguration(view);

                if (_options.ConfigureNativeBridge != null)
                {
                    // The bridge exists before the first document; ContentLoading keeps it for
                    // that document and replaces it only for later ones.
                    CreateNativeBridge(view);
                    // Installed for each new top-level document; frames return early. It buffers
                    // version-1 messages until the first subscriber, posts __nativeBridgeReady
                    // true on each subscribe and false when the last listener leaves, passes every
                    // message to all listeners, then posts __nativeBridgeAck with the delivery id
                    // it removed from the message. __nativeHostBridge is a frozen, non-writable,
                    // non-configurable global; pagehide clears listeners, pending messages and the
                    // message listener.
                    await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        "(() => {" +
                        "if (globalThis !== globalThis.top) return;" +
                        "const listeners = new Set();" +
                        "const pending = [];" +
                        "const endpoint = globalThis.chrome.webview;" +
                        "const dispatch = message => {" +
                        "const deliveryId = message.__nativeBridgeDeliveryId;" +
                        "delete message.__nativeBridgeDeliveryId;" +
                        "for (const listener of [...listeners]) {" +
                        "try { listener(message); } catch (_) { /* One consumer cannot prevent other consumers. */ }" +
                        "}" +
                        "if (deliveryId) endpoint.postMessage({__nativeBridgeAck:deliveryId});" +
                        "};" +
                        "const receive = e => {" +
                        "const message = e.data;" +
                        "if (!message || message.version !== 1) return;" +
                        "if (!listeners.size) { pending.push(message); return; }" +
                        "dispatch(message);" +
                        "};" +
                        "endpoint.addEventListener('message', receive);" +
                        "Object.defineProperty(globalThis, '__nativeHostBridge', { value: Object.freeze({" +
                        "post: request => endpoint.postMessage(request)," +
                        "subscribe: listener => {" +
                        "listeners.add(listener);" +
                        "endpoint.postMessage({__nativeBridgeReady:true});" +
                        "while (pending.length) dispatch(pending.shift());" +
                        "return () => {" +
                        "listeners.delete(listener);" +
                        "if (!listeners.size) endpoint.postMessage({__nativeBridgeReady:false});" +
                        "};" +
                        "}" +
                        "}), configurable: false, writable: false });" +
                        "globalThis.addEventListener('pagehide', () => {listeners.clear(); pending.length = 0; endpoint.removeEventListener('message', receive);}, {once:true});" +
                        "})();");
                    ThrowIfDisposed();

                    if (!string.IsNullOrEmpty(_options.CorporateSettingsJson))
                    {
                        // The settings are parsed, rewritten compactly, then serialized again as a
                        // JSON string literal, so the page receives them as text for JSON.parse
                        // rather than as script source; if ParseObject throws, initialization
                        // fails with ControlInitializationFailed.
                        string canonicalSettings = NativeBridge.NativeBridgeEndpoint.ParseObject(_options.CorporateSettingsJson).ToString(Formatting.None);
                        await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                            "if(globalThis===globalThis.top)globalThis.CorporateSettings=JSON.parse(" + JsonConvert.SerializeObject(canonicalSettings) + ");");
                        ThrowIfDisposed();
                    }
                }

                // IsInitialized is set before OnInitialized runs, so the callback can already use
                // the script and navigation methods.
                IsInitialized = true;
                _options.OnInitialized?.Invoke();

                if (_options.Source != null)
                {
                    // Navigation happens last, once all handlers and scripts are in place.
                    view.Source = _options.Source;
                }
            }
            catch (WebViewHostInitializationException)
            {
                // Exceptions already built here, such as the one for an unsuccessful result, are
                // rethrown unchanged after cleanup.
                DisposeView();
                throw;
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                DisposeView();
                throw BuildInitializationException(ex, WebViewHostFailureReason.RuntimeNotFound);
            }
            catch (Exception ex)
            {
                DisposeView();
                throw BuildInitializationException(ex, failureReason);
            }
            finally
            {
                // Removes the one-shot handler on every path, including failures before the event
                // fired.
                view.CoreWebView2InitializationCompleted -= initializationCompleted;
            }
        }

        /// <summary>
        /// A null AdditionalBrowserArguments becomes an empty string.
        /// </summary>
        private CoreWebView2EnvironmentOptions CreateEnvironmentOptions()
        {
            return new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = _options.AdditionalBrowserArguments ?? string.Empty
            };
        }

        private async Task<CoreWebView2Environment> CreateEnvironmentAsync()
        {
            // Null folders are passed through, and WebView2 then uses its installed runtime and
            // default user data location.
            return await CoreWebView2Environment.CreateAsync(
                _options.BrowserExecutableFolder,
                _options.UserDataFolder,
                CreateEnvironmentOptions());
        }

        private void ApplyBaseConfiguration(WebView2 view)
        {
            var core = view.CoreWebView2;

            if (_options.DefaultBackgroundColor.HasValue)
            {
                view.DefaultBackgroundColor = _options.DefaultBackgroundColor.Value;
            }

            AttachEventHandlers(view);

            if (_options.DisableDefaultContextMenus)
            {
                core.Settings.AreDefaultContextMenusEnabled = false;
            }

            if (_options.AreBrowserAcceleratorKeysEnabled.HasValue)
            {
                core.Settings.AreBrowserAcceleratorKeysEnabled = _options.AreBrowserAcceleratorKeysEnabled.Value;
            }

            // Opening the DevTools window takes precedence; AreDevToolsEnabled is applied only
            // when the window is not opened.
            if (_options.OpenDevToolsWindow)
            {
                core.OpenDevToolsWindow();
            }
            else if (_options.AreDevToolsEnabled.HasValue)
            {
                core.Settings.AreDevToolsEnabled = _options.AreDevToolsEnabled.Value;
            }
        }

        private void AttachEventHandlers(WebView2 view)
        {
            // Detaching first keeps handlers from being added twice to the same view.
            DetachEventHandlers(view);

            var core = view.CoreWebView2;
            core.WebMessageReceived += CoreWebView2_WebMessageReceived;
            core.ProcessFailed += CoreWebView2_ProcessFailed;
            core.NavigationStarting += CoreWebView2_NavigationStarting;
            core.ContentLoading += CoreWebView2_ContentLoading;
            core.DOMContentLoaded += CoreWebView2_DOMContentLoaded;
            view.NavigationCompleted += WebView_NavigationCompleted;

            // Requests are intercepted when a resolver or a bridge is configured, because the
            // bridge blocks resources its policy rejects.
            if (_options.ResolveWebResource != null || _options.ConfigureNativeBridge != null)
            {
                core.WebResourceRequested += CoreWebView2_WebResourceRequested;
                try
                {
                    core.AddWebResourceRequestedFilter(WebResourceFilter, CoreWebView2WebResourceContext.All);
                    _webResourceFilterCore = core;
                }
                catch
                {
                    // If adding the filter fails, the handler is removed again and the exception
                    // propagates to initialization.
                    core.WebResourceRequested -= CoreWebView2_WebResourceRequested;
                    throw;
                }
            }
        }

        private void DetachEventHandlers(WebView2 view)
        {
            // The control event is removed even when no core exists yet.
            view.NavigationCompleted -= WebView_NavigationCompleted;

            var core = view.CoreWebView2;
            if (core is null)
            {
                return;
            }

            core.WebMessageReceived -= CoreWebView2_WebMessageReceived;
            core.ProcessFailed -= CoreWebView2_ProcessFailed;
            core.NavigationStarting -= CoreWebView2_NavigationStarting;
            core.ContentLoading -= CoreWebView2_ContentLoading;
            core.DOMContentLoaded -= CoreWebView2_DOMContentLoaded;
            core.WebResourceRequested -= CoreWebView2_WebResourceRequested;
            // Only the core that received the filter has it removed, and the field is cleared
            // whatever the outcome.
            if (ReferenceEquals(_webResourceFilterCore, core))
            {
                try
                {
                    core.RemoveWebResourceRequestedFilter(WebResourceFilter, CoreWebView2WebResourceContext.All);
                }
                catch
                {
                    // The core may already be faulted; do not replace the original host failure during cleanup.
                }
                finally
                {
                    _webResourceFilterCore = null;
                }
            }
        }

        /// <summary>
        /// Without a bridge, every message from the current core goes to OnWebMessageReceived as
        /// raw JSON. With a bridge, a message is dropped unless ContentLoading marked the current
        /// document trusted and NativeDocumentPolicy accepts its source; accepted messages are
        /// handled as control frames or passed to the bridge.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (!IsCurrentCore(sender))
            {
                return;
            }

            if (_options.ConfigureNativeBridge != null)
            {
                if (!_trustedDocumentLoaded || !WebView2Host.NativeBridge.NativeDocumentPolicy.IsTrusted(_options.Source, args.Source))
                {
                    return;
                }

                // The bridge is read once, since ContentLoading or ProcessFailed may replace or
                // clear _bridge while this handler awaits.
                var bridge = _bridge;
                if (bridge is null)
                {
                    return;
                }
                try
                {
                    string json = args.WebMessageAsJson;
                    // Only messages up to the bridge's MaxMessageLength are checked for control
                    // frames; longer ones go straight to the bridge.
                    if (json.Length <= NativeBridge.NativeBridgeEndpoint.MaxMessageLength)
                    {
                        var control = NativeBridge.NativeBridgeEndpoint.ParseObject(json);
                        // Example: {"__nativeBridgeAck":"7"} acknowledges delivery 7, while
                        // {"__nativeBridgeAck":"7","x":1} has two keys and goes to ReceiveAsync
                        // instead.
                        if (control.Count == 1 && control["__nativeBridgeAck"]?.Type == JTokenType.String)
                        {
                            bridge.Acknowledge((string)control["__nativeBridgeAck"]);
                            return;
                        }
                        // Ready frames come from the page script's subscribe and unsubscribe
                        // calls.
                        if (control.Count == 1 && control["__nativeBridgeReady"]?.Type == JTokenType.Boolean)
                        {
                            bridge.SetReady((bool)control["__nativeBridgeReady"]);
                            return;
                        }
                    }
                    await bridge.ReceiveAsync(json);
                }
                catch (JsonException)
                {
                    // On a JsonException the original JSON is passed to ReceiveAsync.
                    await bridge.ReceiveAsync(args.WebMessageAsJson);
                }
                return;
            }

            _options.OnWebMessageReceived?.Invoke(new WebViewHostMessageEventArgs(args.WebMessageAsJson));
        }

        private async void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args)
        {
            if (!IsCurrentCore(sender))
            {
                return;
            }

            // The bridge and trust are cleared before the callback runs, so publishing during the
            // callback reports NATIVE_UNAVAILABLE.
            _bridge?.Dispose();
            _bridge = null;
            _trustedDocumentLoaded = false;

            if (_options.OnProcessFailedAsync != null)
            {
                // A blank process description falls back to the reason name.
                var description = string.IsNullOrWhiteSpace(args.ProcessDescription) ? args.Reason.ToString() : args.ProcessDescription;
                await _options.OnProcessFailedAsync(
                    new WebViewHostProcessFailedEventArgs(args.ProcessFailedKind.ToString(), description, args.ExitCode));
            }

            // Checked again after the awaited callback: if the callback already restarted or
            // disposed the view, the sender is no longer current and no second restart happens.
            if (_options.RestartOnProcessFailed && IsCurrentCore(sender))
            {
                await RestartAsync();
            }
        }

        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            if (!IsCurrentCore(sender))
            {
                return;
            }

            // An unparseable URI leaves uri null; the checks below still use the raw string.
            Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri);
            var navigationArgs = new WebViewHostNavigationEventArgs(uri);

            if (_options.IsNavigationAllowed != null && !_options.IsNavigationAllowed(args.Uri))
            {
                navigationArgs.Cancel = true;
            }
            // With a bridge, a navigation to a document the policy does not trust is cancelled
            // whatever the allow callback returned.
            if (_options.ConfigureNativeBridge != null && !IsTrustedDocument(args.Uri))
            {
                navigationArgs.Cancel = true;
            }

            // The callback sees the decision and may change Cancel; whatever Cancel holds
            // afterwards is copied back in finally, even if the callback throws.
            try
            {
                _options.OnNavigationStarting?.Invoke(navigationArgs);
            }
            finally
            {
                args.Cancel = navigationArgs.Cancel;
            }
        }

        private void CoreWebView2_ContentLoading(object sender, CoreWebView2ContentLoadingEventArgs args)
        {
            if (!IsCurrentCore(sender))
            {
                return;
            }

            if (_options.ConfigureNativeBridge != null)
            {
                // Only a document that really loads replaces the bridge and the trust; a
                // navigation that ends in a download, no content or a failure keeps the page's own.
                if (_documentStarted)
                {
                    CreateNativeBridge(View);
                }
                _documentStarted = true;
            }

            // Trust is recomputed from the core's source for each loaded document, with or without
            // a bridge.
            _trustedDocumentLoaded = IsTrustedDocument(View.CoreWebView2.Source);
        }

        private async void CoreWebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs args)
        {
            if (!IsCurrentCore(sender))
            {
                return;
            }

            // The view is captured before awaiting, so OnDomContentLoadedAsync is skipped when a
            // restart replaced the view during injection.
            WebView2 view = View;

            if (_options.InjectDefaultHostScripts)
            {
                await InjectDefaultHostScriptsAsync(view);
            }

            if (_options.OnDomContentLoadedAsync != null && ReferenceEquals(view, View))
            {
                await _options.OnDomContentLoadedAsync();
            }
        }

        private async void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // This event comes from the WPF control, so it is matched against View rather than the
            // core.
            if (!ReferenceEquals(sender, View))
            {
                return;
            }

            if (_options.OnNavigationCompletedAsync != null)
            {
                await _options.OnNavigationCompletedAsync();
            }
        }

        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            if (!IsCurrentCore(sender))
            {
                return;
            }

            Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri);
            // With a bridge, NativeDocumentPolicy checks the URI first, null if it did not parse,
            // and a rejected resource gets a 403 response without content; the resolver is not
            // asked.
            if (_options.ConfigureNativeBridge != null && !WebView2Host.NativeBridge.NativeDocumentPolicy.IsAllowedResource(_options.Source, uri))
            {
                args.Response = Environment.CreateWebResourceResponse(null, 403, "Forbidden", null);
                return;
            }

            if (_options.ResolveWebResource is null)
            {
                return;
            }

            var requestArgs = new WebViewHostResourceRequest(uri, args.Request.Method);
            var response = _options.ResolveWebResource(requestArgs);
            // A null response leaves the request to normal loading.
            if (response is null)
            {
                return;
            }

            args.Response = Environment.CreateWebResourceResponse(
                response.Content,
                response.StatusCode,
                response.ReasonPhrase,
                response.Headers);
        }

        private bool IsCurrentCore(object sender)
        {
            // False once the view is disposed, since CoreWebView2 is then null.
            return CoreWebView2 != null && ReferenceEquals(sender, CoreWebView2);
        }

        private async Task InjectDefaultHostScriptsAsync(WebView2 view)
        {
            // Each snippet is serialized as a JSON string and run through eval, so the code
            // travels as a literal argument. This one routes window.postMessage to the host.
            await ExecuteFunctionAsync(view, "eval", new object[] { "window.postMessage = function(message){ window.chrome.webview.postMessage(message);};" });

            if (_options.InjectAlertOverride)
            {
                // Alert text is sent to the host as {message:'alert',data:...} instead of opening
                // a dialog.
                await ExecuteFunctionAsync(view, "eval", new object[] { "window.alert = function(message) { postMessage({message:'alert',data:message}) }" });
            }

            if (_options.SetHostReadyFlag)
            {
                await ExecuteFunctionAsync(view, "eval", new object[] { "window.HostReady=true;" });
            }
        }

        private static Task<string> ExecuteFunctionAsync(WebView2 view, string functionName, object[] arguments)
        {
            return view.ExecuteScriptAsync(BuildFunctionInvocation(functionName, arguments));
        }

        /// <summary>
        /// Builds name(arg1, arg2); with each argument JSON-serialized and the name inserted as is.
        /// Example: ("f", [1, "a", null]) gives f(1, "a", null);.
        /// </summary>
        private static string BuildFunctionInvocation(string functionName, object[] arguments)
        {
            var scriptBuilder = new StringBuilder(functionName);
            scriptBuilder.Append('(');

            for (int i = 0; i < arguments.Length; i++)
            {
                if (i > 0)
                {
                    scriptBuilder.Append(", ");
                }

                scriptBuilder.Append(JsonConvert.SerializeObject(arguments[i]));
            }

            scriptBuilder.Append(");");
            return scriptBuilder.ToString();
        }

        private WebViewHostInitializationException BuildInitializationException(
            Exception innerException,
            WebViewHostFailureReason failureReason)
        {
            // Stays empty if the version lookup throws, so the lookup never replaces the failure
            // being reported.
            string runtimeVersion = string.Empty;
            try
            {
                runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(_options.BrowserExecutableFolder);
            }
            catch
            {
                // Preserve the original initialization failure.
            }

            return new WebViewHostInitializationException(
                "CoreWebView2 not initialized.",
                failureReason,
                innerException)
            {
                BrowserExecutableFolder = _options.BrowserExecutableFolder,
                RuntimeVersionInfo = runtimeVersion,
                FrameworkDescription = RuntimeInformation.FrameworkDescription
            };
        }

        private WebView2 GetInitializedView()
        {
            ThrowIfDisposed();

            // Both are checked because DisposeView clears View and IsInitialized during a rebuild.
            if (!IsInitialized || View?.CoreWebView2 is null)
            {
                throw new InvalidOperationException("WebViewHost is not initialized.");
            }

            return View;
        }

        private void DisposeView()
        {
            // State is reset even when no view exists, so a failed build leaves no bridge, trust
            // or environment behind.
            _bridge?.Dispose();
            _bridge = null;
            _documentStarted = false;
            _trustedDocumentLoaded = false;
            IsInitialized = false;
            Environment = null;
            if (View is null)
            {
                return;
            }

            WebView2 view = View;
            // Handlers and the resource filter come off before the control is removed and
            // disposed.
            DetachEventHandlers(view);

            try
            {
                _container?.Children.Remove(view);
            }
            catch
            {
                // Ignore cleanup issues if the visual tree is already disposed.
            }

            try
            {
                view.Dispose();
            }
            catch
            {
                // Ignore disposal errors from the underlying control.
            }

            View = null;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(WebViewHost));
            }
        }

        private bool IsTrustedDocument(string source)
        {
            return WebView2Host.NativeBridge.NativeDocumentPolicy.IsTrustedNavigation(_options.Source, source);
        }

        /// <summary>
        /// Disposes any current bridge, creates a new one and hands it to ConfigureNativeBridge on
        /// every call.
        /// </summary>
        private void CreateNativeBridge(WebView2 view)
        {
            _bridge?.Dispose();
            // The send delegate posts only while this view is still current and has a core; a COM
            // or InvalidOperationException while posting disposes the bridge then held in _bridge.
            _bridge = new WebView2Host.NativeBridge.NativeBridgeEndpoint(envelope =>
            {
                if (ReferenceEquals(view, View) && view.CoreWebView2 != null)
                {
                    try
                    {
                        view.CoreWebView2.PostWebMessageAsJson(envelope.ToString(Formatting.None));
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        _bridge?.Dispose();
                    }
                    catch (InvalidOperationException)
                    {
                        _bridge?.Dispose();
                    }
                }
            }, true);
            _options.ConfigureNativeBridge(_bridge);
        }
    }
}
