/*
 * Hosts WPF content inside a COM-visible WinForms control for an Office task pane. InitContent
 * only stores a factory for the Container. The Container is built the first time
 * OnVisibilityChanged or Command reads it. On the first visible call it is attached as the
 * ElementHost's child. Resizes are queued with BeginInvoke, so the host is sized to the control
 * after the current resize finishes. InitContent must run before OnVisibilityChanged or Command,
 * because both dereference contentApp.
 */
#nullable enable

namespace DesktopApp.OfficeAddin.Control
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using DesktopApp.OfficeAddin.Control.Common;
    using System.Windows.Forms.Integration;

    [
    ComVisible(true),
    ProgId("GarnoRix.OfficeAddin.AppTaskPane"),
    Guid("A0419568-95A6-3495-A97F-5DB8B5513794"),
    ]
    public class AppTaskPane : UserControl, IAppTaskPane
    {
        #region Properties


        NLog.ILogger Logger
        {
            get
            {
                return NLog.LogManager.GetCurrentClassLogger();
            }
        }
#pragma warning disable 0067
        public event Action OnSizeChanged;
#pragma warning restore 0067

        System.Windows.Forms.Integration.ElementHost host;

        #endregion Properties

        #region Methods Public

        public void InitContent
        (
           HostApplicationEvents events, OfficeDocument doc, IOfficeApplicationInfo officeAppInfo, IOfficeWindow officeWindow)
        {
            // Calling InitContent again replaces the factory; nothing is built until Value is
            // first read.
            contentApp =
                new Lazy<Container>(() =>
                    new Container(events, doc, officeAppInfo, officeWindow)
                );
        }

        #endregion Methods

        protected override void Dispose(bool disposing)
        {
            // Checking IsValueCreated avoids reading Value, which would construct a Container only
            // to dispose it.
            if (contentApp != null && contentApp.IsValueCreated)
            {
                contentApp?.Value?.Dispose();
                contentApp = null;
            }
            base.Dispose(disposing);
        }

        bool contentWasSet;
        /// <summary>
        /// Runs its body once, on the first call with visibility true; later calls do nothing.
        /// </summary>
        void ActivateContent(Boolean visibility)
        {
            if (visibility && !contentWasSet)
            {
                contentWasSet = true;

                contentApp.Value.ContentReady += (s, e) =>
                {
                    // Changing Width raises a resize, so OnResize re-sizes the host once the
                    // content is ready.
                    this.Width += 1;
                };

                host.Child = contentApp.Value;
            }
        }

        public void OnVisibilityChanged(bool visible)
        {
            ActivateContent(visible);
            // This reads Value even when visible is false, so a hide before any show still creates
            // the Container.
            contentApp.Value?.OnVisibilityChanged(visible);
        }

        Lazy<Container> contentApp;

        #region Constructors

        public AppTaskPane() { InitializeComponent(); }

        #endregion Constructors

        #region Code      

        #region Initialization      

        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // Task Pane
            // 
            AutoScaleMode = AutoScaleMode.None;
            AutoScroll = false;
            Font = new Font("Tahoma", 11.0F, FontStyle.Regular, GraphicsUnit.Pixel, ((Byte)(0xCC)));
            Name = "AppTaskPane";
            Size = new Size(0, 0);
            BackColor = Color.White;

            host = new ElementHost() { Dock = DockStyle.None, Size = new Size(0, 0) };
            Controls.Add(host);

            SizeChanged += (s, e) => { OnSizeChanged?.Invoke(); };
            ResumeLayout(false);
        }

        #endregion Initialization


        #region Code Handling

        protected override void OnResize(EventArgs e)
        {
            // Reading Handle creates the window handle if needed, which BeginInvoke requires.
            _ = Handle;
            BeginInvoke(new MethodInvoker(ChangeHostSize));
            base.OnResize(e);
        }

        void ChangeHostSize()
        {
            _ = Handle;
            if (host is null)
            {
                return;
            }
            DrawingControl.SuspendDrawing(this);
            host.Size = new Size(Width, Height);
            DrawingControl.ResumeDrawing(this);
        }

        #endregion Code Handling

        #region Code API

        public void Command(Addin.AddInRibbonCommands command)
        {
            // Records the last command before forwarding it, creating the Container if it doesn't
            // exist yet.
            CommandType = command;
            contentApp.Value.Command(command);
        }
        public Addin.AddInRibbonCommands? CommandType { get; private set; }

        #endregion
    }

    #endregion Code
}
