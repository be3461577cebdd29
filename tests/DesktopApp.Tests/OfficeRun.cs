/*
 * Connects the add-in the way Office starts one: OnConnection, then handing over the task pane
 * factory, then building and loading the ribbon from GetCustomUI, then OnStartupComplete. Dispose
 * sends the matching OnDisconnection. The static constructor maps the pane id to RecordingPane, so
 * panes the add-in opens get a control that only records calls. State reads ribbon callbacks the
 * same way a refreshing host would.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DesktopApp.OfficeAddin;
using NetOffice.Host;
using NetOffice.OfficeApi.Native;
using NetOffice.Tools;
using NetOffice.Tools.Native;

namespace DesktopApp.Tests
{
    /// <summary>
    /// Office's part in a test: the add-in connected to a stand-in host, with a ribbon, and panes
    /// whose control records what the add-in asks of it.
    /// </summary>
    internal sealed class OfficeRun : IDisposable
    {
        public readonly Addin Addin = new Addin();
        public readonly TaskPaneFactory Factory = new TaskPaneFactory();
        public Ribbon Ribbon;
        private readonly object application;

        static OfficeRun()
        {
            // A static constructor runs once, before the first run is created, so the mapping is
            // in place before any add-in asks the factory for this id.
            TaskPaneFactory.Register("GarnoRix.OfficeAddin.AppTaskPane", typeof(RecordingPane));
        }

        public OfficeRun(object application, string ribbonId, Func<object> context, string tab = null)
        {
            this.application = application;
            // An empty array is enough here, and it has to be a variable because the extensibility
            // calls take it by ref.
            Array custom = new object[0];
            ((IDTExtensibility2)Addin).OnConnection(application, ext_ConnectMode.ext_cm_Startup, Addin, ref custom);
            ((ICustomTaskPaneConsumer)Addin).CTPFactoryAvailable(Factory);
            // The ribbon is built only after the factory is available and is loaded before
            // OnStartupComplete, keeping the host's start-up order.
            Ribbon = new Ribbon(Addin, ((IRibbonExtensibility)Addin).GetCustomUI(ribbonId), context, tab);
            Ribbon.Load();
            ((IDTExtensibility2)Addin).OnStartupComplete(ref custom);
        }

        /// <summary>
        /// Single throws when the add-in opened no pane or more than one, so a test reading Pane
        /// fails in either case.
        /// </summary>
        public TaskPane Pane => Factory.Panes.Single();

        public RecordingPane Control => (RecordingPane)Pane.ContentControl;

        public object State(string control, string callback)
        {
            // Refreshing first makes the returned value reflect any invalidation the add-in made
            // since the last read.
            Ribbon.RefreshIfInvalidated();
            return Ribbon.Controls.Single(c => c.Id == control).States[callback];
        }

        public void Dispose()
        {
            Array custom = new object[0];
            ((IDTExtensibility2)Addin).OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }
    }

    /// <summary>
    /// Stands for the pane's WPF control, which Mono cannot create.
    /// </summary>
    public sealed class RecordingPane : IAppTaskPane
    {
        /// <summary>
        /// Commands are appended in call order, so tests can check both which commands arrived and
        /// their sequence.
        /// </summary>
        public readonly List<Addin.AddInRibbonCommands> Commands = new List<Addin.AddInRibbonCommands>();
        public readonly List<bool> Visibility = new List<bool>();
        public IOfficeWindow Window;
        public OfficeDocument Document;
        public HostApplicationEvents Events;
        public bool Disposed;

        public event Action OnSizeChanged;

        public void Command(Addin.AddInRibbonCommands command) => Commands.Add(command);

        public void InitContent(HostApplicationEvents hostApplicationEvents, OfficeDocument doc, IOfficeApplicationInfo officeAppInfo, IOfficeWindow ow)
        {
            Document = doc;
            Window = ow;
            Events = hostApplicationEvents;
        }

        public void OnVisibilityChanged(bool b) => Visibility.Add(b);

        /// <summary>
        /// Lets a test raise OnSizeChanged as a resize would; with no subscriber nothing happens.
        /// </summary>
        public void Resized() => OnSizeChanged?.Invoke();

        /// <summary>
        /// Dispose only sets the flag, so a test can check that the add-in released the pane.
        /// </summary>
        public void Dispose() => Disposed = true;
    }
}
