/*
 * Wraps an Office custom task pane around an IAppTaskPane, exposing visibility with a change
 * event, width, DPI ratio, disposal state and the ribbon command it handles.
 */
using static DesktopApp.OfficeAddin.Addin;
using NetOffice.OfficeApi;
using System;
using System.Drawing;

namespace DesktopApp.OfficeAddin
{
    public interface ITaskPane : IDisposable
    {
        bool Visible { get; set; }

        event EventHandler<bool> VisibilityChanged;

        IAppTaskPane TaskPane { get; }
        PointF DpiRatio { get; }
        int Width { get; set; }
        _CustomTaskPane CTP { get; }
        bool IsDisposed { get; }

        AddInRibbonCommands? CommandType { get; }

        void Command(AddInRibbonCommands command);

        void setCommandType(AddInRibbonCommands command);
    }
}
