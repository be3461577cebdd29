using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Enums;
using NetOffice.OfficeApi.Native;

namespace NetOffice.Host
{
    /// <summary>
    /// Office's custom-task-pane factory. A pane's control is the class registered under the
    /// ProgId asked for: one the host registered, else a loaded class whose ProgId attribute or
    /// full name is that ProgId. Creating it runs its constructor, as Office does.
    /// </summary>
    public class TaskPaneFactory : HostObject
    {
        private static readonly Dictionary<string, Type> registered = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public override Type WrapperType => typeof(ICTPFactory);

        public List<TaskPane> Panes { get; } = new List<TaskPane>();

        /// <summary>
        /// Why panes could not be created.
        /// </summary>
        public List<Exception> Failures { get; } = new List<Exception>();

        /// <summary>
        /// The registry's part: which class a ProgId creates.
        /// </summary>
        public static void Register(string progId, Type type) => registered[progId] = type;

        public static Type FindControlType(string progId)
        {
            if (registered.TryGetValue(progId, out var type)) return type;
            type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(p => p.Value == progId)
                    || t.FullName == progId);
            if (type != null) registered[progId] = type;
            return type;
        }

        public TaskPane CreateCTP(string cTPAxID, string cTPTitle, object cTPParentWindow)
        {
            object control;
            try
            {
                var type = FindControlType(cTPAxID) ?? throw new COMException("Class not registered: " + cTPAxID, unchecked((int)0x80040154));
                control = Activator.CreateInstance(type);
            }
            catch (Exception e)
            {
                var error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Failures.Add(error);
                throw error;
            }

            var pane = new TaskPane(this, cTPTitle, cTPParentWindow, control);
            Panes.Add(pane);
            return pane;
        }

        internal void Remove(TaskPane pane) => Panes.Remove(pane);
    }

    public class TaskPane : HostObject
    {
        private readonly TaskPaneFactory factory;
        private bool visible;
        private MsoCTPDockPosition dockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
        private bool deleted;

        internal TaskPane(TaskPaneFactory factory, string title, object window, object control)
        {
            this.factory = factory;
            Title = title;
            Window = window;
            ContentControl = control;
        }

        public override Type WrapperType => typeof(NetOffice.OfficeApi.CustomTaskPane);

        public override bool IsGone => deleted;

        public string Title { get; }

        /// <summary>
        /// The host window the pane belongs to.
        /// </summary>
        public object Window { get; }

        public object ContentControl { get; }

        public int Width { get; set; } = 200;

        public MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }

        public bool IsDeleted => deleted;

        /// <summary>
        /// VisibleStateChange follows at once, and only for a real change.
        /// </summary>
        public bool Visible
        {
            get => visible;
            set
            {
                if (visible == value) return;
                visible = value;
                Raise("VisibleStateChange", this);
            }
        }

        public MsoCTPDockPosition DockPosition
        {
            get => dockPosition;
            set
            {
                if (dockPosition == value) return;
                dockPosition = value;
                Raise("DockPositionStateChange", this);
            }
        }

        public void Delete()
        {
            deleted = true;
            factory.Remove(this);
        }
    }

    /// <summary>
    /// A window's command bars; ExecuteMso runs the built-in command on the window.
    /// </summary>
    public class CommandBarsHost : HostObject
    {
        private readonly Action<string> execute;

        public CommandBarsHost(Action<string> execute)
        {
            this.execute = execute;
        }

        public override Type WrapperType => typeof(CommandBars);

        public List<string> Executed { get; } = new List<string>();

        public void ExecuteMso(string idMso)
        {
            Executed.Add(idMso);
            execute(idMso);
        }
    }

    public class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, object context)
        {
            Id = id;
            Context = context;
        }

        public object Context { get; }

        public string Id { get; }
    }

    /// <summary>
    /// One ribbon as Office shows it: the controls of the add-in's ribbon XML, whose states Office
    /// reads through the callbacks the XML names, by reflection on the add-in. Invalidate reads
    /// them again for the current window. A window shows the controls of its tab (idMso), or of
    /// every tab when none is named; XML whose ids repeat is refused, as Office refuses it.
    /// </summary>
    public class Ribbon : IRibbonUI
    {
        private static readonly string[] StateCallbacks = { "getPressed", "getEnabled", "getImage" };
        private readonly object addin;
        private readonly Func<object> context;

        public Ribbon(object addin, string xml, Func<object> context, string tab = null)
        {
            this.addin = addin;
            this.context = context;
            var document = XDocument.Parse(xml);
            var ids = document.Descendants().Select(e => (string)e.Attribute("id")).Where(id => id != null).ToList();
            if (ids.Distinct().Count() != ids.Count) throw new ArgumentException("The ribbon XML repeats a control id.");
            OnLoad = (string)document.Root.Attribute("onLoad");
            Controls = document.Descendants().Where(e => tab == null || e.Ancestors().Any(t => t.Name.LocalName == "tab" && (string)t.Attribute("idMso") == tab))
                .Where(e => e.Attribute("id") != null && (e.Attribute("onAction") != null || StateCallbacks.Any(c => e.Attribute(c) != null)))
                .Select(e => new RibbonControlInfo
                {
                    Id = (string)e.Attribute("id"),
                    Kind = e.Name.LocalName,
                    Callbacks = e.Attributes().Where(a => a.Name.LocalName.StartsWith("get") || a.Name.LocalName == "onAction")
                        .ToDictionary(a => a.Name.LocalName, a => a.Value),
                })
                .ToList();
        }

        public string OnLoad { get; }

        public List<RibbonControlInfo> Controls { get; }

        public int Invalidations { get; private set; }

        /// <summary>
        /// Office calls the onLoad callback with the ribbon.
        /// </summary>
        public void Load()
        {
            if (OnLoad != null) Callback(OnLoad, this);
            Refresh();
        }

        /// <summary>
        /// As in Office, the controls are asked again later, when the ribbon is next shown
        /// (RefreshIfInvalidated), not inside the call.
        /// </summary>
        public void Invalidate()
        {
            Invalidations++;
            NeedsRefresh = true;
        }

        public bool NeedsRefresh { get; private set; }

        public void RefreshIfInvalidated()
        {
            if (NeedsRefresh) Refresh();
        }

        public void Refresh()
        {
            NeedsRefresh = false;
            foreach (var control in Controls)
            {
                foreach (var callback in control.Callbacks.Where(c => c.Key != "onAction"))
                {
                    // Office ignores a callback that fails and keeps the control as it was.
                    try
                    {
                        control.States[callback.Key] = Callback(callback.Value, new RibbonControl(control.Id, context()));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// A click: a toggle button passes its new pressed state.
        /// </summary>
        public void Click(string id)
        {
            RefreshIfInvalidated();
            var control = Controls.Single(c => c.Id == id);
            var ribbonControl = new RibbonControl(id, context());
            if (control.Kind == "toggleButton")
            {
                var pressed = control.States.TryGetValue("getPressed", out var state) && state is bool b && b;
                Callback(control.Callbacks["onAction"], ribbonControl, !pressed);
            }
            else
            {
                Callback(control.Callbacks["onAction"], ribbonControl);
            }
        }

        private object Callback(string name, params object[] args)
        {
            var method = addin.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new MissingMethodException(addin.GetType().FullName, name);
            try
            {
                return method.Invoke(addin, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
        }
    }

    public class RibbonControlInfo
    {
        public string Id { get; set; }

        public string Kind { get; set; }

        public Dictionary<string, string> Callbacks { get; set; }

        public Dictionary<string, object> States { get; } = new Dictionary<string, object>();
    }
}
