/*
 * Hosts a web page inside a WebView in Word and connects it to the open Document. The page sends
 * JSON messages through window.external.notify. WebView_ScriptNotify decodes each one and hands it
 * by name to an Api* handler, which works on the Document and replies by calling the JS function
 * whose name came in the message's success or error field. Going the other way, the Ginger*
 * methods call fixed global functions in the page. A Windows broadcast-message listener passes
 * auth, logout and settings events from other instances into the page. Sentence reading relies on
 * GetStartRange and GetText, which skip blanks and the table-of-contents ranges held in
 * skipRanges.
 */
using Microsoft.Toolkit.Wpf.UI.Controls;
using Microsoft.Toolkit.Win32.UI.Controls.Interop.WinRT;
using NetOffice.WordApi;
using NetOffice.WordApi.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using DiffPlex;
using GarnoRix.Common.Services;
using GarnoRix.Common.Utils;
using NetOffice;
using static GarnoRix.Common.Consts;
using GarnoRix.Common;
using Task = System.Threading.Tasks.Task;

namespace GarnoRix.OfficeAddin
{
    [ComVisible(false)]
    public partial class Container : UserControl, IDisposable
    {
        /// <summary>
        /// The logger is looked up through GetCurrentClassLogger on every access and is not cached
        /// in a field.
        /// </summary>
        ILogger Logger
        {
            get
            {
                return LogManager.GetCurrentClassLogger();
            }
        }

        /// <summary>
        /// Id that WMSender gives this instance. It is stamped on outgoing broadcasts, and
        /// ListenBroadCastMessages compares it to drop this instance's own messages.
        /// </summary>
        private long WMSenderId
        {
            get
            {
                return WMSender.GetSenderId(this);
            }
        }

        /// <summary>
        /// Either an http(s) URL or a relative path. The Loaded handler in InitializeBrowser picks
        /// between them.
        /// </summary>
        private string AppPath = AppConfig.RunAppPath;
        private CancellationTokenSource _cts = new CancellationTokenSource();

        private WindowsMessageListenerService _wmListener;

        /// <summary>
        /// Random GUID in "N" format (32 hex digits, no dashes) put into the auth URLs. When a
        /// broadcast auth result carries the same value, this instance raises its window.
        /// </summary>
        private string _authInitiator = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Shape of every message from the page. message selects the handler, success and error
        /// name global JS callbacks, and data is the handler's payload. Because data is dynamic,
        /// its type is bound at run time.
        /// </summary>
        private class JSMessage
        {
            public string message { get; set; }
            public string success { get; set; }
            public string error { get; set; }

            public dynamic data { get; set; }
        }

        /// <summary>
        /// Word character positions for Document.Range(start, end). text is what the page expects
        /// to find there, so a mismatch shows the document changed since the page read it.
        /// </summary>
        private class ApiSelectRangeArgs
        {
            public string text { get; set; }
            public int start { get; set; }
            public int end { get; set; }
        }

        /// <summary>
        /// text is the expected current content of [start, end) and corrText is its replacement.
        /// replaceAll chooses a whole-range replacement over a character diff, and highlight
        /// selects the range afterwards.
        /// </summary>
        private class ApiReplaceRangeArgs
        {
            public bool replaceAll { get; set; }
            public bool highlight { get; set; }
            public string text { get; set; }
            public int start { get; set; }
            public int end { get; set; }
            public string corrText { get; set; }
            public int? corrStart { get; set; }
            public int? corrEnd { get; set; }
        }

        private class ApiGetSentenceArgs
        {
            /// <summary>
            /// A null pos makes GetText start from the current selection.
            /// </summary>
            public int? pos { get; set; }
            /// <summary>
            /// When set, the bounds of the sentence found from this position are returned as prev.
            /// </summary>
            public int? prevStartPos { get; set; }
        }

        /// <summary>
        /// Serialized as the getDocumentInfo reply. Total is the sentence count and stays 0 for a
        /// protected document.
        /// </summary>
        private class DocumentInfo
        {
            public int Total;
            public bool Protected;
            public bool RevisionsOn { get; set; }
        }

        /// <summary>
        /// Start/End are the sentence bounds after trimming blank and control characters.
        /// StartR/EndR are the raw bounds of the expanded sentence range. NextPos is where the next
        /// non-blank text starts, or null.
        /// </summary>
        private class TextPos
        {
            public string Text { get; set; }
            public int Start { get; set; }
            public int End { get; set; }

            public int StartR { get; set; }
            public int EndR { get; set; }
            public int? NextPos { get; set; }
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
        /// Raised by Inject after the bridge functions are installed in the page, so once per
        /// DOMContentLoaded.
        /// </summary>
        public event EventHandler ContentReady;
        /// <summary>
        /// Builds only the XAML tree. Document stays null, and neither the browser nor the
        /// broadcast listener is set up.
        /// </summary>
        public Container()
        {
            InitializeComponent();
        }

