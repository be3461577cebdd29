using NetOffice.WordApi;

namespace DesktopApp.OfficeAddin
{
    /// <summary>
    /// Implement this generic interface with office application specific document functionality
    /// </summary>
    public interface IDocumentEventsHandler
    {
        /// <summary>
        /// Setting cancel to true asks Word to stop the close, print, save or right-click.
        /// </summary>
        void WordDocumentBeforeClose(Document doc, ref bool cancel);
        void WordDocumentBeforePrint(Document doc, ref bool cancel);
        void WordDocumentBeforeSave(Document doc, ref bool saveAsUI, ref bool cancel);
        void WordDocumentOpen(Document doc);
        void WordWindowBeforeRightClick(Selection sel, ref bool cancel);
        void WordWindowSelectionChange(Selection sel);
    }
}
