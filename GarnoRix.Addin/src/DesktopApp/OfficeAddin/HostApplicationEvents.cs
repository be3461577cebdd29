/*
 * Acts as an in-process event hub for Office host events such as documents opening, closing,
 * saving or printing, window activation and resizing, selection changes, right-clicks,
 * double-clicks and Outlook inline responses. Code that listens to the Office application pushes
 * values into the public Subject fields with OnNext, and consumers subscribe through the matching
 * read-only IObservable properties. Each property is built in the constructor from its subject
 * with ObserveOn(Scheduler.Immediate), so subscribers run synchronously on whatever thread raised
 * the value, before OnNext returns. The current host application is kept separately in
 * HostProperty, which replays its latest value to new subscribers.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DesktopApp.Common;
using DesktopApp.OfficeAddin.Helpers;
using NetOffice;
using NetOffice.WordApi;
using DesktopApp.OfficeAddin.Properties;
using NLog;
using NetOffice.OutlookApi;
using Application = NetOffice.WordApi.Application;

namespace DesktopApp.OfficeAddin
{
    /// <summary>
    /// microsoft application events, like when a word or powerpoint document is opened, or selection changes
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class HostApplicationEvents
    {
        #region constructor

        public HostApplicationEvents()
        {
            // Field initializers run before this body, so every subject already exists when it is
            // wrapped here. The wrapped observables hide the Subject type, so subscribers reaching
            // events through the properties cannot push values back.
            windowActivatedObservable = WindowActivatedSubject.ObserveOn(Scheduler.Immediate);
            windowDeActivatedObservable = WindowDeActivatedSubject.ObserveOn(Scheduler.Immediate);
            windowSelectionChangedObservable = WindowSelectionChangedSubject.ObserveOn(Scheduler.Immediate);
            windowSizeChangedObservable = WindowSizeChangedSubject.ObserveOn(Scheduler.Immediate);
            beforeDocumentClosedObservable = BeforeDocumentClosedSubject.ObserveOn(Scheduler.Immediate);
            beforeDocumentPrintedObservable = BeforeDocumentPrintedSubject.ObserveOn(Scheduler.Immediate);
            beforeDocumentSavedObservable = BeforeDocumentSavedSubject.ObserveOn(Scheduler.Immediate);
            beforeRightClickObservable = BeforeRightClickSubject.ObserveOn(Scheduler.Immediate);
            documentOpenedObservable = DocumentOpenedSubject.ObserveOn(Scheduler.Immediate);
            inlineResponseOpenedObservable = InlineResponseOpenedSubject.ObserveOn(Scheduler.Immediate);
            documentChangedObservable = DocumentChangedSubject.ObserveOn(Scheduler.Immediate);
            windowBeforeDoubleClickObservable = WindowBeforeDoubleClickSubject.ObserveOn(Scheduler.Immediate);
        }

        #endregion

        #region public fields

        /// <summary>
        /// Starts as null and drops repeated values: setting the same host twice notifies existing
        /// subscribers only once, and a new subscriber immediately receives the current host, null
        /// included.
        /// </summary>
        public readonly ObservableProperty<IOfficeApplicationInfo> HostProperty = new ObservableProperty<IOfficeApplicationInfo>(null, true);

        /// <summary>
        /// Subjects are the producer side; a plain Subject keeps no history, so a value pushed
        /// before anyone subscribes is lost to later subscribers.
        /// </summary>
        public readonly Subject<OfficeDocument> DocumentOpenedSubject = new Subject<OfficeDocument>();

        public readonly Subject<Document> DocumentChangedSubject = new Subject<Document>();

        /// <summary>
        /// Carries the document together with the window that was resized; the activation subjects
        /// below use the same pair.
        /// </summary>
        public readonly Subject<Tuple<Document, Window>> WindowSizeChangedSubject = new Subject<Tuple<Document, Window>>();

        public readonly Subject<Document> BeforeDocumentPrintedSubject = new Subject<Document>();

        public readonly Subject<Document> BeforeDocumentSavedSubject = new Subject<Document>();

        /// <summary>
        /// Selection events carry an OfficeDocumentSelection, which can wrap either a Word or a
        /// PowerPoint selection.
        /// </summary>
        public readonly Subject<OfficeDocumentSelection> BeforeRightClickSubject = new Subject<OfficeDocumentSelection>();

        public readonly Subject<OfficeDocument> BeforeDocumentClosedSubject = new Subject<OfficeDocument>();

        public readonly Subject<OfficeDocumentSelection> WindowSelectionChangedSubject = new Subject<OfficeDocumentSelection>();

        public readonly Subject<OfficeDocumentSelection> WindowBeforeDoubleClickSubject = new Subject<OfficeDocumentSelection>();


        public readonly Subject<Tuple<Document, Window>> WindowActivatedSubject = new Subject<Tuple<Document, Window>>();

        public readonly Subject<Tuple<Document, Window>> WindowDeActivatedSubject = new Subject<Tuple<Document, Window>>();
        
        /// <summary>
        /// Outlook inline replies arrive as a MailItem rather than a Word Document.
        /// </summary>
        public readonly Subject<MailItem> InlineResponseOpenedSubject = new Subject<MailItem>();

        private IObservable<bool> taskPaneShowObservable;

        private IObservable<bool> TaskPaneShow => taskPaneShowObservable;
        #endregion

        #region observables

        /// <summary>
        /// Consumer side of BeforeDocumentClosedSubject; like every property in this region it
        /// returns the observable built in the constructor, so it is never null after construction.
        /// </summary>
        public IObservable<OfficeDocument> BeforeDocumentClosed => beforeDocumentClosedObservable;


        public IObservable<Document> BeforeDocumentPrinted => beforeDocumentPrintedObservable;

     
        public IObservable<Document> BeforeDocumentSaved => beforeDocumentSavedObservable;


        public IObservable<OfficeDocumentSelection> BeforeRightClick => beforeRightClickObservable;


        public IObservable<OfficeDocument> DocumentOpened => documentOpenedObservable;


        /// <summary>
        /// Returns the same ObservableProperty instance typed as IObservableProperty, so
        /// subscribers here also get the latest host replayed on subscribe.
        /// </summary>
        public IObservableProperty<IOfficeApplicationInfo> Host => HostProperty;

        public IObservable<MailItem> InlineResponseOpened => inlineResponseOpenedObservable;

        public IObservable<Tuple<Document, Window>> WindowDeActivated => windowDeActivatedObservable;

        public IObservable<Tuple<Document, Window>> WindowActivated => windowActivatedObservable;

        public IObservable<Document> DocumentChanged => documentChangedObservable;

        public IObservable<OfficeDocumentSelection> WindowSelectionChanged => windowSelectionChangedObservable;

        public IObservable<Tuple<Document, Window>> WindowSizeChanged => windowSizeChangedObservable;

        public IObservable<OfficeDocumentSelection> WindowBeforeDoubleClick => windowBeforeDoubleClickObservable;

        #endregion
        #region private readonly fields

        // events
        private readonly IObservable<Tuple<Document, Window>> windowActivatedObservable;
        private readonly IObservable<Tuple<Document, Window>> windowDeActivatedObservable;
        private readonly IObservable<OfficeDocumentSelection> windowSelectionChangedObservable;
        private readonly IObservable<OfficeDocumentSelection> windowBeforeDoubleClickObservable;
        private readonly IObservable<Tuple<Document, Window>> windowSizeChangedObservable;
        private readonly IObservable<OfficeDocument> beforeDocumentClosedObservable;
        private readonly IObservable<Document> beforeDocumentPrintedObservable;
        private readonly IObservable<Document> beforeDocumentSavedObservable;
        private readonly IObservable<OfficeDocumentSelection> beforeRightClickObservable;
        private readonly IObservable<OfficeDocument> documentOpenedObservable;
        private readonly IObservable<MailItem> inlineResponseOpenedObservable;
        private readonly IObservable<Document> documentChangedObservable;

        #endregion



    }
}
