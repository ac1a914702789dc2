namespace Microsoft.AzureEnterpriseBilling.Configuration.Cache.LifeTime
{
    /// <summary>
    /// Synchronizes access to WAPEP.Caching provider stores
    /// Currently supports only one data store per provider
    /// </summary>
    internal static class CacheLifeTimeExtensions
    {
        /// <summary>
        /// <see cref="PerThreadLifeTimeManager{TStoreType}"/>
        /// </summary>
        /// <typeparam name="TStoreType"></typeparam>
        /// <param name="cacheLifeTime"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static TStoreType GetStore<TStoreType>(this CacheLifeTime cacheLifeTime, params object[] args) => cacheLifeTime == CacheLifeTime.PerThread ?
            PerThreadLifeTimeManager<TStoreType>.GetSingleInstance(args).GetStore() :
            SingletonLifeTimeManager<TStoreType>.GetSingleInstance(args).GetStore();
    }
}