        public Document Document { get; }

        /// <summary>
        /// Manual-reset, so once Inject sets it, every later wait in OnVisibilityChanged returns at
        /// once. Nothing here resets it.
        /// </summary>
        private ManualResetEvent contentReadyEvent = new ManualResetEvent(false);
        /// <summary>
        /// Document is assigned before the browser is wired so that handlers can use it.
        /// InitializeComponent must run before InitializeBrowser because webView comes from the
        /// XAML.
        /// </summary>
        public Container(HostApplicationEvents events, Document doc)
        {
            Document = doc;
            InitializeComponent();
            InitializeBrowser();
            InitializeEvents(events);
            ListenBroadCastMessages();
        }

        /// <summary>
        /// Cancels the shared token and disposes the wait handle, the message listener and the web
        /// view.
        /// </summary>
        public void Dispose()
        {
            _cts.Cancel();
            contentReadyEvent?.Dispose();
            _wmListener?.Dispose();
            webView?.Dispose();
        }

        /// <summary>
        /// Subscribes to a named, registered window message shared between instances and routes its
        /// message ids to page notifications.
        /// </summary>
        private void ListenBroadCastMessages()
        {
            var name = "GingerGlobalMessage";
            _wmListener = new WindowsMessageListenerService();
            _wmListener.RegisterMessage(name);
            _wmListener.Message += (s, e) => 
            {
                if (e.Name == name)
                {
                    // A sender id of 0 is accepted. Messages carrying this instance's own id are
                    // dropped, so a broadcast sent by ApiNotifyLogout or ApiNotifySettingsUpdated
                    // does not come back into the same page.
                    if (e.SenderId == 0 || e.SenderId != WMSenderId)
                    {
                        if (e.MessageId == (int)GLOBAL_NOTIFY_MESSAGE_TYPES.AUTH_EVENT)
                        {
                            // The client is disposed right after one read. A null from TryGet
                            // means no auth data, and the message is ignored.
                            using (AuthMmfClient authClient = new AuthMmfClient())
                            {
                                var authData = authClient.TryGet();
                                if (authData != null)
                                {
                                    // GingerAuth is started without being awaited. Its failures
                                    // end in OnGingerException.
                                    GingerAuth(authData.Value.Code, authData.Value.IsSignIn);
                                    // Every instance passes the auth code to its page, but only
                                    // the one whose _authInitiator started the sign-in is raised
                                    // to the foreground.
                                    if(authData.Value.AuthInitiator == _authInitiator)
                                    {
                                        ForceCurrentWindowIntoForeground();
                                    }
                                }
                            }
                        }
                        else if (e.MessageId == (int)GLOBAL_NOTIFY_MESSAGE_TYPES.LOGOUT)
                        {
                            GingerNotifyLogout();
                        }
                        else if (e.MessageId == (int)GLOBAL_NOTIFY_MESSAGE_TYPES.SETTINGS_UPDATED)
                        {
                            GingerNotifySettingsUpdated();
                        }
                    }
                }
            };
        }

        public void ForceCurrentWindowIntoForeground()
        {
            // Uses the process's main window handle, not a handle of this control.
            // SetForegroundWindow is tried only when the ShowWindow call returns true.
            var ptr = Process.GetCurrentProcess().MainWindowHandle;
            if (WinApiStatics.ShowWindow(ptr, 5))
            {
                WinApiStatics.SetForegroundWindow(ptr);
            }
        }
        private HostApplicationEvents _events = null;
        private void InitializeEvents(HostApplicationEvents events)
        {
            _events = events;
        }

        /// <summary>
        /// Runs on a worker task so the caller is not blocked. It waits up to 3000 ms for
        /// contentReadyEvent and then goes on even if the page is not ready; a failing script call
        /// is then absorbed by GingerVisibilityChanged.
        /// </summary>
        public void OnVisibilityChanged(bool b)
        {
            Task.Factory.StartNew(() =>
            {
                contentReadyEvent.WaitOne(3000);
                if (b)
                {
                    // The async lambda becomes an async void delegate, so Dispatcher.Invoke
                    // returns at its first await and the worker does not wait for the script call
                    // to finish.
                    Dispatcher.Invoke(async () =>
                    {
                        await GingerVisibilityChanged(true);
                    });
                }
                else
                {
                    Dispatcher.Invoke(async () =>
                    {
                        await GingerVisibilityChanged(false);
                    });
                }
            });
        }

