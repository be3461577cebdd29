/*
 * Hosts a WebView2 page in a WPF control and bridges it to the Word, Outlook or PowerPoint
 * document the control serves. The page posts JSON messages, CoreWebView2_WebMessageReceived
 * routes them by name to the Api* handlers, and each handler reads or edits the document and
 * answers by calling the page functions whose names came in the message. The Ginger* methods push
 * host events to the page the same way. InitDocumentAnalysis splits the document or the selection
 * into sentence ranges kept in RangesList, which getSentence, highlightRange and replaceRange then
 * address by id. The host's own edits and selections switch onSelectionChangedEventEnabled off and
 * on so they are not reported as user selection changes, and broadcast window messages pass auth,
 * logout and settings notices between instances. Speech uses SpeechSynthesizer, whose progress
 * events move the document selection along the words being spoken.
 */
using Ginger.Visual.Extensions;
using GarnoRix.Common.Helpers;
using DiffPlex;
using DiffPlex.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using GarnoRix.OfficeAddin.Extensions;
using GarnoRix.Common;
using GarnoRix.Common.Services;
using GarnoRix.Common.Extensions;
using NetOffice.Exceptions;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi;
using NetOffice.PowerPointApi.Enums;
using NetOffice.WordApi;
using NetOffice.WordApi.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarnoRix.Common.Utils;
using GarnoRix.OfficeAddin.Helpers;
using Microsoft.Web.WebView2.Core;

namespace GarnoRix.OfficeAddin.Control
{
    /// <summary>
    /// Interaction logic for Container.xaml
    /// </summary>
    [ComVisible(false)]
    public partial class Container : UserControl, IDisposable
    {
        /// <summary>
        /// The NLog logger is looked up again on every access rather than being stored in a field.
        /// </summary>
        private ILogger Logger
        {
            get { return LogManager.GetCurrentClassLogger(); }
        }
        
        /// <summary>
        /// Tells whether an active window is available and supplies the search type that GetEOF
        /// passes on for Outlook documents.
        /// </summary>
        private readonly IOfficeWindow officeWindow;

        /// <summary>
        /// Receives the registered broadcast window message; it is created in
        /// ListenBroadCastMessages and disposed in Dispose.
        /// </summary>
        private GarnoRix.Common.Services.WindowsMessageListenerService _wmListener;

        /// <summary>
        /// Shape of every message the page posts: message selects the handler, success and error
        /// hold names of page functions to call back, and data holds the arguments, which
        /// Newtonsoft.Json leaves as a JObject, JArray or JValue because the property is dynamic.
        /// </summary>
        private class JSMessage
        {
            public string message { get; set; }
            public string success { get; set; }
            public string error { get; set; }
            public dynamic data { get; set; }
        }

        private string AppPath = AppConfig.RunAppPath;
        
        private Microsoft.Web.WebView2.Wpf.WebView2 webView;

        private CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Random id for this instance, 32 hex digits in the "N" format, put into the login and
        /// register URLs and compared with the AuthInitiator in broadcast auth data, so only the
        /// instance that opened the sign-in page brings its window forward.
        /// </summary>
        string _authInitiator = Guid.NewGuid().ToString("N");
        
        readonly object lockObj = new object();

        /// <summary>
        /// Page-supplied data keyed by sentence text, so two sentences with identical text share
        /// one entry; ApiSetSentenceCache writes it and ApiGetSentence reads it.
        /// </summary>
        ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>();

        private class ApiSelectRangeArgs
        {
            public string id { get; set; }
        }

        private class ApiReplaceRangeArgs
        {
            public string text { get; set; }
            public string id { get; set; }
            /// <summary>
            /// replaceAll chooses between overwriting the whole range at once and applying a
            /// character diff; highlight selects the range after the replacement.
            /// </summary>
            public bool replaceAll { get; set; } = false;
            public bool highlight { get; set; } = false;
        }

        private class ApiGetSentenceArgs
        {
            public string id { get; set; }
        }

        /// <summary>
        /// Serialized to JSON for getDocumentInfo; Newtonsoft.Json writes the public fields
        /// Protected and Total as well as the properties, and writes Mode as its number by default
        /// (0 for Document, 1 for Selection).
        /// </summary>
        private class DocumentInfo
        {
            public bool Protected;
            public int Total;
            public string FirstId { get; set; }
            public string LastId { get; set; }
            public Modes Mode { get; set; }
        }

        internal class ApiGetDocumentInfoArgs
        {
            /// <summary>
            /// Used when getDocumentInfo arrives without a Mode, and when it has no data at all.
            /// </summary>
            public Modes Mode { get; set; } = Modes.Document;
        }

        public enum Modes
        {
            Document,
            Selection
        }

        private class ApiSetCacheArgs
        {
            public string Text { get; set; }
            public string Data { get; set; }
        }

        private class ApiSetStorageArgs
        {
            public string name;
            public string value;
        }

        private class ApiSendmailArgs
        {
            public string address;
            public string subject;
            public string message;
        }

        private class ApiSettingsUpdatedArgs
        {
            public string uiLanguage;
            public string hotkey;
            public string appId;
        }

        private class ApiRegisterArgs
        {
            public int eventLocation;
        }

        private class ApiLoginArgs
        {
            public int eventLocation;
        }

        /// <summary>
        /// Inherits VoiceName and Rate, so speakText takes the text plus the same voice options
        /// that speakDocument takes.
        /// </summary>
        private class ApiSpeakTextArgs : ApiSpeakArgs
        {
            public string Text { get; set; }
        }

        private class ApiSpeakArgs
        {
            public string VoiceName { get; set; }
            public int? Rate { get; set; }
        }

        /// <summary>
        /// Raised from Inject after each completed navigation, once the bridge script is in place.
        /// </summary>
        public event EventHandler ContentReady;
        
        /// <summary>
        /// Longest wait, in milliseconds, that OnVisibilityChanged and Command give the page to
        /// become ready before calling it anyway.
        /// </summary>
        int contentReadyWaitMs = 5000;

        /// <summary>
        /// Set by Inject and never reset, so after the first injection WaitOne returns at once;
        /// Dispose sets the field to null, which OnVisibilityChanged checks.
        /// </summary>
        ManualResetEvent contentReadyEvent = new ManualResetEvent(false);

        /// <summary>
        /// Both come from the OfficeDocument; the Word document also serves Outlook, since GetEOF
        /// reads Document when the host is Outlook.
        /// </summary>
        private Document Document { get; }
        private Presentation Presentation { get; }
        private bool IsPowerPoint => officeAppInfo.IsPowerPoint;

        private HostApplicationEvents _events;

        private IOfficeApplicationInfo officeAppInfo { get; }

        /// <summary>
        /// Identifies this control in broadcasts, so its own listener can skip the messages it sent
        /// itself.
        /// </summary>
        private long WMSenderId => WMSender.GetSenderId(this);

        /// <summary>
        /// Creates only the XAML content; no browser, host events, broadcast listener or speech
        /// synthesizer are set up here.
        /// </summary>
        public Container()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The call order matters: InitializeComponent creates parentContainer, which
        /// InitializeBrowser adds the WebView to, and InitEvents subscribes to the _events assigned
        /// just above.
        /// </summary>
        public Container(
            HostApplicationEvents events,
            OfficeDocument doc,
            IOfficeApplicationInfo officeAppInfo,
            IOfficeWindow officeWindow)
        {
            this.officeWindow = officeWindow;
            this.officeAppInfo = officeAppInfo;
            _events = events;
            this.Document = doc.AsWordDocument;
            this.Presentation = doc.AsPowerPointPresentation;

            InitializeComponent();

            InitializeBrowser();

            InitEvents();

            ListenBroadCastMessages();

            InitSpeech();
        }

