using static DesktopApp.OfficeAddin.Addin;
using System;

namespace DesktopApp.OfficeAddin
{
    public interface IAppTaskPane : IDisposable
    {
        /// <summary>
        /// handle situations when taskpane already loads with init data and Addin receives new data
        /// </summary>
        /// <param name="command"></param>
        void Command(AddInRibbonCommands command);

        /// <summary>
        /// Supplies the document, host events, application info and window a pane needs before it
        /// shows anything.
        /// </summary>
        void InitContent(HostApplicationEvents hostApplicationEvents, OfficeDocument doc, IOfficeApplicationInfo officeAppInfo, IOfficeWindow officeWindow);

        void OnVisibilityChanged(bool visible);

        event Action OnSizeChanged;
    }
}
