/*
 * Initialization failure raised by WebViewHost, carrying the failed stage as a
 * WebViewHostFailureReason plus the browser folder, runtime version text and framework
 * description. Supports serialization: GetObjectData writes the reason as an int along with the
 * three strings, and the private constructor reads them back under the same names.
 */
using System;
using System.Runtime.Serialization;

namespace WebView2Host
{
    [Serializable]
    public sealed class WebViewHostInitializationException : Exception
    {
        /// <summary>
        /// Without an explicit reason, FailureReason is Unknown.
        /// </summary>
        public WebViewHostInitializationException(string message, Exception innerException = null)
            : this(message, WebViewHostFailureReason.Unknown, innerException)
        {
        }

        public WebViewHostInitializationException(
            string message,
            WebViewHostFailureReason failureReason,
            Exception innerException = null)
            : base(message, innerException)
        {
            FailureReason = failureReason;
        }

        private WebViewHostInitializationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            FailureReason = (WebViewHostFailureReason)info.GetInt32(nameof(FailureReason));
            BrowserExecutableFolder = info.GetString(nameof(BrowserExecutableFolder));
            RuntimeVersionInfo = info.GetString(nameof(RuntimeVersionInfo));
            FrameworkDescription = info.GetString(nameof(FrameworkDescription));
        }

        public WebViewHostFailureReason FailureReason { get; private set; }
        public string BrowserExecutableFolder { get; set; }
        public string RuntimeVersionInfo { get; set; }
        public string FrameworkDescription { get; set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info is null) throw new ArgumentNullException(nameof(info));
            base.GetObjectData(info, context);
            // Stored as its integer value, matching the cast in the deserializing constructor.
            info.AddValue(nameof(FailureReason), (int)FailureReason);
            info.AddValue(nameof(BrowserExecutableFolder), BrowserExecutableFolder);
            info.AddValue(nameof(RuntimeVersionInfo), RuntimeVersionInfo);
            info.AddValue(nameof(FrameworkDescription), FrameworkDescription);
        }
    }
}
