/*
 * Declares text preparation, a writer-language support check and asynchronous language detection
 * that returns a string.
 */
using System.Threading.Tasks;

namespace QuickSearchCore
{
    public interface ILanguageDetectionService
    {
        string TextToDetect(string text);
        bool IsWriterLanguageSupported(string lang);
        Task<string> DetectLanguageAsync(string text);
    }
}
