using Shared.Common.Helpers;

namespace DesktopApp.Common.Helpers
{
    /// <summary>
    /// The installed WebView2 runtime, checked against the oldest version the product works with.
    /// </summary>
    public class WebViewRegistryHelper : ISharedWebViewRegistryHelper
    {
        /// <summary>
        /// The runtime that matches the WebView2 SDK the host is built with.
        /// </summary>
        public const string MinimumVersion = "131.0.2903.40";

        public bool IsWebView2Installed()
        {
            try
            {
                return SharedWebViewRegistryHelper.IsWebView2Installed(MinimumVersion);
            }
            catch (System.Exception)
            {
                // An unreadable version counts as not installed, so the bundled runtime is used.
                return false;
            }
        }

        public string GetWebViewVersionString()
        {
            return SharedWebViewRegistryHelper.GetWebViewVersionString();
        }
    }
}
