using System;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Cache.LifeTime
{
    /// <summary>
    /// A simple PerThread lifetime manager for any type of your choosing storing data per thread. To be used only by in-memory caches.
    /// </summary>
    /// <typeparam name="TStoreType"></typeparam>
    internal class PerThreadLifeTimeManager<TStoreType> : ICacheLifeTimeManager<TStoreType>
    {
        /// <summary>
        /// Each thread has its own copy of both fields, so every thread gets a separate instance
        /// and store.
        /// </summary>
        [ThreadStatic] private static TStoreType _store;
        [ThreadStatic]
        private static ICacheLifeTimeManager<TStoreType> _instance;

        //accounts for a possible TLS layer
        private static readonly object InstanceLockObject = new object();

        /// <summary>
        /// Sets the thread-static store, so the store belongs to the thread that first built the
        /// instance.
        /// </summary>
        private PerThreadLifeTimeManager(params object[] args)
        {
            _store = (TStoreType)Activator.CreateInstance(typeof(TStoreType), args);
        }

        //factory methodimplementation
        internal static ICacheLifeTimeManager<TStoreType> GetSingleInstance(params object[] args)
        {
            // Both checks read this thread's own field, so the lock only serializes construction
            // across threads without sharing instances.
            if (_instance == null)
            {
                lock (InstanceLockObject)
                {
                    if (_instance == null)
                    {
                        // The args are used only by the first call on each thread; later calls
                        // ignore them.
                        _instance = new PerThreadLifeTimeManager<TStoreType>(args);
                    }
                }
            }

            return _instance;
        }

        /// <see cref="ICacheLifeTimeManager{TStoreType}"/>
        public TStoreType GetStore() => _store;
    }
}
