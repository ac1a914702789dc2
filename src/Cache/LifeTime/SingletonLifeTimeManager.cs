using System;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Cache.LifeTime
{
    /// <summary>
    /// A simple Singleton lifetime manager for any type of your choosing storing data in a Singleton static container
    /// </summary>
    /// <typeparam name="TStoreType"></typeparam>
    internal class SingletonLifeTimeManager<TStoreType> : ICacheLifeTimeManager<TStoreType>
    {
        /// <summary>
        /// One store for the whole process per store type, shared by every provider that asks for
        /// the same type.
        /// </summary>
        private static TStoreType _store;
        private static ICacheLifeTimeManager<TStoreType> _instance;

        //accounts for a possible TLS layer
        private static readonly object InstanceLockObject = new object();

        /// <summary>
        /// Activator picks the constructor matching the args; a mismatch throws
        /// MissingMethodException on first use.
        /// </summary>
        private SingletonLifeTimeManager(params object[] args)
        {
            _store = (TStoreType)Activator.CreateInstance(typeof(TStoreType), args);
        }

        //factory methodimplementation
        internal static ICacheLifeTimeManager<TStoreType> GetSingleInstance(params object[] args)
        {
            // Double-checked creation: the outer check avoids the lock once set, the inner one
            // stops two threads both constructing.
            if (_instance == null)
            {
                lock (InstanceLockObject)
                {
                    if (_instance == null)
                    {
                        // Only the first caller's args shape the store; later args are ignored.
                        _instance = new SingletonLifeTimeManager<TStoreType>(args);
                    }
                }
            }

            return _instance;
        }

        /// <see cref="ICacheLifeTimeManager{TStoreType}"/>
        public TStoreType GetStore() => _store;
    }
}
