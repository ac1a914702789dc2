using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Configurations
{
    /// <summary>
    /// A configuration over a chain of providers: the first provider that holds a key answers it.
    /// </summary>
    public abstract class BaseAppConfiguration<TConfig> : IAppConfiguration<TConfig>
    {
        /// <summary>The head of the chain.</summary>
        private IAppConfigurationProvider<TConfig> Provider { get; set; }

        public IEnumerable<string> Keys => Provider?.Keys ?? Enumerable.Empty<string>();

        public bool ContainsKey(string key) => Provider?.ContainsKey(key) ?? false;

        public ConfigResult<TConfig> Get(string key, InputOptions<TConfig> inOptions = null) => GetResult(key, inOptions);

        /// <summary>
        /// Converts the value to T in the invariant culture; a failure is kept in ExceptionHolder.
        /// </summary>
        public ConfigResult<T> Get<T>(string key, InputOptions<T> inOptions = null)
        {
            var result = GetResult(key, inOptions);
            var converted = new ConfigResult<T>
            {
                ExceptionHolder = result.ExceptionHolder,
                CacheVersionRefreshKey = result.CacheVersionRefreshKey,
                HasRefreshed = result.HasRefreshed
            };
            try
            {
                if (result.Result != null) converted.Result = ConvertTo<T>(result.Result);
            }
            catch (Exception e)
            {
                converted.ExceptionHolder = ExceptionDispatchInfo.Capture(e);
            }

            return converted;
        }

        public void Refresh(string key = null) => Provider?.Refresh(key);

        /// <summary>Appends the providers to the end of the chain.</summary>
        public IAppConfiguration<TConfig> RegisterProviders(params IAppConfigurationProvider<TConfig>[] providers)
        {
            foreach (var provider in providers ?? new IAppConfigurationProvider<TConfig>[0])
            {
                Provider = Provider == null ? provider : Provider.SetSuccessor(provider);
            }

            return this;
        }

        /// <summary>Replaces the chain with the providers given.</summary>
        public IAppConfiguration<TConfig> RefreshProviders(IAppConfigurationProvider<TConfig> provider,
            params IAppConfigurationProvider<TConfig>[] providers)
        {
            Provider = null;
            RegisterProviders(provider);
            return RegisterProviders(providers);
        }

        /// <summary>Never null: the end of the chain gives an empty result.</summary>
        protected ConfigResult<TConfig> GetResult(string key, InputProviderOptions inOptions) =>
            Provider?.Get(key, inOptions) ?? new ConfigResult<TConfig>();

        protected static T ConvertTo<T>(object value) =>
            value is T typed ? typed : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFrom(null, CultureInfo.InvariantCulture, value);
    }
}
