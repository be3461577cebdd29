/*
 * Adds ribbon buttons and a custom task pane docked on the right of each document window to Word,
 * PowerPoint and Outlook. The host's OnConnection only stores its arguments. The real setup runs
 * once through InitializeAll, reached from GetCustomUI or OnStartupComplete: it detects the host,
 * creates the Rx subjects and subscribes to document open and close notifications. Host events are
 * republished into the subjects of one shared HostApplicationEvents object. Its DocumentOpened
 * stream creates task panes and its BeforeDocumentClosed stream removes them. Two dictionaries
 * keyed by the document COM object cache each document's window wrapper and pane, and ribbon
 * callbacks find both through the control's context; ribbon refreshes pass through one subject and
 * take effect only after startupComplete is set.
 */
namespace GarnoRix.OfficeAddin
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using NetOffice.Tools;
    using NetOffice.Tools.Native;
    using NetOffice.OfficeApi;
    using NetOffice.OutlookApi;
    using NetOffice.OutlookApi.Enums;
    using NetOffice.PowerPointApi;
    using NetOffice.WordApi;

    using GarnoRix.Common;
    using GarnoRix.Common.Helpers;
    using GarnoRix.Common.Services;
    using GarnoRix.OfficeAddin.Helpers;

    using NLog;

    using NetOffice.OfficeApi.Native;

    using OutlookApi = NetOffice.OutlookApi;
    using System.Reactive.Linq;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Subjects;
    using GarnoRix.Common.Utils;
    using System.Diagnostics;

    // The GUID and ProgId here are the same strings RegisterFunction passes to
    // OfficeRegistry.ComRegister for this class, so changing one means changing both.
    [
        GuidAttribute("714FABB9-CBC0-4E4D-B988-39B6AE0514D0"),
        ProgId("GarnoRix.Addin"),
        ComVisible(true)
    ]
#pragma warning disable 612
    public class Addin : IDTExtensibility2, ICustomTaskPaneConsumer, IRibbonExtensibility, IDocumentEventsHandler