        /// <summary>
        /// ScriptNotify must be allowed for window.external.notify messages to reach
        /// WebView_ScriptNotify. Inject runs on every DOMContentLoaded, so every page load gets the
        /// bridge again.
        /// </summary>
        private void InitializeBrowser()
        {
            webView.IsScriptNotifyAllowed = true;
            webView.IsJavaScriptEnabled = true;
            webView.IsIndexedDBEnabled = true;
            webView.ScriptNotify += WebView_ScriptNotify;

            webView.DOMContentLoaded += (s,e) =>
            {
                Inject();
            };
            webView.Loaded += (s, e) =>
            {
                try
                {
                    // The prefix test also matches https. Any other value is treated as a relative
                    // URI and served through StreamUriWinRTResolver.
                    if (AppConfig.RunAppPath.StartsWith("http"))
                    {
                        webView.Source = new Uri(AppConfig.RunAppPath);
                    }
                    else
                    {
                        Uri uri = new Uri(AppPath, UriKind.Relative);
                        webView.NavigateToLocalStreamUri(uri, new StreamUriWinRTResolver());
                    }
                }
                catch (Exception ex)
                {
                    // A navigation failure is only logged. The page stays empty and
                    // contentReadyEvent is never set.
                    Logger.Error(ex);
                }
            };
        }

        /// <summary>
        /// Inject global functions to js runtime
        /// </summary>
        private async void Inject()
        {
            // Redirects postMessage so any object the page posts arrives as a JSON string in
            // WebView_ScriptNotify, for example {message:'getVersion',success:'onVer'}.
            await webView.InvokeScriptAsync("eval", new[] { "window.postMessage = function(message){ window.external.notify(JSON.stringify(message)); };" });
            // alert becomes an 'alert' message, which ApiAlert shows as a native message box.
            await webView.InvokeScriptAsync("eval", new[] { "window.alert = function(message) { postMessage({message:'alert',data:message}) }" });
            await webView.InvokeScriptAsync("eval", new[] { "window.HostReady=true;" });

            await GingerConsoleLog("injected");
            contentReadyEvent.Set();

            ContentReady?.Invoke(this, new EventArgs());
            Logger.Debug("JS Injected");
        }

        /// <summary>
        /// Passes ex.Message to the named JS error callback when one is given. If that call throws
        /// too, it is logged and swallowed, so this method never throws. The original exception is
        /// not logged here.
        /// </summary>
        private async Task OnApiException(Exception ex, string onErrorMethod = null)
        {
            try
            {
                if (!String.IsNullOrEmpty(onErrorMethod))
                {
                    await webView.InvokeScriptAsync(onErrorMethod, new[] { ex.Message });
                }
            }
            catch (Exception notifyException)
            {
                Logger.Error(notifyException, "OnError:" + onErrorMethod);
            }
        }

