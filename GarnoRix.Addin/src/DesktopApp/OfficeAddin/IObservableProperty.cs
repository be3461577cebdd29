using System;

namespace DesktopApp.OfficeAddin
{
    /// <summary>
    /// Interface to notify on changes to a property.
    /// </summary>
    public interface IObservableProperty<out T> : IObservable<T>, IDisposable
    {
        /// <summary>
        /// Exposes the notifier to observers.
        /// </summary>
        IObservable<T> ObserveChanges { get; }

        /// <summary>
        /// The latest value, readable without subscribing.
        /// </summary>
        T Value { get; }
    }
}
