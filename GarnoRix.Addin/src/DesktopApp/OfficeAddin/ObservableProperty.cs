using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace DesktopApp.OfficeAddin
{
    /// <summary>
    /// This is a similar thing to Subject, but this maintains a latest value, so any new subscribers
    /// will get the latest value immediately once subscribed.
    /// </summary>
    public class ObservableProperty<T> : IObservableProperty<T>, ISettableProperty<T>
    {
        /// <summary>
        /// The subject is seeded with default(T) and then set, so Value already holds initialValue
        /// when the constructor returns.
        /// </summary>
        public ObservableProperty(T initialValue = default(T), bool distinctUntilChanged = true)
        {
            subject = new BehaviorSubject<T>(default(T));
            Set(initialValue);
            // The distinct filter is built after the seed, so the first subscriber sees only the
            // current value, not the default.
            distinct = distinctUntilChanged ? subject.DistinctUntilChanged() : subject;
        }

        /// <summary>
        /// Skip(1) drops the value replayed on subscribe, leaving only later changes.
        /// </summary>
        public IObservable<T> ObserveChanges => distinct.Skip(1);

        public T Value => subject.Value;

        public void Dispose()
        {
            subject.Dispose();
        }

        public void Set(T value)
        {
            subject.OnNext(value);
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return distinct.Subscribe(observer);
        }

        #region private readonly fields

        private readonly BehaviorSubject<T> subject;

        private readonly IObservable<T> distinct;


        #endregion
    }
}
