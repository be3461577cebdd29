/*
 * Imitates the Office wrappers the add-in uses for task panes and command bars, forwarding each
 * property, method and event by name through COMObject, together with the dock-position enums and
 * the ribbon and task-pane interfaces.
 */
using System;
using NetOffice.OfficeApi.Enums;

namespace NetOffice.OfficeApi
{
    public delegate void CustomTaskPane_VisibleStateChangeEventHandler(_CustomTaskPane CustomTaskPaneInst);
    public delegate void CustomTaskPane_DockPositionStateChangeEventHandler(_CustomTaskPane CustomTaskPaneInst);

    public interface IRibbonControl
    {
        object Context { get; }

        string Id { get; }
    }

    public class ICTPFactory : COMObject
    {
        public ICTPFactory(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }

        public _CustomTaskPane CreateCTP(string cTPAxID, string cTPTitle, object cTPParentWindow) => Call<_CustomTaskPane>("CreateCTP", cTPAxID, cTPTitle, cTPParentWindow);
    }

    public class _CustomTaskPane : COMObject
    {
        public _CustomTaskPane(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }

        public string Title => Get<string>("Title");
        public object Window => Get<object>("Window");
        public object ContentControl => Get<object>("ContentControl");
        public bool Visible { get => Get<bool>("Visible"); set => Set("Visible", value); }
        public int Width { get => Get<int>("Width"); set => Set("Width", value); }
        public MsoCTPDockPosition DockPosition { get => Get<MsoCTPDockPosition>("DockPosition"); set => Set("DockPosition", value); }
        public MsoCTPDockPositionRestrict DockPositionRestrict { get => Get<MsoCTPDockPositionRestrict>("DockPositionRestrict"); set => Set("DockPositionRestrict", value); }
        public void Delete() => Call("Delete");
    }

    public class CustomTaskPane : _CustomTaskPane
    {
        public CustomTaskPane(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }

        public event CustomTaskPane_VisibleStateChangeEventHandler VisibleStateChangeEvent { add => AddEvent("VisibleStateChange", value); remove => RemoveEvent("VisibleStateChange", value); }
        public event CustomTaskPane_DockPositionStateChangeEventHandler DockPositionStateChangeEvent { add => AddEvent("DockPositionStateChange", value); remove => RemoveEvent("DockPositionStateChange", value); }
    }

    public class CommandBars : COMObject
    {
        public CommandBars(ICOMObject parentObject, object comProxy) : base(parentObject, comProxy) { }

        public void ExecuteMso(string idMso) => Call("ExecuteMso", idMso);
    }
}

namespace NetOffice.OfficeApi.Enums
{
    public enum MsoCTPDockPosition { msoCTPDockPositionLeft = 0, msoCTPDockPositionTop = 1, msoCTPDockPositionRight = 2, msoCTPDockPositionBottom = 3, msoCTPDockPositionFloating = 4 }

    public enum MsoCTPDockPositionRestrict { msoCTPDockPositionRestrictNone = 0, msoCTPDockPositionRestrictNoChange = 1, msoCTPDockPositionRestrictNoHorizontal = 2, msoCTPDockPositionRestrictNoVertical = 3 }

    public enum MsoTriState { msoTrue = -1, msoFalse = 0, msoCTrue = 1, msoTriStateMixed = -2, msoTriStateToggle = -3 }
}

namespace NetOffice.OfficeApi.Native
{
    public interface ICustomTaskPaneConsumer
    {
        void CTPFactoryAvailable(object CTPFactoryInst);
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
    }
}
