/*
 * Connects a COM add-in to Word, PowerPoint or Outlook, gives Office its ribbon XML, and manages
 * one custom task pane per document, keyed by the document's COM object. OnConnection only stores
 * its arguments. InitializeAll runs once, from whichever of GetCustomUI or OnStartupComplete comes
 * first, and builds the Rx subjects, detects the host and subscribes document open and close.
 * OnStartupComplete then hooks the host's own events and sets startupComplete, which gates every
 * ribbon callback. Host events are pushed into HostApplicationEvents subjects, whose subscribers
 * create or dispose panes and window wrappers in the shared documentWindows and taskPanes
 * dictionaries.
 */
using DesktopApp.Common;
using DesktopApp.Common.Services;
using DesktopApp.Common.Helpers;
using DesktopApp.Common.Utils;
using DesktopApp.OfficeAddin.Helpers;
using DesktopApp.OfficeAddin.Resources;
using NetOffice.OfficeApi.Enums;
using NetOffice.OfficeApi.Native;
using NetOffice.OutlookApi;
using NetOffice.PowerPointApi;
using NetOffice.Tools;
using NetOffice.Tools.Native;
using NetOffice.WordApi;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Shared.Common.Services;
using Shared.Common.Consts;
using Shared.Common.Helpers;
using OutlookApi = NetOffice.OutlookApi;
using PowerPointApi = NetOffice.PowerPointApi;

namespace DesktopApp.OfficeAddin
{
    /// <summary>
    /// COM identity Office uses to load the add-in. The same GUID and ProgId strings are passed to
    /// OfficeRegistry.ComRegister and ComUnregister below, so a change here must be made there too.
    /// </summary>
    [Guid("714FABB9-CBC0-4E4D-B988-39B6AE0514D0"), ProgId("GarnoRix.Addin"), ComVisible(true)]
    public class Addin : IDTExtensibility2, ICustomTaskPaneConsumer, IRibbonExtensibility, IDocumentEventsHandler
    {
        /// <summary>
        /// Set by OnConnectionInternal and null when the host is none of Word, Outlook or
        /// PowerPoint. The ribbon click handlers read IsOutlook from it without a null check.
        /// </summary>
        private IOfficeApplicationInfo officeAppInfo;
        /// <summary>
        /// Handed over by Office through CTPFactoryAvailable. CreateTaskPane and
        /// ClearUnusableInstances use it, and OnDisconnection disposes it and sets it back to null.
        /// </summary>
        private NetOffice.OfficeApi.ICTPFactory ctpFactory;
        /// <summary>
        /// Becomes true only after OnStartupComplete has hooked the host events. Until then ribbon
        /// controls report disabled and unpressed, window lookups return null, invalidation
        /// requests are dropped and broadcast mode changes are ignored. Because it is volatile, a
        /// read on any thread sees the latest write.
        /// </summary>
        private volatile bool startupComplete;
        /// <summary>
        /// Hub of subjects. The host event handlers push into it, OnConnectionInternal subscribes
        /// to it, and every task pane receives it through InitContent.
        /// </summary>
        private HostApplicationEvents hostApplicationEvents = new HostApplicationEvents();
        /// <summary>
        /// Null until InitializeRibbon runs. Each OnNext leads to InvalidateRibbon once startup has
        /// completed. The close handlers call it with ?. but CreateTaskPane does not.
        /// </summary>
        private Subject<Unit> ribbonInvalidation;
        /// <summary>
        /// Each new pane is pushed here by CreateTaskPane. The subscriber set up in Initialize
        /// shows the pane when startActivated is true.
        /// </summary>
        private Subject<ITaskPane> taskPaneCreated;
        /// <summary>
        /// Queried once in InitializeRibbon and passed to every window wrapper and task pane
        /// wrapper.
        /// </summary>
        private PointF DesktopDPI;
        /// <summary>
        /// Decides whether newly created panes open visible. The Outlook ribbon commands and
        /// TryActivateReply set it, the open toggle copies its pressed state into it in Outlook,
        /// and hiding a tracked pane clears it. Ribbon_OpenVelderix_GetPressed also passes it as
        /// createIfNotExists.
        /// </summary>
        private bool startActivated;
        /// <summary>
        /// Started when the type is first initialised and stopped in OnConnection. The elapsed time
        /// is logged after startup completes.
        /// </summary>
        private static Stopwatch addinLoadWatch;
        /// <summary>
        /// OnConnection stores this and the next two fields so that InitializeAll can replay them
        /// into OnConnectionInternal later.
        /// </summary>
        private object applicationInternal;
        private object addInInstInternal;
        private ext_ConnectMode connectModeInternal;
        /// <summary>
        /// Supplied by Office through RibbonOnLoad. InvalidateRibbon does nothing while it is null.
        /// </summary>
        private IRibbonUI ribbonUI;
        /// <summary>
        /// Resolves the logger through LogManager on every access rather than caching it.
        /// </summary>
        private static NLog.ILogger Logger => LogManager.GetLogger(typeof(Addin).FullName);

        /// <summary>
        /// Process-wide registry-backed store, used here only to persist the task pane width.
        /// </summary>
        internal static ILocalStorageService RegistryStorage => Singleton<RegistryStorageService>.Instance;

