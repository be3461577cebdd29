/*
 * Declares one parameterless check answering whether WebView2 is installed.
 */
namespace Shared.Common.Helpers
{
    public interface ISharedWebViewRegistryHelper
    {
        bool IsWebView2Installed();
    }
}