        /// <summary>
        /// Cancels the token source, then releases the ready event, the selection subscription, the
        /// listener, the synthesizer and the browser; the event field is set to null so
        /// OnVisibilityChanged stops scheduling work, and errors while removing the WebView are
        /// swallowed.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            contentReadyEvent?.Dispose();
            contentReadyEvent = null;
            _onSelectionChangedEventSubscription?.Dispose();
            _wmListener?.Dispose();
            _synth?.Dispose();
            try
            {
                if (webView != null)
                {
                    parentContainer.Children.Remove(webView);
                    webView?.Dispose();
                    webView = null;
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Handles the broadcasts that WMSender.SendMessage sends for logout and settings changes,
        /// and the auth notices whose payload is read separately.
        /// </summary>
        private void ListenBroadCastMessages()
        {
            const string messageName = "GingerGlobalMessage";

            _wmListener = new WindowsMessageListenerService();

            _wmListener.RegisterMessage(messageName);

            _wmListener.Message += (s, e) =>
            {
                if (e.Name != messageName)
                {
                    return;
                }

                // A zero SenderId is never treated as this instance's own message, so such
                // broadcasts always go through.
                if (e.SenderId != 0 && e.SenderId == this.WMSenderId)
                {
                    return;
                }

                // The auth payload is read from AuthMmfClient rather than from the message; when
                // TryGet returns nothing the notice is ignored.
                if (e.MessageId == (int)Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.GingerAuth)
                {
                    using (var mmfClient = new AuthMmfClient())
                    {
                        var authData = mmfClient.TryGet();

                        if (authData != null)
                        {
                            // Every listening instance forwards the auth code to its page; only
                            // the foreground step depends on the initiator id.
                            GingerAuth(authData.Value.Code, authData.Value.IsSignIn);

                            if (authData.Value.AuthInitiator == _authInitiator)
                            {
                                ForceCurrentWindowIntoForeground();
                            }
                        }
                    }
                }
                else if (e.MessageId == (int)Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.NotifyLogout)
                {
                    // Only instances other than the sender reach this point, because the sender's
                    // copy is dropped by the id check above.
                    GingerNotifyLogout();
                }
                else if (e.MessageId == (int)Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.NotifySettingsUpdated)
                {
                    GingerNotifySettingsUpdated();
                }
            };
        }

        /// <summary>
        /// Works on the main window handle of the current process; SetForegroundWindow is tried
        /// only when the wrapper's ShowWindow returns true.
        /// </summary>
        public void ForceCurrentWindowIntoForeground()
        {
            IntPtr hWnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            var showSuccess = WinApiStatics.ShowWindow(hWnd, WinApiStatics.SW_SHOW);

            if (showSuccess)
            {
                WinApiStatics.SetForegroundWindow(hWnd);
            }
        }

        /// <summary>
        /// Gate read by the WindowSelectionChanged handler; it is changed only through the subject
        /// below.
        /// </summary>
        bool selectionChangedEventEnabledFlag = true;
        /// <summary>
        /// Host code pushes false before changing the selection or text itself and true afterwards,
        /// so those changes are not reported to the page as user selection changes.
        /// </summary>
        private readonly Subject<bool> onSelectionChangedEventEnabled = new Subject<bool>();
        IDisposable _onSelectionChangedEventSubscription;

        private void InitEvents()
        {
            // master event control
            selectionChangedEventEnabledFlag = true;
            // Re-enabled only after 500 ms without another switch, so a later disable wins.
            onSelectionChangedEventEnabled.Throttle(TimeSpan.FromMilliseconds(500)).Where(x => x).Subscribe(enabled =>
                selectionChangedEventEnabledFlag = true);
            // Disabling bypasses the throttle and applies synchronously, so the gate is already
            // closed when OnNext(false) returns.
            onSelectionChangedEventEnabled.Where(x => !x).Subscribe(enabled => selectionChangedEventEnabledFlag = false);

            // The page call goes through the Dispatcher because the WebView belongs to the UI
            // thread.
            _onSelectionChangedEventSubscription = _events.WindowSelectionChanged.Subscribe(async sel =>
            {
                if (!selectionChangedEventEnabledFlag)
                {
                    return;
                }

                // In PowerPoint only text selections are reported; in Word the selection must
                // belong to this control's document, so selections in any other document are
                // skipped.
                if (sel.IsPowerPoint)
                {
                    if (sel.AsPowerPointPresentationSelection?.Type == PpSelectionType.ppSelectionText)
                    {
                        // Invoke returns once GingerSelectionChanged has started; its Task is not
                        // awaited.
                        this.Dispatcher.Invoke(() =>
                        {
                            return GingerSelectionChanged();
                        });
                    }
                }
                else if (Document != null)
                {
                    if (Document == sel?.AsWordDocumentSelection?.Document)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            return GingerSelectionChanged();
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Runs on a worker task so the wait for the page does not block the caller; after Dispose
        /// the method does nothing.
        /// </summary>
        public void OnVisibilityChanged(bool b)
        {
            if (contentReadyEvent == null)
            {
                return;
            }

            Task.Factory.StartNew(() =>
            {
                // Waits at most contentReadyWaitMs, so a page that never finishes loading still
                // gets the call after 5 seconds.
                contentReadyEvent?.WaitOne(contentReadyWaitMs);

                if (b)
                {
                    this.Dispatcher.Invoke(async () =>
                    {
                        await GingerVisibilityChanged(true);
                    });
                }
                else
                {
                    // Hiding the pane also cancels any speech in progress.
                    StopSpeakInternal();
                    this.Dispatcher.Invoke(async () =>
                    {
                        await GingerVisibilityChanged(false);
                    });
                }
            });
        }

        /// <summary>
        /// Also called from ProcessFailed, so an existing WebView is removed and disposed first,
        /// and every handler is attached again to the new instance.
        /// </summary>
        private void InitializeBrowser()
        {
            if (webView != null)
            {
                parentContainer.Children.Remove(webView);
                webView.Dispose();
            }
            webView = new Microsoft.Web.WebView2.Wpf.WebView2();
            parentContainer.Children.Add(webView);

            // hack for focus
            this.UpdateLayout();

            // Every completed navigation, reloads included, injects the bridge again and raises
            // ContentReady again.
            webView.NavigationCompleted += (s, e) =>
            {
                Inject();
            };

            webView.Loaded += (o, oo) =>
            {
            };

            // A null folder lets WebView2 use the installed runtime; otherwise the runtime copy
            // under the app data folder is used.
            string browserExecutableFolder = RegistryHelper.IsWebView2Installed() 
                ? null 
                : Path.Combine(AppConfig.AppDataFolder, AppConfig.WebView2InstallFolder);

            // Runs after EnsureCoreWebView2Async; on failure the runtime version and the .NET
            // framework description are logged, the user is asked to reinstall, and nothing else
            // is set up.
            webView.CoreWebView2InitializationCompleted += (s, e) =>
            {   
                if (!e.IsSuccess || webView.CoreWebView2 == null)
                {
                    if (e.InitializationException != null)
                    {
                        Logger.Error(e.InitializationException);

                        string ver = "";
                        try 
                        {   
                            // The version lookup can itself fail when no runtime is present, so
                            // its error is ignored and the string stays empty.
                            ver = CoreWebView2Environment.GetAvailableBrowserVersionString(browserExecutableFolder);
                        }
                        catch {}
                        
                        ver += "; " + RuntimeInformation.FrameworkDescription;

                        Logger.Error("WebView2 v:" + ver);
                    }
                    Logger.Error("CoreWebView2 not initialized");
                    MessageBox.Show($"Internal Error in Microsoft WebView. Please reinstall GarnoRix.","Error",MessageBoxButton.OK,MessageBoxImage.Error);
                    return;
                }

                // Page messages are routed only once the core exists; a failed browser process is
                // replaced by a whole new WebView.
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                webView.CoreWebView2.ProcessFailed += (s1, e1) => {
                    
                    Logger.Info("WebView Process down => restarting WebView");
                    InitializeBrowser();
                };

                if (AppConfig.OpenDevTools)
                {
                    webView.CoreWebView2.OpenDevToolsWindow();
                }

                // A RunAppPath beginning with "http" is loaded as it is; anything else is taken as
                // relative to AppDataFolder, and a path that does not form a valid Uri is only
                // logged.
                if (AppConfig.RunAppPath.StartsWith("http"))
                {
                    webView.Source = new Uri(AppConfig.RunAppPath);
                }
                else
                {
                    try
                    {
                        string runPath = AppConfig.AppDataFolder + "/" + AppConfig.RunAppPath;
                        webView.Source = new Uri(runPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }

                // Turns off the page's default context menu and the browser's own shortcut keys.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;

            };

            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions();
            // Browser profile data lives in a folder under the user app data folder, apart from
            // the runtime folder.
            string userDataFolder = Path.Combine(AppConfig.UserAppDataFolder, AppConfig.WebView2UserDataFolder);

            // The catch is inside the async lambda, because the creation fails after its first await.
            Action action = async () =>
            {
                try
                {
                    var env = await CoreWebView2Environment.CreateAsync(
                            browserExecutableFolder: browserExecutableFolder,
                            userDataFolder: userDataFolder,
                            options: options
                    );
                    await webView.EnsureCoreWebView2Async(env);
                }
                catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException ex)
                {
                    Logger.Error(ex);
                    Halt("It seems that Microsoft WebView 2 component was uninstalled from your system. Please reinstall GarnoRix.");
                }
            };

            // UI thread
            this.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Shows the message and then disposes this control, which leaves the pane without a
        /// browser.
        /// </summary>
        private void Halt(string message)
        {
            MessageBox.Show(message);
            Dispose();
        }

        /// <summary>
        /// Each step awaits the one before, so HostReady is set only after both overrides exist,
        /// and contentReadyEvent is set only after the console write.
        /// </summary>
        private async void Inject()
        {
            // backward compatibility for js bridge
            await webView.InvokeScriptAsync("eval", "window.postMessage = function(message){ window.chrome.webview.postMessage(message);};");
            // alert calls become {message:'alert', data} messages, which the dispatcher hands to
            // ApiAlert to show a message box.
            await webView.InvokeScriptAsync("eval", $"window.alert = function(message) {{ postMessage({{message:'alert',data:message}}) }}");

            // new js bridge
            await webView.InvokeScriptAsync("eval", "window.HostReady=true;");

            await GingerConsoleLog("injected");

            // Releases any OnVisibilityChanged or Command call that is waiting for the page.
            contentReadyEvent.Set();
            ContentReady?.Invoke(this, new EventArgs());

            Logger.Debug("JS Injected");
        }

        /// <summary>
        /// Reports a failed API call to the page by calling onErrorMethod with the exception
        /// message; without a callback name the error is dropped, and a failure of the callback
        /// itself is only logged.
        /// </summary>
        async Task OnApiException(Exception ex, string onErrorMethod = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(onErrorMethod))
                {
                    await webView.InvokeScriptAsync(onErrorMethod, ex.Message);
                }
            }
            catch(Exception ex2)
            {
                Logger.Error(ex2, "OnError:" + onErrorMethod);
            }
        }

        /// <summary>
        /// Dispatches each page message by name; unknown names and "close" do nothing.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Parsed before the try, so malformed JSON is not reported back to the page.
            JSMessage msgObj = JsonConvert.DeserializeObject<JSMessage>(e.WebMessageAsJson);
            Logger.Trace("ScriptNotify " + msgObj.message);

            // Handlers run without being awaited and report their own errors; this catch sees
            // exceptions thrown at the call itself, such as a dynamic data value that cannot bind
            // to the string parameter of ApiAlert or ApiOpenUrl.
            try
            {
                // Legacy API (able to handle JS requests in special format)
                switch (msgObj.message)
                {
                    case "alert":
                        ApiAlert(msgObj.data);
                        break;
                    case "register":
                        ApiRegister(msgObj.data, msgObj.error);
                        break;
                    case "login":
                        ApiLogin(msgObj.data, msgObj.error, LoginTypes.Login);
                        break;
                    case "loginFacebook":
                        ApiLogin(msgObj.data, msgObj.error, LoginTypes.Facebook);
                        break;
                    case "loginGoogle":
                        ApiLogin(msgObj.data, msgObj.error, LoginTypes.Google);
                        break;
                    case "loginApple":
                        ApiLogin(msgObj.data, msgObj.error, LoginTypes.Apple);
                        break;
                    case "getVersion":
                        ApiGetVersion(msgObj.success, msgObj.error);
                        break;
                    case "sendMail":
                        ApiSendMail(msgObj.data, msgObj.success, msgObj.error);
                        break;
                    case "openUrl":
                        ApiOpenUrl(msgObj.data, msgObj.error);
                        break;
                    case "getDocumentInfo":
                        ApiGetDocumentInfo(msgObj.data, msgObj.success, msgObj.error);
                        break;
                    case "getSentence":
                        ApiGetSentence(msgObj.data, msgObj.success, msgObj.error);
                        break;
                    case "setSentenceCache":
                        ApiSetSentenceCache(msgObj.data, msgObj.success, msgObj.error);
                        break;
                    case "replaceRange":
                        ApiReplaceRange(msgObj.data, msgObj.success, msgObj.error);
                        break;
                    case "highlightRange":
                        ApiHighlightRange(msgObj.data, msgObj.success, msgObj.error);
                        break;
                    case "deselect":
                        ApiDeselect(msgObj.success, msgObj.error);
                        break;
                    case "notifyLogout":
                        ApiNotifyLogout(msgObj.error);
                        break;
                    case "notifySettingsUpdated":
                        ApiNotifySettingsUpdated(msgObj.error);
                        break;
                    case "getApplicationInfo":
                        ApiGetApplicationInfo(msgObj.success, msgObj.error);
                        break;
                    case "speakText":
                        ApiSpeakText(msgObj.data, msgObj.success, msgObj.error);
                        break;
                    // Both names share one handler, which picks selection or whole-document
                    // reading from the current selection.
                    case "speakDocument":
                    case "speakSelection":
                        ApiSpeakDocument(msgObj.data, msgObj.success, msgObj.error);
                        break;
                    case "stopSpeak":
                        ApiStopSpeak(msgObj.success, msgObj.error);
                        break;
                    case "getInstalledVoices":
                        ApiGetInstalledVoices(msgObj.success, msgObj.error);
                        break;
                    case "openSpeechSettings":
                        ApiOpenSpeechSettings(msgObj.error);
                        break;
                    case "close":
                        break;
                }
            }
            catch (Exception ex)
            { 
                Logger.Error(ex, "ScriptNotify " + msgObj.message);
                try
                {
                    // Try Notify Js on API error
                    string errorMethodName = msgObj.error;
                    if (!string.IsNullOrEmpty(errorMethodName))
                    {
                        // The error callback is started on a worker task and not awaited, so its
                        // outcome is not observed here.
                        Task.Factory.StartNew(async () =>
                        {
                            await webView.InvokeScriptAsync(errorMethodName, ex.Message);
                        });
                    }
                }
                catch {} // no double Error
            }
        }

        /// <summary>
        /// The speech settings page is opened through the shell on a worker task; a failure to
        /// start it goes to onError.
        /// </summary>
        async Task ApiOpenSpeechSettings(string onError)
        {
            try
            {
                await Task.Factory.StartNew(() => {
                    Process.Start("ms-settings:speech");
                });
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Broadcasts logout to the other instances; this instance's own listener ignores the
        /// message because of the sender id check.
        /// </summary>
        async Task ApiNotifyLogout(string onError)
        {
            try
            {
                WMSender.SendMessage(WMSenderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.NotifyLogout);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        async Task ApiNotifySettingsUpdated(string onError)
        {
            try
            {
                WMSender.SendMessage(WMSenderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.NotifySettingsUpdated);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// When ClearSelection removed a non-empty selection, focus is sent back to the Word
        /// window; onSuccess is called either way.
        /// </summary>
        async void ApiDeselect(string onSuccess, string onError)
        {
            try
            {
                bool result = ClearSelection();
                if (result)
                {
                    WMSetFocus();
                }
                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess);
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// SendNotifyMessage does not wait for the window to handle WM_SETFOCUS when the window
        /// belongs to another thread; nothing is sent when GetActiveWindow returns null.
        /// </summary>
        private void WMSetFocus()
        {
            var hWnd = GetActiveWindow()?.Hwnd;
            if (hWnd != null)
            {
                Win32.SendNotifyMessage(
                new IntPtr(hWnd.Value),
                Win32.WM_SETFOCUS,
                IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Selects and scrolls to a range from the latest analysis; a missing id or a range whose
        /// HasChanges is set is reported as TEXT_CHANGED.
        /// </summary>
        async void ApiHighlightRange(dynamic data, string onSuccess, string onError)
        {
            try
            {
                var args = ((JObject)data).ToObject<ApiSelectRangeArgs>();
                XRange selectedRange = RangesList?.FirstOrDefault(x => x.Id == args.id);
                if (selectedRange == null || selectedRange.HasChanges)
                {
                    if (!string.IsNullOrEmpty(onError))
                    {
                        await webView.InvokeScriptAsync(onError, "TEXT_CHANGED");
                    }
                    return;
                }
                // called only on user choice, so include all types here
                SetSelection(selectedRange);
                ScrollIntoView(selectedRange);
                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess);
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// data must be a JSON array of replacement objects; items are applied in order, onSuccess
        /// is called after each one, and the first failing item stops the rest.
        /// </summary>
        async void ApiReplaceRange(dynamic data, string onSuccess, string onError)
        {
            try
            {
                // On Office 2010 or later all replacements in one call form a single custom undo
                // entry; the finally block closes it even when an item fails or throws.
                if (officeAppInfo.IsOffice2010OrLater)
                {
                    Document?.Application?.UndoRecord.StartCustomRecord("Ginger sentence replacement");
                }
                foreach (JObject item in data)
                {
                    if (!await ApiReplaceRangeItem(item, onError))
                    {
                        return;
                    }
                    if (!string.IsNullOrEmpty(onSuccess))
                    {
                        await webView.InvokeScriptAsync(onSuccess);
                    }
                }
            }
            finally
            {
                if (officeAppInfo.IsOffice2010OrLater)
                {
                    Document?.Application?.UndoRecord.EndCustomRecord();
                }
            }
        }

        /// <summary>
        /// Applies one replacement and returns true on success; it returns false after reporting
        /// TEXT_PROTECTED, TEXT_CHANGED, NOT_FOUND or an exception through onError.
        /// </summary>
        async Task<bool> ApiReplaceRangeItem(JObject data, string onError)
        {
            if (IsProtected)
            {
                if (!string.IsNullOrEmpty(onError))
                {
                    await webView.InvokeScriptAsync(onError, "TEXT_PROTECTED");
                }
                return false;
            }

            // Writes newText at document position p1, replacing text up to p2, while a null p2
            // means pure insertion; when the spot lies inside the range's first hyperlink, the
            // hyperlink's display text is edited instead, so the link is kept.
            Action<Range, int, int?, string, int> hyperlinkReplaceHandler = (r, p1, p2, newText, hiddenOffset) =>
            {
                if (!p2.HasValue)
                {
                    // For an insertion the range covers the one character before p1 and
                    // InsertAfter then places the text at p1; at position 0 the range collapses to
                    // 0..0.
                    r.SetRange(p1 == 0 ? 0 : p1 - 1, p1);
                }
                else
                {
                    r.SetRange(p1, p2.Value);
                }
                using (var hyperlinks = r.Hyperlinks)
                {
                    if (hyperlinks.Count > 0)
                    {
                        // Word collections are 1-based, so index 1 is the first hyperlink.
                        using (NetOffice.WordApi.Hyperlink hl = hyperlinks[1])
                        {
                            using (var hrange = hl.Range)
                            {
                                if (r.InRange(hrange))
                                {
                                    // Example: a hyperlink starting at 100 and showing "example",
                                    // with p1 103, p2 105, newText "XY" and hiddenOffset 0, gives
                                    // delCount 2 and delIndex 3, so the display text becomes
                                    // "exaXYle"; for an insertion p2 defaults to 0, delCount is
                                    // negative and nothing is removed.
                                    int delCount = p2.GetValueOrDefault() - p1;
                                    int delIndex = p1 - hl.Range.Start - hiddenOffset;

                                    var hltext = new StringBuilder(hl.TextToDisplay);
                                    if (delCount > 0)
                                    {
                                        hltext.Remove(delIndex, delCount);
                                    }
                                    hltext.Insert(delIndex, newText);

                                    hl.TextToDisplay = hltext.ToString();
                                }
                                else
                                {
                                    if (!p2.HasValue)
                                    {
                                        r.InsertAfter(newText);
                                    }
                                    else
                                    {
                                        r.Text = newText;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (!p2.HasValue)
                        {
                            r.InsertAfter(newText);
                        }
                        else
                        {
                            r.Text = newText;
                        }
                    }
                }
            };

            // Case-sensitive Find; when it succeeds, Word narrows r to the match.
            Func<Range, string, bool> findTextHandler = (r, text) =>
            {
                Find f = r.Find;
                f.ClearFormatting();
                f.MatchCase = true;
                f.Text = text;
                return f.Execute();
            };

            // Tries each space-separated word of text in turn and stops at the first one found,
            // leaving r narrowed to that word.
            Func<Range, string, bool> findWordsHandler = (r, text) =>
            {
                foreach (var line in text.Split(' '))
                {
                    Find f = r.Find;
                    f.ClearFormatting();
                    f.MatchCase = true;
                    f.Text = line;
                    var res = f.Execute();
                    if (res)
                    {
                        return res;
                    }
                }
                return false;
            };

            try
            {
                var args = data.ToObject<ApiReplaceRangeArgs>();
                XRange range;
                string id = args.id;
                // Ids are looked up in RangesList from the latest InitDocumentAnalysis call, so
                // they hold only until the next analysis.
                range = RangesList.FirstOrDefault(x => x.Id == id);
                if (range != null && range.HasChanges)
                {
                    if (!string.IsNullOrEmpty(onError))
                    {
                        await webView.InvokeScriptAsync(onError, "TEXT_CHANGED");
                    }
                    return false;
                }
                if (range == null || range.Deleted)
                {
                    if (!string.IsNullOrEmpty(onError))
                    {
                        await webView.InvokeScriptAsync(onError, "NOT_FOUND");
                    }
                    return false;
                }

                // oldText is the range text before editing; it is used both to locate the range
                // again and as the source of the diff.
                string oldText = range?.Text;
                string newText = args.text;

                // Suspends selection-change reporting for the edits below; it is resumed on
                // success and in the catch.
                onSelectionChangedEventEnabled.OnNext(false);

                if (IsPowerPoint)
                {
                    // PowerPoint text is replaced whole after RestoreTextFormatting, and a
                    // trailing carriage return is dropped before writing.
                    string text = range.RestoreTextFormatting(newText);
                    if (text.EndsWith("\r"))
                    {
                        text = text.Substring(0, text.Length - 1);
                    }
                    range.TextRange.Text = text;
                }
                else
                {
                    if (args.replaceAll)
                    {
                        // Whole-range replacement: the paragraph format is saved, the range is
                        // narrowed to oldText, hyperlinks and comments inside it are recorded, the
                        // text is overwritten, and the format, links and comments are put back.
                        var r = range.Range.Duplicate;

                        var pf = r.ParagraphFormat.Duplicate;
                        FixRangeByTextFind(r, oldText);

                        // Scope texts are trimmed of whitespace and control characters so they can
                        // be searched for in the new text.
                        var hyperlinks = r.Hyperlinks.Select(x => new { TextToDisplay = x.TextToDisplay, ScopeText = x.Range.Text.Trim(trimChars), Address = x.Address }).ToList();
                        var comments = r.Comments.Where(x => x.Scope.InRange(r)).Select(x => new { Text = x.Range.Text, ScopeText = x.Scope.Text.Trim(trimChars) }).ToList();

                        r.Text = newText;
                        r.ParagraphFormat = pf;

                        foreach (var hl in hyperlinks)
                        {
                            Range rr = r.Duplicate;

                            // Each link goes back onto the first occurrence of its old text in the
                            // new text, or else of one of its words; failing both, it covers the
                            // whole replaced range.
                            if (findTextHandler(rr, hl.ScopeText) || findWordsHandler(rr, hl.ScopeText))
                            {
                                r.Hyperlinks.Add(rr, hl.Address);
                            }
                            else
                            {
                                r.Hyperlinks.Add(r, hl.Address);
                            }
                        }

                        foreach (var c in comments)
                        {
                            Range rr = r.Duplicate;

                            if (findTextHandler(rr, c.ScopeText) || findWordsHandler(rr, c.ScopeText))
                            {
                                r.Comments.Add(rr, c.Text);
                            }
                            else
                            {
                                r.Comments.Add(r, c.Text);
                            }
                        }

                    }
                    else
                    {
                        // Diff-based replacement: only changed characters are written, block by
                        // block, so formatting, links and fields on unchanged characters stay
                        // where they are.
                        Range r = range.Range.Duplicate;
                        
                        FixRangeByTextFind(r, oldText);
                        var searchStart = r.Start;
                        var d = new Differ();
                        // Character-level diff in which whitespace and case both count as changes.
                        var diffs = d.CreateCharacterDiffs(oldText, newText, false, false);
                        int sIndex = 0;
                        string text = "";
                        // Invariant: after each block the document already holds the new text up
                        // to sIndex, so searchStart + sIndex is the document position of that
                        // index and text equals the new text up to it. Example: old "cat sat" and
                        // new "cut sat" give one block with DeleteCountA 1, InsertStartB 1 and
                        // InsertCountB 1; "c" is copied, pos is searchStart + 1, one character is
                        // replaced with "u", and sIndex ends at 2.
                        foreach (var block in diffs.DiffBlocks)
                        {
                            var rr = r.Duplicate;
                            int lineExtraEmpty = 0;
                            string fullDeleteLine = "";
                            // Copies the unchanged new-text characters before this block, moving
                            // sIndex to the block's start in the new text.
                            for (; sIndex < block.InsertStartB; sIndex++)
                            {
                                fullDeleteLine += diffs.PiecesNew[sIndex];
                            }
                            text += fullDeleteLine;

                            int deleteIndex = searchStart + sIndex - text.Length;

                            var p = rr.Start;

                            // Finds the new text so far from the start of the range; when Word's
                            // match ends past searchStart + sIndex, the gap is added to the write
                            // position and passed on as hiddenOffset.
                            if (FixRangeByTextFind(rr, text))
                            {
                                lineExtraEmpty = rr.End - (searchStart + sIndex);
                                if (lineExtraEmpty <= 0 && lineExtraEmpty < 0)
                                {
                                    lineExtraEmpty = 0;
                                }
                            }

                            string fullReplaceLine = "";
                            int ind = 0;
                            // Takes as many inserted characters as there are deleted ones, at
                            // most, pairing replacements one to one.
                            for (; ind < Math.Min(block.DeleteCountA, block.InsertCountB); ind++)
                            {
                                fullReplaceLine += diffs.PiecesNew[ind + block.InsertStartB];
                            }

                            int pos = searchStart + sIndex + lineExtraEmpty;

                            // When more is deleted than inserted, the paired characters already
                            // hold the whole insertion, so DeleteCountA characters are replaced by
                            // all InsertCountB new ones; for example 3 deleted and 1 inserted
                            // replaces three characters with one.
                            if (block.DeleteCountA > 0 && block.DeleteCountA > block.InsertCountB)
                            {
                                hyperlinkReplaceHandler(rr, pos, pos + block.DeleteCountA, fullReplaceLine, lineExtraEmpty);
                            }
                            else if (block.DeleteCountA > 0)
                            {
                                for (; ind < block.InsertCountB; ind++)
                                {
                                    fullReplaceLine += diffs.PiecesNew[ind + block.InsertStartB];
                                }
                                hyperlinkReplaceHandler(rr, pos, pos + block.DeleteCountA, fullReplaceLine, lineExtraEmpty);
                            }
                            else
                            {
                                for (; ind < block.InsertCountB; ind++)
                                {
                                    fullReplaceLine += diffs.PiecesNew[ind + block.InsertStartB];
                                }
                                hyperlinkReplaceHandler(rr, pos, null, fullReplaceLine, lineExtraEmpty);
                            }

                            // ind equals InsertCountB in every branch, so sIndex moves past the
                            // inserted characters.
                            sIndex += ind;
                            text += fullReplaceLine;
                        }
                    }
                }

                range.ApplyChanges();
                if (args.highlight)
                {
                    range.GetRangeTextOnly.Select();
                }

                // Re-enabling goes through the throttle, so the Select above is not reported as a
                // user selection change.
                onSelectionChangedEventEnabled.OnNext(true);
            }
            catch (Exception ex)
            {
                onSelectionChangedEventEnabled.OnNext(true);
                await OnApiException(ex, onError);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Narrows range to the first match of text and returns whether it was found; empty text
        /// leaves range unchanged and returns false.
        /// </summary>
        private bool FixRangeByTextFind(Range range, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Word's Find text is limited to 255 characters, so longer text is matched by its
            // first and last 255 characters, moving the start to the head match and the end to the
            // tail match. Example: for 600 characters t1 is characters 0 to 254 and t2 characters
            // 345 to 599; a text of exactly 255 characters takes this branch with both parts equal
            // to the whole text.
            if (text.Length < 255)
            {
                Find f = range.Find;
                f.ClearFormatting();
                f.Text = text;
                f.MatchCase = true;
                f.Forward = true;
                return f.Execute();
            }
            else
            {
                var t1 = text.Substring(0, 255);
                var t2 = text.Substring(text.Length - 255);
                bool b1, b2;
                using (Range r1 = range.Duplicate)
                {
                    Find f = r1.Find;
                    f.ClearFormatting();
                    f.Text = t1;
                    f.MatchCase = true;
                    f.Forward = true;
                    b1 = f.Execute();
                    if (b1)
                    {
                        range.Start = r1.Start;
                    }
                }
                using (Range r2 = range.Duplicate)
                {
                    Find f = r2.Find;
                    f.ClearFormatting();
                    f.Text = t2;
                    f.MatchCase = true;
                    f.Forward = true;
                    b2 = f.Execute();
                    if (b2)
                    {
                        range.End = r2.End;
                    }
                }
                return b1 && b2;
            }
        }

        /// <summary>
        /// Whitespace, several control characters and the no-break space; the second set adds
        /// common punctuation and is used for emptiness checks and IsText.
        /// </summary>
        private static char[] trimChars = ("\r\n\v\t\a\f \xA0").ToArray();
        private static char[] trimCharsAndPunctuation = ("\r\n\v\t\a\f \xA0,.!?;;()[]+-_").ToArray();

        /// <summary>
        /// Wraps text in the leading and trailing whitespace and control characters of sample; for
        /// example sample "\r Hello\r\n" and text "Hi" give "\r Hi\r\n".
        /// </summary>
        private string ComposeRawTextFromSample(string sample, string text)
        {
            var prefix = new string(sample.TakeWhile(x => trimChars.Contains(x)).ToArray());
            var suffix = new string(sample.Reverse().TakeWhile(x => trimChars.Contains(x)).Reverse().ToArray());

            return prefix + text + suffix;
        }

        /// <summary>
        /// Table-of-contents ranges, rebuilt on each Word analysis; sentences inside them are left
        /// out.
        /// </summary>
        List<XRange> skipRanges = new List<XRange>();

        /// <summary>
        /// True when range lies inside any skip range.
        /// </summary>
        private bool IsInSkipRange(Range range)
        {
            return skipRanges.Any(x => range.InRange(x.Range));
        }

        private bool IsInSkipRange(int pos)
        {
            return IsInSkipRange(pos, out _);
        }

        /// <summary>
        /// Position check with both ends inclusive; the first matching skip range is returned.
        /// </summary>
        private bool IsInSkipRange(int pos, out XRange rng)
        {
            foreach (var r in skipRanges)
            {
                if (pos >= r.Start && pos <= r.End)
                {
                    rng = r;
                    return true;
                }
            }
            rng = null;
            return false;
        }

        /// <summary>
        /// Text counts when, after trimming whitespace and punctuation, at least two characters
        /// remain and two adjacent ones are letters or underscores, that is word characters that
        /// are not digits; for example "Hi!" passes while "42." and "a1" do not.
        /// </summary>
        private bool IsText(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            string temp = string.Empty;
            if ((temp = s.Trim(trimCharsAndPunctuation)).Length < 2)
            {
                return false;
            }
            if (!Regex.Match(temp, @"[^\d\W]{2}").Success)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lazy iterator yielding one XRange per text sentence of the shape, then recursing into
        /// table cells; sentences whose text cannot be read are skipped.
        /// </summary>
        private IEnumerable<XRange> GetPPTextRanges(NetOffice.PowerPointApi.Shape shape)
        {
            // text area
            if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
            {
                var r = shape.TextFrame?.TextRange;
                if (r != null)
                {
                    foreach (TextRange x in r.Sentences())
                    {
                        try
                        {
                            if (!IsText(x.Text))
                            {
                                continue;
                            }
                        }
                        catch (System.Runtime.InteropServices.COMException ex)
                        {
                            // invalid shape
                            continue;
                        }
                        yield return new XRange(x);
                    }
                }
            }

            // tables
            if (shape.HasTable == MsoTriState.msoTrue)
            {
                foreach (NetOffice.PowerPointApi.Row row in shape.Table.Rows)
                {
                    foreach (NetOffice.PowerPointApi.Cell cell in row.Cells)
                    {
                        var rs = GetPPTextRanges(cell.Shape);
                        foreach (var r in rs)
                        {
                            yield return r;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Result of the latest InitDocumentAnalysis in document order; position in this list
        /// decides the next and previous ids.
        /// </summary>
        List<XRange> RangesList;

        /// <summary>
        /// Rebuilds RangesList from scratch; in Selection mode a missing or empty selection leaves
        /// the list empty.
        /// </summary>
        void InitDocumentAnalysis(Modes mode)
        {
            RangesList = new List<XRange>();

            XRange selection = null;
            if (mode == Modes.Selection)
            {
                selection = GetSelection();
                if (selection == null || selection.Length < 1)
                {
                    return;
                }
            }

            if (IsPowerPoint)
            {
                if (mode == Modes.Selection)
                {
                    var ranges = GetPPTextRanges(selection.Shape).ToList();
                    // Keeps sentences overlapping the selection: with a selection of 10..20, a
                    // sentence 5..12 is kept by its end, 18..30 by its start and 0..40 because it
                    // covers the selection, while 20..25 is dropped.
                    ranges = ranges.Where(x =>
                        (x.End > selection.Start && x.End <= selection.End) ||
                        (x.Start >= selection.Start && x.Start < selection.End) ||
                        (x.Start <= selection.Start && x.End >= selection.End)).ToList();
                    RangesList.AddRange(ranges);
                }
                else
                {
                    foreach (Slide slide in Presentation.Slides)
                    {
                        foreach (NetOffice.PowerPointApi.Shape shape in slide.Shapes)
                        {
                            var rs = GetPPTextRanges(shape).ToList();
                            RangesList.AddRange(rs);
                        }
                    }
                }
            }
            else 
            {
                var doc = Document;
                {
                    // For Word this is the end of the content, for Outlook it can be an earlier
                    // position; a sentence ending past it stops the scan.
                    int? eof = GetEOF();
                    {
                        bool isLastItemRead = false;

                        skipRanges.Clear();
                        foreach (TableOfContents toc in doc.TablesOfContents)
                        {
                            skipRanges.Add(new XRange(toc.Range));
                        }

                        // Selection mode visits only the paragraphs of the selection, whose
                        // sentences are then filtered below.
                        var paragraphs = mode == Modes.Selection ? selection.Range.Paragraphs.ToList() : doc.Paragraphs.ToList();
                        for (int i = 0; i < paragraphs.Count && !isLastItemRead; i++)
                        {
                            var paragraph = paragraphs[i];
                            var pr = paragraph.Range;
                            // Paragraphs holding nothing but whitespace and punctuation are
                            // skipped.
                            if (string.IsNullOrEmpty(pr.Text?.Trim(trimCharsAndPunctuation)))
                            {
                                continue;
                            }

                            var ranges = pr.Sentences.ToList();
                            if (mode == Modes.Selection)
                            {
                                ranges = ranges.Where(x =>
                                    (x.End > selection.Start && x.End <= selection.End) ||
                                    (x.Start >= selection.Start && x.Start < selection.End) ||
                                    (x.Start <= selection.Start && x.End >= selection.End))
                                    .ToList();
                            }

                            // A paragraph with a single sentence is stored as the whole paragraph
                            // range, paragraph mark included; in Selection mode sentences are
                            // always used so the overlap filter applies.
                            if (ranges.Count == 1 && mode != Modes.Selection)
                            {
                                if (IsText(pr.Text) && !IsInSkipRange(pr))
                                {
                                    if (pr.End > eof)
                                    {
                                        // Ends the whole paragraph loop; a null eof never compares
                                        // greater, so it never stops the scan.
                                        break;
                                    }

                                    XRange range = new XRange(pr);
                                    RangesList.Add(range);
                                }
                            }
                            else
                            {
                                Range lr = null;
                                for (int u = 0; u < ranges.Count; u++)
                                {
                                    var r = ranges[u];
                                    // Sentences lying inside the last stored sentence are skipped,
                                    // so no text is offered twice.
                                    if (lr != null && lr.InRange(r))
                                    {
                                        continue;
                                    }
                                    if (IsText(r.Text) && !IsInSkipRange(r))
                                    {
                                        if (r.End > eof)
                                        {
                                            // Also ends the outer paragraph loop through its
                                            // condition.
                                            isLastItemRead = true;
                                            break;
                                        }
                                        XRange range = new XRange(r);

                                        RangesList.Add(range);

                                        lr = r;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the analysis and sends its summary as JSON to onSuccess; a null data uses Document
        /// mode.
        /// </summary>
        async void ApiGetDocumentInfo(dynamic data, string onSuccess, string onError)
        {
            try
            {
                ApiGetDocumentInfoArgs args = data == null ? new ApiGetDocumentInfoArgs() : ((JObject)data).ToObject<ApiGetDocumentInfoArgs>();
                InitDocumentAnalysis(args.Mode);
                var obj = new DocumentInfo()
                {
                    Protected = IsProtected,
                    Total = RangesList.Count,
                    FirstId = RangesList.FirstOrDefault()?.Id,
                    LastId = RangesList.LastOrDefault()?.Id,
                    Mode = args.Mode
                };
                string json = JsonConvert.SerializeObject(obj);
                await webView.InvokeScriptAsync(onSuccess, json);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Returns the Word window only when officeWindow reports an active window and there is a
        /// Word document; otherwise null.
        /// </summary>
        private NetOffice.WordApi.Window GetActiveWindow()
        {
            if (officeWindow.IsActiveWindowAvailable && Document != null)
            {
                return Document.ActiveWindow;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// End position up to which text is analysed or read aloud.
        /// </summary>
        private int? GetEOF()
        {
            // NOTE: add support if needed
            if (officeAppInfo.IsPowerPoint)
            {
                return null;
            }
            else if (officeAppInfo.IsWord)
            {
                return Document.Content.End;
            }
            else if (officeAppInfo.IsOutlook)
            {
                int? eof = null;

                using (var paragraphs = Document.Paragraphs)
                {
                    eof = paragraphs.FindReplyEmailDivisionLine(officeWindow.DocumentEndSearchType);
                }

                if (eof == null)
                {
                    return Document.Content.End;
                }
                else
                {
                    // If only whitespace and punctuation come before the found position, the whole
                    // body is used instead, so a mail beginning at that position is still
                    // analysed.
                    if (Document.Range(0, eof).Text?.Trim(trimCharsAndPunctuation).Length == 0)
                    {
                        return Document.Content.End;
                    }
                    else
                    {
                        return eof;
                    }
                }
            }
            else
            {
                // Hosts other than Word, Outlook and PowerPoint are rejected.
                throw new Exception("not supported");
            }
        }

        /// <summary>
        /// Current selection as an XRange, or null: in PowerPoint a selection without a text range
        /// counts as none, and in Word the active window's selection is used, else the first window
        /// of the document.
        /// </summary>
        private XRange GetSelection()
        {
            if (IsPowerPoint && Presentation != null)
            {
                var ss = Presentation.Application.ActiveWindow.Selection;
                if (ss.Type != PpSelectionType.ppSelectionNone)
                {
                    try
                    {
                        return new XRange(ss.TextRange);
                    }
                    catch (PropertyGetCOMException ex)
                    {
                    }
                }

                return null;
            }
            else
            {
                if (Document != null)
                {
                    if (officeWindow.IsActiveWindowAvailable)
                    {
                        return new XRange(Document.ActiveWindow.Selection.Range);
                    }
                    else
                    {
                        try
                        {
                            if (Document.Windows.Count > 0)
                            {
                                return new XRange(Document.Windows[1].Selection.Range);
                            }
                        }
                        catch (PropertyGetCOMException ex) { }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Only Word ranges are scrolled; PowerPoint ranges are left as they are.
        /// </summary>
        private void ScrollIntoView(XRange range)
        {
            if (range.IsWord)
            {
                GetActiveWindow()?.ScrollIntoView(range.Range);
            }
        }

        /// <summary>
        /// The throttled re-enable keeps the selection change caused by Select from being reported.
        /// </summary>
        private void SetSelection(XRange range)
        {
            onSelectionChangedEventEnabled.OnNext(false);
            range.GetRangeTextOnly.Select();
            onSelectionChangedEventEnabled.OnNext(true);
        }

        /// <summary>
        /// Removes a non-empty selection, in Word by calling Move on its range and in PowerPoint by
        /// selecting its slide; returns false when there was nothing to clear.
        /// </summary>
        private bool ClearSelection()
        {
            onSelectionChangedEventEnabled.OnNext(false);
            var range = GetSelection();
            if (range != null && range.Length > 0)
            {
                if (range.IsWord)
                {
                    range.Range.Move();
                }
                else
                {
                    range.Slide?.Select();
                }
                return true;
            }
            else
            {
                onSelectionChangedEventEnabled.OnNext(true);
                return false;
            }
        }

        /// <summary>
        /// id speaks text sent by the page and reports words to it; selection and allFromCursor
        /// speak document ranges and highlight the words in the document.
        /// </summary>
        enum SpeakTextModes
        {
            id, selection, allFromCursor
        }

        /// <summary>
        /// Returns the text to read aloud; in Word it runs from 0, or from the start of the word at
        /// the cursor when fromCursor is set, up to the lower of GetEOF and limit, and in
        /// PowerPoint with fromCursor it selects the whole shape holding the selection and returns
        /// that new selection, otherwise null.
        /// </summary>
        private XRange GetDocumentText(bool fromCursor = false, int limit = int.MaxValue, bool expandLeftWholeWord = true)
        {
            if (IsPowerPoint)
            {
                // NOTE: not implemented
                if (fromCursor)
                {
                    XRange range = GetSelection();
                    var shape = range?.Shape;
                    if (range != null && expandLeftWholeWord && shape != null)
                    {
                        shape.Select();
                        return GetSelection();
                    }
                    else
                    {
                        return range;
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // NOTE: must exists EOF range for Document, check it
                int? eof = GetEOF();

                // A null eof stays null, because comparing with null is false.
                eof = limit < eof ? limit : eof;

                int rangeStart = 0;
                if (fromCursor)
                {
                    var r = GetSelection();
                    if (r != null && expandLeftWholeWord)
                    {
                        r.Range.Expand(WdUnits.wdWord);
                    }
                    rangeStart = r?.Start ?? 0;
                }

                Range range = Document.Range(rangeStart, eof);

                // Example: with the cursor after the last word the tail is blank, so the start
                // falls back to 0 and the whole document is read.
                if (fromCursor && rangeStart > 0 && range.Text.Trim(trimCharsAndPunctuation).Length == 0)
                {
                    range.Start = 0;
                }
                return new XRange(range);
            }
        }

        /// <summary>
        /// Stores page data for a sentence text; a null Text makes AddOrUpdate throw, which goes to
        /// onError, while a parse failure before the try does not.
        /// </summary>
        async void ApiSetSentenceCache(dynamic data, string onSuccess, string onError)
        {
            var args = ((JObject)data).ToObject<ApiSetCacheArgs>();
            try
            {
                _cache.AddOrUpdate(args.Text, args.Data, (s1, s2) => args.Data);
                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess);
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Returns one sentence with its neighbours' ids and cached data; the analysis runs in
        /// Document mode first if it has never run.
        /// </summary>
        async void ApiGetSentence(dynamic data, string onSuccess, string onError)
        {
            var args = ((JObject)data).ToObject<ApiGetSentenceArgs>();

            if (IsProtected)
            {
                if (!string.IsNullOrEmpty(onError))
                {
                    await webView.InvokeScriptAsync(onError, "TEXT_PROTECTED");
                }
                return;
            }

            try
            {
                if (RangesList == null)
                {
                    InitDocumentAnalysis(Modes.Document);
                }

                string rgid = args?.id;

                // Without an id, the first range overlapping the selection is used, failing that
                // the range whose start or end lies nearest the selection start, and in PowerPoint
                // only ranges of the selected shape compete. Example: with the selection at 45 and
                // ranges 10..40 and 60..90 the distances are 5 and 15, so the first range wins;
                // with no selection the first range of the list is used.
                if (rgid == null)
                {
                    XRange selection = GetSelection();
                    if (selection != null)
                    {
                        rgid = RangesList.FirstOrDefault(x => x.InSelection(selection))?.Id;
                        if (rgid == null)
                        {
                            int pos = selection.Start;
                            IEnumerable<XRange> ranges = IsPowerPoint
                                ? RangesList.Where(x => x.Shape == selection.Shape)
                                : RangesList;
                            rgid = ranges
                                .SelectMany(x => new[]
                                {
                                    new {id=x.Id, delta=Math.Abs(pos-x.End)},
                                    new {id=x.Id, delta=Math.Abs(pos-x.Start)}
                                })
                                .OrderBy(z => z.delta)
                                .Select(x => x.id)
                                .FirstOrDefault();
                        }
                    }
                }

                XRange range = rgid == null ? RangesList.FirstOrDefault() : RangesList.FirstOrDefault(x => x.Id == rgid);

                if (range == null)
                {
                    await webView.InvokeScriptAsync(onError, "NOT_FOUND");
                    return;
                }

                int index = RangesList.IndexOf(range);
                // Neighbours come from list order, so the page can step through sentences by
                // nextId and prevId; null marks either end.
                XRange next = index + 1 < RangesList.Count ? RangesList[index + 1] : null;
                XRange prev = index > 0 ? RangesList[index - 1] : null;
                string cache;
                if (!_cache.TryGetValue(range.Text, out cache))
                {
                    cache = null;
                }

                var obj = new
                {
                    id = range.Id,
                    text = range.Text,
                    nextId = next?.Id,
                    prevId = prev?.Id,
                    cache = cache
                };

                // A range whose Text is null is reported as INVALID_RANGE instead of being sent.
                if (obj.text != null)
                {
                    string json = JsonConvert.SerializeObject(obj);
                    await webView.InvokeScriptAsync(onSuccess, json);
                }
                else
                {
                    if (!string.IsNullOrEmpty(onError))
                    {
                        await webView.InvokeScriptAsync(onError, "INVALID_RANGE");
                    }
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Outlook is tested before Word, so a host reporting both is named Outlook; an unknown
        /// host gives an empty name.
        /// </summary>
        async void ApiGetApplicationInfo(string onSuccess, string onError)
        {
            try
            {
                var obj = new
                {
                    ApplicationName = officeAppInfo.IsOutlook ? "Outlook" : officeAppInfo.IsWord ? "Word" : officeAppInfo.IsPowerPoint ? "PowerPoint" : "",
                };

                string json = JsonConvert.SerializeObject(obj);

                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess, json);
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }


        /// <summary>
        /// Opens the default mail handler with a mailto link on a worker task; subject and body are
        /// percent-encoded and null becomes empty.
        /// </summary>
        async void ApiSendMail(dynamic data, string onSuccess, string onError)
        {
            try
            {
                var args = ((JObject)data).ToObject<ApiSendmailArgs>();
                await Task.Factory.StartNew(() =>
                {
                    Process.Start(string.Format("mailto:{0}?subject={1}&body={2}", args.address, Uri.EscapeDataString(args.subject ?? ""), Uri.EscapeDataString(args.message ?? "")));
                });

                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess);
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Version of this assembly as four dot-separated numbers.
        /// </summary>
        private string GetVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return assembly.GetName().Version.ToString();
        }

        async void ApiGetVersion(string onSuccess, string onError)
        {
            try
            {
                string version = GetVersion();
                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess, version ?? "");
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        async Task SetUILanguage(string lang)
        {
            
        }

        /// <summary>
        /// Opens the register page in the default browser; the URL carries _authInitiator so the
        /// later auth broadcast can be matched to this instance.
        /// </summary>
        async Task ApiRegister(dynamic data, string onError)
        {
            try
            {
                var args = ((JObject)data)?.ToObject<ApiRegisterArgs>();
                var version = GetVersion();

                string url = string.Format(AppConfig.AuthGingerRegisterUrlTemplate, _authInitiator);

                await OpenWebUrl(url);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }

        }

        /// <summary>
        /// Builds the sign-in URL from the template for the given type with _authInitiator,
        /// language "en", the page's eventLocation (null when data is null) and the assembly
        /// version, then opens it in the default browser.
        /// </summary>
        async Task ApiLogin(dynamic data, string onError, LoginTypes type)
        {
            try
            {
                var args = ((JObject)data)?.ToObject<ApiLoginArgs>();
                string url = "";

                var version = GetVersion();
                var lang = "en";
                
                switch (type)
                {
                    case LoginTypes.Login:
                        url = string.Format(
                            AppConfig.AuthGingerLoginUrlTemplate, _authInitiator, lang, args?.eventLocation, version);
                        break;
            
                    case LoginTypes.Facebook:
                        url = string.Format(
                    AppConfig.AuthFaceBookUrlTemplate, _authInitiator, lang, args?.eventLocation, version);
                        break;
                    
                    case LoginTypes.Google:
                        url = string.Format(
                    AppConfig.AuthGoogleUrlTemplate, _authInitiator, lang, args?.eventLocation, version);
                        break;
                    
                    case LoginTypes.Apple:
                        url = string.Format(
                    AppConfig.AuthAppleUrlTemplate, _authInitiator, lang, args?.eventLocation, version);
                        break;
                }
                
                await OpenWebUrl(url);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        enum LoginTypes
        {
            Login,
            Facebook,
            Google,
            Apple
        }

        /// <summary>
        /// Only absolute http or https URLs are opened; anything else is reported as "Unsupported
        /// URL".
        /// </summary>
        async Task ApiOpenUrl(string url, string onError)
        {
            try
            {
                if (!IsWebUrl(url))
                {
                    throw new ArgumentException("Unsupported URL");
                }
                await OpenWebUrl(url);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        private static bool IsWebUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Blocks the UI thread until the message box is closed; the body runs synchronously
        /// despite the async signature.
        /// </summary>
        async Task ApiAlert(string text)
        {
            MessageBox.Show(text ?? "");
        }

        /// <summary>
        /// Enabled voices whose culture has the two-letter language "en".
        /// </summary>
        private IEnumerable<InstalledVoice> GetVoices()
        {
            return _synth.GetInstalledVoices().Where(x => x.Enabled && x.VoiceInfo.Culture.TwoLetterISOLanguageName.ToLower() == "en");
        }

        /// <summary>
        /// Creates the synthesizer and wires its events; the handlers read the mode and range
        /// fields that SpeakTextInternal sets.
        /// </summary>
        void InitSpeech()
        {
            _synth = new SpeechSynthesizer();

            // When speech finishes or is cancelled, selection mode reselects the spoken range,
            // whole-document mode clears the selection, and the page is told through a completion
            // function chosen by mode; errors from the page call are ignored.
            _synth.SpeakCompleted += async (s, e) =>
            {
                if (_SpeakTextMode == SpeakTextModes.selection)
                {
                    _SpeakTextRange?.Range?.Select();
                }
                else if (_SpeakTextMode == SpeakTextModes.allFromCursor)
                {
                    ClearSelection();
                }

                try
                {
                    switch (_SpeakTextMode)
                    {
                        case SpeakTextModes.selection:
                            await webView.InvokeScriptAsync("gingerOnSpeakSelectionCompleted");
                            break;
                        case SpeakTextModes.allFromCursor:
                            await webView.InvokeScriptAsync("gingerOnSpeakDocumentCompleted");
                            break;
                        default:
                            await webView.InvokeScriptAsync("gingerOnSpeakCompleted");
                            break;
                    }
                }
                catch
                {
                }
            };
            _synth.SpeakProgress += async (s, e) =>
            {
                // Example: a word at position 136 with length 6 spans character 140 and triggers
                // gingerOnSpeakLimit.
                if (_SpeakTextMode == SpeakTextModes.allFromCursor || _SpeakTextMode == SpeakTextModes.selection)
                {
                    // JS notify limit event
                    if (140 >= e.CharacterPosition && 140 <= e.CharacterPosition + e.CharacterCount)
                    {
                        // JS notify
                        try
                        {
                            await webView.InvokeScriptAsync("gingerOnSpeakLimit");
                        }
                        catch
                        {
                        }
                    }
                }

                // JS notify word event
                if (_SpeakTextMode == SpeakTextModes.id)
                {
                    try
                    {
                        // Sends the spoken word with its character position and length inside the
                        // text given to SpeakAsync.
                        var obj = new
                        {
                            text = e.Text
                            ,
                            pos = e.CharacterPosition
                            ,
                            len = e.CharacterCount
                        };
                        string json = JsonConvert.SerializeObject(obj);
                        await webView.InvokeScriptAsync("gingerOnSpeakWord", json);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Range highlight event
                    Func<Range, string> trimText = r => (r.Text ?? "").Trim(trimChars);
                    try
                    {
                        if (_SpeakTextRange != null)
                        {
                            // lock watcher
                            onSelectionChangedEventEnabled.OnNext(false);

                            if (IsPowerPoint && Presentation != null)
                            {
                                // PowerPoint: picks the first word whose start, relative to the
                                // spoken range, is at or after the reported position, and selects
                                // it only when its index differs from the last one selected.
                                var offset = _SpeakTextRange.Start;
                                var words = _SpeakTextRange.TextRange.Words().Select(x => new
                                {
                                    range = (TextRange)x,
                                    text = (((TextRange)x).Text ?? "").Trim(trimChars)
                                }).ToList().Select((x, i) => new
                                {
                                    range = x.range
                                        , index = i
                                        , match = x.text == e.Text
                                        , start = x.range.Start
                                }).ToList();
                                var word = words
                                    .FirstOrDefault(x => x.start - offset >= e.CharacterPosition);
                                if (word != null && _SpeakTextLastIndex != word.index)
                                {
                                    word.range.Select();
                                    _SpeakTextLastIndex = word.index;
                                }
                            }
                            else if (Document != null)
                            {
                                // Word: the first guess maps the character offset straight onto
                                // the document; if the trimmed text there differs from the spoken
                                // word, the word is searched for within its sentence.
                                int start = _SpeakTextRange.Start + e.CharacterPosition;
                                int end = start + e.CharacterCount;
                                Range r = Document.Range(start, end);
                                // set range to word bounds
                                if (trimText(r) != e.Text)
                                {
                                    // first expand to Sentence for quick search
                                    r.Expand(WdUnits.wdSentence);

                                    // Starting after the previous word keeps a repeated word from
                                    // matching an earlier occurrence.
                                    if (_SpeakTextRangeLast != null && r.Start < _SpeakTextRangeLast.End)
                                    {
                                        r.Start = _SpeakTextRangeLast.End;
                                    }

                                    Find f = r.Find;
                                    f.ClearFormatting();
                                    f.Text = e.Text;
                                    f.Forward = true;

                                    // match first word at first try; with no earlier word there is nothing to retry from
                                    if (!f.Execute() && _SpeakTextRangeLast != null)
                                    {
                                        r.Start = _SpeakTextRangeLast.Start;
                                        f.Execute();
                                    }
                                }
                                r.Select();
                                _SpeakTextRangeLast = r;
                            }
                            // unlock watcher
                            onSelectionChangedEventEnabled.OnNext(true);
                        }
                    }
                    catch
                    {
                    }
                }
            };
        }

        private SpeechSynthesizer _synth;

        private SpeakTextModes _SpeakTextMode;

        private XRange _SpeakTextRange = null;
        /// <summary>
        /// Last highlighted Word range, where the next search starts.
        /// </summary>
        private Range _SpeakTextRangeLast = null;
        /// <summary>
        /// Index of the last selected PowerPoint word, reset for each new speech.
        /// </summary>
        private int? _SpeakTextLastIndex = null;

        /// <summary>
        /// Keeps the range so progress events can highlight inside it and SpeakCompleted can
        /// reselect it.
        /// </summary>
        private bool SpeakTextInternal(SpeakTextModes mode, XRange range, string voiceName, int? rate, out string error)
        {
            _SpeakTextRange = range;
            return SpeakTextInternal(mode, range.Text, voiceName, rate, out error);
        }

        /// <summary>
        /// Returns false with INVALID_VOICE_NAME, SPEECH_NOT_AVAILABLE or NO_TEXT in error; voices
        /// are checked before text, so an empty request without English voices reports
        /// SPEECH_NOT_AVAILABLE, and SpeakAsync returns at once while events report progress.
        /// </summary>
        private bool SpeakTextInternal(SpeakTextModes mode, string text, string voiceName, int? rate, out string error)
        {
            error = null;

            _SpeakTextLastIndex = null;
            _SpeakTextMode = mode;

            // rate set
            if (rate != null)
            {
                // Example: 8 gives 10 and 0 gives -6; values above 8 or below -2 fall outside the
                // synthesizer's range and the setter throws, which callers report through onError.
                _synth.Rate = (rate.Value - 3) * 2;    // Rate is [-10 .. 10], 3 => 0
            }
            else
            {
                // Without a rate the voice runs slightly slower than normal.
                _synth.Rate = -1;
            }

            // set voice
            // specified in client settings
            if (!string.IsNullOrEmpty(voiceName))
            {
                if (GetVoices().Any(x => x.VoiceInfo.Name == voiceName))
                {
                    _synth.SelectVoice(voiceName);
                }
                else
                {
                    error = "INVALID_VOICE_NAME";
                    return false;
                }
            }
            // choose default and save
            else
            {
                // The first enabled English voice becomes the default.
                var voice = GetVoices().FirstOrDefault(x => x.VoiceInfo.Culture.TwoLetterISOLanguageName.ToLower() == "en");
                if (voice != null)
                {
                    _synth.SelectVoice(voice.VoiceInfo.Name);
                }
                else
                {
                    error = "SPEECH_NOT_AVAILABLE";
                    return false;
                }
            }

            // no speak required
            if (string.IsNullOrEmpty((text ?? "").Trim()))
            {
                error = "NO_TEXT";
                return false;
            }

            _synth.SpeakAsync(text);

            return true;
        }

        /// <summary>
        /// Speaks page text in id mode, so progress goes to the page as word events rather than as
        /// document highlighting.
        /// </summary>
        async void ApiSpeakText(dynamic data, string onSuccess, string onError)
        {
            try
            {
                ApiSpeakTextArgs args = ((JObject)data).ToObject<ApiSpeakTextArgs>();

                string text = args?.Text;

                if (!SpeakTextInternal(SpeakTextModes.id, text, args?.VoiceName, args?.Rate, out var error))
                {
                    if (!string.IsNullOrEmpty(onError))
                    {
                        await webView.InvokeScriptAsync(onError, error);
                    }
                    return;
                }

                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess);
                }

            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Reads the selection when it is non-empty, otherwise the document from the word at the
        /// cursor.
        /// </summary>
        async void ApiSpeakDocument(dynamic data, string onSuccess, string onError)
        {
            try
            {
                ApiSpeakArgs args = ((JObject)data).ToObject<ApiSpeakArgs>();

                // definitions
                XRange range = GetSelection();
                SpeakTextModes mode = (range != null && range.Length > 0) ? SpeakTextModes.selection : SpeakTextModes.allFromCursor;

                XRange text = (mode == SpeakTextModes.allFromCursor)
                    ? GetDocumentText(fromCursor: true)
                    : range;

                if (!SpeakTextInternal(mode, text, args?.VoiceName, args?.Rate, out var error))
                {
                    if (!string.IsNullOrEmpty(onError))
                    {
                        await webView.InvokeScriptAsync(onError, error);
                    }
                    return;
                }

                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess);
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Cancels queued and current speech and releases the stored range; called by stopSpeak and
        /// when the pane is hidden.
        /// </summary>
        private void StopSpeakInternal()
        {
            _synth.SpeakAsyncCancelAll();
            _SpeakTextRange?.Dispose();
            _SpeakTextRange = null;
        }

        async void ApiStopSpeak(string onSuccess, string onError)
        {
            try
            {
                StopSpeakInternal();

                if (!string.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess);
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        async void ApiGetInstalledVoices(string onSuccess, string onError)
        {
            try
            {
                var voices = GetVoices().Select(x => new
                    {
                        Name = x.VoiceInfo.Name
                        ,
                        Gender = x.VoiceInfo.Gender.ToString()
                        ,
                        Culture = x.VoiceInfo.Culture.Name
                    })
                    .ToArray();

                string json = JsonConvert.SerializeObject(voices);

                await webView.InvokeScriptAsync(onSuccess, json);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Maps a ribbon command to the number passed to the page's gingerStart: Snapshot 1,
        /// RunCheck 2, RunCheckTest 4 with a non-empty selection and 3 otherwise, and any other
        /// command 0.
        /// </summary>
        public void Command(Addin.AddInRibbonCommands command)
        {
            int argument = 0;
            switch (command)
            {
                case Addin.AddInRibbonCommands.Snapshot:
                    argument = 1;
                    break;
                case Addin.AddInRibbonCommands.RunCheck:
                    argument = 2;
                    break;
                case Addin.AddInRibbonCommands.RunCheckTest:
                    bool isSelection = GetSelection()?.Length > 0;
                    argument = isSelection ? 4 : 3;
                    break;
            }

            // The wait happens on a worker thread, while the script call itself runs on the UI
            // thread.
            Task.Factory.StartNew(async () =>
            {
                contentReadyEvent?.WaitOne(contentReadyWaitMs);

                try
                {
                    // InvokeAsync yields an operation whose result is the lambda's Task, so the
                    // first await gets that Task and the second waits for the script, letting its
                    // exceptions reach the catch.
                    await await this.Dispatcher.InvokeAsync(async () =>
                    {
                        return await webView.InvokeScriptAsync("gingerStart", argument.ToString());
                    });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            });
        }

        /// <summary>
        /// Host-to-page calls only log their failures; nothing is sent back to the page.
        /// </summary>
        async Task OnGingerException(Exception ex)
        {
            Logger.Error(ex);
        }

        async Task GingerSelectionChanged()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerSelectionChanged");
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        async Task GingerStartCheck()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerStartCheck");
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        async Task GingerStopCheck()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerStopCheck");
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        /// <summary>
        /// Skipped once the browser is gone; the flag is sent as bool.ToString(), "True" or
        /// "False".
        /// </summary>
        async Task GingerVisibilityChanged(bool visible)
        {
            if (webView == null)
            {
                return;
            }

            try
            {
                string arg = visible.ToString();
                await webView.InvokeScriptAsync("gingerVisibilityChanged", arg);
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        async Task GingerActivate(bool byHotKey)
        {
            try
            {
                // Sent as lower-case "true" or "false".
                string arg = byHotKey ? "true" : "false";
                await webView.InvokeScriptAsync("gingerActivate", arg);
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        async Task GingerNotifyLogout()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerNotifyLogout");
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        async Task GingerNotifySettingsUpdated()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerNotifySettingsUpdated");
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        /// <summary>
        /// Passes the auth code and the sign-up flag as "True" or "False".
        /// </summary>
        async Task GingerAuth(string token, bool isSignUp)
        {
            try
            {
                await webView.InvokeScriptAsync("gingerAuth", token, isSignUp.ToString());
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }
        /// <summary>
        /// Writes message to the page console by evaluating a console.log call with the message
        /// inside double quotes.
        /// </summary>
        async Task GingerConsoleLog(string message)
        {
            try
            {
                await webView.InvokeScriptAsync("eval", "console.log(\"" + message + "\")");
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        async Task GingerSettings()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerSettings");
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        async Task GingerParameters()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerParameters");
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        /// <summary>
        /// canInsert is sent as lower-case "true" or "false".
        /// </summary>
        async Task GingerSpellCheck(string word, bool canInsert)
        {
            try
            {
                await webView.InvokeScriptAsync("gingerSpellCheck", word, canInsert.ToString().ToLower());
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        /// <summary>
        /// After starting the URL through the shell, polls the new process's main window up to 20
        /// times, 100 ms apart (about two seconds), and brings it forward once it exists; failures
        /// are only logged.
        /// </summary>
        async Task OpenWebUrl(string url)
        {
            // Prevent WebView hang
            await Task.Factory.StartNew(() =>
            {
                var proc = new Process();
                try
                {
                    proc.StartInfo.UseShellExecute = true;
                    proc.StartInfo.FileName = url;
                    proc.Start();

                    // up browser process window
                    for (int i = 0; i < 20; i++)
                    {
                        IntPtr hWnd = proc.MainWindowHandle;
                        if (hWnd.ToInt32() > 0)
                        {
                            WinApiStatics.SetForegroundWindow(hWnd);
                            break;
                        }
                        Thread.Sleep(100);
                    }

                }
                catch (Exception ex)
                {
                    Logger.Error("Cannot open Url: " + ex.Message);
                }
                finally
                {
                    proc.Dispose();
                }
            });
        }

        /// <summary>
        /// Opens path with its associated program on a worker task.
        /// </summary>
        async Task OpenFile(string path)
        {
            // Prevent WebView hang
            await Task.Factory.StartNew(() =>
            {
                Process.Start(path);
            });
        }
    }
}
