/*
 * Hosts a WPF element inside a WinForms task pane through an ElementHost and keeps the host sized
 * to the pane. InitContent must be called before OnVisibilityChanged, because OnVisibilityChanged
 * reads contentApp.Value. The Container is built on that first call and attached as the host's
 * child the first time the pane becomes visible. Each resize queues ChangeHostSize, which copies
 * the pane's width and height onto the host.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NLog;
using NetOffice.WordApi;
using NetOffice.OfficeApi;
using Application = System.Windows.Forms.Application;

namespace GarnoRix.OfficeAddin
{
    /// <summary>
    /// UserControl that yet contains a single instance of ContentControl, which hosts the wpf tree
    /// </summary>
    [Guid("A0419568-95A6-3495-A97F-5DB8B5513794")]
    [ComVisible(true)]
    public class AppTaskPane : UserControl
    {        
        private ILogger Logger
        {
            get
            {                
                return LogManager.GetCurrentClassLogger();
            }
        }

        private System.Windows.Forms.Integration.ElementHost host;
        private bool contentWasSet = false;

        /// <summary>
        /// Lazy defers building the Container until Value is first read, which happens in
        /// OnVisibilityChanged even when it is called with false.
        /// </summary>
        private Lazy<Container> contentApp;

        internal void InitContent(HostApplicationEvents events, NetOffice.WordApi.Document doc)
        {
            contentApp = new Lazy<Container>(() => new Container(events, doc));
        }


        private void ActivateContent(bool visibility)
        {
            // contentWasSet makes the handler subscription and the child assignment happen only
            // once, on the first visible call.
            if (visibility && !contentWasSet)
            {
                contentWasSet = true;
                // Growing Width by one raises OnResize, so the host is resized once content is
                // ready. For example, 300 becomes 301 and the host becomes 301 wide.
                contentApp.Value.ContentReady += (s, e) => { Width += 1; };
                host.Child = contentApp.Value;
            }            
        }

        public void OnVisibilityChanged(bool b)
        {
            ActivateContent(b);
            contentApp.Value?.OnVisibilityChanged(b);
        }



        /********************************** UI INITIALIZATIONS ***************************************/

        public AppTaskPane()
        {
            InitializeComponent();
        }



        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleMode = AutoScaleMode.None;
            this.AutoScroll = false;
            this.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel, ((byte)(204)));
            this.Name = "AppTaskPane";
            this.Size = new System.Drawing.Size(0, 0);
            this.BackColor = System.Drawing.Color.White;


            this.host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.None,
                Size = new System.Drawing.Size(0, 0)
            };

            this.Controls.Add(this.host);
            this.ResumeLayout(false);
        }


        protected override void OnResize(EventArgs e)
        {           
            var h = Handle; // don't remove it, it helps to avoid reset all the content
            // BeginInvoke needs a window handle, which reading Handle creates if needed. The call
            // queues the host resize to run after this resize completes.
            this.BeginInvoke(
                new MethodInvoker(ChangeHostSize)
            );

            base.OnResize(e);
        }

        private void ChangeHostSize()
        {
            // don't remove it, it helps to avoid reset all the content
            var h = Handle; 
            if (this.host == null)
            {
                // don't remove it, it helps to avoid reset all the content
                var h3 = Handle; 
                return;
            }

            DrawingControl.SuspendDrawing(this);

            if (this.Width >= 0)
            {
                // don't remove it, it helps to avoid reset all the content
                var h2 = this.Height; 
            }
            // The host has DockStyle.None, so its size is set here to match the pane exactly.
            this.host.Size = new System.Drawing.Size(this.Width, this.Height);
            DrawingControl.ResumeDrawing(this);
        }

    }
}
