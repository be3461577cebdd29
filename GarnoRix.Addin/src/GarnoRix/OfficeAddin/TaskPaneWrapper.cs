/*
 * Wraps an Office custom task pane and re-raises its visibility and dock-position changes as .NET
 * events. Property access is guarded once the pane is disposed. DpiRatio scales the desktop DPI
 * against the 96 DPI baseline. Dispose disposes the hosted content control, then deletes and
 * disposes the pane.
 */
using System;
using System.Drawing;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Enums;

namespace GarnoRix.OfficeAddin
{
    internal class TaskPaneWrapper : ITaskPane
    {
        public PointF DpiRatio { get; }

        public event EventHandler<bool> VisibilityChanged;

        public event EventHandler<MsoCTPDockPosition> DockPositionChangedEvent;
        public TaskPaneWrapper(_CustomTaskPane ctp, PointF desktopDPI)
        {
            this.CTP = ctp;
            // A second wrapper over the same underlying object carries the event subscriptions and
            // becomes UnderlyingObject, while CTP keeps the original for Delete and Dispose.
            var CTPCached = new CustomTaskPane(ctp, ctp.UnderlyingObject);
            CTPCached.VisibleStateChangeEvent += Tp_VisibleStateChangeEvent;
            CTPCached.DockPositionStateChangeEvent += Tp_DockPositionStateChangeEvent;
            this.UnderlyingObject = CTPCached;
            // At 144 DPI the ratio is 144 / 96 = 1.5 on that axis; at 96 DPI it is 1.0.
            var dpiRatioX = desktopDPI.X / 96f;
            var dpiRatioY = desktopDPI.Y / 96f;
            this.DpiRatio = new PointF(dpiRatioX, dpiRatioY);
        }

        private void Tp_DockPositionStateChangeEvent(_CustomTaskPane inst)
        {
            DockPositionChangedEvent?.Invoke(this, inst.DockPosition);
        }

        private void Tp_VisibleStateChangeEvent(_CustomTaskPane inst)
        {
            VisibilityChanged?.Invoke(this, inst.Visible);
        }

        public CustomTaskPane UnderlyingObject { get; set; }

        public IAppTaskPane TaskPane
        {
            get { return UnderlyingObject.ContentControl as IAppTaskPane; }
        }

        public bool Visible
        {
            get
            {
                if (UnderlyingObject.IsDisposed)
                    return false;
                return UnderlyingObject.Visible;
            }
            set
            {
                // Writes only when the value changes and silently skips a disposed pane, whereas
                // Width throws in that case.
                if (UnderlyingObject.IsDisposed == false && (UnderlyingObject.Visible != value))
                {
                    UnderlyingObject.Visible = value;
                }
            }
        }

        public int Width
        {
            get
            {
                if (UnderlyingObject.IsDisposed)
                    throw new Exception("task pane disposed");
                return UnderlyingObject.Width;
            }
            set
            {
                if (UnderlyingObject.IsDisposed)
                    throw new Exception("task pane disposed");
                UnderlyingObject.Width = value;
            }
        }

        public _CustomTaskPane CTP { get; }

        /// <summary>
        /// Also true while disposal is under way, so Dispose returns early instead of deleting the
        /// pane again.
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                return UnderlyingObject == null ||
                       UnderlyingObject.IsDisposed ||
                       UnderlyingObject.IsCurrentlyDisposing;
            }
        }

        public void Command(Addin.AddInRibbonCommands command)
        {
            TaskPane?.Command(command);
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            TaskPane?.Dispose();
            this.CTP.Delete();
            this.CTP.Dispose();
        }
    }
}
