/*
 * Wraps a Word or PowerPoint selection so selection events can carry either one; IsPowerPoint
 * records which constructor was used, and Text reads the text through the matching API.
 */
using System;
using DesktopApp.OfficeAddin.Helpers;
using NetOffice;
using NetOffice.WordApi;
using NetOffice.PowerPointApi;
using NetOffice.PowerPointApi.Enums;
using static NetOffice.PowerPointApi.Enums.PpSelectionType;
using Selection = NetOffice.WordApi.Selection;

namespace DesktopApp.OfficeAddin
{
    /// <summary>
    /// The selection of a document, or a presentation
    /// </summary>
    public class OfficeDocumentSelection : IDisposable
    {
        public bool IsPowerPoint { get;  }
        public IDisposable UnderlyingObject { get; }

        public OfficeDocumentSelection(Selection selection)
        {
            UnderlyingObject = selection;
        }
        public OfficeDocumentSelection(NetOffice.PowerPointApi.Selection selection)
        {
            UnderlyingObject = selection;
            IsPowerPoint = true;
        }

        public void Dispose()
        {
            UnderlyingObject?.Dispose();
        }

        /// <summary>
        /// Selected word range
        /// </summary>
        public Selection AsWordDocumentSelection => UnderlyingObject as Selection;

        /// <summary>
        /// Selected text range
        /// </summary>
        public NetOffice.PowerPointApi.Selection AsPowerPointPresentationSelection => UnderlyingObject as NetOffice.PowerPointApi.Selection;

        /// <summary>
        /// For a PowerPoint selection that is not text, the condition is false and the Word cast
        /// yields null, so Text is null and HasText is false.
        /// </summary>
        public string Text =>
            IsPowerPoint && AsPowerPointPresentationSelection.Type == ppSelectionText
                ? AsPowerPointPresentationSelection?.TextRange?.Text
                : AsWordDocumentSelection?.Text;

        /// <summary>
        /// True for any non-null, non-empty text, whitespace included.
        /// </summary>
        public bool HasText => !string.IsNullOrEmpty(Text);
    }
}
