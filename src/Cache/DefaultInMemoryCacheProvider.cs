/*
 * Keeps cache entries for one value type in a concurrent dictionary of lazily built containers,
 * each holding a value factory and a refresh action that swaps in a fresh container under the same
 * key. The dictionary is fetched through LifeTime on every access, so it is either one static
 * store per dictionary type or one per thread. Keys pass through GetInternalCacheKey before they
 * touch the dictionary, and GetNonPrefixedKey strips a leading CacheStoreName when keys are
 * reported. The protected Internal* overrides reach the explicit interface members, and RefreshAll
 * and InternalRefresh log refresh failures instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AzureEnterpriseBilling.Configuration.Cache.LifeTime;
// ReSharper disable PossibleNullReferenceException

namespace Microsoft.AzureEnterpriseBilling.Configuration.Cache
{
    /// <summary>
    /// Default implementation of an InMemory cache with autorefresh based on each individual cache key item expire time
    /// </summary>
    /// <typeparam name="TCacheValueType"></typeparam>
    public class DefaultInMemoryCacheProvider<TCacheValueType>: BaseCacheProvider<TCacheValueType>, IInMemoryCacheProvider<TCacheValueType>
    {
        /// <summary>
        /// The constructor arguments only matter when GetStore first creates the store, giving an
        /// OrdinalIgnoreCase dictionary, so "Key1" and "key1" are one entry; under PerThread each
        /// thread sees its own dictionary.
        /// </summary>
        private ConcurrentDictionary<string, Lazy<ICacheContainer<TCacheValueType>>> CacheDictionary =>
            LifeTime.GetStore<ConcurrentDictionary<string, Lazy<ICacheContainer<TCacheValueType>>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the underlying cache directory in a dictionary for cache keys in.
        /// </summary>
        /// <param name="this"></param>
        public static implicit operator Dictionary<string, Lazy<ICacheContainer<TCacheValueType>>>(DefaultInMemoryCacheProvider<TCacheValueType> @this)
        {
            // The unprefixed key list is taken once before the query, and entries are matched
            // against it case-insensitively, while the returned copy keeps the stored keys as they
            // are.
            var cacheKeys = @this.GetCurrentCacheKeys;
            return @this.CacheDictionary
                .Where(x => cacheKeys.Contains(@this.GetNonPrefixedKey(x.Key), StringComparer.OrdinalIgnoreCase))
                .ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// With CacheStoreName "Akv", "AkvSecret1" becomes "Secret1", while "Akv" itself and
        /// "OtherSecret" come back unchanged, because the name must be at the start and the key
        /// must be longer than it.
        /// </summary>
        private string GetNonPrefixedKey(string x) => x != null && x.IndexOf(CacheStoreName) == 0 && x.Length > CacheStoreName.Length ? x.Substring(CacheStoreName.Length) : x;
        /// <see cref="ICacheProvider{TCacheValueType}"/>
        public override ICollection<string> GetCurrentCacheKeys => CacheDictionary.Keys.Select(GetNonPrefixedKey).ToList();

        /// <see cref="ICacheProvider{TCacheValueType}.RefreshAll"/>
        public override void RefreshAll(ILogger logger = null)
        {
            // Count and ElementAt are read from the live dictionary on each pass.
            for (var index = 0; index < CacheDictionary.Count; index++)
            {
                var entry = CacheDictionary.ElementAt(index);
                try
                {
                    // Reading Value builds the container if it was never read, so unread entries
                    // are created and then refreshed; a null Lazy is skipped.
                    entry.Value?.Value.ForceRefresh();
                }
                catch (Exception e)
                {
                    // A failing entry does not stop the rest, and with no logger the exception is
                    // dropped.
                    logger?.Exception(e, new Dictionary<string, string> { { "Message", $"Refresh of {entry} failed." } });
                }
            }
        }

        /// <see cref="IGenericCacheContainerCacheProvider{TCacheValueType}.TryAdd(string,TCacheValueType,ILogger,double?)"/>
        bool IGenericCacheContainerCacheProvider<TCacheValueType>.TryAdd(string key, TCacheValueType values, ILogger logger, double? expireDuration) => TryAdd(key, values, logger, expireDuration);
        
        /// <see cref="IGenericCacheContainerCacheProvider{TCacheValueType}.TryAdd(string,Func{Task{TCacheValueType}},ILogger,double?)"/>
        bool IGenericCacheContainerCacheProvider<TCacheValueType>.TryAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger, double? expireDuration)
        {
            key = GetInternalCacheKey(key);

            // Returns false and leaves the existing entry when the key is present. The container
            // is built only on first read, and PublicationOnly lets racing readers each run the
            // factory, keeping one result and not caching factory exceptions, so a later read
            // retries.
            return this.CacheDictionary.TryAdd(key, new Lazy<ICacheContainer<TCacheValueType>>(
                () => new CacheContainer<TCacheValueType>(valuesFunc, () =>
                {
                    // The comparand is read at the same moment, so the current entry is replaced
                    // by a new container from Utility built with the same valuesFunc and logger;
                    // the assert checks the replacement can refresh again.
                    CacheDictionary.TryUpdate(key, Utility.GetCacheContainer(CacheDictionary, valuesFunc, key, logger), CacheDictionary[key]);
                    Trace.Assert(CacheDictionary[key].Value.RefreshAction != null);
                }, expireDuration), LazyThreadSafetyMode.PublicationOnly));
        }

        /// <see cref="IGenericCacheContainerCacheProvider{TCacheValueType}.GetOrAdd(string,TCacheValueType,ILogger,double?)"/>
        Lazy<ICacheContainer<TCacheValueType>> IGenericCacheContainerCacheProvider<TCacheValueType>.GetOrAdd(string key, TCacheValueType values, ILogger logger, double? expireDuration) => (Lazy<ICacheContainer<TCacheValueType>>)GetOrAdd(key, values, logger, expireDuration);
        
        /// <see cref="IGenericCacheContainerCacheProvider{TCacheValueType}.GetOrAdd(string,Func{Task{TCacheValueType}},ILogger,double?)"/>
        Lazy<ICacheContainer<TCacheValueType>> IGenericCacheContainerCacheProvider<TCacheValueType>.GetOrAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger, double? expireDuration)
        {
            key = GetInternalCacheKey(key);

            // A new Lazy is allocated on every call, but when the key exists it is discarded and
            // its container is never built.
            return this.CacheDictionary.GetOrAdd(key, new Lazy<ICacheContainer<TCacheValueType>>(() => new CacheContainer<TCacheValueType>(
                valuesFunc, () =>
                {
                    CacheDictionary.TryUpdate(key, Utility.GetCacheContainer(CacheDictionary, valuesFunc, key, logger), CacheDictionary[key]);
                    Trace.Assert(CacheDictionary[key].Value.RefreshAction != null);
                }, expireDuration), LazyThreadSafetyMode.PublicationOnly));
        }

        /// <see cref="IGenericCacheContainerCacheProvider{TCacheValueType}.TryUpdate(string,TCacheValueType,out Lazy{ICacheContainer{TCacheValueType}},ILogger)"/>
        bool IGenericCacheContainerCacheProvider<TCacheValueType>.TryUpdate(string key, TCacheValueType values,
            out Lazy<ICacheContainer<TCacheValueType>> result, ILogger logger)
        {
            // The as cast leaves result null when the base method returns some other type.
            var updated = TryUpdate(key, values, out var entry, logger);
            result = entry as Lazy<ICacheContainer<TCacheValueType>>;
            return updated;
        }

        /// <see cref="IGenericCacheContainerCacheProvider{TCacheValueType}.TryUpdate(string,Func{Task{TCacheValueType}},out Lazy{ICacheContainer{TCacheValueType}},ILogger)"/>
        bool IGenericCacheContainerCacheProvider<TCacheValueType>.TryUpdate(string key, Func<Task<TCacheValueType>> valuesFunc, 
            out Lazy<ICacheContainer<TCacheValueType>> result, ILogger logger)
        {
            key = GetInternalCacheKey(key);

            // A missing key is added instead, and true is returned even if another thread stored
            // its own factory first.
            if (!CacheDictionary.ContainsKey(key))
            {
                result = (this as IGenericCacheContainerCacheProvider<TCacheValueType>).GetOrAdd(key, valuesFunc, logger);
                return true;
            }

            // result is set to the new Lazy even when the swap fails because the entry changed
            // meanwhile, in which case false is returned; this container gets no expire duration.
            return CacheDictionary.TryUpdate(key, result = new Lazy<ICacheContainer<TCacheValueType>>(
                           () => new CacheContainer<TCacheValueType>(valuesFunc, () =>
                           {
                               CacheDictionary.TryUpdate(key, Utility.GetCacheContainer(CacheDictionary, valuesFunc, key, logger), CacheDictionary[key]);
                               Trace.Assert(CacheDictionary[key].Value.RefreshAction != null);
                           }), LazyThreadSafetyMode.PublicationOnly),
                       CacheDictionary.TryGetValue(key, out var current) ? current : null);
        }

        /// <see cref="IGenericCacheContainerCacheProvider{TCacheValueType}.TryGetValue"/>
        bool IGenericCacheContainerCacheProvider<TCacheValueType>.TryGetValue(string key, out Lazy<ICacheContainer<TCacheValueType>> result)
        {
            key = GetInternalCacheKey(key);

            return CacheDictionary.TryGetValue(key, out result);
        }

        /// <see cref="IGenericCacheContainerCacheProvider{TCacheValueType}.this"/>
        Lazy<ICacheContainer<TCacheValueType>> IGenericCacheContainerCacheProvider<TCacheValueType>.this[string key]
        {
            get
            {
                key = GetInternalCacheKey(key);

                // The ConcurrentDictionary indexer throws KeyNotFoundException for a missing key.
                return CacheDictionary[key];
            }
        }

        protected override void InternalRefresh(string key, ILogger logger = null)
        {
            key = GetInternalCacheKey(key);

            // A missing or null entry is logged as an error and nothing is refreshed.
            if (!CacheDictionary.TryGetValue(key, out var item) || item == null)
            {
                logger?.Error($"No value found for key {key} to refresh");
                return;
            }

            try
            {
                // ForceRefresh runs on the container this entry holds, which the refresh action
                // may replace in the dictionary.
                item.Value.ForceRefresh();
            }
            catch (Exception e)
            {
                logger?.Exception(e, new Dictionary<string, string> { { "Message", $"Refresh of {item} failed." } });
            }
        }

        protected override bool InternalTryGetValue(string key, out object result)
        {
            var found = (this as IGenericCacheContainerCacheProvider<TCacheValueType>).TryGetValue(key, out var entry);
            result = entry;
            return found;
        }
        /// <summary>
        /// These overrides go through the explicit interface members, which convert the key before
        /// using the dictionary.
        /// </summary>
        protected override object InternalGetOrAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger, double? expireDuration = null) => (this as IGenericCacheContainerCacheProvider<TCacheValueType>).GetOrAdd(key, valuesFunc, logger, expireDuration);
        protected override bool InternalTryAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger, double? expireDuration = null) =>
            (this as IGenericCacheContainerCacheProvider<TCacheValueType>).TryAdd(key, valuesFunc, logger, expireDuration);
        protected override bool InternalTryUpdate(string key, Func<Task<TCacheValueType>> valuesFunc, out object result, ILogger logger = null)
        {
            var updated = (this as IGenericCacheContainerCacheProvider<TCacheValueType>).TryUpdate(key, valuesFunc, out var entry, logger);
            result = entry;
            return updated;
        }

        /// <summary>
        /// The removed value is discarded; false means the key was absent.
        /// </summary>
        protected override bool InternalTryRemove(string key)
        {
            key = GetInternalCacheKey(key);

            return CacheDictionary.TryRemove(key, out var val);
        }

        protected override object InternalGet(string key) => (this as IGenericCacheContainerCacheProvider<TCacheValueType>)[key];

        /// <summary>
        /// Clears the cache
        /// </summary>
        public override void Clear()
        {
            // This empties the whole store from GetStore, which other providers with the same
            // value type and lifetime share, not only keys under this CacheStoreName.
            CacheDictionary.Clear();
        }
    }
}
