/*
 * Adapts the main window to the IQuickSearchHost interface used by the quick search component.
 * Every property and call forwards to the one MainWindow passed in, and the adapter keeps no state
 * of its own. Theme and mode values are read live from the window on each access, and writes to
 * LastQsMode go straight back to it.
 */
using Newtonsoft.Json.Linq;
using QuickSearchCore;
using System.Threading.Tasks;
using WebView2Host.NativeBridge;

namespace DesktopApp.QuickSearchServices
{
    internal sealed class MainWindowQuickSearchHost : IQuickSearchHost
    {
        /// <summary>
        /// The window every member delegates to; it is set once at construction.
        /// </summary>
        private readonly MainWindow _mainWindow;

        public MainWindowQuickSearchHost(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public string BackgroundColor => _mainWindow.BackgroundColor;

        public bool UseDarkTheme => _mainWindow.UseDarkTheme;

        public string LastQsMode
        {
            get => _mainWindow.LastQsMode;
            set => _mainWindow.LastQsMode = value;
        }

        public Task TranslateText(string text, string paragraph, int? pos, bool readOnly, string lang = null, QuickSearchData qsHelper = null, bool isFromWoW = false, bool needSyncQSMode = false)
        {
            return _mainWindow.TranslateText(text, paragraph, pos, readOnly, lang, qsHelper, isFromWoW, needSyncQSMode);
        }

        public Task QSShowMore(string tab, string text, string sentence = "", bool canInsert = false, string lang = "", string target = "", QSSources qsSource = default, string qsRephrase = "", QuickSearchData qsHelper = null)
        {
            return _mainWindow.QSShowMore(tab, text, sentence, canInsert, lang, target, qsSource, qsRephrase, qsHelper);
        }

        public Task OpenSettings()
        {
            return _mainWindow.OpenSettings();
        }

        public Task OpenFeedback()
        {
            return _mainWindow.OpenFeedback();
        }

        /// <summary>
        /// Maps the quick search settings-updated notification onto the window's own handler.
        /// </summary>
        public Task VelderixNotifySettingsUpdated() => _mainWindow.AppNotifySettingsUpdated();
        public Task ApiRegister(JObject data, string onError) => _mainWindow.ApiRegister(data, onError);
        /// <summary>
        /// Packs the two numbers into an AuthPayload for the window's native registration flow.
        /// </summary>
        public Task RegisterNative(int loginType, int eventLocation) => _mainWindow.NativeRegister(new AuthPayload
        {
            loginType = loginType,
            eventLocation = eventLocation,
        });

        public Task AppActivate(bool byHotKey) => _mainWindow.AppActivate(byHotKey);
        public Task QuickSearchNotAvailable() => _mainWindow.QuickSearchNotAvailable();
        /// <summary>
        /// Goes through the application rather than the window, so App.BringToFront's restore and
        /// focus steps apply.
        /// </summary>
        public void BringAppToFront() => DesktopApp.App.Current.BringToFront();
        public void ExitWithConfirm() => _mainWindow.ExitWithConfirm();

        /// <summary>
        /// The pop-up asks to quit; the exit dialog is queued so the bridge call can return first.
        /// </summary>
        public Task VelderixClosing()
        {
            // The returned task is already complete and does not reflect the user's answer to the
            // dialog.
            _mainWindow.Dispatcher.BeginInvoke(new System.Action(ExitWithConfirm));
            return Task.CompletedTask;
        }
    }
}
