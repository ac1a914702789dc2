namespace Microsoft.AzureEnterpriseBilling.Configuration.Cache.LifeTime
{
    /// <summary>
    /// Decides how a cache store is scoped across threads.
    /// </summary>
    public enum CacheLifeTime
    {
        /// <summary>
        /// LifeTime of single instance
        /// </summary>
        Singleton,

        /// <summary>
        /// LifeTime per thread
        /// </summary>
        PerThread
    }
}