#pragma warning restore 612
    {

        #region Variables
        /// <summary>
        /// Detected host information; it stays null when DetectOfficeApplication matches no
        /// supported host, and the ribbon and lookup code reads it once startup has finished.
        /// </summary>
        IOfficeApplicationInfo officeAppInfo;
        /// <summary>
        /// Wrapper around the factory passed to CTPFactoryAvailable; CreateTaskPane needs it, and
        /// OnDisconnection disposes it and sets it back to null.
        /// </summary>
        NetOffice.OfficeApi.ICTPFactory ctpFactory;
        /// <summary>
        /// Set only at the end of a successful OnStartupComplete. Until then ribbon controls report
        /// disabled, pressed states report false, window lookups return null and ribbon
        /// invalidations are dropped.
        /// </summary>
        volatile bool startupComplete = false;

        /// <summary>
        /// Single channel for ribbon refresh requests; it is created in InitializeRibbon, so
        /// handlers that may run earlier reach it through ?. guards.
        /// </summary>
        Subject<Unit> ribbonInvalidation;

        /// <summary>
        /// Each newly built pane is pushed here; the subscription made in Initialize shows it at
        /// once when startActivated is set.
        /// </summary>
        Subject<ITaskPane> taskPaneCreated;

        /// <summary>
        /// Desktop DPI, queried once in InitializeRibbon and handed to every window and pane
        /// wrapper created afterwards.
        /// </summary>
        PointF DesktopDPI;
        /// <summary>
        /// Persistent "pane should be open" flag. The Outlook toggle and TryActivateReply set it,
        /// hiding a registered pane clears it, and it is read when panes are created or their
        /// pressed state is queried.
        /// </summary>
        bool startActivated = false;
        /// <summary>
        /// Started by the static constructor and stopped in OnConnection, so the load time logged
        /// later spans from the first use of the Addin type to the host's connection call.
        /// </summary>
        static Stopwatch addinLoadWatch;

        /// <summary>
        /// Host wrappers whose events are hooked in the matching ConnectTo method; only the one for
        /// the detected host is ever assigned.
        /// </summary>
        NetOffice.WordApi.Application word;
        NetOffice.OutlookApi.Application outlook;
        NetOffice.PowerPointApi.Application powerpoint;

        /// <summary>
        /// OnConnection arguments kept for the deferred OnConnectionInternal call in InitializeAll;
        /// Shutdown clears the application and instance references.
        /// </summary>
        object applicationInternal;
        object addInInstInternal;
        ext_ConnectMode connectModeInternal;
        /// <summary>
        /// Guards InitializeAll so the shared setup runs at most once per add-in instance.
        /// </summary>
        bool isInitializedAll;

        /// <summary>
        /// The raw active explorer and its event-capable wrapper, held in fields until
        /// OnDisconnection disposes and nulls them.
        /// </summary>
        NetOffice.OutlookApi._Explorer outlookExplorerReplacedObject;
        NetOffice.OutlookApi.Explorer outlookExplorer;

        #endregion

        #region Properties

        /// <summary>
        /// Looks up the named logger through LogManager on every access instead of caching it.
        /// </summary>
        static NLog.ILogger Logger { get { return LogManager.GetLogger("GarnoRix.OfficeAddin.Addin"); } }

        
        /// <summary>
        /// Process-wide storage singleton; here it persists the initial task pane width.
        /// </summary>
        internal static ILocalStorageService RegistryStorage
        {
            get { return Singleton<RegistryStorageService>.Instance; }
        }

        #endregion



        /// <summary>
        /// Runs before the first Addin instance is created, so timing starts before the host can
        /// call OnConnection.
        /// </summary>
        static Addin()
        {
            addinLoadWatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Shared hub of Rx subjects. The host event handlers below push into its Subject members,
        /// while this class and the pane content subscribe to its streams; CreateTaskPane hands the
        /// same instance to each pane through InitContent.
        /// </summary>
        private HostApplicationEvents hostApplicationEvents = new HostApplicationEvents();
        /// <summary>
        /// Window wrapper per document, keyed by the document's COM object. It is filled lazily by
        /// the GetOffice lookups and by the wrappers' registration callbacks, and emptied on close
        /// and in ClearUnusableInstances.
        /// </summary>
        private readonly Dictionary<object, IOfficeWindow> documentWindows = new Dictionary<object, IOfficeWindow>();
        /// <summary>
        /// Pane per document, keyed like documentWindows; there is at most one entry per key
        /// because CreateTaskPane overwrites any existing one.
        /// </summary>
        private readonly Dictionary<object, ITaskPane> taskPanes = new Dictionary<object, ITaskPane>();

        public Addin()
        {
            
        }

        /// <summary>
        /// Commands that ribbon buttons forward to the pane content through ITaskPane.Command.
        /// </summary>
        public enum AddInRibbonCommands
        {
            Open,
            Correct,
            Rephrase,
            Listen
        }

        /// <summary>
        /// Ribbon XML callback: the RibbonID decides which embedded XML resource is returned.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            try
            {
                /* includes all three forms of initialization:
                 * legacy 'OnConnection' - for older Office versions
                 * static 'InitializeComponent' - for specific Office versions without any design
                 * VSTO/NetOffice hybrid version (this is the case here) 
                                 */
                Array unused = new List<object>().ToArray();
                // GetCustomUI can be the first add-in call after OnConnection, so setup is
                // triggered here as well; whichever of this or OnStartupComplete comes second
                // finds InitializeAll already done.
                InitializeAll(ref unused);

                // For example, a Word document ribbon asks for RibbonUI_Word.xml. Any ID not
                // matched below, including the Outlook main window, falls through to the explorer
                // XML.
                if (RibbonID == "Microsoft.Word.Document")
                {
                    return ReadString("RibbonUI_Word.xml");
                }
                else if (RibbonID == "Microsoft.PowerPoint.Presentation")
                {
                    return ReadString("RibbonUI_PowerPoint.xml");
                }
                else if (RibbonID == "Microsoft.Outlook.Mail.Read")
                {
                    return ReadString("RibbonUI_Outlook_Read.xml");
                }
                else if (RibbonID == "Microsoft.Outlook.Mail.Compose")
                {
                    return ReadString("RibbonUI_Outlook_Compose.xml");
                }
                else
                {
                    return ReadString("RibbonUI_Outlook_Explorer.xml");
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
                // Returning null gives the host no custom ribbon for this ID rather than letting
                // the exception reach it.
                return null;
            }
        }


        #region Ribbon Events

        NetOffice.OfficeApi.Native.IRibbonUI ribbonUI;

        /// <summary>
        /// Ribbon load callback. The stored IRibbonUI is what InvalidateRibbon works on, so
        /// invalidation requests made before this call have no effect.
        /// </summary>
        public void RibbonOnLoad(NetOffice.OfficeApi.Native.IRibbonUI ribbonUI)
        {
            try
            {
                this.ribbonUI = ribbonUI;
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// The image callbacks return bitmaps from the embedded resources; the general spell check
        /// button and the reply button share icon64.
        /// </summary>
        public Bitmap Ribbon_SpellCheck_Listen_GetImage(IRibbonControl control)
        {
            return Resources.Resource.icon_listen;
        }

        public Bitmap Ribbon_SpellCheck_Rephrase_GetImage(IRibbonControl control)
        {
            return Resources.Resource.icon_rephrase;
        }

        public Bitmap Ribbon_SpellCheck_Correct_GetImage(IRibbonControl control)
        {
            return Resources.Resource.icon_correct;
        }

        public Bitmap Ribbon_SpellCheck_GetImage(IRibbonControl control)
        {
            return Resources.Resource.icon64;
        }

        public Bitmap Ribbon_ActivateReply_GetImage(IRibbonControl control)
        {
            return Resources.Resource.icon64;
        }

        /// <summary>
        /// Pressed state of the pane toggle: false before startup or when no window or pane is
        /// found, otherwise the pane's visibility. With startActivated set, this query creates the
        /// missing pane, which the taskPaneCreated subscription then shows.
        /// </summary>
        public bool Ribbon_SpellCheck_GetPressed(IRibbonControl control)
        {
            if (!startupComplete)
                return false;

            var officeWindow = GetOfficeWindowForRibbon(control);
            if (officeWindow == null)
                return false;

            var taskPane = GetOfficeTaskPaneForDocument(officeWindow.Document, startActivated);
            if (taskPane == null)
                return false;

            return taskPane.Visible;
        }

        /// <summary>
        /// Toggle handler: it creates the pane if none exists yet, then shows or hides it to match
        /// the button.
        /// </summary>
        public void Ribbon_SpellCheck_Click(IRibbonControl control, bool pressed)
        {
            if (officeAppInfo.IsOutlook)
            {
                /// Remember the pressed state so that task panes created later
                /// for newly opened mail items follow it.
                startActivated = pressed;
            }

            var officeWindow = GetOfficeWindowForRibbon(control);
            if (officeWindow == null)
                return;

            var taskPane = GetOfficeTaskPaneForDocument(officeWindow.Document, true);
            if (taskPane != null)
            {
                taskPane.Visible = pressed;
            }

        }

        /// <summary>
        /// Every control that uses this callback stays greyed out until startupComplete is set, and
        /// is re-evaluated on each ribbon invalidation.
        /// </summary>
        public bool Ribbon_GetEnabled(IRibbonControl control)
        {
            return startupComplete;
        }

        /// <summary>
        /// Always false, so after any invalidation the reply button shows as not pressed and the
        /// next click arrives with newEnabledValue true.
        /// </summary>
        public bool Ribbon_ActivateReply_GetPressed(IRibbonControl control)
        {
            return false;
        }

        /// <summary>
        /// Opens an inline reply only when the explorer has none active; a click that releases the
        /// toggle does nothing.
        /// </summary>
        public void Ribbon_ActivateReply_Click(IRibbonControl control, bool newEnabledValue)
        {
            var explorer = hostApplicationEvents.Host.Value.AsOutlookApplication.ActiveExplorer();
            if (newEnabledValue)
            {
                // The && short-circuits: TryActivateReply runs only when no inline response is
                // active, and a failure there is only logged.
                if(!explorer.IsActiveInlineResponse() && !TryActivateReply(control))
                {
                    Logger.Error("Failed to activate reply.");
                }

                explorer.IsActiveInlineResponse();
            }
        }

        /// <summary>
        /// Shared body of the command buttons: resolve the clicked window, create the pane if
        /// needed, show it and forward the command. Nothing happens when the window cannot be
        /// resolved.
        /// </summary>
        private void RibbonCommand(IRibbonControl control, AddInRibbonCommands command)
        {
            var officeWindow = GetOfficeWindowForRibbon(control);
            if (officeWindow == null)
                return;

            var taskPane = GetOfficeTaskPaneForDocument(officeWindow.Document, true);
            if (taskPane != null)
            {
                taskPane.Visible = true;
                taskPane.Command(command);
            }
        }

        public void Ribbon_SpellCheck_Correct_Click(IRibbonControl control)
        {
            RibbonCommand(control, AddInRibbonCommands.Correct);
        }

        public void Ribbon_SpellCheck_Rephrase_Click(IRibbonControl control)
        {
            RibbonCommand(control, AddInRibbonCommands.Rephrase);
        }

        public void Ribbon_SpellCheck_Listen_Click(IRibbonControl control)
        {
            RibbonCommand(control, AddInRibbonCommands.Listen);
        }


        #endregion

        #region Taskpane

        /// <summary>
        /// Last width read from or written to storage; the setter compares against it to skip
        /// writes that would change nothing.
        /// </summary>
        int _TaskPaneWidth;

        /// <summary>
        /// Initial width for new panes, persisted in registry storage under Addin_InitialWidth.
        /// </summary>
        int TaskPaneWidth
        {
            get
            {
                // Try to read the saved width from storage
                var labeledValue = RegistryStorage.GetAsync<int>("Addin_InitialWidth").ConfigureAwait(false).GetAwaiter().GetResult();
                // Reading blocks on GetAsync so this stays a synchronous property. Stored values
                // under 320 count as unset: a stored 300 yields 350, while a stored 420 yields
                // 420, and either result refreshes the cache.
                if (labeledValue >= 320)
                {
                    return _TaskPaneWidth = labeledValue;
                }

                /// No usable width has been saved in storage yet.
                /// Default to a width of 350
                return _TaskPaneWidth = 350;
            }
            // Writes only when the value differs from the cache; for example, after a saved 400,
            // another resize that also ends at 400 writes nothing.
            set
            {
                var previousValue = _TaskPaneWidth;
                if (previousValue != value)
                {
                    _TaskPaneWidth = value;

                    // Save the value to storage
                    RegistryStorage.SetAsync("Addin_InitialWidth", value);
                }
            }
        }

        /// <summary>
        /// Creates a hidden custom task pane attached to the document's window, registers it in
        /// taskPanes, and wires width persistence and visibility handling.
        /// </summary>
        private ITaskPane CreateTaskPane(OfficeDocument doc)
        {
            // ProgId of the pane control; it matches the second class that RegisterFunction
            // registers.
            string taskPaneClassString = "GarnoRix.OfficeAddin.AppTaskPane";
            
            _CustomTaskPane ctp;
            // The window wrapper is resolved or created first because CreateCTP needs its COM
            // window as the pane's parent.
            IOfficeWindow officeWindow = GetOfficeWindowForDocument(doc);

            try
            {
                // Any failure in creating or configuring the pane is logged and rethrown, so the
                // caller sees it and nothing is added to taskPanes.
                ctp = ctpFactory.CreateCTP(taskPaneClassString, "Quillmate", officeWindow.COMObject);
                // Applies the persisted width; this read also refreshes the cached _TaskPaneWidth
                // used by the setter.
                ctp.Width = TaskPaneWidth;
                ctp.DockPosition = NetOffice.OfficeApi.Enums.MsoCTPDockPosition.msoCTPDockPositionRight;
                // Forbids docking at the top or bottom, so the pane only docks left or right.
                ctp.DockPositionRestrict = NetOffice.OfficeApi.Enums.MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNoHorizontal;
                // Starts hidden; the taskPaneCreated subscription or a ribbon click makes it
                // visible.
                ctp.Visible = false;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw;
            }
                      
            var taskPaneWrapper = new TaskPaneWrapper(ctp, DesktopDPI) as ITaskPane;

            // Replaces any earlier pane registered for the same document key.
            taskPanes[doc.COMObject] = taskPaneWrapper;

            // InitContent receives the shared event hub, so the pane content can follow host
            // events for this document.
            taskPaneWrapper.TaskPane.InitContent(hostApplicationEvents, doc, officeAppInfo, officeWindow);
            
            Subject<ITaskPane> onSizeChange = new Subject<ITaskPane>();

            // Throttle emits only after one second with no further size change, so a drag that
            // fires many events ends in one storage write with the final width.
            onSizeChange.Throttle(TimeSpan.FromSeconds(1)).Subscribe(_ =>
            {
                // Save changes to size in registry. The window might have been closed at this point.
                if (!taskPaneWrapper.IsDisposed)
                {
                    TaskPaneWidth = taskPaneWrapper.Width;
                }
            });

            // Flag captured by the closure below, so OnSizeChanged is hooked at most once per pane
            // however often the pane is shown.
            bool taskpaneSubscriptionInitialized = false;
            Action initTaskpaneSubscription = () =>
            {
                if (!taskpaneSubscriptionInitialized)
                {
                    taskpaneSubscriptionInitialized = true;
                    taskPaneWrapper.TaskPane.OnSizeChanged += () =>
                    {
                        onSizeChange.OnNext(taskPaneWrapper);
                    };
                }
            };

            // initialize taskpane sizechanged subscription only if visible, since hidden taskpanes don't
            // actively measure their size
            if (taskPaneWrapper.Visible)
            {
                initTaskpaneSubscription();
            }

            // Runs on every show and hide. Showing hooks size tracking, hiding clears
            // startActivated, and both forward the new state to the content and refresh the
            // ribbon.
            taskPaneWrapper.VisibilityChanged += (s, e) =>
            {
                // If visiblitiy changes, make sure we set initialize the taskpanes size changed subscription
                if (e == true)
                {
                    initTaskpaneSubscription();
                }
                else
                {
                    // Only panes still registered clear the flag; ShutdownForDocument removes its
                    // entry before hiding, so closing a document leaves startActivated unchanged.
                    if (taskPanes.ContainsKey(doc.COMObject))
                    {
                        startActivated = false;
                    }
                }
                
                taskPaneWrapper.TaskPane?.OnVisibilityChanged(e);
                // Invalidation makes the host re-run Ribbon_SpellCheck_GetPressed, keeping the
                // toggle in step with the pane.
                ribbonInvalidation.OnNext(Unit.Default);
            };

            // Published last, after the pane is registered and its handlers are attached, so
            // showing it from the subscriber fires those handlers.
            taskPaneCreated.OnNext(taskPaneWrapper);

            return taskPaneWrapper;
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Reports whether the window's document is still alive; any exception, such as from an
        /// already closed document, counts as not usable and is logged.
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
        /// Purges cached windows whose documents are no longer usable, together with their panes.
        /// </summary>
        void ClearUnusableInstances()
        {
            // Garbage collect any task panes associated with closed documents
            foreach (var pair in documentWindows.ToList())
            {
                // The loop runs over a ToList snapshot because entries are removed from
                // documentWindows inside it.
                if (!DocumentIsUsable(pair.Value))
                {
                    try
                    {
                        // Reading Document on a dead window may throw; the empty catch lets the
                        // wrapper still be disposed and its entry removed below.
                        var doc = pair.Value.Document;
                        ITaskPane taskpane;
                        if (taskPanes.TryGetValue(doc.COMObject, out taskpane))
                        {
                            taskPanes.Remove(doc.COMObject);

                            // The pane is detached from the factory before its CTP is disposed.
                            ctpFactory.RemoveChildObject(taskpane.CTP);

                            taskpane.CTP.Dispose();
                        }

                        if (documentWindows.ContainsKey(doc.COMObject))
                        {
                            documentWindows.Remove(doc.COMObject);
                        }
                    }
                    catch { }

                    pair.Value.Dispose();

                    // Removes the entry by its original key, which also covers the case where the
                    // document lookup above failed.
                    documentWindows.Remove(pair.Key);
                }
            }
        }

        /// <summary>
        /// Widens a pane narrower than 320 scaled by its DPI ratio; for example, a ratio of 1.5
        /// gives a minimum of 480. Null or disposed panes are ignored, and errors are logged.
        /// </summary>
        public void EnsureMinimumWidth(ITaskPane taskPane)
        {
            if (taskPane != null && !taskPane.IsDisposed)
            {
                try
                {
                    /// If the current width is less than the minimum width,
                    /// set the width to the minimum width.

                    var ratio = taskPane.DpiRatio;
                    // The cast truncates: 1.25 × 320 gives exactly 400, while 1.33 × 320 = 425.6
                    // becomes 425.
                    int minWidth = (int)(ratio.X * 320f);

                    if (taskPane.Width < minWidth)
                    {
                        // clear the IME context of the Office content (window where you type)
                        SendKeys.Send("{ESC}");

                        // make the sidebar as large as possible
                        taskPane.Width = minWidth;
                    }
                }
                catch(Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        } 

        #endregion

        /// <summary>
        /// Wraps the custom task pane factory handed over by the host application.
        /// </summary>
        public void CTPFactoryAvailable(object ctpFactoryInst)
        {
            // Wrapped so a failure is logged instead of reaching the host; ctpFactory then stays
            // null and each later CreateTaskPane call fails, logs and rethrows.
            TryAndHaltOnError(() =>
            {
                ctpFactory = new NetOffice.OfficeApi.ICTPFactory(parent: null, factoryObject: ctpFactoryInst);
            }, showDialog: false);
        }

        #region Implement PowerPoint Connect Event Handler

        /// <summary>
        /// Stores the PowerPoint wrapper and hooks selection, open, new and close events; opening
        /// and creating presentations share one handler.
        /// </summary>
        private void ConnectToPowerPointInstance(NetOffice.PowerPointApi.Application applicationInstance)
        {
            powerpoint = applicationInstance;
            
            powerpoint.WindowSelectionChangeEvent += new NetOffice.PowerPointApi.Application_WindowSelectionChangeEventHandler(Powerpoint_WindowSelectionChangeEvent);
            powerpoint.PresentationOpenEvent += new Application_PresentationOpenEventHandler(Powerpoint_PresentationOpenEvent);
            powerpoint.NewPresentationEvent += new Application_NewPresentationEventHandler(Powerpoint_PresentationOpenEvent);
            // The method group resolves to the single-parameter overload, the one whose signature
            // matches this event's delegate.
            powerpoint.PresentationCloseEvent += Powerpoint_PresentationBeforeCloseEvent;
        }

        /// <summary>
        /// Publishes the closing presentation to BeforeDocumentClosed, whose subscriber disposes
        /// its pane and window, then refreshes the ribbon; the ?. guards tolerate subjects not yet
        /// created.
        /// </summary>
        private void Powerpoint_PresentationBeforeCloseEvent(Presentation Pres)
        {
            try
            {
                hostApplicationEvents?.BeforeDocumentClosedSubject?.OnNext(new OfficeDocument(Pres));
                ribbonInvalidation?.OnNext(Unit.Default);
            }
            catch (Exception ex)
            {
                Halt(ex, showDialog: false);
            }
        }

        private void Powerpoint_PresentationBeforeCloseEvent(Presentation Pres, ref bool Cancel)
        {
        }

        /// <summary>
        /// Called immediately after a new PowerPoint presentation is created or opened.
        /// </summary>
        /// <param name="Pres">The Presentation that has been opened.</param>
        private void Powerpoint_PresentationOpenEvent(Presentation Pres)
        {
            // Publishing to DocumentOpened creates the pane through the subscription made in
            // OnConnectionInternal.
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.DocumentOpenedSubject.OnNext(new OfficeDocument(Pres));
            }, showDialog: false);
        }

        /// <summary>
        /// Republishes the selection wrapped in OfficeDocumentSelection for subscribers of the
        /// shared hub.
        /// </summary>
        private void Powerpoint_WindowSelectionChangeEvent(NetOffice.PowerPointApi.Selection Sel)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.WindowSelectionChangedSubject.OnNext(new OfficeDocumentSelection(Sel));
            }, showDialog: false);
        }
        #endregion

        #region Implement Word Connect Event Handler

        /// <summary>
        /// Stores the Word wrapper and hooks the events the shared hub republishes. DocumentOpen
        /// and NewDocument share WordDocumentOpen, so new blank documents get a pane too.
        /// </summary>
        private void ConnectToWordInstance(NetOffice.WordApi.Application applicationInstance)
        {
            word = applicationInstance;

            word.WindowSelectionChangeEvent += new NetOffice.WordApi.Application_WindowSelectionChangeEventHandler(WordWindowSelectionChange);
            word.DocumentBeforeCloseEvent += new NetOffice.WordApi.Application_DocumentBeforeCloseEventHandler(WordDocumentBeforeClose);
            word.WindowBeforeRightClickEvent += new NetOffice.WordApi.Application_WindowBeforeRightClickEventHandler(WordWindowBeforeRightClick);
            word.DocumentBeforeSaveEvent += WordDocumentBeforeSave;
            word.WindowSizeEvent += WordWindowSize;
            word.DocumentOpenEvent += WordDocumentOpen;
            word.NewDocumentEvent += WordDocumentOpen;
            word.WindowActivateEvent += WordWindowActivate;
            word.WindowDeactivateEvent += WordWindowDeActivate;
            word.DocumentChangeEvent += WordDocumentChange;
            word.WindowBeforeDoubleClickEvent += WordWindowBeforeDoubleClickEvent;
        }

        /// <summary>
        /// Cancel is never set, so Word's own double-click handling still runs.
        /// </summary>
        private void WordWindowBeforeDoubleClickEvent(NetOffice.WordApi.Selection Sel, ref bool Cancel)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.WindowBeforeDoubleClickSubject.OnNext(new OfficeDocumentSelection(Sel));
            }, showDialog: false);
        }

        /// <summary>
        /// doc is never assigned, so each DocumentChanged notification carries null and subscribers
        /// receive only the signal.
        /// </summary>
        private void WordDocumentChange()
        {
            Document doc = null;

            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.DocumentChangedSubject.OnNext(doc);
            }, showDialog: false);
        }

        /// <summary>
        /// Deactivation and activation publish the document and window together as a pair.
        /// </summary>
        private void WordWindowDeActivate(Document Doc, NetOffice.WordApi.Window Wn)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.WindowDeActivatedSubject.OnNext(new Tuple<Document, NetOffice.WordApi.Window>(Doc, Wn));
            }, showDialog: false);
        }

        private void WordWindowActivate(Document Doc, NetOffice.WordApi.Window Wn)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.WindowActivatedSubject.OnNext(new Tuple<Document, NetOffice.WordApi.Window>(Doc, Wn));
            }, showDialog: false);
        }

        /// <summary>
        /// Handler for both DocumentOpen and NewDocument; the OfficeDocument wrapper is what the
        /// DocumentOpened subscribers and CreateTaskPane receive.
        /// </summary>
        public void WordDocumentOpen(Document document)
        {
            var doc = new OfficeDocument(document);

            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.DocumentOpenedSubject.OnNext(doc);
            }, showDialog: false);

        }

        /// <summary>
        /// Resizing a Word window publishes the document and window pair for subscribers that react
        /// to layout changes.
        /// </summary>
        private void WordWindowSize(Document Doc, NetOffice.WordApi.Window Wn)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.WindowSizeChangedSubject.OnNext(new Tuple<Document, NetOffice.WordApi.Window>(Doc, Wn));
            }, showDialog: false);
        }

        /// <summary>
        /// SaveAsUI and Cancel are left unchanged, so the save goes ahead as Word started it.
        /// </summary>
        public void WordDocumentBeforeSave(Document Doc, ref bool SaveAsUI, ref bool Cancel)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.BeforeDocumentSavedSubject.OnNext(Doc);
            }, showDialog: false);
        }

        /// <summary>
        /// Same teardown path as the PowerPoint close handler; cancel is not touched, so the
        /// document still closes.
        /// </summary>
        public void WordDocumentBeforeClose(Document doc, ref bool cancel)
        {
            try
            {
                hostApplicationEvents?.BeforeDocumentClosedSubject?.OnNext(new OfficeDocument(doc));
                ribbonInvalidation?.OnNext(Unit.Default);
            }
            catch (Exception ex)
            {
                Halt(ex, showDialog: false);
            }
        }

        public void WordDocumentBeforePrint(Document Doc, ref bool Cancel)
        {
        }

        /// <summary>
        /// Cancel is left false, so Word's context menu still appears after subscribers are
        /// notified.
        /// </summary>
        public void WordWindowBeforeRightClick(NetOffice.WordApi.Selection Sel, ref bool Cancel)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.BeforeRightClickSubject.OnNext(new OfficeDocumentSelection(Sel));
            }, showDialog: false);
        }

        public void WordWindowSelectionChange(NetOffice.WordApi.Selection Sel)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.WindowSelectionChangedSubject.OnNext(new OfficeDocumentSelection(Sel));
            }, showDialog: false);
        }
        #endregion

        /// <summary>
        /// Hooks the Outlook events used by the add-in.
        /// </summary>
        private void ConnectToOutlookInstance(NetOffice.OutlookApi.Application applicationInstance, IOfficeApplicationInfo connectedApp)
        {
            outlook = applicationInstance;

            // The below here is for inline responses:
            // https://docs.microsoft.com/en-us/office/vba/api/outlook.explorer.inlineresponseevent
            //
            // Saving a pointer to the explorer object and attaching the event handler to it
            // keeps the inline response events from disappearing.
            if (connectedApp.IsOffice2013OrLater)
            {
                // Only Outlook 2013 and later get the inline response hook; if hooking fails, the
                // add-in keeps running without inline response events.
                try
                {
                    outlookExplorerReplacedObject = outlook.ActiveExplorer();
                    outlookExplorer = new Explorer(outlookExplorerReplacedObject);
                    outlookExplorer.InlineResponseEvent += OutlookExplorer_InlineResponseEvent;

                    GC.KeepAlive(outlookExplorerReplacedObject);
                    GC.KeepAlive(outlookExplorer);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }
        
        #region Implement Outlook Connect Event Handler

        /// <summary>
        /// The item is cast with as, so anything other than a mail item reaches subscribers as
        /// null.
        /// </summary>
        private void OutlookExplorer_InlineResponseEvent(NetOffice.ICOMObject item)
        {
            TryAndHaltOnError(() =>
            {
                hostApplicationEvents.InlineResponseOpenedSubject.OnNext(item as MailItem);
            }, showDialog: false);
        }
        #endregion

        #region Implement IDTExtensibility2 Add-In Interface

        /// <summary>
        /// Implements IDTExtensibility2.OnConnection. This method is called on every startup from host application.
        /// The arguments are stored and used later during initialization.
        /// </summary>
        /// <param name="application">A reference to the application that the add-in is connecting to. This parameter must not be NULL, or the add-in cannot load.</param>
        /// <param name="connectMode">A value that describes the connection mode of the add-in.</param>
        /// <param name="addInInst">A reference to the instance of the add-in object</param>
        /// <param name="custom">Required for support of LCID translation (legacy)</param>
        void IDTExtensibility2.OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            // Only stores the arguments; detection and wiring are deferred to InitializeAll, run
            // by whichever of GetCustomUI and OnStartupComplete comes first.
            applicationInternal = application;
            connectModeInternal = connectMode;
            addInInstInternal = addInInst;

            try
            {
                // Stopping here fixes the elapsed time that OnStartupComplete logs later.
                addinLoadWatch?.Stop();
            }
            catch { }
        }
        /// <summary>
        /// Implements IDTExtensibility2.OnDisconnection. This method is called on every shutdown from host application.
        /// </summary>
        /// <param name="RemoveMode">Describes how the host application is being unloaded.</param>
        /// <param name="custom">Required for support of LCID translation (legacy)</param>
        void IDTExtensibility2.OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            // Each wrapper is nulled after disposal, so a repeated call finds nothing left to
            // dispose.
            try
            {
                Shutdown();

                // trigger garbage collection for our NetOffice objects
                ctpFactory?.Dispose();
                ctpFactory = null;

                outlookExplorerReplacedObject?.Dispose();
                outlookExplorerReplacedObject = null;

                outlookExplorer?.Dispose();
                outlookExplorer = null;  
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
                // Unlike the Halt path used elsewhere, a failure during disconnection is shown to
                // the user.
                MessageBox.Show(String.Format("An error occured.\n\n{0}", exc.Message), "GarnoRix.Addin");
            }
        }

        /// <summary>
        /// Releases the references to the host application and the add-in instance.
        /// </summary>
        private void Shutdown()
        {
            // Let the garbage collection reclaim these
            applicationInternal = null;
            addInInstInternal = null;
        }

        /// <summary>
        /// This is called when a document is closed. 
        /// </summary>
        /// <param name="doc"></param>
        private void ShutdownForDocument(OfficeDocument doc)
        {
            // Shutdown what was initialized
            ITaskPane taskPane;
            // The entry is removed before the pane is hidden, which is what keeps the
            // VisibilityChanged handler from clearing startActivated.
            if (taskPanes.TryGetValue(doc.COMObject, out taskPane))
            {
                taskPanes.Remove(doc.COMObject);
                taskPane.Visible = false;
                taskPane.Dispose();
            }
        }

        /// <summary>
        /// Shared initialization, called once through InitializeAll.
        /// </summary>
        /// <param name="application">A reference to the application that the add-in is connecting to.</param>
        /// <param name="connectMode">A value that describes the connection mode of the add-in.</param>
        /// <param name="addInInst">A reference to the instance of the add-in object</param>
        /// <param name="custom">Required for support of LCID translation (legacy)</param>        
        private void OnConnectionInternal(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            // The connect mode tells detection whether the host is starting up or loading the
            // add-in later.
            officeAppInfo = DetectOfficeApplication(application, connectMode == ext_ConnectMode.ext_cm_Startup);
            // With an unsupported host nothing is subscribed, and the later OnStartupComplete
            // fails on the null officeAppInfo, which is only logged.
            if (officeAppInfo != null)
            {
                // Publishes the host info so Host.Value is available to the window and pane
                // lookups and to the pane content.
                hostApplicationEvents.HostProperty.Set(officeAppInfo);

                // Create CustomTaskpane initially
                hostApplicationEvents.DocumentOpened.Subscribe(doc =>
                {
                    // Each opened or newly created document gets its pane built immediately,
                    // before any ribbon click.
                    CreateTaskPane(doc);
                });

                if (officeAppInfo.IsOutlook && officeAppInfo.IsOffice2010OrLater)
                {
                    /// Outlook 2010 may never call OnDisconnection,
                    /// so hook into the Quit event as well.
                    officeAppInfo.AsOutlookApplication.QuitEvent += OnConnectionOutlookQuitEvent;
                }

                // Close pipeline: drop this document's pane, purge other dead windows, dispose
                // this document's window, then refresh the ribbon. Errors while disposing the
                // window are ignored.
                hostApplicationEvents.BeforeDocumentClosed.Subscribe(doc =>
                {
                    ShutdownForDocument(doc);
                    ClearUnusableInstances();

                    try
                    {
                        IOfficeWindow documentWindow;
                        if (documentWindows.TryGetValue(doc.COMObject, out documentWindow))
                        {
                            documentWindows.Remove(doc.COMObject);
                            documentWindow.Dispose();
                        }
                    }
                    catch (Exception) { }

                    ribbonInvalidation.OnNext(Unit.Default);
                });

                // OnStartupComplete calls InitializeAll again, which returns at once because the
                // flag is already set.
                if (connectMode != ext_ConnectMode.ext_cm_Startup)
                {
                    /// When not loaded at host startup, OnStartupComplete
                    /// is not called by the host, so call it here.
                    (this as IDTExtensibility2).OnStartupComplete(ref custom);
                }
            }
        }

        /// <summary>
        /// Shutdown only clears the stored references; panes and window wrappers are left as they
        /// are.
        /// </summary>
        private void OnConnectionOutlookQuitEvent()
        {
            Shutdown();
        }

        /// <summary>
        /// Runs the shared setup in this order: logger configuration, then the subjects, then host
        /// detection and subscriptions.
        /// </summary>
        void InitializeAll(ref Array custom)
        {
            if (isInitializedAll)
            {
                return;
            }

            // The flag is set before any work, so a call re-entering from OnConnectionInternal
            // returns immediately, and a failure partway through is never retried.
            isInitializedAll = true;

            InitializeStatic();
            Initialize();

            /// Lets not pollute our code with
            /// null checks in the OnConnection 
            /// method.
            if (custom == null)
            {
                custom = new List<object>().ToArray(); ;
            }

            OnConnectionInternal(applicationInternal, connectModeInternal, addInInstInternal, ref custom);
        }

        private void InitializeRibbon()
        {
            // DPI is read once here and reused by every wrapper created afterwards.
            DesktopDPI = WinApiStatics.QueryDesktopDpi();

            /// The RibbonUI is only invalidated after
            /// the addin has been fully loaded.
            ribbonInvalidation = new Subject<Unit>();
            // Scheduler.Immediate runs the handler synchronously on the thread that called OnNext,
            // so invalidation happens inside the triggering host callback.
            ribbonInvalidation.ObserveOn(Scheduler.Immediate).Subscribe(_ =>
            {
                if (startupComplete)
                {
                    InvalidateRibbon();
                }
            });
        }

        /// <summary>
        /// Does nothing until RibbonOnLoad has stored the ribbon.
        /// </summary>
        private void InvalidateRibbon()
        {
            if (ribbonUI != null)
            {
                try
                {
                    ribbonUI.Invalidate();
                }
                catch(Exception)
                {
                    // Better to just swallow this exception than cause muliple dialogs to be shown
                }
            }
        }

        /// <summary>
        /// throwExceptionOnMissingConfig makes a missing logging configuration throw out of
        /// InitializeAll. From GetCustomUI that yields a null ribbon; from OnStartupComplete it
        /// propagates to the host.
        /// </summary>
        private static void InitializeStatic()
        {
            AppConfig.ConfigureLogger(throwExceptionOnMissingConfig: true);
        }

        /// <summary>
        /// Both subjects must exist before OnConnectionInternal, whose subscriptions and pane code
        /// push into them.
        /// </summary>
        private void Initialize()
        {
            InitializeRibbon();

            taskPaneCreated = new Subject<ITaskPane>();
            taskPaneCreated.ObserveOn(Scheduler.Immediate).Subscribe(tp => 
            {
                // startActivated is read as each pane is published, so only panes created while it
                // is set open automatically.
                if (startActivated)
                {
                    tp.Visible = true;
                }
            });
        }

        /// <summary>
        /// Implements IDTExtensibility2.OnStartupComplete. This method is called after all add-ins are finished the OnConnection method.
        /// </summary>
        /// <param name="custom">Required for support of LCID translation (legacy)</param>
        void IDTExtensibility2.OnStartupComplete(ref System.Array custom)
        {
            // Ensures setup when this is the first add-in call; the host-specific event hooks are
            // made here rather than at connection.
            InitializeAll(ref custom);

            // Initialize application specific events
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
                        ConnectToOutlookInstance((NetOffice.OutlookApi.Application)officeAppInfo.ApplicationInstance, connectedApp: officeAppInfo);
                        break;
                    default:
                        // A detected type other than these three aborts startup; Halt logs it and
                        // startupComplete stays false, leaving the ribbon disabled.
                        throw new Exception($"Application type {officeAppInfo.ApplicationType} is not handled.");
                }

                // Set only after the events are hooked; this enables the ribbon controls and lets
                // the invalidation below take effect.
                startupComplete = true;

                ribbonInvalidation.OnNext(Unit.Default);
            }
            catch (Exception ex)
            {
                Halt(ex, showDialog: false);
            }

            // Logs, in a separate task, the time measured between the type's first use and
            // OnConnection.
            Task.Factory.StartNew(() =>
            {
                Logger.Debug("Addin load time: " + addinLoadWatch?.ElapsedMilliseconds);
            });
        }
        /// <summary>
        /// Implements IDTExtensibility2.OnAddInsUpdate. This method is called after changes in the addins collection.
        /// </summary>
        /// <param name="custom">Required for support of LCID translation (legacy)</param>
        void IDTExtensibility2.OnAddInsUpdate(ref Array custom)
        {
            // not in use
        }
        /// <summary>
        /// Implements IDTExtensibility2.OnBeginShutdown. This method is called before the host application unloads the addin.
        /// </summary>
        /// <param name="custom">Required for support of LCID translation (legacy)</param>
        void IDTExtensibility2.OnBeginShutdown(ref Array custom)
        {
            // not in use
        }
        #endregion

        /// <summary>
        /// Reads a embadded Resource File
        /// </summary>
        /// <param name="fileName">Sourcecode relative path including extension</param>
        /// <returns>String content</returns>
        private static string ReadString(string fileName)
        {
            // Gather information about the environment
            Type currentType = typeof(Addin);
            System.Reflection.Assembly currentAssembly = currentType.Assembly;

            // Retrieve an embedded stream
            Stream assemblyStream = currentAssembly.GetManifestResourceStream(String.Concat(currentType.Namespace,".",fileName));
            // Resource names are the namespace plus the file name, for example
            // GarnoRix.OfficeAddin.RibbonUI_Word.xml; a missing resource raises IOException, which
            // GetCustomUI catches.
            if (assemblyStream == null)
            {
                throw new IOException("Error accessing resource Stream.");
            }

            // Read the embedded resource
            StreamReader textStreamReader = new StreamReader(assemblyStream);
            if (textStreamReader == null)
            {
                throw new IOException("Error accessing resource File.");
            }          

            string resource = textStreamReader.ReadToEnd();

            assemblyStream.Close();
            textStreamReader.Close();

            return resource;
        }
        #region Register

        /// <summary>
        /// Runs during COM registration of the assembly. It registers the add-in class and the task
        /// pane control class, then registers the add-in for each app in Consts.OfficeApps under
        /// the display name Quillmate.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type type)
        {            
            try
            {
                // Get runtime path to the current running Addin Assembly
                var assemblyCurrent = System.Reflection.Assembly.GetAssembly(typeof(Addin));
                string codeBaseAssemblyCurrent = assemblyCurrent.CodeBase;
                string versionAssemblyCurrent = assemblyCurrent.GetName().Version.ToString();
                string fullNameAssemblyCurrent = assemblyCurrent.GetName().Name;

                // Get runtime path to the AddinTaskPane Assembly
                var assemblyTaskPane = System.Reflection.Assembly.LoadFrom("GarnoRix.Addin.Control.dll");
                // Code base, version and name of each assembly go into the COM registration of its
                // class.
                string codeBaseAssemblyTaskPane = assemblyTaskPane.CodeBase;
                string versionAssemblyTaskPane = assemblyTaskPane.GetName().Version.ToString();
                string fullNameAssemblyTaskPane = assemblyTaskPane.GetName().Name;

                // Register Addin
                OfficeRegistry.ComRegister("714FABB9-CBC0-4E4D-B988-39B6AE0514D0", "GarnoRix.Addin","GarnoRix.OfficeAddin.Addin", codeBaseAssemblyCurrent, versionAssemblyCurrent, fullNameAssemblyCurrent);
                // This ProgId is the one CreateTaskPane passes to CreateCTP, mapped to the
                // control's class name.
                OfficeRegistry.ComRegister("A0419568-95A6-3495-A97F-5DB8B5513794", "GarnoRix.OfficeAddin.AppTaskPane", "GarnoRix.OfficeAddin.Control.AppTaskPane", codeBaseAssemblyTaskPane, versionAssemblyTaskPane, fullNameAssemblyTaskPane);

                // Register Addin for all supported Office apps
                foreach (var officeApp in Consts.OfficeApps)
                {
                    OfficeRegistry.RegisterOffice(officeApp, "GarnoRix.Addin", "Quillmate", "Quillmate Office Addin");
                }
            }
            catch (Exception ex)
            {
                // Errors are shown in a message box instead of thrown, so no exception leaves this
                // method.
                string details = string.Format("\n\nDetails:\n\n{0}", ex.Message);
                MessageBox.Show("An error occured." + details, "Register GarnoRix.Addin");
            }
        }

        /// <summary>
        /// Mirror of RegisterFunction with the same GUIDs and ProgIds; errors are shown, not
        /// thrown.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterFunction(Type type)
        {
            try
            {
                // Unegister the COM Interop classes
                OfficeRegistry.ComUnregister("714FABB9-CBC0-4E4D-B988-39B6AE0514D0", "GarnoRix.Addin");
                OfficeRegistry.ComUnregister("A0419568-95A6-3495-A97F-5DB8B5513794", "GarnoRix.OfficeAddin.AppTaskPane");

                // Unregister Addin for all supported Office apps
                foreach (var officeApp in Consts.OfficeApps)
                {
                    OfficeRegistry.UnregisterOffice(officeApp, "GarnoRix.Addin");
                }
            }
            catch (Exception ex)
            {
                string details = string.Format("\n\nDetails:\n\n{0}", ex.Message);
                MessageBox.Show("An error occured." + details, "Unregister GarnoRix.Addin");
            }
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// This method is used when first connecting so that the ApplicationType property can be set properly.
        /// Returns the info of the first host application that matches, or null if none does.
        /// </summary>
        private IOfficeApplicationInfo DetectOfficeApplication(object application, bool connectModeIsStartup)
        {
            // Each factory wraps the raw host object for one application; a null result moves on
            // to the next, in the order Word, Outlook, PowerPoint.
            try
            {
                // Select is lazy, so First stops at the first non-null result and later factories
                // never run. When all return null, First throws InvalidOperationException, handled
                // below; exceptions of other types are not caught here.
                return
                  new Func<IOfficeApplicationInfo>[]
                  {
                      () =>
                      {
                          Func<object, NetOffice.WordApi.Application> fnApp = (a) => new NetOffice.WordApi.Application(null, a);
                          Func<NetOffice.WordApi.Application, string> fnAppVersion = (a) => a.Version;
                          Func<NetOffice.WordApi.Application, string> fnAppName = (a) => a.Name;

                          return OfficeApplicationInfoFactory.GetAppInstance<NetOffice.WordApi.Application>(fnApp, fnAppVersion, fnAppName, OfficeApplicationType.Word, application, connectModeIsStartup);
                      },
                      () =>
                      {
                          Func<object, OutlookApi.Application> fnApp = (a) => new OutlookApi.Application(null, a);
                          Func<OutlookApi.Application, string> fnAppVersion = (a) => a.Version;
                          Func<OutlookApi.Application, string> fnAppName = (a) => a.Name;

                          return OfficeApplicationInfoFactory.GetAppInstance<OutlookApi.Application>(fnApp, fnAppVersion, fnAppName, OfficeApplicationType.Outlook, application, connectModeIsStartup);
                      },
                      () =>
                      {
                          Func<object, NetOffice.PowerPointApi.Application> fnApp = (a) => new NetOffice.PowerPointApi.Application(null, a);
                          Func<NetOffice.PowerPointApi.Application, string> fnAppVersion = (a) => a.Version;
                          Func<NetOffice.PowerPointApi.Application, string> fnAppName = (a) => a.Name;

                          return OfficeApplicationInfoFactory.GetAppInstance<NetOffice.PowerPointApi.Application>(fnApp, fnAppVersion, fnAppName, OfficeApplicationType.PowerPoint, application, connectModeIsStartup);
                      },
                  }
                  .Select(x => x())
                  .First(x => x != null);
            }
            catch (InvalidOperationException)
            {
                Logger.Error("Unsupported host application");
                return null;
            }
        }

#endregion

        /// <summary>
        /// Returns the cached pane. Otherwise, for any of the three hosts, it creates one when
        /// createIfNotExists is true; in every other case it returns null.
        /// </summary>
        private ITaskPane GetOfficeTaskPaneForDocument(OfficeDocument document, bool createIfNotExists)
        {
            ITaskPane existingTaskpane;
            if (taskPanes.TryGetValue(document.COMObject, out existingTaskpane))
            {
                return existingTaskpane;
            }

            switch (hostApplicationEvents.Host.Value.ApplicationType)
            {
                case OfficeApplicationType.Word:
                    if (createIfNotExists)
                    {
                        return CreateTaskPane(document);
                    }
                    break;
                case OfficeApplicationType.Outlook:
                    if (createIfNotExists)
                    {
                        return CreateTaskPane(document);
                    }
                    break;
                case OfficeApplicationType.PowerPoint:
                    if (createIfNotExists)
                    {
                        return CreateTaskPane(document);
                    }
                    break;
            }

            return null;
        }

        // Guarentees that the OfficeWindow will be returned, even if it has to be created,
        // because Outlook creates the window sometime after it has createds the Task Pane,
        // meaning the OnConnectionInternal will sometimes be out of sync.
        private IOfficeWindow GetOfficeWindowForDocument(OfficeDocument document)
        {
            IOfficeWindow existingOfficeWindow;
            if (documentWindows.TryGetValue(document.COMObject, out existingOfficeWindow))
            {
                return existingOfficeWindow;
            }

            // Only the Word branch stores its new wrapper here; the Outlook and PowerPoint helpers
            // leave that to the wrapper's registration callback.
            switch (hostApplicationEvents.Host.Value.ApplicationType)
            {
                case OfficeApplicationType.Word:
                    {
                        var officeWindow = new WordWindow(new NetOffice.WordApi.Window(document.AsWordDocument.ActiveWindow), DesktopDPI);
                        documentWindows[document.COMObject] = officeWindow;
                        return officeWindow;
                    }
                case OfficeApplicationType.Outlook:
                    {
                        // The Outlook window is resolved from whichever inspector is active, not
                        // from the document passed in.
                        var prop = hostApplicationEvents.Host.Value.AsOutlookApplication.ActiveInspector();
                        return GetOutlookInspector(prop);
                    }
                case OfficeApplicationType.PowerPoint:
                    {
                        var ppPresentation = document.AsPowerPointPresentation;
                        return GetPowerPointPresentation(ppPresentation);
                    }
                default:
                    throw new InvalidOperationException("Unhandled application type " + hostApplicationEvents.Host.Value.ApplicationType);
            }
        }

        /// <summary>
        /// Maps a ribbon control's context, the host window the button sits in, to a window
        /// wrapper.
        /// </summary>
        private IOfficeWindow GetOfficeWindowForRibbon(IRibbonControl control)
        {
            if (!startupComplete)
                return null;

            /// This is called multiple times even after the addin has been disabled...
            if (control.Context == null)
                return null;

            switch (hostApplicationEvents.Host.Value.ApplicationType)
            {
                case OfficeApplicationType.Word:
                    IOfficeWindow officeWindow = null;
                    // For Word the context is wrapped as a Window; a COMException while reading
                    // its document is logged with its code and rethrown to the host.
                    var win = new NetOffice.WordApi.Window(null, control.Context);
                    Document doc;

                    try
                    {
                        doc = win.Document;
                    }
                    catch (COMException ex)
                    {
                        Logger.Error(ex, "Failed to get Document: " + ex.ErrorCode);
                        throw;
                    }

                    // Caches by doc.UnderlyingObject; a null document leaves officeWindow null,
                    // and the method returns null.
                    if (doc != null && !documentWindows.TryGetValue(doc.UnderlyingObject, out officeWindow))
                    {
                        officeWindow = new WordWindow(win, DesktopDPI);
                        documentWindows[doc.UnderlyingObject] = officeWindow;
                    }

                    return officeWindow;
                    
                case OfficeApplicationType.PowerPoint:
                    // The context is wrapped as _Presentation and its Parent is taken as the
                    // presentation; any other parent throws.
                    Presentation pres = new _Presentation(null, control.Context).Parent as Presentation;
                    if (pres == null)
                        throw new Exception("Cannot get presentation!");

                    return GetPowerPointPresentation(pres);

                case OfficeApplicationType.Outlook:
                    // For Outlook the context is an inspector or an explorer; GetOutlookInspector
                    // tells them apart by Class.
                    var inspector = new _Inspector(null, control.Context);
                    return GetOutlookInspector(inspector);

                default:
                    throw new Exception("GetRibbon: unknown app type");
            }
        }

        /// <summary>
        /// Returns a IOfficeWindow for the given Inspector window (which holds the MailItem).
        /// Also handles populating the documentWindows Dictionary.
        /// </summary>
        private IOfficeWindow GetOutlookInspector(_Inspector inspector)
        {
            // Both branches return a new wrapper only when none is cached under the editor
            // document. The lambda passed in stores the wrapper under its document's COMObject
            // whenever the wrapper invokes it.
            try
            {
                IOfficeWindow officeWindow;

                // olExplorer means the button sits in the main window, where the mail being edited
                // is the inline response.
                if (inspector.Class == OlObjectClass.olExplorer)
                {
                    /// This is an inline response being inspected.
                    var explorer = hostApplicationEvents.Host.Value.AsOutlookApplication.ActiveExplorer();
                    // Without an active inline response this falls through to the throw below, so
                    // the method logs twice and returns null.
                    if(explorer.ActiveInlineResponse == null)
                    {
                        Logger.Error("Failed to get Outlook ActiveInlineResponse");
                    }
                    else
                    {
                        var editorDoc = explorer.ActiveInlineResponseWordEditor as Document;
                        if (editorDoc != null)
                        {
                            if(!documentWindows.TryGetValue(editorDoc.UnderlyingObject, out officeWindow))
                            {
                                return new OutlookInlineResponseInspector(explorer, DesktopDPI, this, x => {
                                    documentWindows[x.Document.COMObject] = x; });
                            }

                            return officeWindow;
                        }
                    }
                }
                else if(inspector.Class == OlObjectClass.olInspector)
                {
                    // A mail window's Word editor; when it is not a Document, the cast yields null
                    // and control falls through to the throw.
                    var editor = inspector.WordEditor as Document;
                    if (editor != null)
                    {
                        if (!documentWindows.TryGetValue(editor.UnderlyingObject, out officeWindow))
                        {
                            return new OutlookInspector(inspector, DesktopDPI, this, x => {
                                documentWindows[x.Document.COMObject] = x; });                            
                        }

                        return officeWindow;
                    }
                }

                // Reached when the class is neither kind or no editor document was found; the
                // catch turns it into a null result.
                throw new Exception("Failed to initialize Outlook inspector");
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
            
            return null;
        }

        /// <summary>
        /// Same cache-or-create pattern for PowerPoint, keyed by the presentation's underlying
        /// object; errors yield null.
        /// </summary>
        private IOfficeWindow GetPowerPointPresentation(Presentation presentation)
        {
            try
            {
                IOfficeWindow officeWindow;

                if (!documentWindows.TryGetValue(presentation.UnderlyingObject, out officeWindow))
                {
                    return new PowerPointInspector(presentation, DesktopDPI, this, x => {
                        documentWindows[x.Document.COMObject] = x;
                    });
                }

                return officeWindow;
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Attempts to invoke the default office action for replying, which
        /// should open an inline reply in Outlook.
        /// </summary>
        /// <returns>
        /// Returns a boolean indicating whether an inline reply has been opened.
        /// </returns>
        public bool TryActivateReply(IRibbonControl control)
        {
            // A null context returns false without touching startActivated.
            if (control.Context != null)
            {
                // Set before trying, so the reply's pane opens as soon as it is created; it stays
                // set even when this attempt fails.
                startActivated = true;

                var inspector = new _Inspector(null, control.Context);

                // In a mail window, the Reply command runs on that window's own command bars.
                if (inspector.Class == OlObjectClass.olInspector)
                {
                    /// Mail edit mode
                    try
                    {
                        inspector.CommandBars.ExecuteMso("Reply");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to Reply");
                        return false;
                    }
                }
                else if (inspector.Class == OlObjectClass.olExplorer)
                {
                    try
                    {

                        var explorer = inspector.Application.ActiveExplorer();

                        // Exactly one selected item is required, so zero or two selected items
                        // return false. Outlook collections are 1-based, so [1] is the only item.
                        if (explorer.Selection.Count != 1)
                        {
                            return false;
                        }

                        var mailItem = explorer.Selection[1] as MailItem;
                        if(mailItem == null)
                        {
                            Logger.Error("MailItem is null.");
                            return false;
                        }
                        
                        explorer.CommandBars.ExecuteMso("Reply");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Failed to 'Reply'");
                        return false;
                    }
                }
                else
                {
                    Logger.Error("The ribbon control context is not an Outlook Explorer.");
                    return false;
                }

            }
            return false;
        }

        /// <summary>
        /// Only logs the error and, when asked, shows it; nothing is unloaded or stopped. Every
        /// call in this class passes showDialog false. An AggregateException is flattened and its
        /// first inner exception logged instead.
        /// </summary>
        void Halt(Exception ex, bool showDialog)
        {
            try
            {
                var exception = ex;
                if (ex is AggregateException)
                {
                    var flattened = ((AggregateException)ex).Flatten();
                    exception = flattened.InnerExceptions.FirstOrDefault() ?? flattened;
                }

                Logger.Error(exception, "Shutting down because of an error");

                if (showDialog)
                {
                    // Display the exception message - it will give an explanation
                    try { 
                        MessageBox.Show("An error occured. " + exception.Message, "Quillmate", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    catch(Exception e)
                    {
                        Logger.Error(e, "Unable to show message");
                    }
                }
            }
            catch (Exception ex2)
            {
                // The outer catch keeps a logging failure from escaping into the host callback
                // that called Halt.
                try
                {
                    Logger.Error(ex2, "Halt");
                }
                catch { }
            }

        }
        /// <summary>
        /// Runs the given action and calls Halt when an exception is encountered.
        /// </summary>
        void TryAndHaltOnError(Action a, bool showDialog = false)
        {
            // Host event handlers use this so an exception from a subscriber is logged instead of
            // propagating back into the Office event call.
            try
            {
                a();
            }
            catch (Exception ex)
            {
                Halt(ex, showDialog);
            }
        }
    }
}
