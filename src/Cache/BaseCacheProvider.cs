/*
 * Public surface of a keyed cache store: every entry point that takes a key prefixes it with the
 * store name and hands it to an abstract Internal method that a concrete store implements. Plain
 * values and tasks are wrapped into Func<Task<TCacheValueType>>, so implementations see one loader
 * shape. Only the protected TryAdd and GetOrAdd overloads carry a caller-chosen expire duration;
 * the public ones pass null or leave the parameter at its default.
 */
using Microsoft.AzureEnterpriseBilling.Configuration.Cache.LifeTime;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Cache
{
    public abstract class BaseCacheProvider<TCacheValueType> : ICacheProvider<TCacheValueType>
    {
        private const string DefaultCacheStoreName = "Default";
        private string _cacheStoreName = DefaultCacheStoreName;

        protected BaseCacheProvider()
        {
        }

        /// <summary>
        /// These abstract members take no key, so no store-name prefixing is applied to them here.
        /// </summary>
        public abstract ICollection<string> GetCurrentCacheKeys { get; }
        public CacheLifeTime LifeTime { get; set; }
        public abstract void RefreshAll(ILogger logger = null);
        public abstract void Clear();

        /// <summary>
        /// Refresh normalizes its key like every other keyed entry point before delegating.
        /// </summary>
        public void Refresh(string key, ILogger logger = null)
        {
            key = GetInternalCacheKey(key);
            InternalRefresh(key, logger);
        }

        protected abstract void InternalRefresh(string key, ILogger logger = null);
        protected abstract bool InternalTryGetValue(string key, out object result);

        protected abstract object InternalGetOrAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger, double? expireDuration = null);
        protected abstract bool InternalTryAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger, double? expireDuration = null);
        protected abstract bool InternalTryUpdate(string key, Func<Task<TCacheValueType>> valuesFunc, out object result, ILogger logger = null);
        protected abstract bool InternalTryRemove(string key);
        protected abstract object InternalGet(string key);

        public virtual string CacheStoreName
        {
            protected get
            {
                // A null or whitespace name is replaced by the default and stored back, so the
                // prefix is never empty.
                return !string.IsNullOrWhiteSpace(_cacheStoreName) ?
                    _cacheStoreName : (_cacheStoreName = DefaultCacheStoreName);
            }
            set => _cacheStoreName = value;
        }

        protected bool TryAdd(string key,
            TCacheValueType values, ILogger logger, double? expireDuration)
        {
            key = GetInternalCacheKey(key);
            // Task.FromResult wraps the value in a completed task, so every call of the loader
            // yields this same value.
            return InternalTryAdd(key, () => Task.FromResult(values), logger, expireDuration);
        }

        public bool TryAdd(string key, TCacheValueType values, ILogger logger = null)
        {
            return TryAdd(key, values, logger, null);
        }

        public bool TryAdd(string key, Task<TCacheValueType> valuesTask, ILogger logger = null)
        {
            key = GetInternalCacheKey(key);
            // The lambda returns the one task it captured; awaiting that task again after it
            // completes gives the same result, so later reloads cannot bring new data.
            return InternalTryAdd(key, () => valuesTask, logger);
        }

        public bool TryAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger = null)
        {
            key = GetInternalCacheKey(key);
            // The delegate is passed through unchanged, so the store can call it again for fresh
            // data on each reload.
            return InternalTryAdd(key, valuesFunc, logger);
        }

        protected object GetOrAdd(string key,
            TCacheValueType values, ILogger logger, double? expireDuration)
        {
            key = GetInternalCacheKey(key);
            return InternalGetOrAdd(key, () => Task.FromResult(values), logger, expireDuration);
        }

        public object GetOrAdd(string key, TCacheValueType values, ILogger logger = null)
        {
            // Passes null explicitly, matching the Task and Func overloads that omit the duration.
            return GetOrAdd(key, values, logger, null);
        }

        public object GetOrAdd(string key, Task<TCacheValueType> valuesTask, ILogger logger = null)
        {
            key = GetInternalCacheKey(key);
            return InternalGetOrAdd(key, () => valuesTask, logger);
        }

        public object GetOrAdd(string key, Func<Task<TCacheValueType>> valuesFunc, ILogger logger = null)
        {
            key = GetInternalCacheKey(key);
            return InternalGetOrAdd(key, valuesFunc, logger);
        }

        public bool TryUpdate(string key, TCacheValueType values, out object result, ILogger logger = null)
        {
            key = GetInternalCacheKey(key);
            // No expire duration parameter reaches the implementation on any update path.
            return InternalTryUpdate(key, () => Task.FromResult(values), out result, logger);
        }

        public bool TryUpdate(string key, Task<TCacheValueType> valuesTask, out object result, ILogger logger = null)
        {
            key = GetInternalCacheKey(key);
            return InternalTryUpdate(key, () => valuesTask, out result, logger);
        }

        public bool TryUpdate(string key, Func<Task<TCacheValueType>> valuesFunc, out object result, ILogger logger = null)
        {
            key = GetInternalCacheKey(key);
            return InternalTryUpdate(key, valuesFunc, out result, logger);
        }

        public bool TryRemove(string key)
        {
            key = GetInternalCacheKey(key);
            return InternalTryRemove(key);
        }

        public bool TryGetValue(string key, out object result)
        {
            key = GetInternalCacheKey(key);
            return InternalTryGetValue(key, out result);
        }

        /// <summary>
        /// Read-only; the lookup uses the prefixed key, and the result for a missing key depends on
        /// InternalGet.
        /// </summary>
        public object this[string key]
        {
            get
            {
                key = GetInternalCacheKey(key);
                return InternalGet(key);
            }
        }

        protected string GetInternalCacheKey(string key)
        {
            // A key that starts with the store name and is longer than it is kept, otherwise it is
            // prefixed. With store Default: Users becomes DefaultUsers, DefaultUsers stays,
            // Default becomes DefaultDefault, and null becomes Default because concatenating null
            // adds nothing. Running the result through again leaves it unchanged.
            return key != null && key.IndexOf(CacheStoreName) == 0 && key.Length > CacheStoreName.Length ? key : CacheStoreName + key;
        }
    }
}
