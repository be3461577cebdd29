/*
 * Wraps an Office custom task pane for the add-in. It keeps the raw pane together with a NetOffice
 * wrapper over the same COM object and relays visibility and dock-position changes as .NET events.
 * Ribbon commands go on to the hosted content control, and reads and writes check for disposal
 * first.
 */
using System.Drawing;
using DesktopApp.OfficeAddin.Helpers;
using NetOffice.OfficeApi.Enums;
using System;

namespace DesktopApp.OfficeAddin
{
    /// <summary>
    /// Wrapper class for the Custom Taskpane in word that sits top of the host window
    /// </summary>
    class TaskPaneWrapper : ITaskPane
    {
        public PointF DpiRatio { get; }

        public event EventHandler<bool> VisibilityChanged;
        public event EventHandler<MsoCTPDockPosition> DockPositionChangedEvent;

        public TaskPaneWrapper(NetOffice.OfficeApi._CustomTaskPane ctp, PointF desktopDPI)
        {
            CTP = ctp;
            var tp = new NetOffice.OfficeApi.CustomTaskPane(ctp, ctp.UnderlyingObject);

            tp.VisibleStateChangeEvent += Tp_VisibleStateChangeEvent;
            tp.DockPositionStateChangeEvent += Tp_DockPositionStateChangeEvent;

            UnderlyingObject = tp;

            // Ratio to the 96 DPI baseline; for example, a 144 DPI desktop gives 1.5 on that axis.
            var xRatio = desktopDPI.X / 96;   //96 is used as default wihtout x dpi scale
            var yRatio = desktopDPI.Y / 96;   //96 is used as default without y dpi scale
            DpiRatio = new PointF(xRatio, yRatio);  
        }

        private void Tp_DockPositionStateChangeEvent(NetOffice.OfficeApi._CustomTaskPane inst)
        {
            // The new dock position is read from the pane that raised the change.
            DockPositionChangedEvent?.Invoke(this, inst.DockPosition);
        }

        private void Tp_VisibleStateChangeEvent(NetOffice.OfficeApi._CustomTaskPane inst)
        {
            VisibilityChanged?.Invoke(this, inst.Visible);
        }


        public NetOffice.OfficeApi.CustomTaskPane UnderlyingObject { get; set; }


        /// <summary>
        /// Null when the hosted control does not implement IAppTaskPane.
        /// </summary>
        public IAppTaskPane TaskPane => UnderlyingObject.ContentControl as IAppTaskPane;

        public bool Visible {
            get => !UnderlyingObject.IsDisposed && UnderlyingObject.Visible;
            set {
                // Writes only on an actual change, and does nothing once the pane is disposed.
                if (!UnderlyingObject.IsDisposed && UnderlyingObject.Visible != value)
                    UnderlyingObject.Visible = value;
            }
        }

        public int Width
        {
            // Unlike Visible, a disposed pane makes Width throw on both read and write.
            get {
                if (UnderlyingObject.IsDisposed)
                    throw new Exception("task pane disposed");
                else    
                    return UnderlyingObject.Width;
            }
            set {
                if (UnderlyingObject.IsDisposed)
                    throw new Exception("task pane disposed");
                else
                    UnderlyingObject.Width = value;
            }
        }

        public NetOffice.OfficeApi._CustomTaskPane CTP { get; }
        

        public bool IsDisposed => UnderlyingObject == null || UnderlyingObject.IsDisposed || UnderlyingObject.IsCurrentlyDisposing;

        public Addin.AddInRibbonCommands? CommandType { get; private set; }

        /// <summary>
        /// CommandType is recorded even when no content control is there to receive the command;
        /// setCommandType records without forwarding.
        /// </summary>
        public void Command(Addin.AddInRibbonCommands command)
        {
            CommandType = command;
            TaskPane?.Command(command);
        }

        public void setCommandType(Addin.AddInRibbonCommands command)
        {
            CommandType = command;
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;

            // The content is disposed first, then the pane is removed from the host, and only then
            // is the raw pane released.
            TaskPane?.Dispose();

            CTP.Delete();


            CTP.Dispose();
        }
    }
}
