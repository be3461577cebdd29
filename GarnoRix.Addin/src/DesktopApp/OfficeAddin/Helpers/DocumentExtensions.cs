using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using NetOffice.PowerPointApi;
using NetOffice.WordApi;
using System.Runtime.InteropServices;
using WD = NetOffice.WordApi;

namespace DesktopApp.OfficeAddin.Helpers {
    /// <summary>
    /// Contains extension methods related to Documents in Outlook and Word
    /// </summary>
    [ComVisible(false)]
    static class DocumentExtensions {
        /// <summary>
        /// Identifies DocumentEndSearchType by the body format of an OutlookMailItem
        /// </summary>
        public static DocumentEndSearchType ToDocumentEndSearchType(this OlBodyFormat bodyFormat) {
            switch (bodyFormat) {
                case OlBodyFormat.olFormatUnspecified: return DocumentEndSearchType.All;
                case OlBodyFormat.olFormatPlain: return DocumentEndSearchType.Regex;
                case OlBodyFormat.olFormatHTML:
                case OlBodyFormat.olFormatRichText: return DocumentEndSearchType.HTMLDivider;
                // Any format other than the four known ones maps to None, which turns off document
                // end search.
                default: return DocumentEndSearchType.None;//this should never happen
            }
        }

        public static bool IsActiveInlineResponse(this _Explorer explorer) {
            try {
                // True only when the explorer currently hosts a Word editor for an inline reply.
                // Any COM error counts as false.
                return explorer.ActiveInlineResponseWordEditor is WD.Document;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Determines whether the current Document is usable, ie. neither disposed nor disposing
        /// </summary>
        public static bool IsUsable(this WD.Document document) {
            try {
                // A COM failure while checking counts as unusable rather than being thrown.
                return !document.IsDisposed && !document.IsCurrentlyDisposing;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Determines whether the current Presentation is usable, ie. neither disposed nor disposing
        /// </summary>
        public static bool IsUsable(this Presentation document) {
            try {
                return !document.IsDisposed && !document.IsCurrentlyDisposing;
            } catch {
                return false;
            }
        }
    }
}
