/*
 * Presents a PowerPoint presentation as an IOfficeWindow, with fixed answers for the window
 * properties: an empty caption, no Outlook inline mode, no document-end search, and an active
 * window always reported as available.
 */
using System;
using DesktopApp.OfficeAddin.Helpers;
using NetOffice.PowerPointApi;
using NetOffice.PowerPointApi.Enums;
using NLog;

namespace DesktopApp.OfficeAddin
{
    public class PowerPointInspector : IOfficeWindow, IDisposable
    {
        private Presentation presentation;
        private IDocumentEventsHandler documentEventsHandlerProcessor;
        private ILogger Logger => LogManager.GetCurrentClassLogger();

        public System.Drawing.PointF Dpi { get; }
        public DocumentEndSearchType DocumentEndSearchType => DocumentEndSearchType.None;
        public long WMSenderId { get; set; }

        public string Caption => "";

        public object COMObject { get; }
        public OfficeDocument Document { get; }

        public bool IsActiveWindowAvailable => true ;
        

        public bool IsOutlookInline => false;


        public PowerPointInspector(Presentation presentation, System.Drawing.PointF dpi, IDocumentEventsHandler documentEventsHandlerProcessor, Action<IOfficeWindow> addToCache)
        {
            // The cast to _Presentation gives access to the owning Application, used below for the
            // slide selection event.
            var presentation1 = ((_Presentation) presentation);
            var app = presentation1.Application;
            this.presentation = presentation;
            COMObject = presentation.UnderlyingObject;
            Document = new OfficeDocument(this.presentation);
            Dpi = dpi;
            this.documentEventsHandlerProcessor = documentEventsHandlerProcessor;
            // The instance is handed to the cache only after every property is assigned, so
            // whatever addToCache does sees a fully set up window.
            addToCache.Invoke(this);

            app.SlideSelectionChangedEvent += x =>
            {
            };
        }

        public void Dispose()
        {
           
        }
    }
}
