/*
 * Holds one lazily created T per type, built on first Instance access under Lazy's default
 * thread-safe mode.
 */
using System;

namespace Shared.Common.Helpers
{
    public class Singleton<T> where T : class, new()
    {
        private Singleton() { }
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());
        public static T Instance => instance.Value;
    }
}
