using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AzureEnterpriseBilling.Configuration.Cache.LifeTime;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Cache
{
    /// <summary>
    /// Cache keyed by string. Values can be given directly, as a running task, or as a factory that
    /// produces a task, which lets loading be deferred.
    /// </summary>
    public interface ICacheProvider<TCacheValueType>
    {


        /// <summary>
        /// Selects whether the store is shared or kept per thread.
        /// </summary>
        CacheLifeTime LifeTime { get; set; }
        ICollection<string> GetCurrentCacheKeys { get; }



        /// <summary>
        ///     Refreshes All the keys
        /// </summary>
        void RefreshAll(ILogger logger = null);

        /// <summary>
        ///     Refreshes Key
        /// </summary>
        /// <param name="key"></param>
        void Refresh(string key, ILogger logger = null);

        /// <summary>
        /// CacheStoreName
        /// </summary>
        string CacheStoreName { set; }

        /// <summary>
        /// Returns false when the key already exists; the stored value is left unchanged.
        /// </summary>
        bool TryAdd(string key, TCacheValueType values, ILogger logger = null);

        bool TryAdd(string key, Task<TCacheValueType> valuesTask, ILogger logger = null);

        /// <summary>
        /// The factory form lets an implementation defer the fetch until the value is first needed.
        /// </summary>
        bool TryAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger = null);

        /// <summary>
        /// Returns object because the stored shape depends on the implementation; the generic
        /// provider narrows it to a Lazy container.
        /// </summary>
        object GetOrAdd(string key, TCacheValueType values, ILogger logger = null);

        object GetOrAdd(string key, Task<TCacheValueType> valuesTask, ILogger logger = null);

        object GetOrAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger = null);

        /// <summary>
        /// On success, result receives the stored entry.
        /// </summary>
        bool TryUpdate(string key, TCacheValueType values, out object result, ILogger logger = null);

        bool TryUpdate(string key, Task<TCacheValueType> valuesTask, out object result, ILogger logger = null);

        bool TryUpdate(string key, Func<Task<TCacheValueType>> valuesFunc, out object result, ILogger logger = null);

        /// <summary>
        /// Returns false when the key was not present.
        /// </summary>
        bool TryRemove(string key);

        bool TryGetValue(string key, out object result);

        /// <summary>
        /// Returned as object, matching the loose typing of GetOrAdd.
        /// </summary>
        object this[string key] { get; }

        void Clear();
    }

    /// <summary>
    /// Stores each value inside an ICacheContainer wrapped in Lazy, so concurrent callers of one
    /// key share a single container, and lets each entry carry its own expiry.
    /// </summary>
    public interface IGenericCacheContainerCacheProvider<TCacheValueType> : ICacheProvider<TCacheValueType>
    {
        /// <summary>
        /// A null expireDuration means expiry is judged by the value's expiry date rather than a
        /// fixed duration.
        /// </summary>
        bool TryAdd(string key, TCacheValueType values, ILogger logger = null, double? expireDuration = null);

        bool TryAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger = null, double? expireDuration = null);

        /// <summary>
        /// Tries to add a value to the cache. Will create a generic cache container for each added value.
        /// As opposed to adding the value directly this one uses a lazy Task to allow for asynchronous loading.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="values"></param>
        /// <param name="logger"></param>
        /// <param name="expireDuration">If specified, then expire duration specified will be used to validate the Expiry. IF null, then the Expirydate will be used to validate.</param>
        /// <returns></returns>
        Lazy<ICacheContainer<TCacheValueType>> GetOrAdd(string key, TCacheValueType values, ILogger logger = null, double? expireDuration = null);

        /// <summary>
        /// The factory runs asynchronously inside the container.
        /// </summary>
        Lazy<ICacheContainer<TCacheValueType>> GetOrAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger = null, double? expireDuration = null);
        
        bool TryUpdate(string key, TCacheValueType values, out Lazy<ICacheContainer<TCacheValueType>> result, ILogger logger = null);

        bool TryUpdate(string key, Func<Task<TCacheValueType>> valuesFunc, out Lazy<ICacheContainer<TCacheValueType>> result, ILogger logger = null);

        bool TryGetValue(string key, out Lazy<ICacheContainer<TCacheValueType>> result);

        /// <summary>
        /// Hides the base indexer to return the typed Lazy container instead of object.
        /// </summary>
        new Lazy<ICacheContainer<TCacheValueType>> this[string key] { get; }
    }

    /// <summary>
    /// An in-memory store of Lazy cache containers.
    /// </summary>
    public interface IInMemoryCacheProvider<TCacheValueType> : IGenericCacheContainerCacheProvider<TCacheValueType>
    {
    }
}
