/*
 * Wraps either a Word Document or a PowerPoint Presentation behind one type, keeping the raw COM
 * object alongside it and disposing the wrapper on Dispose.
 */
using System;
using DesktopApp.OfficeAddin.Helpers;
using NetOffice.WordApi;
using NetOffice.PowerPointApi;

namespace DesktopApp.OfficeAddin
{
    /// <summary>
    /// A Office document, word document or powerpoint presentation
    /// </summary>
    public class OfficeDocument : IDisposable
    {
        public object COMObject { get; }
        public OfficeDocument(Document doc)
        {
            UnderlyingObject = doc;
            // A null Word document is allowed here and leaves both properties null; the
            // Presentation constructor dereferences its argument directly.
            COMObject = doc?.UnderlyingObject;
        }

        public OfficeDocument(Presentation doc)
        {
            UnderlyingObject = doc;
            COMObject = doc.UnderlyingObject;
        }

        private IDisposable UnderlyingObject { get; }

        public bool IsUsable()
        {
            if (UnderlyingObject is Document)
                return AsWordDocument.IsUsable();

            if (UnderlyingObject is Presentation)
                return AsPowerPointPresentation.IsUsable();

            // Any other wrapped type, including null, counts as not usable.
            return false;
        }


        public Document AsWordDocument => UnderlyingObject as Document;

        public Presentation AsPowerPointPresentation => UnderlyingObject as Presentation;



        public void Dispose()
        {
            UnderlyingObject?.Dispose();
        }
    }
}
