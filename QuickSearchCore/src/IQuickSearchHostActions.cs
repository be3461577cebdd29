/*
 * Declares the actions quick search code can ask its host to perform: translate text, show more
 * results, open settings or feedback, register, activate the app and exit. Most return Task so
 * callers can await them, while BringAppToFront and ExitWithConfirm are synchronous.
 */
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

namespace QuickSearchCore
{
    public interface IQuickSearchHostActions
    {
        Task TranslateText(string text, string paragraph, int? pos, bool readOnly, string lang = null, QuickSearchData qsHelper = null, bool isFromWoW = false, bool needSyncQSMode = false);

        Task QSShowMore(string tab, string text, string sentence = "", bool canInsert = false, string lang = "", string target = "", QSSources qsSource = QSSources.qsIcon, string qsRephrase = "", QuickSearchData qsHelper = null);

        Task OpenSettings();
        
        Task OpenFeedback();

        Task VelderixNotifySettingsUpdated();

        Task ApiRegister(JObject data, string onError);

        Task RegisterNative(int loginType, int eventLocation);
        
        Task AppActivate(bool byHotKey);

        Task QuickSearchNotAvailable();

        void BringAppToFront();

        void ExitWithConfirm();
    }
}
