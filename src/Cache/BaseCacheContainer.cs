/*
 * Holds one cached value of type T, filled either directly or by a loader delegate, with an expiry
 * measured in hours. A loader is awaited synchronously whenever a load runs. Reading Values starts
 * a background check that reloads, or calls the refresh action, once the entry has expired. The
 * read itself returns whatever value is held at that moment. Loads without a refresh action run
 * under a lock, and RefreshDateTime drives the expiry test.
 */
using System;
using System.Threading.Tasks;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Cache
{
    public abstract class BaseCacheContainer<T> : ICacheContainer<T>
    {
        /// <summary>
        /// A static field in a generic class exists once per closed type, so this lock is shared by
        /// every container with the same T.
        /// </summary>
        private static readonly object ValuesLock = new object();

        private Func<Task<T>> _valuesFunc;
        private T _values;
        private readonly ConfigurationOptions _configurationOptions;

        protected BaseCacheContainer()
        {
            // Options are read only when both static stores report they are initialized; otherwise
            // this stays null and a missing expire duration falls back to 0, which disables
            // expiry.
            _configurationOptions = ConfigurationOptionsManager.CacheStoreContainerInitialized && ConfigurationMappers.CacheStoreContainerInitialized
                ? ConfigurationOptionsManager.GetOptions(ConfigurationMappers.Current.Logger)
                : null;
        }

        protected BaseCacheContainer(T values, double? expireDuration = null)
            : this()
        {
            Initialize(values, expireDuration);
        }

        protected BaseCacheContainer(Func<Task<T>> valuesFunc, Action refreshAction, double? expireDuration = null)
            : this()
        {
            Initialize(valuesFunc, refreshAction, expireDuration);
        }

        public void Initialize(T values, double? expireDuration = null)
        {
            RefreshDateTime = DateTime.Now;
            Values = values;
            ExpireDuration = expireDuration ?? _configurationOptions?.DefaultCacheExpireDuration ?? 0;
        }

        public void Initialize(Func<Task<T>> valuesFunc, Action refreshAction, double? expireDuration = null)
        {
            // The setter goes through SetValuesFunc, which loads at once, so this call blocks
            // until the first value arrives.
            ValuesFunc = valuesFunc;
            RefreshAction = refreshAction;
            ExpireDuration = expireDuration ?? _configurationOptions?.DefaultCacheExpireDuration ?? 0;
        }

        protected virtual Func<Task<T>> ValuesFunc
        {
            private get => _valuesFunc;
            set => SetValuesFunc(value);
        }

        public virtual T GetCurrentValues => _values;

        public virtual T Values
        {
            get
            {
                // The refresh check is started and not awaited, so this read returns the current
                // value and any reload shows up on a later read.
                Task.Run(async () => await RefreshIfExpired());
                return _values;
            }
            protected set => _values = value;
        }
        public virtual Action RefreshAction { get; protected set; }
        public virtual double ExpireDuration { get; protected set; }
        /// <summary>
        /// Durations within 0.01 of zero never expire; with ExpireDuration 2 and a refresh three
        /// hours ago, 3 &gt;= 2 makes the entry expired.
        /// </summary>
        public virtual bool IsExpired => Math.Abs(ExpireDuration) > 0.01 && (DateTime.Now - RefreshDateTime).TotalHours >= ExpireDuration;

        protected virtual DateTime RefreshDateTime { get; set; }

        public virtual void SetValuesFunc(Func<Task<T>> valuesFunc)
        {
            _valuesFunc = valuesFunc;
            Load();
        }

        public virtual void ForceRefresh()
        {
            // Moving the timestamp back by ExpireDuration plus one hour makes IsExpired true
            // whenever ExpireDuration is nonzero; the refresh runs even when it is not.
            RefreshDateTime = RefreshDateTime.AddHours(-ExpireDuration - 1);
            InternalRefresh(true);
        }

        protected virtual void Load()
        {
            if (ValuesFunc == null) return;
            // GetResult blocks the caller and rethrows the loader's exception, so RefreshDateTime
            // only moves after a successful load.
            Values = Task.Run(async () =>
            {
                return await ValuesFunc();
            }).GetAwaiter().GetResult();

            RefreshDateTime = DateTime.Now;
        }

        private Task RefreshIfExpired()
        {
            return Task.Run(() =>
            {
                InternalRefresh();
            });
        }

        private void InternalRefresh(bool force = false)
        {
            if (RefreshAction != null)
            {
                if (force || IsExpired)
                {
                    RefreshAction();
                }
            }
            else
            {
                lock (ValuesLock)
                {
                    // Checked again inside the lock so threads that queued behind a load see the
                    // new timestamp and skip a second load.
                    if (force || IsExpired)
                    {
                        Load();
                    }
                }
            }
        }
    }
}
