using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    /// <summary>
    /// Options given with one call; they override the provider's own options for that call only.
    /// </summary>
    public class InputProviderOptions
    {
        private List<Func<string, string>> _providerKeyTransforms;

        /// <summary>Names looked up in place of the key, in order; the key stays the cache key.</summary>
        public string[] Keys { get; set; }

        public CancellationToken CancellationToken { get; set; }

        /// <summary>Reloads a cached value before it is returned.</summary>
        public bool RefreshCache { get; set; }

        /// <summary>Returns the cached value as it is, without starting a reload of an expired one.</summary>
        public bool NoRefreshGetCurrent { get; set; }

        /// <summary>Expiry in hours of a value cached by this call.</summary>
        public double? ExpireDuration { get; set; }

        public CacheVersionRefreshOptions CacheVersionRefreshOptions { get; set; }

        /// <summary>Key transforms tried before the provider's own; never null.</summary>
        public List<Func<string, string>> ProviderKeyTransforms
        {
            get => _providerKeyTransforms ?? (_providerKeyTransforms = new List<Func<string, string>>());
            set => _providerKeyTransforms = value;
        }

        /// <summary>Tries the provider's transforms too when the caller gives transforms of its own.</summary>
        public bool IncludeProviderTransforms { get; set; }

        /// <summary>Prefix options of this call; unset values come from the provider's.</summary>
        public PrefixOptions ConfigurationPrefixOptions { get; set; }
    }

    /// <summary>
    /// Call options of a configuration; ConfigurationAlias picks the configuration registered under
    /// that alias.
    /// </summary>
    public class InputOptions<T> : InputProviderOptions
    {
        public string ConfigurationAlias { get; set; }
    }

    public class InputConfigurationOptions : InputOptions<string>
    {
    }

    public class InputCertOptions : InputOptions<X509Certificate2>
    {
    }
}
