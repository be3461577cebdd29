/*
 * Imitates NetOffice's wrapper core over in-process host objects. COMObject reaches a host
 * object's properties, methods, items and events by reflection, and Factory wraps each returned
 * host object in the requested wrapper type or, for object-typed members, the one the host object
 * names. Errors thrown by the host reach the caller as COMException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NetOffice.Exceptions;
using NetOffice.Host;

namespace NetOffice
{
    public interface ICOMObject : IDisposable
    {
        object UnderlyingObject { get; }

        ICOMObject ParentObject { get; }

        bool IsDisposed { get; }

        bool IsCurrentlyDisposing { get; }
    }

    public interface IEnumerableProvider<T> : IEnumerable<T>
    {
    }

    /// <summary>
    /// Base of every wrapper: it holds the host object and reaches its members by name.
    /// </summary>
    public class COMObject : ICOMObject
    {
        private readonly List<ICOMObject> children = new List<ICOMObject>();

        public COMObject(ICOMObject parentObject, object comProxy)
        {
            ParentObject = parentObject;
            UnderlyingObject = comProxy is ICOMObject wrapper ? wrapper.UnderlyingObject : comProxy;
            (parentObject as COMObject)?.children.Add(this);
        }

        public COMObject(ICOMObject replacedObject) : this(replacedObject?.ParentObject, replacedObject?.UnderlyingObject)
        {
        }

        public object UnderlyingObject { get; }

        public ICOMObject ParentObject { get; }

        public bool IsDisposed { get; private set; }

        public bool IsCurrentlyDisposing { get; private set; }

        public bool RemoveChildObject(ICOMObject childObject) => children.Remove(childObject);

        /// <summary>
        /// Disposes this wrapper and the wrappers made from it; the host object lives on.
        /// </summary>
        public virtual void Dispose()
        {
            if (IsDisposed) return;
            IsCurrentlyDisposing = true;
            foreach (var child in children.ToList()) child.Dispose();
            children.Clear();
            IsCurrentlyDisposing = false;
            IsDisposed = true;
        }

        public static bool operator ==(COMObject objectA, COMObject objectB)
        {
            if (ReferenceEquals(objectA, null) || ReferenceEquals(objectB, null)) return ReferenceEquals(objectA, objectB);
            return ReferenceEquals(objectA.UnderlyingObject, objectB.UnderlyingObject);
        }

        public static bool operator !=(COMObject objectA, COMObject objectB) => !(objectA == objectB);

        public override bool Equals(object obj) => obj is COMObject other && this == other;

        public override int GetHashCode() => UnderlyingObject?.GetHashCode() ?? 0;

        private HostObject Target
        {
            get
            {
                if (!(UnderlyingObject is HostObject target))
                    throw new COMException("The object is not an Office object", unchecked((int)0x80004002));
                if (target.IsGone)
                    throw new COMException("The object invoked has disconnected from its clients.", unchecked((int)0x80010108));
                return target;
            }
        }

        /// <summary>
        /// Members are found by reflection on the host object's .NET type, unlike NetOffice, which
        /// invokes them by name through COM late binding; Call here matches a method by name and
        /// argument count only.
        /// </summary>
        protected T Get<T>(string name)
        {
            var target = Target;
            var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new PropertyGetCOMException("Unknown name: " + name);
            return (T)Factory.Wrap(this, Invoke(() => property.GetValue(target)), typeof(T));
        }

        protected void Set(string name, object value)
        {
            var target = Target;
            var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
                ?? throw new PropertySetCOMException("Unknown name: " + name);
            Invoke(() => { property.SetValue(target, Factory.Unwrap(value)); return null; });
        }

        protected T Call<T>(string name, params object[] args)
        {
            var target = Target;
            var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length)
                ?? throw new MethodCOMException("Unknown name: " + name);
            var unwrapped = args.Select(Factory.Unwrap).ToArray();
            return (T)Factory.Wrap(this, Invoke(() => method.Invoke(target, unwrapped)), typeof(T));
        }

        protected void Call(string name, params object[] args) => Call<object>(name, args);

        protected IEnumerator<T> Enumerate<T>()
        {
            var items = (IEnumerable)Target;
            foreach (var item in items.Cast<object>().ToList())
            {
                yield return (T)Factory.Wrap(this, item, typeof(T));
            }
        }

        protected void AddEvent(string name, Delegate handler) => Target.AddHandler(name, handler);

        protected void RemoveEvent(string name, Delegate handler) => Target.RemoveHandler(name, handler);

        /// <summary>
        /// A host error reaches the caller as it was thrown, as a COM error does.
        /// </summary>
        private static object Invoke(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException is COMException ? e.InnerException : new COMException(e.InnerException.Message, e.InnerException);
            }
        }
    }

    /// <summary>
    /// Makes wrappers for host objects: the declared wrapper type, or for members typed object the
    /// wrapper the host object names.
    /// </summary>
    internal static class Factory
    {
        internal static object Wrap(ICOMObject parent, object value, Type type)
        {
            if (value == null) return null;
            if (!(value is HostObject host)) return value is IConvertible && type.IsEnum ? Enum.ToObject(type, value) : value;
            if (!typeof(COMObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                type = host.WrapperType;
            }

            return Activator.CreateInstance(type, parent, host);
        }

        internal static object Unwrap(object value) => value is ICOMObject wrapper ? wrapper.UnderlyingObject : value;
    }
}

namespace NetOffice.Exceptions
{
    public class NetOfficeCOMException : COMException
    {
        public NetOfficeCOMException(string message) : base(message, unchecked((int)0x80020003)) { }
    }

    public class InvokerCOMException : NetOfficeCOMException
    {
        public InvokerCOMException(string message) : base(message) { }
    }

    public class PropertyGetCOMException : InvokerCOMException
    {
        public PropertyGetCOMException(string message) : base(message) { }
    }

    public class PropertySetCOMException : InvokerCOMException
    {
        public PropertySetCOMException(string message) : base(message) { }
    }

    public class MethodCOMException : InvokerCOMException
    {
        public MethodCOMException(string message) : base(message) { }
    }
}

namespace NetOffice.Tools
{
    public enum ext_ConnectMode
    {
        ext_cm_AfterStartup = 0,
        ext_cm_Startup = 1,
        ext_cm_External = 2,
        ext_cm_CommandLine = 3
    }

    public enum ext_DisconnectMode
    {
        ext_dm_HostShutdown = 0,
        ext_dm_UserClosed = 1
    }
}

namespace NetOffice.Tools.Native
{
    public interface IDTExtensibility2
    {
        void OnConnection(object Application, NetOffice.Tools.ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);

        void OnDisconnection(NetOffice.Tools.ext_DisconnectMode RemoveMode, ref Array custom);

        void OnAddInsUpdate(ref Array custom);

        void OnStartupComplete(ref Array custom);

        void OnBeginShutdown(ref Array custom);
    }
}
