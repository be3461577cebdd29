using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NetOffice.Host
{
    /// <summary>
    /// An object of the in-memory Office. It owns its events: every wrapper of it adds handlers
    /// here, and raising hands each handler wrappers of the arguments, typed as it asks.
    /// </summary>
    public abstract class HostObject
    {
        private readonly Dictionary<string, List<Delegate>> handlers = new Dictionary<string, List<Delegate>>();

        /// <summary>
        /// The wrapper a member typed object returns this as.
        /// </summary>
        public abstract Type WrapperType { get; }

        /// <summary>
        /// Closed or deleted in the host; its wrappers then fail as a released COM object does.
        /// </summary>
        public virtual bool IsGone => false;

        internal void AddHandler(string name, Delegate handler)
        {
            if (handler == null) return;
            if (!handlers.TryGetValue(name, out var list)) handlers[name] = list = new List<Delegate>();
            list.Add(handler);
        }

        internal void RemoveHandler(string name, Delegate handler)
        {
            if (handler != null && handlers.TryGetValue(name, out var list)) list.Remove(handler);
        }

        /// <summary>
        /// Calls the handlers in the order they were added. A ref bool argument (cancel) comes back
        /// as the handlers left it.
        /// </summary>
        protected object[] Raise(string name, params object[] args)
        {
            if (!handlers.TryGetValue(name, out var list)) return args;
            foreach (var handler in list.ToList())
            {
                var parameters = handler.GetType().GetMethod("Invoke").GetParameters();
                var values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length && i < args.Length; i++)
                {
                    var type = parameters[i].ParameterType;
                    if (type.IsByRef) type = type.GetElementType();
                    values[i] = Factory.Wrap(null, args[i], type);
                }

                try
                {
                    handler.DynamicInvoke(values);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    throw e.InnerException;
                }

                for (int i = 0; i < parameters.Length && i < args.Length; i++)
                {
                    if (parameters[i].ParameterType.IsByRef) args[i] = values[i];
                }
            }

            return args;
        }
    }
}
