/*
 * Hosts the WPF application object: it reads startup switches, checks the Windows build, registers
 * the deep link URI scheme and owns app-wide services that are created on first use. Launch
 * arguments, including those handed over through ISingleInstanceApp, all go through
 * ProcessCommandLineArgs on the UI thread, which either raises the window or parses a deep link.
 * Auth links save the token, notify the Office add-in and pass the token to AuthReceived
 * subscribers from a worker thread. Search and correct links are queued in PendingDeepLinks for
 * the main window to drain. Startup flags and auth fields are kept as public instance state.
 */
using DesktopApp.Common;
using DesktopApp.Common.Enums;
using DesktopApp.Common.Services;
using DesktopApp.Common.Helpers;
using DesktopApp.Services;
using Shared.Common.Consts;
using NLog;
using Shared.Common;
using Shared.Common.Helpers;
using Shared.Common.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Shell;
using DesktopApp.Common.Utils;
using DesktopApp.Helpers;

namespace DesktopApp
{
    public partial class App : Application, ISingleInstanceApp, IDisposable
    {
       /// <summary>
       /// Cancelled in OnExit, so work holding this token can stop when the app closes.
       /// </summary>
       public CancellationTokenSource CTS = new CancellationTokenSource();
        /// <summary>
        /// Deep links waiting for the main window, each as (tab, text, source language, target
        /// language), where tab "1" is search and "2" is correct; the queue is cleared on exit.
        /// </summary>
        internal readonly Queue<(string tab, string text, string lang, string target)> PendingDeepLinks = new();
        internal static ILocalStorageService _localStorage;
        internal static WebViewRegistryHelper _webViewRegistryHelper;

        public static ILocalStorageService LocalStorage
        {
            // The singleton property for local storage service
            get
            {
                // Created on first access and backed by settings.json in the user app data folder;
                // later calls return the same instance.
                if (_localStorage == null)
                {
                    _localStorage = new LocalStorageService(Path.Combine(Common.Consts.UserAppDataFolder, "settings.json"));
                }

                return _localStorage;
            }
        }
        /// <summary>
        /// Created on first access and reused; OnStartup reads the WebView version through it.
        /// </summary>
        public static WebViewRegistryHelper WebViewRegistryHelper
        {
            get
            {
                if (_webViewRegistryHelper == null)
                {
                    _webViewRegistryHelper = new WebViewRegistryHelper();
                }

                return _webViewRegistryHelper;
            }

        }

        /// <summary>
        /// The static events are raised with a null sender by OnPropertiesClick and OnWOWSearch.
        /// </summary>
        public static event EventHandler PropertiesClick;
        /// <summary>
        /// Raised by ApplyAuthToken on its own worker thread, so handlers run off the UI thread.
        /// </summary>
        public event EventHandler<AuthReceivedArgs> AuthReceived;
        public static event EventHandler<WOWArgs> WOWSearch;

        public static App Current => (App)Application.Current;

        /// <summary>
        /// Holds the auth data that SendLoginMessageToOfficeAddin stores before broadcasting
        /// REGISTER.
        /// </summary>
        public AuthMmfServer _authServerInstance = new();
        public HotKeyManager HotKeyManager { get; set; }
        public HotKeyManager HotKeyManager2 { get; set; }
        public bool ToRestart { get; internal set; } = false;
        public bool RunMinimized { get; internal set; } = false;
        public bool FirstRun { get; set; } = false;
        /// <summary>
        /// Set while an auth link is handled and cleared right after the worker thread starts;
        /// AuthEventLocation keeps its value.
        /// </summary>
        public string AuthToken { get; set; }
        public string AuthEventLocation { get; set; }



        /// <summary>
        /// Looks the logger up on every access instead of caching it.
        /// </summary>
        static private ILogger Logger => LogManager.GetCurrentClassLogger();

        #region Events Handling

