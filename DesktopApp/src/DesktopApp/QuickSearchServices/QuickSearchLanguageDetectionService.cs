/*
 * Exposes the app's LangDetection helpers through ILanguageDetectionService, forwarding text
 * preparation and support checks unchanged.
 */
using DesktopApp.Services;
using QuickSearchCore;
using System.Threading.Tasks;

namespace DesktopApp.QuickSearchServices
{
    internal sealed class QuickSearchLanguageDetectionService : ILanguageDetectionService
    {
        public string TextToDetect(string text) => LangDetection.TextToDetect(text);

        public bool IsWriterLanguageSupported(string lang) => LangDetection.IsWriterLanguageSupported(lang);

        /// <summary>
        /// Returns the detected language as lowercase text, or null when detection yields nothing.
        /// </summary>
        public async Task<string> DetectLanguageAsync(string text)
        {
            var detectedLanguage = await LangDetection.DetectLanguage(text);
            return detectedLanguage?.ToString().ToLower();
        }
    }
}
