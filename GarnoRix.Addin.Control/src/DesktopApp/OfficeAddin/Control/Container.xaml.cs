/*
 * Hosts the add-in's web page in a WebView2 browser inside a WPF task pane for Word, Outlook or
 * PowerPoint, and answers that page's native-bridge requests against the open document.
 * InitDocumentAnalysis splits the document or the current selection into sentence and paragraph
 * ranges kept in RangesList. The page then asks for document info, reads ranges by id together
 * with their neighbours, highlights them and replaces their text, and every one of these lookups
 * goes through that shared list. Office selection changes, visibility changes and ribbon commands
 * flow the other way as published events, and contentReadyEvent holds early pushes until the
 * page's DOM has loaded. Login, logout and settings changes are relayed between add-in instances
 * through a registered window message plus shared data, and each instance ignores the messages it
 * sent itself.
 */
using DesktopApp.Common;
using DesktopApp.Common.Extensions;
using DesktopApp.Common.Helpers;
using DesktopApp.Common.Services;
using DesktopApp.Common.Utils;
using DesktopApp.OfficeAddin.Helpers;
using DiffPlex;
using DiffPlex.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi.Enums;
using NetOffice.WordApi;
using NetOffice.WordApi.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WebView2Host;
using WebView2Host.NativeBridge;
using Shared.Common.Consts;
using Shared.Common.Services;
using static DesktopApp.Common.Consts;
using WordApi = NetOffice.WordApi;
using PowerPointApi = NetOffice.PowerPointApi;

namespace DesktopApp.OfficeAddin.Control
{
    /// <summary>
    /// Interaction logic for Container.xaml
    /// </summary>
    [ComVisible(false)]
    public partial class Container : UserControl, IDisposable
    {
        /// <summary>
        /// Win32 show-window command used by ForceCurrentWindowIntoForeground and the focus message
        /// id posted by WMSetFocus.
        /// </summary>
        private const int SW_SHOW = 5;
        private const int WM_SETFOCUS = 0x0007;

        /// <summary>
        /// Supplies whether an active window exists and the reply-line search type used for Outlook
        /// EOF, and receives this control's sender id when the ribbon mode changes.
        /// </summary>
        private IOfficeWindow officeWindow;
        private WindowsMessageListenerService _wmListener;
        private WebViewHost _webViewHost;
        private HostApplicationEvents _events;
        /// <summary>
        /// Read by the Office selection subscription before it notifies the page. A pushed false
        /// clears it at once; the throttled path in InitEvents sets it back to true.
        /// </summary>
        private bool selectionChangedEventEnabledFlag;
        /// <summary>
        /// Ordered sentence and paragraph ranges from the last analysis; it is replaced as a whole
        /// on each analysis and is null until the first one runs. Sentence reads, highlight and
        /// replace all look ranges up here by Id.
        /// </summary>
        private List<XRange> RangesList;

        /// <summary>
        /// The logger is resolved through LogManager on every access rather than cached.
        /// </summary>
        private ILogger Logger { get { return NLog.LogManager.GetCurrentClassLogger(); } }

        public event EventHandler ContentReady;

        /// <summary>
        /// Word or Outlook document and PowerPoint presentation views taken from the same
        /// OfficeDocument; code paths pick between them with IsPowerPoint and null checks on
        /// Document.
        /// </summary>
        private Document Document { get; }
        private PowerPointApi.Presentation Presentation { get; }
        private bool IsPowerPoint { get { return officeAppInfo.IsPowerPoint; } }
        internal static ILocalStorageService LocalStorage { get { return App.LocalStorage; } }
        private IOfficeApplicationInfo officeAppInfo { get; }

        /// <summary>
        /// trimChars holds line breaks, tab, vertical tab, form feed, space, no-break space and \a,
        /// the end-of-cell mark Word uses in tables. The second set adds common punctuation and
        /// brackets and is used to decide whether text is effectively empty.
        /// </summary>
        private static readonly char[] trimChars = "\r\n\v\t\a\f \u00A0".ToCharArray();
        private static readonly char[] trimCharsAndPunctuation = "\r\n\v\t\a\f \u00A0,.!?;;()[]+-_".ToCharArray();

        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Random id for this instance. It is embedded in the login state, and a later
        /// RefreshTokenPage broadcast whose AuthInitiator matches it makes this instance raise its
        /// window.
        /// </summary>
        private string _authInitiator = Guid.NewGuid().ToString("N");
        private object lockObj = new object();
        /// <summary>
        /// Maps sentence text to data supplied by the page, so identical sentences share one entry;
        /// the last write for a text wins.
        /// </summary>
        private ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// contentReadyEvent is set by Inject once the page DOM has loaded. OnVisibilityChanged and
        /// Command wait on it for at most contentReadyWaitMs (5 s) and then carry on even if it was
        /// never set.
        /// </summary>
        private int contentReadyWaitMs = 5000;
        private ManualResetEvent contentReadyEvent = new ManualResetEvent(false);
        /// <summary>
        /// Writes RibbonStateData and SettingsData before the matching broadcast, so that other
        /// instances can read them when the message arrives.
        /// </summary>
        private AuthMmfServer _authServerInstance = new AuthMmfServer();
        /// <summary>
        /// Table-of-contents ranges collected by each Word analysis; sentences inside them are left
        /// out of RangesList.
        /// </summary>
        private List<XRange> skipRanges = new List<XRange>();

        /// <summary>
        /// Document analyses the whole text up to EOF; Selection keeps only the ranges that overlap
        /// the current selection.
        /// </summary>
        public enum Modes
        {
            Document = 0,
            Selection = 1,
        }

        private class JSMessage
        {
            public string message { get; set; }
            public string success { get; set; }
            public string error { get; set; }
            public Object data { get; set; }
        }

        private class ApiSwitchActiveAddinModeArgs
        {
            public int value { get; set; }
        }

        private class ApiReplaceRangeArgs
        {
            public string text { get; set; }
            public string id { get; set; }
            public bool replaceAll { get; set; }
            public bool highlight { get; set; }
        }

        private class ApiGetSentenceArgs
        {
            public string id { get; set; }
        }

        /// <summary>
        /// Serialized reply for ApiGetDocumentInfo. Protected and Total are public fields, which
        /// Newtonsoft serializes like properties; FirstId and LastId stay null when no range was
        /// found.
        /// </summary>
        private class DocumentInfo
        {
            public bool Protected = false;
            public int Total = 0;
            public string FirstId { get; set; } = null;
            public string LastId { get; set; } = null;
            public Modes Mode { get; set; } = Modes.Document;
        }
        /// <summary>
        /// Mode defaults to Document, which is also what is used when the request carries no data
        /// at all.
        /// </summary>
        internal class ApiGetDocumentInfoArgs
        {
            public Modes Mode { get; set; } = Modes.Document;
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
            public string quantityRephraser;
        }


        private class ApiRegisterArgs
        {
            public int eventLocation;
        }
        private class ApiLoginArgs
        {
            public int eventLocation;
            public LoginTypeEnum loginType;
        }
        /// <summary>
        /// The numeric values are what the page sends as loginType, and ApiLogin picks its URL
        /// template from them; any other number leaves the URL empty.
        /// </summary>
        private enum LoginTypeEnum
        {
            Login = 1,
            Facebook = 2,
            Google = 3,
            Register = 4,
            Apple = 5,
        }
        /// <summary>
        /// Builds only the XAML tree: no browser, Office event subscription or broadcast listener
        /// is created.
        /// </summary>
        public Container()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fields are assigned before InitializeBrowser because its callbacks and the bridge read
        /// them. InitializeBrowser is async void and returns at its first await, so InitEvents and
        /// the listener are set up while WebView2 is still starting.
        /// </summary>
        public Container(HostApplicationEvents events, OfficeDocument doc, IOfficeApplicationInfo officeAppInfo, IOfficeWindow officeWindow)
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
        }