        /// <summary>
        /// Releases app-wide work before WPF exits; any failure is only logged, so base.OnExit
        /// still runs.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            PendingDeepLinks.Clear();
            try
            {
                CTS.Cancel();
                Services.Updater.Instance.Stop().ConfigureAwait(false);
                App.Current.HotKeyManager?.UnHook();
                Logger.Log(LogLevel.Debug, "== Exit ======================");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            base.OnExit(e);
        }


        /// <summary>
        /// Switches are matched case-insensitively in e.Args but exactly in the ClickOnce
        /// activation data.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {

            Logger.Log(LogLevel.Debug, "== Start ====================== " + App.GetVersion());
            Logger.Log(LogLevel.Debug, "== WebView version ====================== " + WebViewRegistryHelper.GetWebViewVersionString());

            //Reset if start minimized or from command line
            if (e.Args.Any(x => x.ToLower() == "-minimized") ||
                AppDomain.CurrentDomain.SetupInformation?.ActivationArguments?.ActivationData != null && AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData.Any(x => x == "-minimized"))
            {
                RunMinimized = true;
            }

            //Set the first run flag if passed from command line
            if (e.Args.Any(x => x.ToLower() == "-firstrun") ||
                AppDomain.CurrentDomain.SetupInformation?.ActivationArguments?.ActivationData != null && AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData.Any(x => x == "-firstrun"))
            {
                FirstRun = true;
            }

            // Show the app window when deep links are pending
            if (PendingDeepLinks.Count > 0)
            {
                RunMinimized = false;
            }

            CheckRequiredWindowsVersion();
            // Register the URI scheme for deep linking
            ProtocolRegistrator.RegisterUriScheme(Common.Consts.AppProtocol, AppConfig.ProcessName);
            // Cache RC extension status
            _ = Shared.Common.Helpers.RCExtensionHelper.IsRCExtensionEnabledInChrome;
            _ = Shared.Common.Helpers.RCExtensionHelper.IsRCExtensionEnabledInEdge;
            base.OnStartup(e);
        }
        /// <summary>
        /// A WindowsMinBuildNumber of zero or less turns the check off; with a minimum of 20000 and
        /// build 19000, the message is shown and Shutdown is called.
        /// </summary>
        private void CheckRequiredWindowsVersion()
        {
            //Check Windows version, if build is below required build close the app with message
            if (AppConfig.WindowsMinBuildNumber > 0 && OSVersion.BuildNumber < AppConfig.WindowsMinBuildNumber)
            {
                MessageBox.Show(DesktopApp.Resources.LocalizationStrings.Message_NotSupportedWinVersion);
                this.Shutdown();
            }
        }


        #endregion Events Handling

        #region UI Methods

        /// <summary>
        /// Applies the culture to the current thread, to threads created later and to the generated
        /// resource strings; an unknown culture name makes the CultureInfo constructor throw before
        /// anything changes.
        /// </summary>
        public void SetUILang(string lang)
        {
            var cultureInfo = new CultureInfo(lang);
            CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;

            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;

            CultureInfo.CurrentCulture = cultureInfo;
            CultureInfo.CurrentUICulture = cultureInfo;

            DesktopApp.Resources.LocalizationStrings.Culture = cultureInfo;
        }

        /// <summary>
        /// Process deep linking and send requests to the web endpoint which are executed on web browser
        /// </summary>
        /// <param name="args"></param>
        public void ProcessCommandLineArgs(IList<string> args)
        {
            // Re-enters itself synchronously on the UI thread, because it touches windows and the
            // main window's deep link queue.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ProcessCommandLineArgs(args));
                return;
            }

