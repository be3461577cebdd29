using System.Windows;

namespace DesktopApp.Services
{
    /// <summary>
    /// The word-of-the-day toast: its search opens the word in the app, its settings button the
    /// app's settings.
    /// </summary>
    public class NotificationService
    {
        public void ShowWOWToast(string title, string word, string message, string lang, string langName)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var toast = new NotifyWindow
                {
                    Caption = title,
                    Word = word,
                    Message = message,
                    WordLang = langName,
                };
                toast.OnSearch += (s, e) => App.Current.OnWOWSearch(word, lang);
                toast.OnProperties += (s, e) => App.Current.OnPropertiesClick();
                toast.Show();
            });
        }
    }
}