        static Addin()
        {
            addinLoadWatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Maps a document's underlying COM object to its window wrapper. Entries are added lazily
        /// by the window lookups and by callbacks from the Outlook and PowerPoint wrappers. They
        /// are removed when the document closes or when ClearUnusableInstances finds the document
        /// unusable.
        /// </summary>
        private readonly Dictionary<object, IOfficeWindow> documentWindows = new Dictionary<object, IOfficeWindow>();


        // All the open task panes
        private readonly Dictionary<object, ITaskPane> taskPanes = new Dictionary<object, ITaskPane>();
        /// <summary>
        /// Last known width. The TaskPaneWidth setter compares against it so that the registry is
        /// written only when the width actually changes.
        /// </summary>
        private int _TaskPaneWidth;
        #region MSOffice Connection

        /// <summary>
        /// COM activation needs a public parameterless constructor. All setup happens later in
        /// InitializeAll.
        /// </summary>
        public Addin()
        {
        }

        /// <summary>
        /// Office can ask for the ribbon before OnStartupComplete, so this runs InitializeAll
        /// first. The guard inside InitializeAll makes any later call a no-op. A local empty array
        /// stands in for the custom argument, which this callback does not receive. Any ribbon ID
        /// other than the first three, for example an Outlook read inspector, gets the explorer
        /// XML. Errors are logged and null is returned, so nothing is thrown back into Office.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            try
            {
                Array custom = new object[0];
                InitializeAll(ref custom);

                if (RibbonID == "Microsoft.Word.Document")
                    return ReadString("RibbonUI_Word.xml");
                else if (RibbonID == "Microsoft.PowerPoint.Presentation")
                    return ReadString("RibbonUI_PowerPoint.xml");
                else if (RibbonID == "Microsoft.Outlook.Mail.Compose")
                    return ReadString("RibbonUI_Outlook_Compose.xml");
                else
                    return ReadString("RibbonUI_Outlook_Explorer.xml");
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// Keeps the ribbon handle so that InvalidateRibbon can make Office re-query the callbacks.
        /// </summary>
        public void RibbonOnLoad(IRibbonUI ribbonUI)
        {
            try
            {
                this.ribbonUI = ribbonUI;
            }
            catch (Exception x)
            {
                Logger.Error(x);
            }
        }


        /// <summary>
        /// This and the next two image callbacks return the corporate-configured bitmap when one is
        /// set and otherwise fall back to the bundled resource. The listen icon below always uses
        /// the bundled one.
        /// </summary>
        public Bitmap Ribbon_OpenVelderix_GetImage(NetOffice.OfficeApi.IRibbonControl control)
        {
            return CorporateHelper.CorporateSettingsVelderixIcon ?? Resource.icon_product;
        }

        public Bitmap Ribbon_Rephraser_GetImage(NetOffice.OfficeApi.IRibbonControl control)
        {
            return CorporateHelper.CorporateSettingsRephraseIcon ?? Resource.icon_rephrase;
        }

        public Bitmap Ribbon_Correct_GetImage(NetOffice.OfficeApi.IRibbonControl control)
        {
            return CorporateHelper.CorporateSettingsCorrectIcon ?? Resource.icon_correct;
        }

        public Bitmap Ribbon_Listen_GetImage(NetOffice.OfficeApi.IRibbonControl control)
        {
            return Resource.icon_listen;
        }

        /// <summary>
        /// Reports the open toggle as pressed when the pane for the control's window is visible.
        /// Because startActivated is passed as createIfNotExists, when it is true just asking for
        /// the pressed state creates a pane for the window. The taskPaneCreated subscriber then
        /// shows that pane.
        /// </summary>
        public bool Ribbon_OpenVelderix_GetPressed(NetOffice.OfficeApi.IRibbonControl control)
        {
            if (!startupComplete) return false;

            var officeWindow = GetOfficeWindowForRibbon(control);
            if (officeWindow == null) return false;

            var tp = GetOfficeTaskPaneForDocument(officeWindow.Document, startActivated);
            if (tp == null) return false;

            return tp.Visible;
        }

        /// <summary>
        /// Shared by the command buttons. It creates the window's pane if there is none, sets its
        /// visibility to pressed and then forwards the command. Every caller here passes true, so
        /// the pane is always shown.
        /// </summary>
        private void RibbonCommand(NetOffice.OfficeApi.IRibbonControl control, AddInRibbonCommands command, bool pressed)
        {
            var officeWindow = GetOfficeWindowForRibbon(control);

            if (officeWindow == null) return;

            var tp = GetOfficeTaskPaneForDocument(officeWindow.Document, true);

            if (tp != null)
            {
                tp.Visible = pressed;
                tp.Command(command);
            }
        }

        /// <summary>
        /// In Outlook the toggle's state is copied into startActivated, so panes created later for
        /// other items follow it. The pane is created if missing and then shown or hidden, and the
        /// Open command is sent only when the toggle is pressed.
        /// </summary>
        public void Ribbon_OpenVelderix_Click(NetOffice.OfficeApi.IRibbonControl control, bool pressed)
        {
            if (officeAppInfo.IsOutlook) startActivated = pressed;
            var officeWindow = GetOfficeWindowForRibbon(control);
            if (officeWindow == null) return;

            var tp = GetOfficeTaskPaneForDocument(officeWindow.Document, true);
            if (tp == null) return;

            tp.Visible = pressed;

            if (pressed)
            {
                tp.Command(AddInRibbonCommands.Open);
            }
        }

        /// <summary>
        /// In Outlook, using any command also makes later panes open visible. The same rule applies
        /// to Correct and Listen below.
        /// </summary>
        public void Ribbon_Rephraser_Click(NetOffice.OfficeApi.IRibbonControl control)
        {
            if (officeAppInfo.IsOutlook) startActivated = true;
            RibbonCommand(control, AddInRibbonCommands.Rephrase, true);
        }

        public void Ribbon_Correct_Click(NetOffice.OfficeApi.IRibbonControl control)
        {
            if (officeAppInfo.IsOutlook) startActivated = true;
            RibbonCommand(control, AddInRibbonCommands.Correct, true);
        }

        public void Ribbon_Listen_Click(NetOffice.OfficeApi.IRibbonControl control)
        {
            if (officeAppInfo.IsOutlook) startActivated = true;
            RibbonCommand(control, AddInRibbonCommands.Listen, true);
        }

        /// <summary>
        /// Office calls this again after each InvalidateRibbon, so the controls become enabled
        /// after the invalidation sent at the end of OnStartupComplete.
        /// </summary>
        public bool Ribbon_GetEnabled(NetOffice.OfficeApi.IRibbonControl control)
        {
            return startupComplete;
        }

        /// <summary>
        /// Always reported as unpressed, so a click on this toggle arrives as a press.
        /// </summary>
        public bool Ribbon_ActivateReply_GetPressed(NetOffice.OfficeApi.IRibbonControl control)
        {
            return false;
        }
        /// <summary>
        /// Acts only on a press. When the active explorer is not already showing an inline
        /// response, it tries a reply through TryActivateReply, which also sets startActivated so
        /// the reply's pane opens visible. It assumes an Outlook host.
        /// </summary>
        public void Ribbon_ActivateReply_Click(NetOffice.OfficeApi.IRibbonControl control, bool newEnabledValue)
        {
            var explorer = hostApplicationEvents.Host.Value.AsOutlookApplication.ActiveExplorer();
            if (newEnabledValue)
            {
                if (!explorer.IsActiveInlineResponse())
                {
                    if (!TryActivateReply(control))
                    {
                        Logger.Error("Failed to activate reply.");
                    }
                }
                explorer.IsActiveInlineResponse();
            }
        }


        /// <summary>
        /// The getter reads the registry synchronously on every access by blocking on GetAsync. A
        /// stored value below AppConfig.MinWidth is replaced by AppConfig.InitialWidth. Either way,
        /// the result is also cached in _TaskPaneWidth.
        /// </summary>
        private int TaskPaneWidth
        {
            get
            {
                int width = RegistryStorage.GetAsync<int>("Addin_InitialWidth").ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
                if (width >= AppConfig.MinWidth)
                {
                    return _TaskPaneWidth = width;
                }
                return _TaskPaneWidth = AppConfig.InitialWidth;
            }
            // The registry write is started but not awaited.
            set
            {
                if (_TaskPaneWidth != value)
                {
                    _TaskPaneWidth = value;
                    RegistryStorage.SetAsync("Addin_InitialWidth", value);
                }
            }
        }

        /// <summary>
        /// Builds the pane for one document. It finds or creates the window wrapper, creates a
        /// hidden pane docked to the right of that window, and wraps it with the desktop DPI. It
        /// then registers the pane, wires width persistence and visibility handling, and publishes
        /// it on taskPaneCreated. A failure to create the pane is logged and rethrown to the
        /// caller.
        /// </summary>
        private ITaskPane CreateTaskPane(OfficeDocument doc)
        {
            // This must match the ProgId that RegisterFunction gives the task pane control class,
            // because the factory instantiates the control by this name.
            var ctpTypeName = "GarnoRix.OfficeAddin.AppTaskPane";

            NetOffice.OfficeApi._CustomTaskPane ctp;
            var officeWindow = GetOfficeWindowForDocument(doc);

            try
            {
                // Passing the window's COM object as parent ties the pane to that window, not to
                // the whole application.
                ctp = ctpFactory.CreateCTP(ctpTypeName, "GarnoRix", officeWindow.COMObject);
                ctp.Width = TaskPaneWidth;
                ctp.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                // Restricts docking to the left or right side.
                ctp.DockPositionRestrict = MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNoHorizontal;

                // Created hidden. The taskPaneCreated subscriber or a ribbon command shows it
                // later.
                ctp.Visible = false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw;
            }

            ITaskPane tpw = new TaskPaneWrapper(ctp, DesktopDPI);
            // Keyed by the document's COM object, which is the key GetOfficeTaskPaneForDocument,
            // ShutdownForDocument and ClearUnusableInstances look up. It is registered before
            // InitContent runs.
            taskPanes[doc.COMObject] = tpw;
            tpw.TaskPane.InitContent(hostApplicationEvents, doc, officeAppInfo, officeWindow);

            //when width of taskpane change, save last width

            var onSizeChange = new Subject<ITaskPane>();
            // Throttle saves a width only after one second with no further size change. While an
            // edge is dragged, many events arrive and only the final width is persisted. The
            // disposal check covers a pane that closed before the timer fired.
            onSizeChange.Throttle(TimeSpan.FromSeconds(1)).Subscribe(_ =>
            {
                if (!tpw.IsDisposed)
                {
                    TaskPaneWidth = tpw.Width;
                }
            });
            // Attaches the size handler at most once per pane, the first time the pane is seen
            // visible. The flag is captured by the closure, so each pane has its own.
            bool taskpaneSubscriptionInitialized = false;
            Action initTaskpaneSubscription = () =>
            {
                if (!taskpaneSubscriptionInitialized)
                {
                    taskpaneSubscriptionInitialized = true;
                    tpw.TaskPane.OnSizeChanged += () =>
                    {
                        onSizeChange.OnNext(tpw);
                    };
                }
            };

            // Covers a pane that is already visible here. Otherwise the VisibilityChanged handler
            // attaches the size subscription on the first show.
            if (tpw.Visible)
            {
                initTaskpaneSubscription();
            }
            // When the pane is hidden while still registered, startActivated is cleared, so the
            // user closing a pane stops auto-opening. ShutdownForDocument removes the entry before
            // hiding, so a document close does not clear the flag. Every change is forwarded to
            // the pane content and triggers a ribbon refresh so the toggle matches.
            tpw.VisibilityChanged += (s, e) =>
            {
                if (e)
                {
                    initTaskpaneSubscription();
                }
                else
                {
                    if (taskPanes.ContainsKey(doc.COMObject))
                    {
                        //on taskpane Close, Deactivate startActivated in order to not create task pane on the next time selected.
                        startActivated = false;
                    }
                }
                tpw.TaskPane?.OnVisibilityChanged(e);
                ribbonInvalidation.OnNext(Unit.Default);
            };

            // The subscriber runs synchronously via Scheduler.Immediate. When startActivated is
            // set, the pane is therefore visible before this method returns.
            taskPaneCreated.OnNext(tpw);

            // Returns at once after its first call, so only the first pane creation starts the
            // listener.
            ListenBroadCastMessages();

            return tpw;
        }

        /// <summary>
        /// Any exception while probing the document counts as unusable and is logged.
        /// </summary>
        private bool DocumentIsUsable(IOfficeWindow officeWindow)
        {
            try
            {
                return officeWindow.Document.IsUsable();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Iterates a snapshot because entries are removed during the loop. For each unusable
        /// window, its pane is detached from the factory and disposed, and both dictionary entries
        /// are dropped. Exceptions while reaching a dead document are swallowed, and the wrapper is
        /// still disposed and removed by its original key.
        /// </summary>
        private void ClearUnusableInstances()
        {
            foreach (var item in documentWindows.ToList())
            {
                if (!DocumentIsUsable(item.Value))
                {
                    try
                    {
                        OfficeDocument doc = item.Value.Document;

                        if (taskPanes.TryGetValue(doc.COMObject, out ITaskPane tp))
                        {
                            taskPanes.Remove(doc.COMObject);
                            ctpFactory.RemoveChildObject(tp.CTP);
                            tp.CTP.Dispose();
                        }
                        if (documentWindows.ContainsKey(doc.COMObject))
                        {
                            documentWindows.Remove(doc.COMObject);
                        }
                    }
                    catch (Exception) { }

                    item.Value.Dispose();
                    documentWindows.Remove(item.Key);
                }
            }
        }

        /// <summary>
        /// The minimum is scaled by the pane's horizontal DPI ratio and truncated. With a ratio of
        /// 1.5 and a MinWidth of 300 the desired width is 450, so a 400-pixel pane is widened.
        /// Disposed or null panes are ignored, and errors are logged.
        /// </summary>
        public void EnsureMinimumWidth(ITaskPane taskPane)
        {
            if (taskPane != null && !taskPane.IsDisposed)
            {
                try
                {
                    System.Drawing.PointF dpi = taskPane.DpiRatio;
                    float xDpi = dpi.X;
                    int desiredWidth = (int)(xDpi * AppConfig.MinWidth);
                    if (taskPane.Width < desiredWidth)
                    {
                        SendKeys.Send("{ESC}");
                        taskPane.Width = desiredWidth;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }
        #endregion

        /// <summary>
        /// Office passes the raw factory through this consumer callback, and it is wrapped as a
        /// NetOffice proxy. This must happen before any CreateTaskPane call. Errors go to Halt,
        /// which only logs them.
        /// </summary>
        public void CTPFactoryAvailable(object ctpFactoryInst)
        {
            TryAndHaltOnError(() =>
            {
                ctpFactory = new NetOffice.OfficeApi.ICTPFactory(null, ctpFactoryInst);
            });
        }

        #region PowerPoint
        /// <summary>
        /// Holding the application proxy keeps its event subscriptions alive for the session.
        /// </summary>
        private NetOffice.PowerPointApi.Application powerpoint;

        /// <summary>
        /// New and opened presentations share one handler, so both lead to pane creation through
        /// DocumentOpened. Closing is routed to the single-argument handler below.
        /// </summary>
        private void ConnectToPowerPointInstance(NetOffice.PowerPointApi.Application applicationInstance)
        {
            powerpoint = applicationInstance;
            powerpoint.WindowSelectionChangeEvent += new NetOffice.PowerPointApi.Application_WindowSelectionChangeEventHandler(Powerpoint_WindowSelectionChangeEvent);
            powerpoint.PresentationOpenEvent += new NetOffice.PowerPointApi.Application_PresentationOpenEventHandler(Powerpoint_PresentationOpenEvent);
            powerpoint.NewPresentationEvent += new NetOffice.PowerPointApi.Application_NewPresentationEventHandler(Powerpoint_PresentationOpenEvent);
            powerpoint.PresentationCloseEvent += new NetOffice.PowerPointApi.Application_PresentationCloseEventHandler(Powerpoint_PresentationBeforeCloseEvent);
        }

        /// <summary>
        /// Publishes a fresh wrapper of the closing presentation. The subscriber in
        /// OnConnectionInternal disposes its pane and window. Errors are logged without a dialog.
        /// </summary>
        private void Powerpoint_PresentationBeforeCloseEvent(NetOffice.PowerPointApi.Presentation pres)
        {
            try
            {
                hostApplicationEvents?.BeforeDocumentClosedSubject?.OnNext(new OfficeDocument(pres));
                ribbonInvalidation?.OnNext(Unit.Default);
            }
            catch (Exception ex)
            {
                Halt(ex, false);
            }
        }

        private void Powerpoint_PresentationBeforeCloseEvent(NetOffice.PowerPointApi.Presentation pres, ref bool cancel)
        {
        }

        /// <summary>
        /// Feeds the DocumentOpened subscription, which calls CreateTaskPane.
        /// </summary>
        private void Powerpoint_PresentationOpenEvent(NetOffice.PowerPointApi.Presentation pres)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.DocumentOpenedSubject.OnNext(new OfficeDocument(pres));
            });
        }

        /// <summary>
        /// Selection changes are wrapped and forwarded to the pane content through the host events.
        /// </summary>
        private void Powerpoint_WindowSelectionChangeEvent(NetOffice.PowerPointApi.Selection sel)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.WindowSelectionChangedSubject.OnNext(new OfficeDocumentSelection(sel));
            });
        }
        #endregion

        #region Word
        private NetOffice.WordApi.Application word;

        /// <summary>
        /// New and opened documents both go to WordDocumentOpen, so each one gets a pane. The
        /// handlers take a cancel argument but never set it, so Word always proceeds with its own
        /// action.
        /// </summary>
        private void ConnectToWordInstance(NetOffice.WordApi.Application applicationInstance)
        {
            word = applicationInstance;
            
            // Register all available Word events
            word.WindowSelectionChangeEvent += new NetOffice.WordApi.Application_WindowSelectionChangeEventHandler(WordWindowSelectionChange);
            word.DocumentBeforeCloseEvent += new NetOffice.WordApi.Application_DocumentBeforeCloseEventHandler(WordDocumentBeforeClose);
            word.WindowBeforeRightClickEvent += new NetOffice.WordApi.Application_WindowBeforeRightClickEventHandler(WordWindowBeforeRightClick);
            word.DocumentBeforeSaveEvent += new NetOffice.WordApi.Application_DocumentBeforeSaveEventHandler(WordDocumentBeforeSave);
            word.WindowSizeEvent += new NetOffice.WordApi.Application_WindowSizeEventHandler(WordWindowSize);
            word.DocumentOpenEvent += new NetOffice.WordApi.Application_DocumentOpenEventHandler(WordDocumentOpen);
            word.NewDocumentEvent += new NetOffice.WordApi.Application_NewDocumentEventHandler(WordDocumentOpen);
            word.WindowActivateEvent += new NetOffice.WordApi.Application_WindowActivateEventHandler(WordWindowActivate);
            word.WindowDeactivateEvent += new NetOffice.WordApi.Application_WindowDeactivateEventHandler(WordWindowDeActivate);
            word.DocumentChangeEvent += new NetOffice.WordApi.Application_DocumentChangeEventHandler(WordDocumentChange);
            word.WindowBeforeDoubleClickEvent += new NetOffice.WordApi.Application_WindowBeforeDoubleClickEventHandler(WordWindowBeforeDoubleClickEvent) ;
        }

        /// <summary>
        /// Forwards the double-clicked selection. Leaving cancel untouched lets Word handle the
        /// click normally.
        /// </summary>
        private void WordWindowBeforeDoubleClickEvent(NetOffice.WordApi.Selection sel, ref bool cancel)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.WindowBeforeDoubleClickSubject.OnNext(new OfficeDocumentSelection(sel));
            });
        }

        private void WordDocumentChange()
        {
            Document doc = null;
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.DocumentChangedSubject.OnNext(doc);
            });
        }

        /// <summary>
        /// Deactivate and activate pass the raw Word document and window together as a tuple.
        /// </summary>
        private void WordWindowDeActivate(Document doc, Window wn)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.WindowDeActivatedSubject.OnNext(new Tuple<Document, Window>(doc, wn));
            });
        }

        private void WordWindowActivate(Document doc, Window wn)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.WindowActivatedSubject.OnNext(new Tuple<Document, Window>(doc, wn));
            });
        }

        /// <summary>
        /// Wraps the document and publishes it, which leads to CreateTaskPane through the
        /// DocumentOpened subscription.
        /// </summary>
        public void WordDocumentOpen(NetOffice.WordApi.Document document)
        {
            var doc = new OfficeDocument(document);
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.DocumentOpenedSubject.OnNext(doc);
            });
        }

        private void WordWindowSize(NetOffice.WordApi.Document doc, NetOffice.WordApi.Window wn)
        {
            TryAndHaltOnError(() =>
            {
                this.hostApplicationEvents.WindowSizeChangedSubject.OnNext(new Tuple<NetOffice.WordApi.Document, NetOffice.WordApi.Window>(doc, wn));
            });
        }

        /// <summary>
        /// Unlike open and close, this publishes the raw Word document rather than an
        /// OfficeDocument wrapper. Saving is never cancelled.
        /// </summary>
        public void WordDocumentBeforeSave(NetOffice.WordApi.Document doc, ref bool saveAsUI, ref bool cancel)
        {
            TryAndHaltOnError(() =>
            {
                this.hostApplicationEvents.BeforeDocumentSavedSubject.OnNext(doc);
            });
        }

        /// <summary>
        /// Same close path as PowerPoint. The pane and window wrapper are disposed by the
        /// BeforeDocumentClosed subscriber, and the ribbon is refreshed.
        /// </summary>
        public void WordDocumentBeforeClose(NetOffice.WordApi.Document doc, ref bool cancel)
        {
            try
            {
                hostApplicationEvents?.BeforeDocumentClosedSubject?.OnNext(new OfficeDocument(doc));
                ribbonInvalidation?.OnNext(Unit.Default);
            }
            catch (Exception ex)
            {
                Halt(ex, false);
            }
        }

        public void WordDocumentBeforePrint(NetOffice.WordApi.Document doc, ref bool cancel)
        {
        }

        /// <summary>
        /// Forwards the right-clicked selection. The context menu still opens because cancel is
        /// left false.
        /// </summary>
        public void WordWindowBeforeRightClick(NetOffice.WordApi.Selection sel, ref bool cancel)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.BeforeRightClickSubject.OnNext(new OfficeDocumentSelection(sel));
            });
        }

        public void WordWindowSelectionChange(NetOffice.WordApi.Selection sel)
        {
            TryAndHaltOnError(() =>
            {
                this.hostApplicationEvents.WindowSelectionChangedSubject.OnNext(new OfficeDocumentSelection(sel));
            });
        }
        #endregion

        #region Outlook
        private NetOffice.OutlookApi.Application outlook;
        private OutlookApi._Explorer outlookExplorerReplacedObject; // The only way to keep a reference on NetOffice objects to prevent them to be released
        private Explorer outlookExplorer;
        /// <summary>
        /// Created on the first call to ListenBroadCastMessages. A non-null value means the
        /// listener is already running.
        /// </summary>
        private WindowsMessageListenerService _wmListener;

        /// <summary>
        /// Only for Office 2013 or later. Only the explorer that is active at this moment is hooked
        /// for inline responses. A failure is logged and Outlook continues without inline-response
        /// events.
        /// </summary>
        private void ConnectToOutlookInstance(NetOffice.OutlookApi.Application applicationInstance, IOfficeApplicationInfo connectedApp)
        {
            outlook = applicationInstance;

            if (connectedApp.IsOffice2013OrLater)
            {
                try
                {
                    outlookExplorerReplacedObject = outlook.ActiveExplorer();
                    outlookExplorer = new NetOffice.OutlookApi.Explorer(outlookExplorerReplacedObject);

                    // Monitors InlineResponseEvent for Outlook Explorer (Outlook 2013 and later)
                    outlookExplorer.InlineResponseEvent += new Explorer_InlineResponseEventHandler(OutlookExplorer_InlineResponseEvent);

                    GC.KeepAlive(outlookExplorerReplacedObject);
                    GC.KeepAlive(outlookExplorer);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// The item is cast to MailItem, so a non-mail item is published as null.
        /// </summary>
        private void OutlookExplorer_InlineResponseEvent(NetOffice.ICOMObject item)
        {
            TryAndHaltOnError(() =>
            {
                this.hostApplicationEvents.InlineResponseOpenedSubject.OnNext(item as NetOffice.OutlookApi.MailItem);
            });
        }
        #endregion

        #region OfficeObjects
        /// <summary>
        /// Only records its arguments and stops the load timer. The real initialisation waits for
        /// InitializeAll. A failure to stop the timer is ignored.
        /// </summary>
        void IDTExtensibility2.OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            applicationInternal = application;
            connectModeInternal = connectMode;
            addInInstInternal = addInInst;

            try
            {
                addinLoadWatch?.Stop();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Clears the stored host references. It runs on disconnection and on Outlook's quit event.
        /// </summary>
        private void Shutdown()
        {
            applicationInternal = null;
            addInInstInternal = null;
        }

        /// <summary>
        /// Removes the entry before hiding the pane, so the VisibilityChanged handler does not
        /// treat this as a user close and clear startActivated.
        /// </summary>
        private void ShutdownForDocument(OfficeDocument doc)
        {
            if (taskPanes.TryGetValue(doc.COMObject, out ITaskPane taskPane))
            {
                taskPanes.Remove(doc.COMObject);
                taskPane.Visible = false;
                taskPane.Dispose();
            }
        }
        /// <summary>
        /// Releases the pane factory and the Outlook explorer proxies. Any error is logged rather
        /// than thrown into Office.
        /// </summary>
        void IDTExtensibility2.OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            try
            {
                Shutdown();
                ctpFactory?.Dispose();
                ctpFactory = null;
                outlookExplorerReplacedObject?.Dispose();
                outlookExplorerReplacedObject = null;
                outlookExplorer?.Dispose();
                outlookExplorer = null;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Detects the host and wires the add-in to it. When detection returns null, nothing is
        /// subscribed.
        /// </summary>
        private void OnConnectionInternal(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            officeAppInfo = DetectOfficeApplication(application, connectMode == ext_ConnectMode.ext_cm_Startup);
            if (officeAppInfo != null)
            {
                hostApplicationEvents.HostProperty.Set(officeAppInfo);

                // Every opened document gets a pane, whether the document came from an open or a
                // new-document event.
                hostApplicationEvents.DocumentOpened.Subscribe((doc) =>
                {
                    CreateTaskPane(doc);
                });

                if (officeAppInfo.IsOutlook)
                {
                    if (officeAppInfo.IsOffice2010OrLater)
                    {
                        // The quit event is hooked only for Outlook 2010 or later.
                        officeAppInfo.AsOutlookApplication.QuitEvent += OnConnectionOutlookQuitEvent;
                    }
                }

                // Close chain: dispose the document's pane, sweep windows whose documents became
                // unusable, dispose this document's window wrapper, then refresh the ribbon.
                hostApplicationEvents.BeforeDocumentClosed.Subscribe((doc) =>
                {
                    ShutdownForDocument(doc);
                    ClearUnusableInstances();
                    try
                    {
                        if (documentWindows.TryGetValue(doc.COMObject, out IOfficeWindow officeWindow))
                        {
                            documentWindows.Remove(doc.COMObject);
                            officeWindow.Dispose();
                        }
                    }
                    catch (Exception)
                    {
                        // In some cases, the retrieved object is already released and we get a System.InvalidCastException. It's here to be sure to quit without leaving ghost processes
                    }
                    // The ribbon is refreshed so toggle states in the remaining windows are
                    // re-queried.
                    ribbonInvalidation.OnNext(Unit.Default);
                });

                if (connectMode != ext_ConnectMode.ext_cm_Startup)
                {
                    // User installed the component while Office was already running. We don't wait for its startup to connect to it.
                    ((IDTExtensibility2)this).OnStartupComplete(ref custom);
                }
            }
        }

        private void OnConnectionOutlookQuitEvent()
        {
            Shutdown();
        }

        // Let's start up...
        private bool isInitializedAll;

        /// <summary>
        /// Runs once per instance, whichever caller comes first. The logger is configured before
        /// anything else, so later steps can log. The subjects are created before
        /// OnConnectionInternal, whose close subscription uses ribbonInvalidation. A null custom
        /// array is replaced with an empty one.
        /// </summary>
        private void InitializeAll(ref Array custom)
        {
            if (isInitializedAll) return;

            isInitializedAll = true;

            InitializeStatic();
            Initialize();

            if (custom == null)
                custom = new object[0];
            OnConnectionInternal(applicationInternal, connectModeInternal, addInInstInternal, ref custom);
        }

        /// <summary>
        /// Invalidation requests made before startup completes are dropped. OnStartupComplete sends
        /// one itself right after setting the flag.
        /// </summary>
        private void InitializeRibbon()
        {
            // We get the current DPI to pass it to the task panes
            DesktopDPI = WinApiStatics.QueryDesktopDpi();

            ribbonInvalidation = new Subject<Unit>();
            // Scheduler.Immediate runs the subscriber synchronously on the caller's thread.
            ribbonInvalidation.ObserveOn(Scheduler.Immediate).Subscribe(_ =>
            {
                if (startupComplete)
                {
                    InvalidateRibbon();
                }
            });
        }
        /// <summary>
        /// Invalidate makes Office call GetPressed, GetEnabled and the image callbacks again.
        /// Before RibbonOnLoad this does nothing, and errors from Office are ignored.
        /// </summary>
        private void InvalidateRibbon()
        {
            if (ribbonUI != null)
            {
                try
                {
                    ribbonUI.Invalidate();

                }
                catch
                {
                }
            }
        }
        private static void InitializeStatic()
        {
            AppConfig.ConfigureLogger(true);
        }

        /// <summary>
        /// Creates the subjects that CreateTaskPane and the ribbon handlers depend on. A pane shown
        /// here raises VisibilityChanged, which attaches its size subscription.
        /// </summary>
        private void Initialize()
        {
            InitializeRibbon();

            taskPaneCreated = new Subject<ITaskPane>();
            taskPaneCreated.ObserveOn(Scheduler.Immediate).Subscribe((tp) =>
            {
                if (startActivated)
                {
                    tp.Visible = true;
                }
            });
        }

        /// <summary>
        /// Ensures initialisation, then hooks the host-specific events. startupComplete becomes
        /// true only when this succeeds. For any other host type an exception is thrown and logged
        /// by Halt, and the ribbon stays disabled. The load time is logged on a background task.
        /// </summary>
        void IDTExtensibility2.OnStartupComplete(ref Array custom)
        {
            InitializeAll(ref custom);

            try
            {

                switch (officeAppInfo.ApplicationType)
                {
                    case OfficeApplicationType.Word:
                        ConnectToWordInstance((NetOffice.WordApi.Application)officeAppInfo.ApplicationInstance);
                        break;
                    case OfficeApplicationType.PowerPoint:
                        ConnectToPowerPointInstance((NetOffice.PowerPointApi.Application)officeAppInfo.ApplicationInstance);
                        break;
                    case OfficeApplicationType.Outlook:
                        ConnectToOutlookInstance((NetOffice.OutlookApi.Application)officeAppInfo.ApplicationInstance, officeAppInfo);
                        break;
                    default:
                        throw new Exception("Application type " + officeAppInfo.ApplicationType.ToString() + " is not handled.");
                }

                startupComplete = true;
                ribbonInvalidation.OnNext(Unit.Default);
            }
            catch (Exception ex)
            {
                Halt(ex, false);
            }


            Task.Factory.StartNew(() =>
            {
                Logger.Debug("Addin load time: " + addinLoadWatch?.ElapsedMilliseconds);
            });
        }

        void IDTExtensibility2.OnAddInsUpdate(ref Array custom)
        { }

        void IDTExtensibility2.OnBeginShutdown(ref Array custom)
        { }

        /// <summary>
        /// Resource names are the namespace prefix plus the file name, for example
        /// DesktopApp.OfficeAddin.RibbonUI_Word.xml. A missing resource throws IOException, which
        /// GetCustomUI catches.
        /// </summary>
        private static string ReadString(string fileName)
        {
            System.IO.Stream stream = typeof(Addin).Assembly.GetManifestResourceStream("DesktopApp.OfficeAddin." + fileName);
            if (stream == null)
                throw new IOException("Error accessing resource Stream.");

            System.IO.StreamReader textStreamReader = new System.IO.StreamReader(stream);
            if (textStreamReader == null)
                throw new IOException("Error accessing resource File.");

            string text = textStreamReader.ReadToEnd();
            stream.Close();
            textStreamReader.Close();
            return text;
        }

        #region COM Register

        /// <summary>
        /// Runs at COM registration time. It registers the add-in class and the task pane control
        /// class under their GUIDs and ProgIds, then registers the add-in with each application in
        /// Consts.OfficeApps. The control assembly is loaded with a relative path, which LoadFrom
        /// resolves against the current directory. Errors are shown in a message box instead of
        /// being thrown.
        /// </summary>
        [ComRegisterFunction()]
        public static void RegisterFunction(Type type)
        {
            try
            {

                var localAssembly = System.Reflection.Assembly.GetAssembly(typeof(Addin));
                var localCodeBase = localAssembly.CodeBase;
                var localVersion = localAssembly.GetName().Version.ToString();
                var localClass = localAssembly.GetName().Name;

                var webAssembly = System.Reflection.Assembly.LoadFrom("GarnoRix.Addin.Control.dll");
                var webCodeBase = webAssembly.CodeBase;
                var webVersion = webAssembly.GetName().Version.ToString();
                var webClass = webAssembly.GetName().Name;

                OfficeRegistry.ComRegister("714FABB9-CBC0-4E4D-B988-39B6AE0514D0", "GarnoRix.Addin", "DesktopApp.OfficeAddin.Addin", localCodeBase, localVersion, localClass);
                OfficeRegistry.ComRegister("A0419568-95A6-3495-A97F-5DB8B5513794", "GarnoRix.OfficeAddin.AppTaskPane", "DesktopApp.OfficeAddin.Control.AppTaskPane", webCodeBase, webVersion, webClass);

                foreach (var application in Consts.OfficeApps)
                {
                    OfficeRegistry.RegisterOffice(application);
                }
            }
            catch (Exception ex)
            {
                var message = string.Format("\n\nDetails:\n\n{0}", ex.Message);
                MessageBox.Show("An error occured." + message, "Register GarnoRix.Addin");
            }
        }

        /// <summary>
        /// Mirrors RegisterFunction by removing both COM classes and the registration with each
        /// Office application. Errors are shown rather than thrown.
        /// </summary>
        [ComUnregisterFunction()]
        public static void UnregisterFunction(Type type)
        {
            try
            {
                OfficeRegistry.ComUnregister("714FABB9-CBC0-4E4D-B988-39B6AE0514D0", "GarnoRix.Addin");
                OfficeRegistry.ComUnregister("A0419568-95A6-3495-A97F-5DB8B5513794", "GarnoRix.OfficeAddin.AppTaskPane");


                foreach (var application in Consts.OfficeApps)
                {
                    OfficeRegistry.UnregisterOffice(application);
                }
            }
            catch (Exception ex)
            {
                var message = string.Format("\n\nDetails:\n\n{0}", ex.Message);
                MessageBox.Show("An error occured." + message, "Unregister GarnoRix.Addin");
            }
        }
        #endregion

        /// <summary>
        /// Tries Word, then Outlook, then PowerPoint. Select is lazy, so First stops at the first
        /// non-null result and the remaining factories are never called. When all return null,
        /// First throws InvalidOperationException and the method returns null. An
        /// InvalidOperationException raised inside a factory is caught the same way.
        /// </summary>
        private IOfficeApplicationInfo DetectOfficeApplication(object application, bool connectModeIsStartup)
        {
            IOfficeApplicationInfo appInfo;
            var officeAppInfoCreators = new Func<IOfficeApplicationInfo>[]
            {
                () =>
                {
                    return OfficeApplicationInfoFactory.GetAppInstance(a=>new NetOffice.WordApi.Application(null, a), a=>a.Version, a=>a.Name, OfficeApplicationType.Word, application, connectModeIsStartup);
                },
                () => 
                {
                    return OfficeApplicationInfoFactory.GetAppInstance(a=>new NetOffice.OutlookApi.Application(null, a), a=>a.Version, a=>a.Name, OfficeApplicationType.Outlook, application, connectModeIsStartup);
                },
                () =>
                {
                    return OfficeApplicationInfoFactory.GetAppInstance(a=>new NetOffice.PowerPointApi.Application(null, a), a=>a.Version, a=>a.Name, OfficeApplicationType.PowerPoint, application, connectModeIsStartup);
                },
            };
            try
            {
                appInfo = officeAppInfoCreators.Select(x => x()).First(x => x != null);
            }
            catch (InvalidOperationException)
            {
                Logger.Error("Unsupported host application");
                appInfo = null;
            }

            return appInfo;
        }

        /// <summary>
        /// Returns the existing pane for the document. A new one is created only when
        /// createIfNotExists is true and the host is one of the three supported types, otherwise
        /// the result is null.
        /// </summary>
        private ITaskPane GetOfficeTaskPaneForDocument(OfficeDocument document, bool createIfNotExists)
        {
            //if the object is exists as task pane, so just return it
            if (taskPanes.TryGetValue(document.COMObject, out ITaskPane ctp))
            {
                return ctp;
            }

            //if the task pane not exists, create it, and return it - by application type
            if (hostApplicationEvents.Host.Value.ApplicationType == OfficeApplicationType.Word)
            {
                if (createIfNotExists)
                {
                    return CreateTaskPane(document);
                }
            }
            else if (hostApplicationEvents.Host.Value.ApplicationType == OfficeApplicationType.Outlook)
            {
                if (createIfNotExists)
                {
                    return CreateTaskPane(document);
                }
            }
            else if (hostApplicationEvents.Host.Value.ApplicationType == OfficeApplicationType.PowerPoint)
            {
                if (createIfNotExists)
                {
                    return CreateTaskPane(document);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the cached wrapper when there is one. For Word, it wraps the document's active
        /// window and caches it. For Outlook, it uses the application's active inspector whatever
        /// document was passed. For PowerPoint, it goes through GetPowerPointPresentation. Any
        /// other host throws.
        /// </summary>
        private IOfficeWindow GetOfficeWindowForDocument(OfficeDocument document)
        {
            if (documentWindows.TryGetValue(document.COMObject, out IOfficeWindow existingDocumentWindow))
            {
                return existingDocumentWindow;
            }

            if (hostApplicationEvents.Host.Value.ApplicationType == OfficeApplicationType.Word)
            {
                var pWindow = new NetOffice.WordApi.Window(document.AsWordDocument.ActiveWindow);
                var wordWindow = new WordWindow(pWindow, DesktopDPI);
                documentWindows[document.COMObject] = wordWindow;
                return wordWindow;
            }
            else if (hostApplicationEvents.Host.Value.ApplicationType == OfficeApplicationType.Outlook)
            {
                NetOffice.OutlookApi._Inspector inspector = hostApplicationEvents.Host.Value.AsOutlookApplication.ActiveInspector();

                return GetOutlookInspector(inspector);
            }
            else if (hostApplicationEvents.Host.Value.ApplicationType == OfficeApplicationType.PowerPoint)
            {
                var presentation = document.AsPowerPointPresentation;
                return GetPowerPointPresentation(presentation);
            }

            throw new InvalidOperationException("Unhandled application type " + hostApplicationEvents.Host.Value.ApplicationType);
        }

        /// <summary>
        /// Maps the window a ribbon control belongs to onto its wrapper. It returns null before
        /// startup or when Office gives no context.
        /// </summary>
        private IOfficeWindow GetOfficeWindowForRibbon(NetOffice.OfficeApi.IRibbonControl control)
        {
            if (!startupComplete) return null;

            if (control.Context == null)
                return null;

            if (hostApplicationEvents.Host.Value.ApplicationType == OfficeApplicationType.Word)
            {
                IOfficeWindow officeWindow = null;
                var selectedWindow = new NetOffice.WordApi.Window(null, control.Context);

                Document doc;
                try
                {
                    // A COM failure reading the document is logged with its HRESULT and rethrown
                    // to the ribbon callback.
                    doc = selectedWindow.Document;
                }
                catch (COMException e)
                {
                    Logger.Error(e,"Failed to get Document: " + e.ErrorCode);
                    throw;
                }
                if (doc != null)
                {
                    if (!documentWindows.TryGetValue(doc.UnderlyingObject, out officeWindow))
                    {

                        officeWindow = new WordWindow(selectedWindow, DesktopDPI);
                        documentWindows[doc.UnderlyingObject] = officeWindow;
                    }
                }

                return officeWindow;

            }
            else if (hostApplicationEvents.Host.Value.ApplicationType == OfficeApplicationType.PowerPoint)
            {
                // The context is wrapped as a presentation and its Parent must be a presentation,
                // otherwise this throws.
                PowerPointApi.Presentation pres = new NetOffice.PowerPointApi._Presentation(null, control.Context).Parent as PowerPointApi.Presentation;

                if (pres == null)
                {
                    throw new Exception("Cannot get presentation!");
                }

                return GetPowerPointPresentation(pres);
            }
            else if (hostApplicationEvents.Host.Value.ApplicationType == OfficeApplicationType.Outlook)
            {
                OutlookApi._Inspector inspector = new OutlookApi._Inspector(null, control.Context);

                return GetOutlookInspector(inspector);
            }
            else
            {
                throw new Exception("GetRibbon: unknown app type");
            }
        }

        /// <summary>
        /// Handles both Outlook context kinds. For an explorer, it needs an active inline response
        /// whose Word editor is a document. For an inspector, it uses the inspector's Word editor.
        /// New wrappers receive a callback that stores them in documentWindows. Every other case is
        /// logged and returns null.
        /// </summary>
        private IOfficeWindow GetOutlookInspector(OutlookApi._Inspector inspector)
        {
            try
            {
                if (inspector.Class == NetOffice.OutlookApi.Enums.OlObjectClass.olExplorer)
                {
                    OutlookApi._Explorer explorer = hostApplicationEvents.Host.Value.AsOutlookApplication.ActiveExplorer();

                    if (explorer.ActiveInlineResponse == null)
                    {
                        // Falls through to the exception below, so this case is logged twice and
                        // null is returned.
                        Logger.Error("Failed to get Outlook ActiveInlineResponse");
                    }
                    else if (explorer.ActiveInlineResponseWordEditor is NetOffice.WordApi.Document doc)
                    {
                        if (!documentWindows.TryGetValue(doc.UnderlyingObject, out IOfficeWindow officeWindow))
                        {
                            return new OutlookInlineResponseInspector(explorer, DesktopDPI, this, x =>
                            {
                                documentWindows[x.Document.COMObject] = x;
                            });
                        }

                        return officeWindow;
                    }
                }
                else if (inspector.Class == NetOffice.OutlookApi.Enums.OlObjectClass.olInspector)
                {
                    var doc = inspector.WordEditor as NetOffice.WordApi.Document;
                    if (doc != null)
                    {
                        if (!documentWindows.TryGetValue(doc.UnderlyingObject, out IOfficeWindow officeWindow))
                        {
                            return new OutlookInspector(inspector, DesktopDPI, this, x =>
                            {
                                documentWindows[x.Document.COMObject] = x;
                            });
                        }

                        return officeWindow;
                    }
                }
  
                throw new Exception("Failed to initialize Outlook inspector");
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return null;
        }

        /// <summary>
        /// Returns the cached wrapper for the presentation. Otherwise it creates one that records
        /// itself in documentWindows through the callback. Errors are logged and null is returned.
        /// </summary>
        private IOfficeWindow GetPowerPointPresentation(PowerPointApi.Presentation presentation)
        {
            try
            {
                if (!documentWindows.TryGetValue(presentation.UnderlyingObject, out IOfficeWindow officeWindow))
                {
                    return new PowerPointInspector(presentation, DesktopDPI, this, x =>
                    {
                        documentWindows[x.Document.COMObject] = x;
                    });
                }

                return officeWindow;

            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return null;
        }

        /// <summary>
        /// Sets startActivated before trying, so the reply's pane opens visible. An inspector runs
        /// the Reply command directly. An explorer needs exactly one selected item, and that item
        /// must be a mail item. Outlook's Selection is 1-based, so index 1 is that item. Any other
        /// context or failure returns false.
        /// </summary>
        public bool TryActivateReply(NetOffice.OfficeApi.IRibbonControl control)
        {
            if (control.Context != null)
            {
                startActivated = true;

                NetOffice.OutlookApi._Inspector inspector = new NetOffice.OutlookApi._Inspector(null, control.Context);



                if (inspector.Class == NetOffice.OutlookApi.Enums.OlObjectClass.olInspector)
                {
                    try
                    {
                        inspector.CommandBars.ExecuteMso("Reply");
                        return true;
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Failed to Reply");
                        return false;
                    }
                }
                else if (inspector.Class == NetOffice.OutlookApi.Enums.OlObjectClass.olExplorer)
                {
                    try
                    {
                        OutlookApi._Explorer explorer = inspector.Application.ActiveExplorer();
                        if (explorer.Selection.Count != 1)
                        {
                            return false;
                        }
                        if (explorer.Selection[1] as NetOffice.OutlookApi.MailItem == null)
                        {
                            Logger.Error("MailItem is null.");
                            return false;
                        }

                        explorer.CommandBars.ExecuteMso("Reply");
                        return true;
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Failed to 'Reply'");
                        return false;
                    }
                }
                else
                {
                    Logger.Error("The ribbon control context is not an Outlook Explorer.");
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        #region Error handling
        /// <summary>
        /// Logs the error and, when showDialog is set, shows a message box. It does not disconnect
        /// or unload anything. An AggregateException is flattened first and its first inner
        /// exception is reported. For example, a COM error wrapped in two aggregates is logged as
        /// the COM error itself. Failures while logging are swallowed.
        /// </summary>
        private void Halt(Exception ex, bool showDialog)
        {
            try
            {
                Exception rootEx;
                if (ex is AggregateException aggregateEx)
                {
                    var innerEx = aggregateEx.Flatten();
                    rootEx = innerEx.InnerExceptions.Count > 0 ? innerEx.InnerExceptions[0] : innerEx;
                }
                else
                {
                    rootEx = ex;
                }
                Logger.Error(rootEx, "Shutting down because of an error");
                if (showDialog)
                {
                    try
                    {
                        MessageBox.Show("An error occured. " + rootEx.Message, "GarnoRix", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                    catch (Exception e)
                    {

                        Logger.Error(e, "Unable to show message");
                    }
                }
            }
            catch (Exception e)
            {
                try
                {
                    Logger.Error(e, "Halt");
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// The host event handlers go through this so their exceptions are logged instead of
        /// reaching Office. No caller here asks for a dialog.
        /// </summary>
        private void TryAndHaltOnError(Action a, bool showDialog = false)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                Halt(ex, showDialog);
            }
        }
        #endregion

        /// <summary>
        /// Listens for the registered global window message. On a RibbonStateChanged notice, it
        /// reads the shared state and switches the sender window's pane to the announced command.
        /// This happens only when the pane exists, is visible and is not already in that mode, and
        /// the ribbon is then refreshed.
        /// </summary>
        private void ListenBroadCastMessages()
        {
            if (_wmListener != null) return;

            _wmListener = new WindowsMessageListenerService();
            _wmListener.RegisterMessage(MessageConsts.GlobalMessageName);


            _wmListener.Message += (s, e) =>
            {
                // Only RibbonStateChanged on the registered global message is treated as a mode
                // change. Every other id or name falls through untouched.
                bool isModeChange = e.MessageId == (int)Consts.GLOBAL_NOTIFY_MESSAGE_TYPES.RibbonStateChanged;

                if (e.Name == MessageConsts.GlobalMessageName && isModeChange)
                {
                    try
                    {
                        // The shared-memory client is disposed as soon as the state has been read.
                        using (var memoryManager = new AuthMmfClient())
                        {
                            var stateData = memoryManager.TryGet<RibbonStateData>();
                            if (stateData != null && startupComplete)
                            {
                                // Only integer values defined in AddInRibbonCommands are accepted.
                                // For example, an ActiveMode of 2 becomes Rephrase, while an
                                // ActiveMode of 7 is ignored.
                                if (Enum.IsDefined(typeof(AddInRibbonCommands), stateData.Value.ActiveMode))
                                {
                                    var cmd = (AddInRibbonCommands)stateData.Value.ActiveMode;
                                    // Matches the message's sender to the window with the same
                                    // WMSenderId. When none matches, First throws and the catch
                                    // logs it at debug level.
                                    var window = documentWindows.First(w => w.Value.WMSenderId == e.SenderId);
                                    // Passing false means a broadcast never creates a pane.
                                    var tp = GetOfficeTaskPaneForDocument(window.Value.Document,false);
                                    if (tp?.Visible == true && tp?.CommandType != cmd)
                                    {
                                        tp.setCommandType(cmd);
                                        InvalidateRibbon();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex, "Cannot switch ribbon mode: ");
                    }
                }
            };
        }

        /// <summary>
        /// The implicit values 0 to 3 are matched against the ActiveMode read from shared memory,
        /// so reordering these members changes how broadcast modes map to commands.
        /// </summary>
        public enum AddInRibbonCommands
        {
            Open,
            Correct,
            Rephrase,
            Listen
        }
    }

    #endregion
}