            // Find our protocol payload, if any
            var raw = args?.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x) &&
                x.StartsWith(Common.Consts.AppProtocol + "://", StringComparison.OrdinalIgnoreCase));

            // No protocol argument means a plain launch, so the window is only raised.
            if (raw == null)
            {
                // launched normally → show the app
                BringToFront();

                return;
            }

            // A rejected link is logged and dropped without raising the window.
            if (!DeepLinkParser.TryParse(raw, out var cmd, out var data))
            {
                Logger.Warn("Unsupported or invalid deep link.");
                return;
            }

            string eventInitiator = "";
            string eventLocation = "";

            try
            {

                switch (cmd)
                {
                    // Auth link: the optional state gives the event location and the initiator
                    // that decides, at the end, whether the window is raised.
                    case "auth":

                        var token = data["token"];
                        var state = data["state"];
                        // A state that fails to decode or parse lands in the catch below;
                        // initiator and location stay empty and auth still proceeds.
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(state))
                            {
                                if (int.TryParse(state, out _))
                                {
                                    // Old flow: state is just a numeric eventLocation (e.g., from web auth in Chrome)
                                    eventLocation = state;
                                }
                                else
                                {
                                    // New flow: Base64Url(rawState) where rawState contains loc/initiator (and device_id)
                                    var stateRaw = UriExtensions.FromBase64UrlString(Uri.UnescapeDataString(state));

                                    var rawParams = ParseQuery(stateRaw);

                                    if (rawParams.TryGetValue("initiator", out var init))
                                        eventInitiator = init;

                                    if (rawParams.TryGetValue("loc", out var loc))
                                        eventLocation = loc;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }

                        // call application auth logic on another thread with the refresh token
                        AuthToken = token;
                        AuthEventLocation = eventLocation;
                        // The worker thread waits for a subscriber and for injected scripts, so
                        // the UI thread is not blocked here.
                        Thread thread = new Thread(() => ApplyAuthToken(new AuthReceivedArgs()
                        {
                            RefreshToken = token,
                            EventLocation = eventLocation
                        }));
                        thread.Start();

                        AuthToken = null; //Avoid possibility of adding the word/translation again in injection script
                        // Persisting the token is started without waiting for it to finish.
                        App.LocalStorage.SetAsync("Token", token).ConfigureAwait(false);

                        // Runs for every auth link, with or without an initiator.
                        SendLoginMessageToOfficeAddin(token, eventInitiator);
                        break;

                    case "search":

                        // Tab "1" carries both languages; if the main window exists the queue is
                        // processed at once, otherwise the link stays queued.
                        PendingDeepLinks.Enqueue(("1", data["text"], data["srclang"], data["trglang"]));
                        // If Main Window is already up → act immediately
                        RunMinimized = false;
                        if (MainWindow is MainWindow mw)
                            mw.ProcessDeepLinksAsync();
                        break;

                    case "correct":

                        // Tab "2" has no target language, so an empty string fills that slot.
                        PendingDeepLinks.Enqueue(("2", data["text"], data["lang"], ""));
                        // If Main Window is already up → act immediately
                        RunMinimized = false;
                        if (MainWindow is MainWindow mw2)
                            mw2.ProcessDeepLinksAsync();
                        break;
                }

            }
            catch (Exception ex)
            {
                // Only the exception type is logged, so values taken from the link do not reach
                // the log.
                Logger.Error("Deep link processing failed ({0}).", ex.GetType().Name);
            }
            // A link that carries an initiator leaves the window where it is; every other handled
            // link, including one that failed, raises it.
            if (string.IsNullOrEmpty(eventInitiator))
            {
                BringToFront();
            }
        }

        // Apply the auth  code
        private void ApplyAuthToken(AuthReceivedArgs args)
        {
            // Polls once a second for up to 60 seconds until AuthReceived has a subscriber and the
            // main window has injected its scripts, then raises the event even if the wait ran
            // out; a missing main window does not hold the loop.
            int timeout = 0;
            while ((AuthReceived == null || DesktopApp.MainWindow.Instance?.WebViewScriptsInjected == false) && timeout < 60)
            {
                Thread.Sleep(1000);
                timeout++;
            }

            AuthReceived?.Invoke(null, args);
        }

        /// <summary>
        /// Duplicate keys keep the last value, only values are unescaped, and an empty string gives
        /// an empty dictionary.
        /// </summary>
        private Dictionary<string, string> ParseQuery(string query)
        {
            // e.g. ?loc=1&initiator=RC&other=abc   ==> {loc=>1, initiator=>RC, other=>abc}
            var dict = new Dictionary<string, string>();
            var matches = Regex.Matches(query, @"(?:[?&]|^)([^&]+)=([^&]*)");
            foreach (Match m in matches)
            {
                dict[m.Groups[1].Value] = Uri.UnescapeDataString(m.Groups[2].Value);
            }
            return dict;
        }

        /// <summary>
        /// Bring the application to the current desktop and focus it
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // Forwarded arguments take the same path as this launch's own: a plain relaunch raises
            // this window and a link runs its deep link; true is returned in every case.
            ProcessCommandLineArgs(args);
            return true;
        }
        public void BringToFront()
        {
            // Does nothing before a main window exists.
            if (Application.Current.MainWindow != null)
            {
                var win = Current.MainWindow;
                // Restores only a minimized or hidden window, so a visible maximized window stays
                // maximized.
                if (win.WindowState == WindowState.Minimized || win.Visibility != Visibility.Visible)
                {
                    win.Show();
                    win.WindowState = WindowState.Normal;
                } 
                // according to some sources these steps gurantee that an app will be brought to foreground.
                win.Activate();
                win.Topmost = true;
                win.Topmost = false;
                win.Focus();
            }
        }

        public void OnPropertiesClick()
        {
            PropertiesClick?.Invoke(null, new EventArgs());
        }

        public void OnWOWSearch(string word, string lang)
        {
            WOWSearch?.Invoke(null, new WOWArgs
            {
                Word = word,
                Lang = lang
            });
        }

        /// <summary>
        /// Dispatcher.Invoke makes this synchronous from any thread; nothing happens unless the
        /// main window is a MainWindow.
        /// </summary>
        public void Restart()
        {
            // must be called on UI thread
            this.Dispatcher.Invoke(() =>
            {
                (this.MainWindow as MainWindow)?.Exit(restart: true, exitConfirmed: true);
            });
        }

        /// <summary>
        /// Same path as Restart, with restart set to false.
        /// </summary>
        public void ShutdownApp()
        {
            // must be called on UI thread
            this.Dispatcher.Invoke(() =>
            {
                (this.MainWindow as MainWindow)?.Exit(restart: false, exitConfirmed: true);
            });
        }

        #endregion UI Methods

        public void Dispose()
        {
            HotKeyManager?.Dispose();
        }

        public static string GetVersion()
        {
            // Version of the executing assembly, written to the log at startup.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Property to get the id of the main window of the app - used for send WM_ messages
        /// </summary>
        public long WMSenderId
        {
            get
            {
                return Common.Services.WMSender.GetSenderId(this);
            }
        }

        /// <summary>
        /// Used by Office Addin to inform it that the registration has been completed 
        /// </summary>
        /// <param name="code"></param>
        /// <param name="authInitiator"></param>
        public void SendLoginMessageToOfficeAddin(string code, string authInitiator)
        {
            // The data is stored in the server before REGISTER is broadcast, so it is in place
            // when the message goes out.
            AuthData authData = new AuthData(code, authInitiator);
            _authServerInstance.SetData(authData);
            Common.Services.WMSender.SendMessage(WMSenderId, Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.REGISTER);
        }
    }

    /// <summary>
    /// Payload for AuthReceived: the refresh token from the link and the event location taken from
    /// its state.
    /// </summary>
    public class AuthReceivedArgs
    {
        public string RefreshToken { get; set; }

        public string EventLocation { get; set; }
    }

    /// <summary>
    /// Payload for WOWSearch, built by OnWOWSearch.
    /// </summary>
    public class WOWArgs
    {
        public string Word { get; set; }
        public string Lang { get; set; }
    }
}