        /// <summary>
        /// contentReadyEvent is nulled after disposal, so OnVisibilityChanged returns early and
        /// Command's null-conditional wait is skipped; any error from disposing the browser host is
        /// swallowed.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            contentReadyEvent?.Dispose();
            contentReadyEvent = null;
            _selectionChangedSubscription?.Dispose();
            _wmListener?.Dispose();
            try
            {
                _webViewHost?.Dispose();
                _webViewHost = null;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Listens for the shared registered window message. RefreshTokenPage pushes the stored
        /// token to the page, Logout tells the page to log out, and SettingsChanged applies the
        /// shared UI language here and forwards it to the page.
        /// </summary>
        private void ListenBroadCastMessages()
        {
            _wmListener = new WindowsMessageListenerService();
            _wmListener.RegisterMessage(MessageConsts.GlobalMessageName);
            _wmListener.Message += (s, e) =>
            {
                // Other registered messages that reach the same listener are ignored.
                if (e.Name != MessageConsts.GlobalMessageName) return;

                // Drops messages this instance broadcast itself, so its own Logout or
                // SettingsChanged is not replayed to its own page; a sender id of 0 always passes.
                if (e.SenderId != 0 && e.SenderId == WMSenderId) return;

                switch (e.MessageId)
                {
                    //Token has been changed - notify JS
                    case (int)GLOBAL_NOTIFY_MESSAGE_TYPES.RefreshTokenPage:
                        using (var authMmfServerClient = new AuthMmfClient())
                        {
                            // Null when no AuthData could be read, in which case the broadcast is
                            // ignored.
                            var authData = authMmfServerClient.TryGet<AuthData>();
                            if (authData != null)
                            {
                                // The token push is not awaited; any failure is logged inside the
                                // notifier.
                                VelderixAuth(authData.Value.Code, false);
                                //this forces the Office ribbon window to come into top.
                                if (authData.Value.AuthInitiator == _authInitiator)
                                    ForceCurrentWindowIntoForeground();
                            }
                        }
                        break;
                    //Token has been deleted - notify JS
                    case (int)GLOBAL_NOTIFY_MESSAGE_TYPES.Logout:
                        VelderixNotifyLogout();
                        break;
                    //Settings has been updated - notify JS
                    case (int)GLOBAL_NOTIFY_MESSAGE_TYPES.SettingsChanged:
                        using (var authMmfServerClient = new AuthMmfClient())
                        {
                            var settingsData = authMmfServerClient.TryGet<SettingsData>();
                            if (settingsData != null)
                            {
                                // Applies the culture on the thread running this handler before
                                // telling the page about the new language.
                                SetUILang(settingsData.Value.UiLang);
                                VelderixNotifySettingsUpdated(settingsData.Value.UiLang);
                            }
                        }
                        break;
                }
            };
            
        }

        /// <summary>
        /// Uses the main window of the Office process. SetForegroundWindow runs only when
        /// ShowWindow reports true.
        /// </summary>
        public void ForceCurrentWindowIntoForeground()
        {
            var hwnd = Process.GetCurrentProcess().MainWindowHandle;
            if (WinApiStatics.ShowWindow(hwnd, SW_SHOW))
                WinApiStatics.SetForegroundWindow(hwnd);
        }

        private readonly string AppPath = AppConfig.RunAppPath;
        private Subject<bool> onSelectionChangedEventEnabled = new Subject<bool>(); 
        private IDisposable _selectionChangedSubscription;
        private string uiLanguage { get; set; } = "en";
        
        /// <summary>
        /// Builds two paths from one subject: a false takes effect immediately, and a true passes
        /// only through the 500 ms throttle. Office selection events are forwarded to the page only
        /// while the flag is set.
        /// </summary>
        private void InitEvents()
        {
            selectionChangedEventEnabledFlag = true;

            // Re-enabled only after 500 ms without another switch, so a later disable wins.
            onSelectionChangedEventEnabled
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Where(x=>x).Subscribe((enabled) =>
            {
                selectionChangedEventEnabledFlag = true;
            });

            onSelectionChangedEventEnabled
                .Where(x => !x).Subscribe((enabled) =>
                {
                    selectionChangedEventEnabledFlag = false;
                });

            // The subscription is kept so that Dispose can end it.
            _selectionChangedSubscription = _events.WindowSelectionChanged
                .Subscribe(async (sel) =>
                {
                    if (selectionChangedEventEnabledFlag)
                    {
                        // In PowerPoint only text selections are reported; selecting shapes or
                        // slides raises nothing.
                        if (sel.IsPowerPoint)
                        {
                            PowerPointApi.Selection pptSelection = sel.AsPowerPointPresentationSelection;
                            if (pptSelection?.Type == PpSelectionType.ppSelectionText)
                            {
                                // Marshals to the control's dispatcher before the browser host is
                                // touched.
                                this.Dispatcher.Invoke(() => VelderixSelectionChanged());
                            }
                        }
                        else if (Document != null)
                        {
                            // Compares documents so that a selection in another Word or Outlook
                            // document window does not notify this pane.
                            if (Document == sel?.AsWordDocumentSelection?.Document)
                            {
                                this.Dispatcher.Invoke(() => VelderixSelectionChanged());
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// Waits on a pool thread so the caller is not blocked for up to 5 s, then publishes on the
        /// UI thread; it does nothing once Dispose has nulled the event.
        /// </summary>
        public void OnVisibilityChanged(bool visible)
        {
            if (contentReadyEvent == null) return;
            Task.Factory.StartNew(()=> {
                contentReadyEvent?.WaitOne(contentReadyWaitMs);
                this.Dispatcher.Invoke(async () => await VelderixVisibilityChanged(visible));
            });
        }


        /// <summary>
        /// Shared helper that reports whether a WebView2 runtime is installed.
        /// </summary>
        private WebViewRegistryHelper _webViewRegistryHelper => App.WebViewRegistryHelper;
        
        /// <summary>
        /// Creates the browser host, wires its page-lifecycle callbacks and the native bridge, and
        /// initializes it inside parentContainer. Initialization failures are reported to the user
        /// and stop the method before the UI language is applied.
        /// </summary>
        private async void InitializeBrowser()
        {
            // A null executable folder lets WebView2 use the installed runtime; without one, the
            // runtime folder shipped next to the application exe is used.
            string sharedBrowserExecutablePath = (_webViewRegistryHelper.IsWebView2Installed() ?  null : System.IO.Path.Combine(Consts.AppExeFolder, Consts.WebView2InstallFolder)) ;
            string customUserDataPath = System.IO.Path.Combine(Consts.UserAppDataFolder, Consts.WebView2AddinUserDataFolder);

            // A host left from an earlier call is disposed before the new one replaces it.
            _webViewHost?.Dispose();

            // Инициализация WebViewHost
            _webViewHost = new WebViewHost(
                new WebViewHostOptions
                {
                    BrowserExecutableFolder= sharedBrowserExecutablePath,
                    UserDataFolder = customUserDataPath,
                    Source = GetWebViewSource(AppConfig.RunAppPath),
                    OpenDevToolsWindow = AppConfig.OpenDevTools,
                    DisableDefaultContextMenus = true,
                    InjectDefaultHostScripts = false,
                    OnNavigationCompletedAsync = () =>
                    {
                        // Each time navigation completes, the current language and stored token
                        // are pushed again without awaiting, so a reloaded page gets them back.
                        VelderixNotifySettingsUpdated(uiLanguage).ConfigureAwait(false);
                        RefreshToken().ConfigureAwait(false);
                        return Task.CompletedTask;
                    },
                    ConfigureNativeBridge = ConfigureNativeBridge,
                    OnDomContentLoadedAsync = () =>
                    {
                        // DOMContentLoaded is the signal that releases contentReadyEvent and
                        // raises ContentReady.
                        Inject();
                        return Task.CompletedTask;
                    },
                    OnProcessFailedAsync = args =>
                    {
                        Logger.Info("WebView Process down => restarting WebView");
                        return Task.CompletedTask;
                    }
                }
            );

            try
            {
                await _webViewHost.InitializeAsync(parentContainer);
            }
            catch (WebViewHostInitializationException exc)
            {
                if (exc.InnerException != null)
                {

                    Logger.Error(exc.InnerException);
                }

                // A missing runtime halts the control with a message and disposes it; every other
                // initialization failure shows a generic error box and leaves the control alive.
                if (exc.FailureReason == WebViewHostFailureReason.RuntimeNotFound)
                {
                    Logger.Error(exc);
                    Halt("It seems that Microsoft WebView 2 component was uninstalled from your system. Please reinstall Velderix.");
                }
                else
                {
                    if (exc.InnerException != null)
                        Logger.Error("WebView2 v:" + (exc.RuntimeVersionInfo ?? string.Empty) + "; " + (exc.FrameworkDescription ?? string.Empty));
                    Logger.Error($"CoreWebView2 not initialized");
                    MessageBox.Show("Internal Error in Microsoft WebView. Please reinstall Velderix.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                return;
            }

            // The stored UI language is applied only when the page is loaded from a local path;
            // for an http(s) address this step is skipped.
            if (!AppConfig.RunAppPath.StartsWith("http"))
                SetUILang();
        }

        /// <summary>
        /// Returns null for a blank path or one that cannot be parsed. An http(s) address is used
        /// as is; otherwise the path is joined to the exe folder with one slash, e.g. folder
        /// "C:\App\" and "\web\index.html" give "C:\App/web/index.html".
        /// </summary>
        private Uri GetWebViewSource(string runAppPath)
        {
            if (string.IsNullOrWhiteSpace(runAppPath))
            {
                return null;
            }

            try
            {
                if (runAppPath.StartsWith("http"))
                {
                    return new Uri(runAppPath);
                }

                return new Uri(Consts.AppExeFolder.TrimEnd('\\', '/') + "/" + runAppPath.TrimStart('\\', '/'));
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
                return null;
            }
        }
                                                            
        /// <summary>
        /// Shows the message and then disposes the whole control, including the browser host.
        /// </summary>
        private void Halt(string message)
        {
            MessageBox.Show(message);
            Dispose();
        }
                                                              
        /// <summary>
        /// Logs to the page console first, then signals readiness, so waiters in
        /// OnVisibilityChanged and Command resume only after the page can take calls.
        /// </summary>
        private async void Inject()
        {
            await VelderixConsoleLog("injected");
            contentReadyEvent.Set();
            ContentReady?.Invoke(this, new EventArgs());
            Logger.Debug("JS Injected");
        }

        /// <summary>
        /// Calls the page's error callback by name with the exception message. It is a no-op
        /// without a callback name, and a failure of that call is only logged.
        /// </summary>
        private async Task OnApiException(Exception ex, string onErrorMethod = null)
        {
            try
            {
                if (!String.IsNullOrEmpty(onErrorMethod))
                {
                    await _webViewHost.InvokeScriptAsync(onErrorMethod, new []{ex.Message});
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "OnError:" + onErrorMethod);
            }
        }

        /// <summary>
        /// Posts WM_SETFOCUS to the Word window of this document, if one is active, without waiting
        /// for it to be handled.
        /// </summary>
        private void WMSetFocus()
        {
            var activeWindowHwnd = GetActiveWindow()?.Hwnd;

            if (activeWindowHwnd != null)
            {
                Win32.SendNotifyMessage((IntPtr)activeWindowHwnd,
                    new IntPtr(WM_SETFOCUS), IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Sender id derived from this instance; it stamps broadcasts and filters this instance's
        /// own messages in the listener.
        /// </summary>
        private long WMSenderId => WMSender.GetSenderId(this);
        /// <summary>
        /// Broadcasts that the next selection change comes from this add-in, then sleeps 50 ms
        /// before the caller changes the selection; send errors are ignored.
        /// </summary>
        private void InvokeSkipSelection()
        {
            try
            {
                WMSender.SendMessage(WMSenderId, GLOBAL_NOTIFY_MESSAGE_TYPES.SkipSelectionChangedEvent);
                Thread.Sleep(50);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Narrows range to where text occurs in it, using case-sensitive forward Find; a
        /// successful Execute on a Range redefines that range as the match. Returns false for null
        /// or empty text.
        /// </summary>
        private bool FixRangeByTextFind(Range range, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Texts shorter than 255 characters need a single search, because Word's Find rejects
            // search strings longer than 255 characters.
            if (text.Length < 255)
            {
                var find = range.Find;
                find.ClearFormatting();
                find.Text = text;
                find.MatchCase = true;
                find.Forward = true;
                return find.Execute();
            }

            // Longer texts are matched by their first and last 255 characters, which may overlap:
            // for 400 characters these are 0–254 and 145–399. A text of exactly 255 characters
            // searches the whole text twice.
            var firstPart = text.Substring(0, 255);
            var lastPart = text.Substring(text.Length - 255);

            bool firstExec;
            using (Range tmp = range.Duplicate)
            {
                var find = tmp.Find;
                find.ClearFormatting();
                find.Text = firstPart;
                find.MatchCase = true;
                find.Forward = true;
                firstExec = find.Execute();

                // The start search runs on a duplicate so that only range.Start moves; the end
                // search then starts from the already narrowed range.
                if (firstExec)
                    range.Start = tmp.Start;
            }

            bool lastExec;
            using (Range tmp = range.Duplicate)
            {
                var find = tmp.Find;
                find.ClearFormatting();
                find.Text = lastPart;
                find.MatchCase = true;
                find.Forward = true;
                lastExec = find.Execute();

                if (lastExec)
                    range.End = tmp.End;
            }

            // True only when both ends were found; if one search fails, the other end may still
            // have been moved.
            return firstExec & lastExec;
        }

        /// <summary>
        /// True when the range lies inside any table of contents collected by the last Word
        /// analysis.
        /// </summary>
        private bool IsInSkipRange(Range range)
        {
            return skipRanges.Any((x) => range.InRange(x.Range));
        }

        /// <summary>
        /// Decides whether a piece is worth analysing. After trimming whitespace and punctuation it
        /// must have at least 2 characters and two adjacent word characters that are not digits:
        /// "Hi!" gives "Hi" and passes, while "12", "a1" and "a b" fail.
        /// </summary>
        private bool IsText(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            string trimmed = string.Empty;
            if ((trimmed = s.Trim(trimCharsAndPunctuation)).Length < 2) return false;
            if (!Regex.Match(trimmed, @"[^\d\W]{2}").Success) return false;
            return true;
        }


        /// <summary>
        /// Lazily yields the sentences of a shape's text frame that pass IsText, skipping any
        /// sentence whose text read throws a COM error, then recurses into the shape of every table
        /// cell. HasTextFrame and HasText are tested against msoFalse, so mixed states count as
        /// true.
        /// </summary>
        private IEnumerable<XRange> GetPPTextRanges(PowerPointApi.Shape shape)
        {
            if (shape.HasTextFrame != MsoTriState.msoFalse)
            {
                var tf = shape.TextFrame;
                if (tf.HasText != MsoTriState.msoFalse)
                {
                    var t = tf?.TextRange;
                    if (t != null)
                    {
                        foreach (PowerPointApi.TextRange r in t.Sentences())
                        {
                            try
                            {
                                if (!IsText(r.Text)) continue;
                            }
                            catch(System.Runtime.InteropServices.COMException)
                            {
                                continue;
                            }
                            yield return new XRange(r);
                        }
                    }
                }
            }
            if (shape.HasTable != MsoTriState.msoFalse)
            {
                foreach (PowerPointApi.Row row in shape.Table.Rows)
                {
                    foreach (PowerPointApi.Cell cell in row.Cells)
                    {
                        var r = GetPPTextRanges(cell.Shape);
                        foreach (var cellRange in r) yield return cellRange;
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds RangesList from scratch. PowerPoint takes sentences from shapes; Word and
        /// Outlook take paragraphs, keep a one-sentence paragraph whole in Document mode and
        /// otherwise add its sentences, skipping tables of contents and stopping at EOF.
        /// </summary>
        private void InitDocumentAnalysis(Modes mode)
        {
            RangesList = new List<XRange>();

            XRange selection = null;
            if (mode == Modes.Selection)
            {
                selection = GetSelection();
                // A missing or empty selection leaves RangesList empty, so the page sees Total 0.
                if (selection == null || selection.Length < 1) return;
            }

            // POWER POINT
            if (IsPowerPoint)
            {
                if (mode == Modes.Selection)
                {
                    var l = GetPPTextRanges(selection.Shape).ToList();
                    
                    // Keeps a range whose end lies in (selStart, selEnd], whose start lies in
                    // [selStart, selEnd), or that encloses the selection. For a selection 10–20,
                    // ranges 0–12 and 5–25 stay, while 0–9 and 20–30 are dropped.
                    l = l.Where(x =>
                    {
                        if (x.End <= selection.Start || x.End > selection.End)
                            if ((x.Start < selection.Start || x.Start >= selection.End))
                                if (!(x.Start <= selection.Start && x.End >= selection.End)) return false;

                        return true;
                    }).ToList();

                    RangesList.AddRange(l);
                    return;
                }
        
                // PowerPoint Document
                foreach (PowerPointApi.Slide slide in Presentation.Slides)
                {
                    foreach (PowerPointApi.Shape shape in slide.Shapes)
                    {
                        var r = GetPPTextRanges(shape).ToList();
                        RangesList.AddRange(r);
                    }
                }
                return;
            }

            // WORD
            // Word Document or Selection or Email

            // Find EOF (Document or Selection)
            int? EOF = GetEOF();

            // add skip ranges
            var skip = false;
            // Tables of contents are recollected on each run, so edits to them since the last
            // analysis are picked up.
            skipRanges.Clear();
            foreach (WordApi.TableOfContents t in Document.TablesOfContents)
            {
                skipRanges.Add(new XRange(t.Range));
            }
            // Get paragraphs (Selection of Document)
            var paragraphs = mode == Modes.Selection ? selection.Range.Paragraphs.ToList() : Document.Paragraphs.ToList();
            // foreach Paragraph
            for (int pi = 0; pi < paragraphs.Count && !skip; pi++)
            {
                // Paragraphs that are empty once whitespace and punctuation are trimmed are
                // skipped before their sentences are read.
                var paragraphRange = paragraphs[pi].Range;
                if (string.IsNullOrEmpty(paragraphRange.Text?.Trim(trimCharsAndPunctuation))) continue;
                // get sentences
                Sentences sentences = paragraphRange.Sentences;
                // Word collections are 1-based; a sentence that cannot be read is left out instead
                // of aborting the paragraph.
                var cnt = sentences.Count;
                var list = new List<Range>(cnt);
                for (int si = 1; si <= cnt; si++)
                {
                    try
                    {
                        list.Add(sentences[si]);
                    }
                    catch { }
                }

                // Same overlap rule as the PowerPoint selection filter, applied to the sentences
                // of this paragraph.
                if (mode == Modes.Selection)
                {
                    list = list.Where(x =>
                    {
                        if (x.End <= selection.Start || x.End > selection.End)
                            if ((x.Start < selection.Start || x.Start >= selection.End))
                                if (!(x.Start <= selection.Start && x.End >= selection.End)) return false;

                        return true;
                    }).ToList();
                }

                // In Document mode a paragraph with one sentence is added as the whole paragraph
                // range, which keeps its trailing paragraph mark in the range.
                if (list.Count == 1 && mode != Modes.Selection) // Select one paragraph
                {
                    if (IsText(paragraphRange.Text))
                    {
                        if (IsInSkipRange(paragraphRange)) continue;
                        // A paragraph ending past EOF ends the entire paragraph loop, not just
                        // this paragraph.
                        if (paragraphRange.End > EOF) break;
                        var xr = new XRange(paragraphRange);
                        RangesList.Add(xr);
                    }
                } else 
                { // sentences
                    Range lastAddedSentence = null;
                    for (int i = 0; i < list.Count; i++)
                    {
                        var sentence = list[i];
                        // Skips a sentence that lies inside the last sentence added, so
                        // overlapping sentence ranges are not listed twice.
                        if (lastAddedSentence != null && lastAddedSentence.InRange(sentence)) continue;
                        if (!IsText(sentence.Text)) continue;
                        if (IsInSkipRange(sentence)) continue;
                        // The first sentence past EOF sets skip, which also stops the outer
                        // paragraph loop.
                        if (sentence.End > EOF)
                        {
                            skip = true;
                            break;
                        }

                        var xr = new XRange(sentence);
                        RangesList.Add(xr);
                        lastAddedSentence = sentence;
                    }
                }
            }
        }
        
        /// <summary>
        /// Runs the analysis in the requested mode and returns its summary as JSON to the page's
        /// success callback; any error goes to the named error callback.
        /// </summary>
        private async void ApiGetDocumentInfo(JObject data, string onSuccess, string onError)
        {
            try
            {


                var args = data == null
                        ? new ApiGetDocumentInfoArgs()
                        : data.ToObject<ApiGetDocumentInfoArgs>();

                InitDocumentAnalysis(args.Mode);
                var jsonRes = JsonConvert.SerializeObject(new DocumentInfo
                {
                    Protected = IsProtected,
                    Total = RangesList.Count,
                    FirstId = RangesList.FirstOrDefault()?.Id,
                    LastId = RangesList.LastOrDefault()?.Id,
                    Mode = args.Mode
                });

                await _webViewHost.InvokeScriptAsync(onSuccess, new []{jsonRes});
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        private bool IsProtected
        {
            // Documents marked final and those under any protection are both treated as read-only;
            // a presentation is read-only when marked final.
            get => IsPowerPoint ? Presentation.Final : Document.Final || Document.ProtectionType != WdProtectionType.wdNoProtection;
        }

        /// <summary>
        /// Null when Office reports no active window or when there is no Word document.
        /// </summary>
        private WordApi.Window GetActiveWindow()
        {
            if (officeWindow.IsActiveWindowAvailable == false || Document == null) return null;

            return Document.ActiveWindow;
        }

        /// <summary>
        /// End offset for analysis. It is null for PowerPoint and the content end for Word. Outlook
        /// stops at the reply division line, so quoted earlier messages are left out; any other
        /// host throws.
        /// </summary>
        private int? GetEOF()
        {
            if (officeAppInfo.IsPowerPoint) return null;
            if (officeAppInfo.IsWord) return Document.Content.End;
            if (officeAppInfo.IsOutlook)
            {
                int? lineEnd;
                using (Paragraphs p = Document.Paragraphs)
                {
                    lineEnd = DocumentHelper.FindReplyEmailDivisionLine(p, officeWindow.DocumentEndSearchType);
                }
                // No division line means the whole message body is analysed.
                if (lineEnd == null) return Document.Content.End;


                // When the text above the line is only whitespace and punctuation, nothing has
                // been written yet above the quote, so the whole content is used instead.
                if (Document.Range(0, lineEnd.Value).Text?.Trim(trimCharsAndPunctuation).Length == 0
                    )
                    return Document.Content.End;
                return lineEnd.Value;
            }
            throw new Exception("not supported");
        }

        /// <summary>
        /// Returns the current selection wrapped as XRange, or null. In PowerPoint a selection
        /// without a text range yields null through the caught property exception.
        /// </summary>
        private XRange GetSelection()
        {
            if (IsPowerPoint && Presentation != null)
            {
                PowerPointApi.Selection sel = Presentation.Application.ActiveWindow.Selection;
                if (sel.Type != PpSelectionType.ppSelectionNone)
                {
                    try
                    {
                        return new XRange(sel.TextRange);
                    }
                    catch (NetOffice.Exceptions.PropertyGetCOMException)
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
                        // Outlook post-close issue
                        try
                        {
                            // Falls back to the first document window, using 1-based indexing,
                            // when no active window is reported; a COM failure yields null.
                            if (Document.Windows.Count > 0)
                                return new XRange(
                                Document.Windows[1].Selection.Range
                                );
                        }
                        catch (NetOffice.Exceptions.PropertyGetCOMException)
                        { }

                    }

                }
            }

            return null;
        }

        

        /// <summary>
        /// Only Word ranges are scrolled; for PowerPoint nothing happens.
        /// </summary>
        private void ScrollIntoView(XRange range)
        {
            if (range.IsWord)
            {
                var window = GetActiveWindow();
                window?.ScrollIntoView(range.Range);
            }
        }

        /// <summary>
        /// Broadcasts the skip message and mutes selection events around Select, so the add-in's
        /// own selection is not reported back to the page; events resume 500 ms after the last
        /// switch.
        /// </summary>
        private void SetSelection(XRange range)
        {
            InvokeSkipSelection();

            onSelectionChangedEventEnabled.OnNext(false);
            range.GetRangeTextOnly.Select();
            onSelectionChangedEventEnabled.OnNext(true);
        }
        #region Api


        /// <summary>
        /// Removes a non-empty selection with events muted and reports whether there was one;
        /// OfficeDeselect uses that result to decide whether to post a focus message.
        /// </summary>
        private bool ClearSelection()
        {
            onSelectionChangedEventEnabled.OnNext(false);
            var sel = GetSelection();
            if (sel != null && sel.Length > 0)
            {
                if (sel.IsWord)
                {
                    // Selection.Range is a range of its own: the collapsed one is selected.
                    var range = sel.Range;
                    range.Move();
                    range.Select();
                }
                else
                {
                    // In PowerPoint, selecting the slide replaces a text selection.
                    sel.Slide?.Select();
                }
                onSelectionChangedEventEnabled.OnNext(true);
                return true;
            }

            onSelectionChangedEventEnabled.OnNext(true);
            return false;
        }

        /// <summary>
        /// Returns a range of text to work on. In PowerPoint it exists only with fromCursor, and by
        /// default it selects the selection's whole shape and returns that. In Word or Outlook it
        /// runs from the cursor, or from 0, up to EOF capped by limit.
        /// </summary>
        private XRange GetDocumentText(bool fromCursor = false, int limit = int.MaxValue, bool expandLeftWholeWord = true)
        {
            if (IsPowerPoint)
            {
                if (fromCursor)
                {
                    var sel = GetSelection();
                    if (sel != null && expandLeftWholeWord)
                    {
                        var selectedShape = sel.Shape;
                        if (selectedShape != null)
                        {
                            InvokeSkipSelection();
                            selectedShape.Select();
                            return GetSelection();
                        }
                    }
                    return sel;
                }
                return null;
            }

            int? EOF = GetEOF();

            // limit only shortens the range: a limit of 500 with EOF 1200 ends the range at 500.
            if (limit < EOF) EOF = limit;
            int start = 0;

            if (fromCursor)
            {
                var sel = this.GetSelection();
                if (sel!=null && expandLeftWholeWord)
                {
                    // Widens the selection range to whole words before its start is read, so a
                    // cursor in the middle of a word starts at that word.
                    sel.Range.Expand(WdUnits.wdWord);
                }
                start = sel?.Start ?? 0;

            }
            var range = Document.Range(start, EOF);
            // If everything after the cursor is blank, the range falls back to the start of the
            // document.
            if (fromCursor && start > 0)
            {
                // check range text
                if (range.Text.Trim(trimCharsAndPunctuation).Length == 0)
                {
                    range.Start = 0;
                }
            }

            return new XRange(range);
        }
        private async void ApiSetSentenceCache(JObject data, string onSuccess, string onError)
        {
            var d = data.ToObject<ApiSetCacheArgs>();

            try
            {
                // Stores the page's data under the sentence text, replacing any earlier value for
                // that text.
                _cache.AddOrUpdate(d.Text, d.Data, (s1, s2) => d.Data);
                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, new object[] { });

            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Returns the requested range, or the one at the cursor when no id is given, as JSON with
        /// its text, neighbour ids and cached data. Errors are reported by code:
        /// WINDOW_DEACTIVATED, TEXT_PROTECTED, NOT_FOUND or INVALID_RANGE.
        /// </summary>
        private async void ApiGetSentence(JObject data, string onSuccess, string onError)
        {
            var d = data.ToObject<ApiGetSentenceArgs>();
            bool _isProtected = false;
            try
            {
                // Reading the protection state can throw; that case is reported as
                // WINDOW_DEACTIVATED.
                _isProtected = IsProtected;
            }
            catch
            {
                if (!string.IsNullOrEmpty(onError))
                    await _webViewHost.InvokeScriptAsync(onError, new []{ "WINDOW_DEACTIVATED" });
                return;
            }

            if (_isProtected)
            {
                if (!string.IsNullOrEmpty(onError))
                    await _webViewHost.InvokeScriptAsync(onError, new []{ "TEXT_PROTECTED" });
                return;
            }

            try
            {
                // Without an earlier analysis, the whole document is analysed on demand.
                if (RangesList == null)
                {
                    InitDocumentAnalysis(Modes.Document);
                }

                string Id = d?.id;
                if (Id == null)
                {
                    var sel = GetSelection();

                    if (sel != null)
                    {
                        // Prefers the first range the selection falls in.
                        Id = RangesList.FirstOrDefault((x) => x.InSelection(sel))?.Id;

                        if (Id == null)
                        {
                            int position = sel.Start;
                            // Otherwise it picks the range whose start or end is nearest to the
                            // selection start, limited in PowerPoint to the selected shape. With
                            // position 50 and ranges A 0–40 and B 60–90 the deltas are 10, 50, 40
                            // and 10; the stable sort keeps A, the earlier range, on the tie.
                            var l = (IsPowerPoint ? RangesList.Where((x) => x.Shape == sel.Shape) : RangesList).SelectMany((x) => new[] {
                                            new { id = x.Id, delta = Math.Abs(position - x.End) },
                                            new { id = x.Id, delta = Math.Abs(position - x.Start) },
                                        }).OrderBy((x) => x.delta).Select((x) => x.id);
                            Id = l.FirstOrDefault();
                        }
                    }
                }


                // Get Range by ID;
                var res = (Id == null) ? RangesList.FirstOrDefault() : RangesList.FirstOrDefault((x) => x.Id == Id);

                // An unknown id, or an empty list, reports NOT_FOUND.
                if (res == null)
                {
                    await _webViewHost.InvokeScriptAsync(onError, new []{ "NOT_FOUND" });
                    return;
                }

                // Neighbour ids let the page step forward and back through RangesList without
                // another lookup.
                var index = RangesList.IndexOf(res);

                var next = (index + 1 < RangesList.Count()) ? RangesList[index + 1] : null;
                var prev = (index > 0) ? RangesList[index - 1] : null;

                string sentenceInCache;
                // The cache is looked up by text, so a sentence repeated elsewhere gets the same
                // cached data.
                _cache.TryGetValue(res.Text, out sentenceInCache);

                var resultObj = new
                {
                    id = res.Id,
                    text = res.Text,
                    nextId = next?.Id,
                    prevId = prev?.Id,
                    cache = sentenceInCache,
                };

                // Somt ranges maybe empty (i.e. a picture in document)
                if (resultObj.text != null)
                {
                    var jsonRes = JsonConvert.SerializeObject(resultObj);
                    await _webViewHost.InvokeScriptAsync(onSuccess, new []{ jsonRes });
                }
                else
                {
                    if (!string.IsNullOrEmpty(onError))
                        await _webViewHost.InvokeScriptAsync(onError, new[] { "INVALID_RANGE" });
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        private async void ApiGetApplicationInfo(string onSuccess, string onError)
        {
            try
            {
                // Outlook is tested first, so it wins if more than one host flag is set; an
                // unknown host yields an empty name.
                var appName = officeAppInfo.IsOutlook ? "Outlook" : 
                                (officeAppInfo.IsWord ? "Word" :
                                    (officeAppInfo.IsPowerPoint ? "PowerPoint" : "")
                                );
                var jsonRes = JsonConvert.SerializeObject(new
                {
                    name = appName
                });
                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, new []{ jsonRes });
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        private async void ApiSendMail(JObject data, string onSuccess, string onError)
        {
            try
            {
                var args = data.ToObject<ApiSendmailArgs>();

                await Task.Factory.StartNew(() =>
                {
                    // Subject and body are percent-escaped into the mailto URL and the address is
                    // inserted as given; the shell handler for mailto is started on a pool thread.
                    Process.Start(string.Format(@"mailto:{0}?subject={1}&body={2}", args.address, Uri.EscapeDataString(args.subject ?? ""), Uri.EscapeDataString(args.message ?? "")));
                });

                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, new object[] { });
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Assembly version of this add-in, also sent to the login pages.
        /// </summary>
        private string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        private async void ApiGetVersion(string onSuccess, string onError)
        {
            try
            {
                var ver = GetVersion();

                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, new []{ ver ?? "" });
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Reports "dark" or "light" from the Windows theme setting in the registry.
        /// </summary>
        private async void ApiGetTheme(string onSuccess, string onError)
        {
            try
            {
                bool isDarkMode = RegistryHelper.isDarkTheme();

                if (!string.IsNullOrEmpty(onSuccess))
                    await _webViewHost.InvokeScriptAsync(onSuccess, new []{ isDarkMode?"dark":"light" });
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }
        /// <summary>
        /// Reads UILanguage fresh from local storage, blocking on the result, and applies it, using
        /// "en" when it is blank; any error leaves the language unchanged.
        /// </summary>
        public void SetUILang()
        {
            string _res = "";
            try
            {
                _res = LocalStorage.GetFreshAsync<string>("UILanguage").Result;
                if (string.IsNullOrWhiteSpace(_res))
                {
                    _res = "en";
                }

                SetUILang(_res);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Sets the culture of the calling thread only. An unknown culture name throws before
        /// uiLanguage is assigned, so the previous language stays.
        /// </summary>
        public void SetUILang(string lang)
        {
            try
            {
                CultureInfo culture = new CultureInfo(lang);
                uiLanguage = lang;
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Builds the login URL for the requested type and opens it in the browser. The template
        /// receives UI language, event location, add-in version and the escaped state.
        /// </summary>
        private async Task ApiLogin(JObject data, string onError)
        {
            try
            {
                var args = data?.ToObject<ApiLoginArgs>();
                var loginType = args.loginType;
                string url = "";
                string version = GetVersion();
                // State is "initiator=<id>&loc=<n>" in base64url form, so the token broadcast that
                // follows can be matched back to this instance.
                string state = string.Format("{0}={1}&{2}={3}", "initiator", _authInitiator, "loc", args.eventLocation).ToBase64UrlString();
                string escapedState = Uri.EscapeDataString("&state=" + state);
                // An unlisted login type leaves url empty; OpenWebUrl then refuses it and logs an
                // error.
                switch (loginType)
                {
                    case LoginTypeEnum.Login:
                        url = string.Format(Consts.AuthLoginUrlTemplate, uiLanguage, args.eventLocation, version, escapedState);
                        break;
                    case LoginTypeEnum.Register:
                        url = string.Format(Consts.AuthRegisterUrlTemplate, uiLanguage, args.eventLocation, version, escapedState);
                        break;
                    case LoginTypeEnum.Facebook:
                        url = string.Format(Consts.AuthFaceBookUrlTemplate, uiLanguage, args.eventLocation, version, escapedState);
                        break;
                    case LoginTypeEnum.Google:
                        url = string.Format(Consts.AuthGoogleUrlTemplate, uiLanguage, args.eventLocation, version, escapedState);
                        break;
                    case LoginTypeEnum.Apple:
                        url = string.Format(Consts.AuthAppleUrlTemplate, uiLanguage, args.eventLocation, version, escapedState);
                        break;
                }
                await OpenWebUrl(url);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }
        private async Task ApiOpenUrl(string url, string onError)
        {
            try
            {
                await OpenWebUrl(url);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }
        private async Task ApiAlert(string text)
        {
            MessageBox.Show(text ?? "");

        }

        /// <summary>
        /// Turns a ribbon command into a start mode for the page and publishes it once the page is
        /// ready; commands not listed keep the Init mode.
        /// </summary>
        public void Command(Addin.AddInRibbonCommands command)
        {
            int argument = (int)NativeStartMode.Init;
            switch (command)
            {
                case Addin.AddInRibbonCommands.Correct:
                    argument = (int)NativeStartMode.StartSpellchecking;
                    break;
                case Addin.AddInRibbonCommands.Rephrase:
                    argument = (int)NativeStartMode.Rephrase;
                    break;
                case Addin.AddInRibbonCommands.Listen:
                    // Listen reads the selection when clicked: any selected text speaks the
                    // selection, otherwise the whole document.
                    bool hasSelection = (GetSelection()?.Length > 0);
                    argument = (int)(hasSelection ? NativeStartMode.SpeakSelection : NativeStartMode.SpeakDocument);
                    break;
            }

            // A missing AppId gets a fresh GUID for this request only; it is not written back to
            // storage.
            string appId = LocalStorage.GetAsync<string>("AppId").Result;
            if (string.IsNullOrWhiteSpace(appId))
            {
                appId = Guid.NewGuid().ToString();
            }
            // Runs on a pool thread so the ribbon click is not blocked while the page may still be
            // loading.
            Task.Factory.StartNew(async () =>
            {

                contentReadyEvent?.WaitOne(contentReadyWaitMs);
                try
                {
                    // InvokeAsync of an async lambda returns an operation wrapping a task; the
                    // double await waits for the publish itself, so its errors reach the catch and
                    // are logged.
                    await await this.Dispatcher.InvokeAsync(async () => await _webViewHost.PublishNativeEventAsync(
                            "office.startRequested",
                            new { mode = argument, addinId = appId }));
                }
                catch (Exception exc)
                {
                    Logger.Error(exc);
                }


            });
        }

        /// <summary>
        /// Failures from page notifications are only logged and are never rethrown.
        /// </summary>
        private async Task OnVelderixException(Exception ex)
        {
            Logger.Error(ex);
        }

        /// <summary>
        /// Publishes a payload-free selection event; the page reads the selection itself.
        /// </summary>
        private async Task VelderixSelectionChanged()
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync(
                    "office.selectionChanged",
                    new EmptyPayload());
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }
        private async Task VelderixStartCheck()
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixStartCheck");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        private async Task VelderixStopCheck()
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixStopCheck");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }
        private async Task VelderixVisibilityChanged(bool visible)
        {
            // Visibility changes that arrive before the browser host has finished initializing are
            // dropped.
            if (_webViewHost?.IsInitialized != true) return;

            try
            {
                await _webViewHost.PublishNativeEventAsync(
                    "office.visibilityChanged",
                    new { isVisible = visible });
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        private async Task VelderixActivate(bool byHotKey)
        {
            try
            {
                // Script arguments are passed as strings, so the flag is sent as "true" or
                // "false".
                await _webViewHost.InvokeScriptAsync("velderixActivate", new []{ byHotKey ? "true" : "false" });
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        private async Task VelderixNotifyLogout()
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync(
                    "office.logoutRequested",
                    new EmptyPayload());
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Publishes the UI language the page should use; it is called after every navigation and
        /// on settings broadcasts.
        /// </summary>
        private async Task VelderixNotifySettingsUpdated(string uiLang="")
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync(
                    "office.settingsChanged",
                    new { uiLanguage = uiLang });
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Publishes the refresh token to the page as authCompleted.
        /// </summary>
        private async Task VelderixAuth(string token, bool isSignUp)
        {
            try
            {
                await _webViewHost.PublishNativeEventAsync(
                    "office.authCompleted",
                    new { refreshToken = token });
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        private async Task VelderixConsoleLog(string message)
        {
            try
            {
                // Writes the message to the page console through eval.
                await _webViewHost.InvokeScriptAsync("eval", new []{ @"console.log(""" + message + @""")" });
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }
        private async Task VelderixSettings()
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixSettings");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        private async Task VelderixParameters()
        {
            try
            {
                await _webViewHost.InvokeScriptAsync("velderixParameters");
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }
        private async Task VelderixSpellCheck(string word, bool canInsert)
        {
            try
            {
                // canInsert is lowercased so the page receives "true" or "false".
                await _webViewHost.InvokeScriptAsync("velderixSpellCheck", new string[] { word, canInsert.ToString().ToLower() });
            }
            catch (Exception ex)
            {
                await OnVelderixException(ex);
            }
        }

        /// <summary>
        /// Opens absolute http(s) addresses only, in the shell's default handler, then tries to
        /// bring the new window forward; every failure is logged and never thrown to the caller.
        /// </summary>
        private async Task OpenWebUrl(string url)
        {
            await Task.Factory.StartNew(() =>
            {
                // Anything that is not an absolute http or https URI, including an empty string,
                // is refused.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    Logger.Error("Cannot open Url: unsupported address");
                    return;
                }

                var process = new Process();
                try
                {
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.FileName = uri.AbsoluteUri;
                    process.Start();

                    const int termWaitTimeoutMS = 100;
                    const int waitSteps = 20; 

                    // Polls the started process for a main window every 100 ms, 20 times, for up
                    // to 2 s, and foregrounds the first window found.
                    for (int i = 0; i < waitSteps; i++)
                    {
                        IntPtr hWnd = process.MainWindowHandle;
                        if (hWnd.ToInt32() > 0)
                        {
                            WinApiStatics.SetForegroundWindow(hWnd);
                            break;
                        }

                        Thread.Sleep(termWaitTimeoutMS);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Cannot open Url: " + ex.Message);
                }
                finally
                {
                    process.Dispose();
                }
            });

        }
        /// <summary>
        /// Hands the path to the shell on a pool thread, so the file opens in its associated
        /// application.
        /// </summary>
        private async Task OpenFile(string path)
        {
            await Task.Factory.StartNew(() =>
            {
                Process.Start(path);
            });
        }
        /// <summary>
        /// Pushes the stored token to the page. A missing token (null) does nothing, and an empty
        /// one, which is what a logout writes, tells the page to log out; errors are swallowed.
        /// </summary>
        private async Task RefreshToken()
        {
            try
            {
                var token = LocalStorage
                    .GetFreshAsync<string>("Token").Result;

                if (token == null) return;
                if (token == "")
                {
                    await VelderixNotifyLogout();
                    return;
                };

                await VelderixAuth(token, false);
            }
            catch (Exception)
            {

            }

        }
        #endregion
        #region Office Additions API

        /// <summary>
        /// Registers one handler per bridge operation. Each receives the page payload and a
        /// cancellation token, returns a result object or null, and reports failures by throwing
        /// NativeBridgeException with a code and reason.
        /// </summary>
        private void ConfigureNativeBridge(NativeBridgeEndpoint bridge)
        {
            var operations = new NativeBridgeOperations
            {
                HostGetCapabilities = (_, __) => Task.FromResult<object>(new HostCapabilities
                {
                    osVersionMajor = Environment.OSVersion.Version.Major,
                    supportedCommands = bridge.SupportedCommands,
                    isContextApp = false
                }),
                AppGetVersion = (_, __) => Task.FromResult<object>(new
                {
                    version = Assembly.GetExecutingAssembly().GetName().Version.ToString()
                }),
                BrowserOpenUrl = async (payload, __) =>
                {
                    await OpenWebUrl(payload.url);
                    return null;
                },
                AuthRegisterRequested = async (payload, __) =>
                {
                    await NativeRegister(payload);
                    return null;
                },
                AuthLogoutRequested = async (_, __) =>
                {
                    // Clears the stored token before broadcasting, so other instances reading
                    // storage see the user as logged out; this instance ignores its own broadcast.
                    await LocalStorage.SetAsync("Token", "");
                    WMSender.SendMessage(WMSenderId, GLOBAL_NOTIFY_MESSAGE_TYPES.Logout);
                    return null;
                },
                OfficeApplicationInfoGet = (_, __) => Task.FromResult<object>(
                    new { Name = officeAppInfo.IsOutlook ? "Outlook" : officeAppInfo.IsWord ? "Word" : officeAppInfo.IsPowerPoint ? "PowerPoint" : "" }),
                OfficeAddinModeSet = (payload, __) =>
                {
                    // int.Parse throws on a non-numeric mode. The state is stored before the
                    // broadcast so that receivers can read it, and the sender id is recorded on
                    // officeWindow.
                    _authServerInstance.SetData(new RibbonStateData(int.Parse(payload.value)));
                    officeWindow.WMSenderId = WMSenderId;
                    WMSender.SendMessage(WMSenderId, GLOBAL_NOTIFY_MESSAGE_TYPES.RibbonStateChanged);
                    return Task.FromResult<object>(null);
                },
                OfficeDocumentInfoGet = (payload, __) =>
                {
                    // Any mode string other than "Selection" analyses the whole document. The
                    // reply adds RevisionsOn, which is true only for a Word document with change
                    // tracking on, and uses "" instead of null ids.
                    InitDocumentAnalysis(payload.mode == "Selection" ? Modes.Selection : Modes.Document);
                    return Task.FromResult<object>(new
                    {
                        Protected = IsProtected,
                        RevisionsOn = !IsPowerPoint && Document != null && Document.TrackRevisions,
                        Total = RangesList.Count,
                        FirstId = RangesList.FirstOrDefault()?.Id ?? "",
                        LastId = RangesList.LastOrDefault()?.Id ?? "",
                        Mode = payload.mode
                    });
                },
                OfficeSentenceGet = (payload, __) => Task.FromResult(NativeGetSentence(payload.id)),
                OfficeSentenceCacheSet = (payload, __) =>
                {
                    _cache.AddOrUpdate(payload.Text, payload.Data, (s1, s2) => payload.Data);
                    return Task.FromResult<object>(null);
                },
                OfficeRangeHighlight = (payload, __) =>
                {
                    // Highlighting needs the id in the current list and an unchanged range;
                    // otherwise TEXT_CHANGED tells the page to re-read.
                    var range = RangesList?.FirstOrDefault(x => x.Id == payload.id);
                    if (range == null || range.HasChanges)
                    {
                        throw new NativeBridgeException("OPERATION_FAILED", "TEXT_CHANGED");
                    }

                    SetSelection(range);
                    ScrollIntoView(range);
                    return Task.FromResult<object>(null);
                },
                OfficeRangeReplace = async (payload, ct) =>
                {
                    // On Office 2010 or later the whole batch is grouped into one custom undo
                    // record, so one undo reverts every replacement; with no Word application the
                    // null-conditional calls do nothing.
                    var application = Document?.Application;
                    var startedRecord = false;
                    if (officeAppInfo.IsOffice2010OrLater)
                    {
                        application?.UndoRecord.StartCustomRecord("Velderix sentence replacement");
                        startedRecord = true;
                    }
                    try
                    {
                        // Items are applied in order with cancellation checked before each, and
                        // the loop stops at the first item that does not succeed; several items
                        // count as a multiple replacement.
                        foreach (var item in payload)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (!await NativeReplaceRangeItem(item, payload.Length > 1))
                            {
                                return false;
                            }
                        }
                    }
                    finally
                    {
                        // The undo record is closed even when an item throws or cancellation stops
                        // the loop.
                        if (startedRecord)
                        {
                            application?.UndoRecord.EndCustomRecord();
                        }
                    }

                    return true;
                },
                OfficeDeselect = (_, __) =>
                {
                    // Focus is sent back to the Word window only when something was actually
                    // deselected.
                    if (ClearSelection())
                        WMSetFocus();
                    return Task.FromResult<object>(null);
                },
                OfficeSettingsUpdated = async (_, ct) =>
                {
                    // Reads the language fresh from storage, defaulting to "en", and stops if
                    // cancelled before applying anything.
                    var uiLang = await LocalStorage.GetFreshAsync<string>("UILanguage") ?? "en";
                    ct.ThrowIfCancellationRequested();
                    SetUILang(uiLang);
                    // Shares the language before broadcasting, so other instances apply the same
                    // setting to their pages.
                    _authServerInstance.SetData(new SettingsData(uiLang));
                    WMSender.SendMessage(WMSenderId, GLOBAL_NOTIFY_MESSAGE_TYPES.SettingsChanged);
                    return null;
                },
                OfficeShowTutorial = async (_, __) =>
                {
                    // Opens the tutorial for the current UI language, falling back to the English
                    // file when that one does not exist.
                    var extensionTutorialFile = System.IO.Path.Combine(Consts.AppExeFolder, string.Format("Tutorial/tutorial-{0}.docx", uiLanguage));
                    if (!System.IO.File.Exists(extensionTutorialFile))
                    {
                        extensionTutorialFile = System.IO.Path.Combine(Consts.AppExeFolder, string.Format("Tutorial/tutorial-{0}.docx", "en"));
                    }

                    await OpenFile(extensionTutorialFile);
                    return null;
                }
            };

            NativeBridgeRoutes.Configure(bridge, operations);
        }

        /// <summary>
        /// Bridge form of sentence lookup: it uses the same selection and nearest-range rules as
        /// ApiGetSentence but throws bridge errors. It returns a JSON null when nothing matches,
        /// and adds the cache key only when data is cached.
        /// </summary>
        private object NativeGetSentence(string id)
        {
            if (IsProtected)
            {
                throw new NativeBridgeException("PERMISSION_DENIED", "TEXT_PROTECTED");
            }

            if (RangesList == null)
            {
                InitDocumentAnalysis(Modes.Document);
            }

            if (id == null)
            {
                var selection = GetSelection();
                if (selection != null)
                {
                    id = RangesList.FirstOrDefault(x => x.InSelection(selection))?.Id;
                    if (id == null)
                    {
                        var position = selection.Start;
                        var candidateRanges = IsPowerPoint
                            ? RangesList.Where(x => x.Shape == selection.Shape)
                            : RangesList;
                        var nearestIds = candidateRanges
                            .SelectMany(x => new[]
                            {
                                new { id = x.Id, delta = Math.Abs(position - x.End) },
                                new { id = x.Id, delta = Math.Abs(position - x.Start) },
                            })
                            .OrderBy(x => x.delta)
                            .Select(x => x.id);
                        id = nearestIds.FirstOrDefault();
                    }
                }
            }

            // A null id after the selection lookup means the first range in the list.
            var res = id == null ? RangesList.FirstOrDefault() : RangesList.FirstOrDefault(x => x.Id == id);
            if (res == null)
            {
                // A JSON null rather than an exception lets the page treat an empty document as no
                // sentence.
                return JValue.CreateNull();
            }

            if (res.Text == null)
            {
                throw new NativeBridgeException("OPERATION_FAILED", "INVALID_RANGE");
            }

            var index = RangesList.IndexOf(res);
            JObject result = new JObject
            {
                ["text"] = res.Text,
                ["id"] = res.Id,
                ["nextId"] = index + 1 < RangesList.Count ? RangesList[index + 1].Id : null,
                ["prevId"] = index > 0 ? RangesList[index - 1].Id : null
            };

            // The cache key is left out entirely, instead of being null, when nothing is cached
            // for this text.
            if (_cache.TryGetValue(res.Text, out var sentenceInCache) && sentenceInCache != null)
            {
                result["cache"] = sentenceInCache;
            }

            return result;
        }

        /// <summary>
        /// Same URL building as ApiLogin, but an unknown login type throws UNSUPPORTED instead of
        /// opening nothing.
        /// </summary>
        private async Task NativeRegister(AuthPayload p)
        {
            string url;
            switch ((NativeLoginType)p.loginType)
            {
                case NativeLoginType.Login:
                    url = Consts.AuthLoginUrlTemplate;
                    break;
                case NativeLoginType.Facebook:
                    url = Consts.AuthFaceBookUrlTemplate;
                    break;
                case NativeLoginType.Google:
                    url = Consts.AuthGoogleUrlTemplate;
                    break;
                case NativeLoginType.Register:
                    url = Consts.AuthRegisterUrlTemplate;
                    break;
                case NativeLoginType.Apple:
                    url = Consts.AuthAppleUrlTemplate;
                    break;
                default:
                    throw new NativeBridgeException("UNSUPPORTED", "Login type has no native operation");
            }

            // The state carries this instance's initiator id and the event location,
            // base64url-encoded and then escaped, as in ApiLogin.
            var state = Uri.EscapeDataString($"&state={($"initiator={_authInitiator}&loc={p.eventLocation}").ToBase64UrlString()}");
            await OpenWebUrl(string.Format(url, uiLanguage, p.eventLocation, Assembly.GetExecutingAssembly().GetName().Version.ToString(), state));
        }

        /// <summary>
        /// Replaces the text of one listed range with the page's text, either by diffing characters
        /// so untouched text keeps its formatting, or by writing it whole. It returns true or
        /// throws a bridge error, and selection events stay muted until it finishes.
        /// </summary>
        private async Task<bool> NativeReplaceRangeItem(ReplacementPayload o, bool isMultipleReplacement)
        {
            if (IsProtected)
            {
                throw new NativeBridgeException("PERMISSION_DENIED", "TEXT_PROTECTED");
            }

            // Applies one edit at document offsets. A null p2 means insertion after the character
            // before p1; otherwise [p1, p2) is replaced. An edit inside a hyperlink rewrites its
            // display text instead, so the link survives.
            void InsertTextInsteadHyperlink(Range r, int p1, int? p2, string newText, int hiddenOffset)
            {
                // For an insertion the range covers the one character before p1, or 0–0 at the
                // document start, and InsertAfter adds the text right at p1.
                if (!p2.HasValue)
                    r.SetRange(p1 == 0 ? 0 : (p1 - 1), p1);
                else
                    r.SetRange(p1, p2.Value);


                using (Hyperlinks hs = r.Hyperlinks)
                    if (hs.Count > 0)
                        using (Hyperlink h = hs[1])
                        {
                            using (Range hsr = h.Range)
                            {
                                // A hyperlink that only partly overlaps the edit does not get this
                                // treatment; plain text replacement is used instead.
                                if (!r.InRange(hsr))
                                {
                                    if (!p2.HasValue)
                                        r.InsertAfter(newText);
                                    else
                                        r.Text = newText;
                                    return;
                                }
                                // The offset into the display text is the edit start minus the
                                // link start minus hiddenOffset. For a link starting at 100 with
                                // p1 104, p2 107 and hiddenOffset 0, three characters at index 4
                                // are replaced by newText.
                                var l = p2.GetValueOrDefault() - p1;
                                var displayTextOffset = p1 - h.Range.Start - hiddenOffset;
                                StringBuilder sb = new StringBuilder(h.TextToDisplay);
                                if (l > 0)
                                    sb.Remove(displayTextOffset, l);

                                sb.Insert(displayTextOffset, newText);
                                h.TextToDisplay = sb.ToString();
                            }
                        }
                    else
                    {
                        if (!p2.HasValue)
                            r.InsertAfter(newText);
                        else
                            r.Text = newText;
                    }
            }

            // Searches r for the words of text in order, case-sensitively. The first word found
            // moves r onto itself and returns true, so a link or comment lands on the first of its
            // old words that survives.
            bool IsFirstDiffWordInSearchText(Range r, string text)
            {
                var words = text.Split(' ');
                foreach (var word in words)
                {
                    var find1 = r.Find;
                    find1.ClearFormatting();
                    find1.MatchCase = true;

                    find1.Text = word;
                    if (find1.Execute())
                        return true;

                }
                return false;
            }

            try
            {
                // A changed range is reported as TEXT_CHANGED before the missing or deleted check,
                // so the page knows to re-read rather than give up.
                var gingerRange = RangesList.FirstOrDefault(x => x.Id == o.id);
                if (gingerRange != null && gingerRange.HasChanges)
                {
                    throw new NativeBridgeException("OPERATION_FAILED", "TEXT_CHANGED");
                }

                if (gingerRange == null || gingerRange.Deleted)
                {
                    throw new NativeBridgeException("OPERATION_FAILED", "NOT_FOUND");
                }

                var etext = gingerRange?.Text;
                var newText = o.text;
                // Mutes selection events for the whole edit; the finally block turns them back on.
                onSelectionChangedEventEnabled.OnNext(false);

                if (IsPowerPoint)
                {
                    // PowerPoint text is rewritten in one assignment with formatting rebuilt by
                    // the range, minus a single trailing carriage return.
                    var corrected = gingerRange.RestoreTextFormatting(newText);
                    if(corrected.EndsWith("\r"))corrected = corrected.Substring(0, corrected.Length - 1);
                    gingerRange.TextRange.Text = corrected;
                }
                else if (o.replaceAll)
                {
                    // Whole replacement: narrows a copy to the exact old text and keeps its
                    // paragraph format, hyperlinks and comments, because assigning Text replaces
                    // them.
                    Range ra = gingerRange.Range.Duplicate;
                    var paragraphFormat = ra.ParagraphFormat.Duplicate;
                    FixRangeByTextFind(ra, etext);
                    // Each hyperlink keeps its scope text, trimmed of whitespace, as the anchor to
                    // look for in the new text.
                    List <(string, string, string)> hyperlinks = ra.Hyperlinks.Select(x => (
                        x.TextToDisplay,
                        x.Range.Text.Trim(trimChars),
                        x.Address
                        )).ToList();
                    // Only comments whose scope lies inside the range are kept and re-created.
                    List<(string, string)> comments = ra.Comments.Where(x => x.Scope.InRange(ra)).Select(x => (
                        x.Range.Text,
                        x.Scope.Text.Trim(trimChars)
                    )).ToList();

                    ra.Text = newText;
                    
                    // Paragraph format captured before the write is restored after it.
                    ra.ParagraphFormat = paragraphFormat;

                    foreach (var (hlTextToDisplay, hlScopeText, hlAddress) in hyperlinks)
                    {
                        Range l = ra.Duplicate;

                        // Each hyperlink goes back on its old scope text if found, else on its
                        // first surviving word, else over the whole new range.
                        if (FixRangeByTextFind(l, hlScopeText) || IsFirstDiffWordInSearchText(l, hlScopeText))
                        {
                            ra.Hyperlinks.Add(l, hlAddress);
                        }
                        else
                        {
                            ra.Hyperlinks.Add(ra, hlAddress);
                        }
                    }

                    // Comments are put back with the same fallback order as hyperlinks.
                    foreach (var (commentText, commentScopeText) in comments)
                    {
                        Range l = ra.Duplicate;

                        if (FixRangeByTextFind(l, commentScopeText) || IsFirstDiffWordInSearchText(l, commentScopeText))
                        {
                            ra.Comments.Add(l, commentText);
                        }
                        else
                        {
                            ra.Comments.Add(ra, commentText);
                        }
                    }
                }
                else
                {
                    // index =  Index of Def Text - start + index of offset in diff block
                    Range ra = gingerRange.Range.Duplicate;
                    FixRangeByTextFind(ra, etext);
                    var selStart = ra.Start;

                    // Character diff of old and new text, case- and whitespace-sensitive. Each
                    // block gives where its inserted characters start in the new text and how many
                    // characters are deleted from and inserted into the old.
                    DiffResult diffPlexResult = new Differ().CreateCharacterDiffs(etext, newText, false, false);

                    // diffOffset counts characters of the new text already placed, and
                    // rangeTextOffset holds that new-text prefix, which the document now matches
                    // up to the current block.
                    var diffOffset = 0;
                    var rangeTextOffset = "";

                    // Example: old "cat", new "cart" gives one block inserting "r" at new index 2.
                    // The prefix "ca" sets diffOffset to 2, so "r" is inserted after selStart+1.
                    foreach (var block in diffPlexResult.DiffBlocks)
                    {
                        var aSelection = ra.Duplicate;
                        var startOffset = 0;
                        //get range text offset
                        string aRange = "";
                        // Copies the unchanged characters that come before this block into the
                        // prefix.
                        for (; diffOffset < block.InsertStartB; diffOffset++)
                        {
                            aRange += diffPlexResult.PiecesNew[diffOffset];
                        }

                        rangeTextOffset += aRange;
                        // Finding the prefix in the document shows how far the real text runs past
                        // the expected offset.
                        if (FixRangeByTextFind(aSelection, rangeTextOffset))
                        {
                            // startOffset is how many document characters the found prefix ends
                            // beyond selStart+diffOffset, clamped at 0. Ending at 113 with
                            // selStart 100 and diffOffset 10 gives 3, so the edit starts at 113.
                            startOffset = aSelection.End - (selStart + diffOffset);
                            if (startOffset < 0) startOffset = 0;
                        }

                        string newTexts = "";
                        int i = 0;
                        // Takes the inserted characters that pair one-for-one with deleted ones.
                        for (; i < System.Math.Min(block.DeleteCountA, block.InsertCountB); i++)
                        {
                            newTexts += diffPlexResult.PiecesNew[i + block.InsertStartB];
                        }
                        var startIndex = selStart + diffOffset + startOffset;
                        // When more is deleted than inserted, all the inserted characters are
                        // already in newTexts and replace the whole deleted span.
                        if (block.DeleteCountA > 0 && block.DeleteCountA > block.InsertCountB)
                        {
                            InsertTextInsteadHyperlink(aSelection, startIndex, startIndex + block.DeleteCountA, newTexts, startOffset);
                        }
                        else if (block.DeleteCountA > 0)
                        {
                            // When more is inserted than deleted, the remaining inserted
                            // characters are appended before the span is replaced.
                            for (; i < block.InsertCountB; i++)
                            {
                                newTexts += diffPlexResult.PiecesNew[i + block.InsertStartB];
                            }

                            InsertTextInsteadHyperlink(aSelection, startIndex, startIndex + block.DeleteCountA, newTexts, startOffset);
                        }
                        else
                        {
                            // A block that deletes nothing is a pure insertion at startIndex.
                            for (; i < block.InsertCountB; i++)
                            {
                                newTexts += diffPlexResult.PiecesNew[i + block.InsertStartB];
                            }

                            InsertTextInsteadHyperlink(aSelection, startIndex, null, newTexts, startOffset);
                        }

                        // Advances past the inserted characters and extends the prefix with them,
                        // since the document now contains them.
                        diffOffset += i;
                        rangeTextOffset += newTexts;
                    }
                }

                // Inside a batch the skip broadcast is left out, so no 50 ms pause is added per
                // item.
                if (!isMultipleReplacement)
                {
                    InvokeSkipSelection();
                }
                // Called after the document edit has been made.
                gingerRange.ApplyChanges();
                if (o.highlight)
                {
                    if (!isMultipleReplacement)
                    {
                        InvokeSkipSelection();
                    }
                    gingerRange.GetRangeTextOnly.Select();
                }
            }
            catch (NativeBridgeException)
            {
                // Bridge errors keep their own code; any other failure becomes a generic
                // OPERATION_FAILED.
                throw;
            }
            catch (Exception)
            {
                throw new NativeBridgeException("OPERATION_FAILED", "Range replacement failed");
            }
            finally
            {
                // Events are turned back on even after a failure, and come back after the 500 ms
                // throttle.
                onSelectionChangedEventEnabled.OnNext(true);
            }
            return true;
        }
        #endregion
    }
}