        private void WebView_ScriptNotify(object sender, WebViewControlScriptNotifyEventArgs e)
        {
            JSMessage msg = JsonConvert.DeserializeObject<JSMessage>(e.Value);
            
            Logger.Debug("ScriptNotify " + msg.message);
            try
            {
                // The handlers are started without being awaited, so this catch sees only errors
                // thrown before their first await, such as a payload whose runtime type cannot be
                // bound to the handler's parameter. "close", "exit" and unknown names do nothing.
                switch (msg.message)
                {
                    case "alert":
                        ApiAlert(msg.data);
                        break;
                    case "register":
                        ApiRegister(msg.data, msg.error);
                        break;
                    case "login":
                        ApiLogin(msg.data, msg.error, LoginTypes.Login);
                        break;
                    case "loginFacebook":
                        ApiLogin(msg.data, msg.error, LoginTypes.Facebook);
                        break;
                    case "loginGoogle":
                        ApiLogin(msg.data, msg.error, LoginTypes.Google);
                        break;
                    case "loginApple":
                        ApiLogin(msg.data, msg.error, LoginTypes.Apple);
                        break;               
                    case "getVersion":
                        ApiGetVersion(msg.success, msg.error);
                        break;
                    case "sendMail":
                        ApiSendMail(msg.data, msg.success, msg.error);
                        break;
                    case "openUrl":
                        ApiOpenUrl(msg.data, msg.error);
                        break;
                    case "getDocumentInfo":
                        ApiGetDocumentInfo(msg.success, msg.error);
                        break;
                    case "getSentence":
                        ApiGetSentence(msg.data, msg.success, msg.error);
                        break;
                    case "replaceRange":
                        ApiReplaceRange(msg.data, msg.success, msg.error);
                        break;
                    case "selectRange":
                        ApiSelectRange(msg.data, msg.success, msg.error);
                        break;
                    case "highlightRange":
                        ApiHighlightRange(msg.data, msg.success, msg.error);
                        break;
                    case "notifyLogout":
                        ApiNotifyLogout(msg.error);
                        break;
                    case "notifySettingsUpdated":
                        ApiNotifySettingsUpdated(msg.error);
                        break;
                    case "close":
                        break;
                    case "exit":
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "ScriptNotify " + msg.message);
                try
                {
                    if (!String.IsNullOrEmpty(msg.error))
                    {
                        // The error callback is called from a task started with StartNew, and that
                        // task is not awaited.
                        Task.Factory.StartNew(async () =>
                        {
                            await webView.InvokeScriptAsync(msg.error, new[] { ex.Message });
                        });
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Broadcasts LOGOUT under this instance's id. Other instances' listeners then call
        /// GingerNotifyLogout, while this one filters out its own message.
        /// </summary>
        private async Task ApiNotifyLogout(string onError)
        {
            try
            {
                WMSender.SendMessage(WMSenderId, GLOBAL_NOTIFY_MESSAGE_TYPES.LOGOUT);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Same as ApiNotifyLogout for SETTINGS_UPDATED, which other instances forward through
        /// GingerNotifySettingsUpdated.
        /// </summary>
        private async Task ApiNotifySettingsUpdated (string onError)
        {
            try
            {
                WMSender.SendMessage(WMSenderId, GLOBAL_NOTIFY_MESSAGE_TYPES.SETTINGS_UPDATED);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }
       
        /// <summary>
        /// Unlike ApiSelectRange, the text check is strict: a missing or empty expected text
        /// matches only an empty range. For example, {start:10,end:15,text:"hello"} selects only if
        /// positions 10–15 still read "hello". Otherwise TEXT_CHANGED is sent and onSuccess is
        /// skipped.
        /// </summary>
        private async void ApiHighlightRange(JObject data, string onSuccess, string onError)
        {
            try
            {
                var args = data.ToObject<ApiSelectRangeArgs>();
                var doc = Document;
                var rng = doc.Range(args.start, args.end);
                var text = FixRange(rng);
                if (args.text != text)
                {
                    if (!String.IsNullOrEmpty(onError))
                    {
                        await webView.InvokeScriptAsync(onError, new[] { "TEXT_CHANGED" });
                    }
                    return;
                }
                rng.Select();
                doc.ActiveWindow.ScrollIntoView(rng);
                if (!String.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess, new string[] { });
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// An empty or missing expected text skips the check, so the page can select by position
        /// alone.
        /// </summary>
        private async void ApiSelectRange(JObject data, string onSuccess, string onError)
        {
            try
            {
                var args = data.ToObject<ApiSelectRangeArgs>();
                var doc = Document;
                var rng = doc.Range(args.start, args.end);
                var text = FixRange(rng);
                if (string.IsNullOrEmpty(args.text) || text == args.text)
                {
                    rng.Select();
                    doc.ActiveWindow.ScrollIntoView(rng);
                }
                else if (!String.IsNullOrEmpty(onError))
                {
                    await webView.InvokeScriptAsync(onError, new[] { "TEXT_CHANGED" });
                    return;
                }
                if (!String.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess, new string[] { });
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Edits are refused up front for a final or protected document (TEXT_PROTECTED) and while
        /// tracking revisions is on (TEXT_REVISIONS). Neither case reaches onSuccess.
        /// </summary>
        private async void ApiReplaceRange(JObject data, string onSuccess, string onError)
        {
            if (IsProtected)
            {
                if (!String.IsNullOrEmpty(onError))
                {
                    await webView.InvokeScriptAsync(onError, new[] { "TEXT_PROTECTED" });
                }
                return;
            }
            if (IsRevisionsOn)
            {
                if (!String.IsNullOrEmpty(onError))
                {
                    await webView.InvokeScriptAsync(onError, new[] { "TEXT_REVISIONS" });
                }
                return;
            }
            try
            {
                var args = data.ToObject<ApiReplaceRangeArgs>();
                var doc = Document;
                var rng = doc.Range(args.start, args.end);
                var text = FixRange(rng);
                // The document is changed only if [start, end) still holds exactly the text the
                // page based its correction on.
                if (text == args.text)
                {
                    if (args.replaceAll)
                    {
                        // Paragraph formatting is copied with Duplicate before the text is
                        // replaced and is assigned back afterwards, so the range keeps the
                        // paragraph format it had.
                        var paraFormat = rng.ParagraphFormat.Duplicate;
                        rng.Text = args.corrText;
                        rng.ParagraphFormat = paraFormat;
                    }
                    else
                    {
                        // Rewrites only the characters that differ, so untouched characters keep
                        // their place and formatting. offset is the length change; for example
                        // "cat" to "cart" gives 1, so the result covers [start, end+1).
                        var origText = rng.AsText();
                        var corrText = args.corrText;
                        var offset = corrText.Length - origText.Length;
                        var start = rng.Start;
                        var diffBuilder = new DiffPlex.Differ();
                        // Character-level diff that is case- and whitespace-sensitive. Each block
                        // holds a delete span in the old text and an insert span in the new.
                        var diff = diffBuilder.CreateCharacterDiffs(origText, corrText, false, false);
                        var j = 0;
                        // Blocks are applied in order. The document from start already matches
                        // corrText up to the current block, so the new-text index InsertStartB,
                        // added to start, gives the document position st.
                        foreach (var i in diff.DiffBlocks)
                        {
                            while (j < i.InsertStartB) j++;
                            var txt = "";
                            var a = 0;
                            // Copies the part of the inserted text that replaces deleted
                            // characters one-for-one, up to the shorter of the two counts.
                            for (; a < Math.Min(i.DeleteCountA, i.InsertCountB); a++)
                            {
                                txt += diff.PiecesNew[a + i.InsertStartB];
                            }
                            var st = start + j;
                            // More characters were deleted than inserted. For example, "cats" to
                            // "cat" has a block deleting 1 and inserting 0, so that one character
                            // is replaced by "".
                            if (i.DeleteCountA > 0 && i.DeleteCountA > i.InsertCountB)
                            {
                                var r1 = doc.Range(st, st + i.DeleteCountA);
                                r1.Text = txt;
                            }
                            else if (i.DeleteCountA > 0)
                            {
                                // At least as many characters are inserted as deleted, so the rest
                                // of the insert is appended and the whole insert replaces the
                                // deleted span.
                                for (; a < i.InsertCountB; a++)
                                {
                                    txt += diff.PiecesNew[a + i.InsertStartB];
                                }
                                var r1 = doc.Range(st, st + i.DeleteCountA);
                                r1.Text = txt;
                            }
                            else
                            {
                                // Pure insertion goes after the character before st. For example,
                                // "cat" to "cart" inserts "r" at 2, so "r" follows the "a" at
                                // start+1. At position 0 the empty range (0,0) is used.
                                for (; a < i.InsertCountB; a++)
                                {
                                    txt += diff.PiecesNew[a + i.InsertStartB];
                                }
                                var r1 = doc.Range(st == 0 ? 0 : st - 1, st);
                                r1.InsertAfter(txt);
                            }
                            // a always ends equal to InsertCountB, so j moves past the inserted
                            // text in the new-text coordinates.
                            j += a;
                        }
                        // Checks the result against corrText. If the diff edits did not produce
                        // it, the whole adjusted range is overwritten directly.
                        var rng3 = doc.Range(args.start, args.end + offset);
                        var text1 = FixRange(rng3);
                        if (corrText != text1)
                        {
                            rng = doc.Range(args.start, args.end + offset);
                            text = FixRange(rng);
                            rng.Text = corrText;
                        }
                    }
                    if (args.highlight)
                    {
                        await Task.Factory.StartNew(async () =>
                        {
                            rng.Select();
                            doc.ActiveWindow.ScrollIntoView(rng);
                        });
                    }
                }
                else if (!String.IsNullOrEmpty(onError))
                {
                    await webView.InvokeScriptAsync(onError, new[] { "TEXT_CHANGED" });
                    return;
                }
                if (!String.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess, new string[] { });
                }

            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Word's track-changes flag for the document.
        /// </summary>
        private bool IsRevisionsOn
        {
            get => Document.TrackRevisions;
        }

        /// <summary>
        /// True when the document is marked final or has any protection type.
        /// </summary>
        private bool IsProtected
        {
            get => Document.Final || Document.ProtectionType != WdProtectionType.wdNoProtection;
        }
        /// <summary>
        /// Ranges that sentence scanning jumps over. ApiGetDocumentInfo adds each table of
        /// contents, and GetStartRange consults the list.
        /// </summary>
        private List<Range> skipRanges = new List<Range>();
        /// <summary>
        /// Both bounds are inclusive, so pos == r.End still counts as inside. The first matching
        /// range is returned.
        /// </summary>
        private bool IsInSkipRange(int pos, out Range rng)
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
        /// Replies with a JSON DocumentInfo. The sentence count is worked out by walking the text
        /// rather than read from Sentences, except when the walk hits its cap.
        /// </summary>
        private async void ApiGetDocumentInfo(string onSuccess, string onError)
        {
            try
            {
                var doc = Document;
  
                foreach(TableOfContents toc in doc.TablesOfContents)
                {
                    skipRanges.Add(toc.Range);
                }
                var info = new DocumentInfo
                {
                    Protected = IsProtected,
                    RevisionsOn = IsRevisionsOn
                };
                if (!info.Protected)
                {
                    var counter = 0;
                    var maxLimit = 10000;
                    var pos = 0;
                    var range = GetStartRange(pos);
                    // Each pass expands a one-character probe to its sentence. If Expand returns a
                    // non-negative value, the sentence is counted and the next probe starts one
                    // past its end; for example, a sentence spanning 0..4 is followed by a probe
                    // at 5. A negative value advances the position by one character and counts
                    // nothing.
                    while (range != null && counter < maxLimit)
                    {
                        var dir = range.Expand(WdUnits.wdSentence);
                        if (dir >= 0)
                        {
                            pos = range.End + 1;
                            counter++;
                        }
                        else
                        {
                            pos++;
                        }
                        range = GetStartRange(pos);
                    }
                    // At 10000 sentences the walk stops, and Word's own Sentences.Count is used
                    // instead.
                    if (counter == maxLimit)
                    {
                        counter = doc.Sentences.Count;
                    }
                    info.Total = counter;
                }
                var obj = JsonConvert.SerializeObject(info);
                await webView.InvokeScriptAsync(onSuccess, new[] { obj });
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Returns a one-character range at the first position at or after pos whose character is
        /// not only trimChars, jumping to the end of any skip range on the way. Returns null when
        /// pos is at or past the content end, or when only blank characters remain.
        /// </summary>
        private Range GetStartRange(int pos)
        {
            var doc = Document;
            var lastPos = doc.Content.End;
            if (pos >= lastPos)
            {
                return null;
            }
            Range range = null;
            if (pos + 1 <= lastPos)
            {
                if (IsInSkipRange(pos, out Range skipRange))
                {
                    pos = skipRange.End;
                }
                range = doc.Range(pos, pos + 1);
                // The loop stops one short of lastPos, and the final check below returns null if
                // that last character is also blank.
                while (pos + 1 < lastPos && (range.AsText() ?? "").Trim(trimChars).Length == 0)
                {
                    pos++;
                    if (IsInSkipRange(pos, out Range nextSkipRange))
                    {
                        pos = nextSkipRange.End;
                    }
                    range = doc.Range(pos, pos + 1);
                }
                if ((range.AsText() ?? "").Trim(trimChars).Length == 0)
                {
                    return null;
                }
            }
            return range;
        }
        /// <summary>
        /// Whitespace plus control characters that appear in Word text, such as \v for a manual
        /// line break and \a for an end-of-cell mark.
        /// </summary>
        private static char[] trimChars = "\r\n\v\t\a\f ".ToCharArray();

        /// <summary>
        /// All comparisons against the text the page expects read the range through here.
        /// </summary>
        private string FixRange(Range rng)
        {
            var doc = Document;
            return rng.AsText();
        }

        /// <summary>
        /// Finds the sentence at pos, or at the start of the selection when pos is null, and trims
        /// it to its visible text. Returns null when no non-blank text follows.
        /// </summary>
        private TextPos GetText(int? pos)
        {
            var doc = Document;
            Range rng;
            if (pos != null)
            {
                rng = GetStartRange(pos.Value);
            }
            else
            {
                rng = ((_Document)doc).ActiveWindow.Selection.Range;
                pos = rng?.Start;
                if (rng != null)
                {
                    rng = GetStartRange(pos.Value);
                }
            }
            if (rng != null)
            {
                var dir = rng.Expand(WdUnits.wdSentence);
                // If Expand reports a negative value, the probe moves forward one character and
                // the sentence is expanded again. The method gives up with null when text runs
                // out.
                while (dir < 0)
                {
                    pos = pos + 1;
                    rng = GetStartRange(pos.Value);
                    if (rng != null)
                    {
                        dir = rng.Expand(WdUnits.wdSentence);
                    }
                    else
                    {
                        return null;
                    }
                }
                // Example: a range 100..113 reading "  Hello you.\r" gives start1 = 102 after the
                // two leading spaces are trimmed, and end1 = 112 after the trailing \r is trimmed.
                var txt = rng.AsText() ?? "";
                var start = rng.Start;
                var end = rng.End;
                var trimmed = txt.TrimStart(trimChars);
                var offsetStart = txt.Length - trimmed.Length;
                var start1 = start + offsetStart;
                // A character whose text reads as null is skipped.
                if (doc.Range(start1, start1+1).AsText() == null)
                {
                    start1++;
                }
                var trimmedEnd = trimmed.TrimEnd(trimChars);
                var offsetEnd = trimmed.Length - trimmedEnd.Length;
                var end1 = end - offsetEnd;
                var txt1 = doc.Range(start1, end1).AsText();
                // Reading [start1, end1) may not return trimmedEnd. The bounds are then moved one
                // position at a time, re-reading each time, until the lengths agree.
                if (trimmedEnd != txt1)
                {
                    if (txt1 == null)
                        txt1 = "";
                    if (trimmedEnd.Length > txt1.Length)
                    {
                        while (trimmedEnd.Length > txt1.Length && end1 < end)
                        {
                            end1++;
                            txt1 = doc.Range(start1, end1).AsText();
                        }
                    }
                    else 
                    {
                        // For text that starts with a HYPERLINK field code, positions are taken
                        // off the start instead of the end. Afterwards start moves forward for as
                        // long as dropping one more position leaves the text unchanged.
                        var hyperlink = txt1.TrimStart().StartsWith("HYPERLINK \"");
                        while (trimmedEnd.Length < txt1.Length && end1 > start1)
                        {
                            if (hyperlink)
                            {
                                start1++;
                            }
                            else { end1--; }
                            txt1 = doc.Range(start1, end1).AsText();
                        }
                        if (hyperlink)
                        {
                            var txt2 = doc.Range(start1 + 1, end1).AsText();
                            while (txt2 == txt1 && start1 < end1)
                            {
                                start1++;
                                txt2 = doc.Range(start1 + 1, end1).AsText();
                            }
                        }
                    }
                }
                // A final trailing trim of what was actually read. End is pulled back by the same
                // count, so Text and [Start, End) stay consistent.
                var trimmedText = txt1.TrimEnd(trimChars);
                var offset = txt1.Length - trimmedText.Length;

                end1 -= offset;
                txt = trimmedText;
                // Uses the same one-past-the-end probe as the counting loop in ApiGetDocumentInfo.
                var nextPos = GetStartRange(rng.End + 1)?.Start;

                return new TextPos { Text = txt, Start = start1, End = end1, StartR = start, EndR = end, NextPos = nextPos };
            }
            return null;
        }
        /// <summary>
        /// Returns the sentence at a position, or at the selection, as JSON
        /// {text,start,end,sr,er,next,prev}. It refuses protected or revision-tracked documents as
        /// ApiReplaceRange does.
        /// </summary>
        private async void ApiGetSentence(JObject data, string onSuccess, string onError)
        {
            if (IsProtected)
            {
                if (!String.IsNullOrEmpty(onError))
                {
                    await webView.InvokeScriptAsync(onError, new[] { "TEXT_PROTECTED" });
                }
                return;
            }
            if (IsRevisionsOn)
            {
                if (!String.IsNullOrEmpty(onError))
                {
                    await webView.InvokeScriptAsync(onError, new[] { "TEXT_REVISIONS" });
                }
                return;
            }
            try
            {
                var args = data?.ToObject<ApiGetSentenceArgs>();
                var pos = args?.pos;
                var textPos = GetText(pos);
                // When the selection gives no sentence, the search starts again from position 0 so
                // the page still gets the first sentence.
                if (pos == null && textPos == null)
                {
                    pos = 0;
                    textPos = GetText(pos);
                }
                var prev = args?.prevStartPos == null ? null : GetText(args.prevStartPos);
                if (textPos != null)
                {
                    var obj = JsonConvert.SerializeObject(new
                    {
                        text = textPos.Text,
                        start = textPos.Start,
                        end = textPos.End,
                        sr = textPos.StartR,
                        er = textPos.EndR,
                        next = textPos.NextPos,
                        prev = prev == null ? null : new { start = prev.Start, end = prev.End }
                    });
                    await webView.InvokeScriptAsync(onSuccess, new[] { obj });
                    return;
                }
                else
                {
                    if (!String.IsNullOrEmpty(onError))
                    {
                        // INVALID_RANGE means no non-blank text was found from the position that
                        // was tried.
                        await webView.InvokeScriptAsync(onError, new[] { "INVALID_RANGE" });
                    }
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Takes about the first 1000 characters and extends to the end of that sentence. If the
        /// result is longer than 1000, it drops back one sentence. For example, a sentence ending
        /// at 1040 is left out, while a shorter document is returned whole.
        /// </summary>
        private string GetDocumentText()
        {
            var doc = Document;
            var content = "";
            var Limit = 1000;
            var range = doc.Range(0, 0);
            range.MoveEnd(WdUnits.wdCharacter, Limit);
            range.MoveEnd(WdUnits.wdSentence, 1);
            content = range.AsText();
            if (content.Length > Limit)
            {
                range.MoveEnd(WdUnits.wdSentence, -1);
                content = range.AsText();
            }
            return content ?? "";
        }

        /// <summary>
        /// Each mailto part is percent-encoded with EscapeDataString, and null parts become empty.
        /// Process.Start hands the URI to the shell on a worker task, which opens the registered
        /// mail handler.
        /// </summary>
        private async void ApiSendMail(JObject data, string onSuccess, string onError)
        {
            try
            {
                var args = data.ToObject<ApiSendmailArgs>();
                await Task.Factory.StartNew(() =>
                {
                    Process.Start(string.Format("mailto:{0}?subject={1}&body={2}", Uri.EscapeDataString(args.address ?? ""), Uri.EscapeDataString(args.subject ?? ""), Uri.EscapeDataString(args.message ?? "")));
                });
                if (!String.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess, new string[] { });
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        private string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        
        private async void ApiGetVersion(string onSuccess, string onError)
        {
            try
            {
                var version = GetVersion();
                if (!String.IsNullOrEmpty(onSuccess))
                {
                    await webView.InvokeScriptAsync(onSuccess, new[] { version ?? "" });
                }
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        private async Task SetUILanguage(string lang)
        {

        }

        /// <summary>
        /// _authInitiator goes into the registration URL, so the auth broadcast that comes back can
        /// be matched to this instance in ListenBroadCastMessages.
        /// </summary>
        private async Task ApiRegister(JObject data, string onError)
        {
            try
            {
                var args = data?.ToObject<ApiRegisterArgs>();               
                var version = GetVersion();
                var url = string.Format(AppConfig.AuthGingerRegisterUrlTemplate, _authInitiator);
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
        /// Every template gets the same four values: {0} _authInitiator, {1} "en", {2}
        /// eventLocation, {3} the assembly version. With no data, {2} is formatted as an empty
        /// string.
        /// </summary>
        private async Task ApiLogin(JObject data, string onError, LoginTypes type)
        {
            try
            {
                var args = data?.ToObject<ApiLoginArgs>();
                var url = "";
                var version = GetVersion();
                var lang = "en";
                switch (type)
                {
                    case LoginTypes.Login:
                        url = string.Format(AppConfig.AuthGingerLoginUrlTemplate, _authInitiator, lang, args?.eventLocation, version);
                        break;
                    case LoginTypes.Facebook:
                        url = string.Format(AppConfig.AuthFaceBookUrlTemplate, _authInitiator, lang, args?.eventLocation, version);
                        break;
                    case LoginTypes.Google:
                        url = string.Format(AppConfig.AuthGoogleUrlTemplate, _authInitiator, lang, args?.eventLocation, version);
                        break;
                    case LoginTypes.Apple:
                        url = string.Format(AppConfig.AuthAppleUrlTemplate, _authInitiator, lang, args?.eventLocation, version);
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
                // Only absolute http or https URLs are opened. Anything else returns quietly
                // without calling any callback.
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    return;
                }
                await OpenWebUrl(url);
            }
            catch (Exception ex)
            {
                await OnApiException(ex, onError);
            }
        }

        /// <summary>
        /// Shows a modal message box, so the call returns only after the user closes it.
        /// </summary>
        private async Task ApiAlert(string text)
        {
            System.Windows.MessageBox.Show(text ?? "");
        }

        /// <summary>
        /// Exceptions passed here are discarded, so a failed call into the page by any Ginger*
        /// method has no further effect.
        /// </summary>
        private async Task OnGingerException(Exception ex)
        {
        }

        /// <summary>
        /// The Ginger* methods call fixed global functions in the page, passing every argument as a
        /// string.
        /// </summary>
        private async Task GingerStartCheck()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerStartCheck", new string[] { });
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        private async Task GingerStopCheck()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerStopCheck", new string[] { });
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        private async Task GingerVisibilityChanged(bool visible)
        {
            try
            {
                // bool.ToString passes "True" or "False" with a capital letter. GingerActivate and
                // GingerSpellCheck pass lowercase "true" or "false" instead.
                await webView.InvokeScriptAsync("gingerVisibilityChanged", new string[] { visible.ToString() });
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        private async Task GingerActivate(bool byHotKey)
        {
            try
            {
                await webView.InvokeScriptAsync("gingerActivate", new string[] { byHotKey ? "true" : "false" });
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        private async Task GingerNotifyLogout()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerNotifyLogout", new string[] { });
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        private async Task GingerNotifySettingsUpdated()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerNotifySettingsUpdated", new string[] { });
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        private async Task GingerAuth(string token, bool isSignUp)
        {
            try
            {
                // isSignUp is sent as "True" or "False". ListenBroadCastMessages passes IsSignIn
                // from the auth data into it.
                await webView.InvokeScriptAsync("gingerAuth", new string[] { token, isSignUp.ToString() });
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        private async Task GingerConsoleLog(string message)
        {
            try
            {
                // Writes the message to the page's console by evaluating a console.log call with
                // the message inside double quotes.
                await webView.InvokeScriptAsync("eval", new[] { "console.log(\"" + message + "\")" });
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        private async Task GingerSettings()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerSettings", new string[] { });
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        private async Task GingerParameters()
        {
            try
            {
                await webView.InvokeScriptAsync("gingerParameters", new string[] { });
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        private async Task GingerSpellCheck(string word, bool canInsert)
        {
            try
            {
                await webView.InvokeScriptAsync("gingerSpellCheck", new string[] { word, canInsert.ToString().ToLower() });
            }
            catch (Exception ex)
            {
                await OnGingerException(ex);
            }
        }

        /// <summary>
        /// Process.Start runs on a worker task and the URL is handed to the shell. The returned
        /// task completes once Process.Start returns.
        /// </summary>
        private async Task OpenWebUrl(string url)
        {
            await Task.Factory.StartNew(() =>
            {
                Process.Start(url);
            });
        }
    }
}
