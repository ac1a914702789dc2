using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Providers
{
    /// <summary>
    /// Akv certificate provider
    /// </summary>
    /// <seealso cref="Microsoft.AzureEnterpriseBilling.Configuration.Providers.BaseCertificateProvider" />
    public class AkvCertificateProvider : BaseCertificateProvider
    {
        /// <summary>
        /// Gets the akv reader.
        /// </summary>
        /// <value>
        /// The akv reader.
        /// </value>
        private IAkvReader AkvReader { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AkvCertificateProvider" /> class.
        /// </summary>
        /// <param name="akvReader">The akv reader.</param>
        public AkvCertificateProvider(IAkvReader akvReader)
        {
            // A null reader falls back to the shared certificate reader from
            // ConfigurationMappers.Current.
            AkvReader = akvReader ?? ConfigurationMappers.Current.AkvCertReader;
            // Prefix search is switched on here so that lookups try the prefixed keys built in
            // ProviderGet.
            ProviderPrefixOptions.EnablePrefixBasedSearch = true;
        }

        /// <summary>
        /// Gets the self keys provided by the provider. To be used by IoC containers
        /// .Ex logger factorys to lookup all providers tagged with logger keys
        /// </summary>
        /// <value>
        /// The self keys.
        /// </value>
        public override IEnumerable<string> SelfKeys => AkvReader.Certificates;

        /// <summary>
        /// Uses the specified configuration key to look up corresponding
        /// configuration setting specified by the configuration prvoider and
        /// returns it.
        /// </summary>
        /// <param name="key">The configuration key value</param>
        /// <param name="inOptions">The in options.</param>
        /// <returns>
        /// Returns the configured config result instance.
        /// </returns>
        public sealed override ConfigResult<X509Certificate2> Get(string key,
            InputProviderOptions inOptions = null)
        {
            var result = InternalGet(key, inOptions);
            // A missing certificate is handed to the next provider in the chain; with no next
            // provider the result is null, not an empty ConfigResult. A version check is the
            // vault's alone, so its result is returned as it is.
            return result.Result != null || inOptions?.CacheVersionRefreshOptions != null ? result : Next?.Get(key, inOptions);
        }

        /// <summary>
        /// Used by base class 
        /// </summary>
        /// <param name="key"></param>
        /// <param name="inOptions"></param>
        /// <returns></returns>
        protected override ConfigResult<X509Certificate2> ProviderGet(string key,
            InputProviderOptions inOptions = null)
        {
            // A fresh options object is created when none is passed, because Keys is written onto
            // it below.
            inOptions = inOptions ?? new InputProviderOptions();
            var prefixOptions = GetPrefixOptions(inOptions);
            // Builds the keys to try: each configured prefix joined to the key by the splitter,
            // then the bare key last. For example, prefixes "a" and "b" with key "K" give three
            // keys: "a"+splitter+"K", "b"+splitter+"K", then "K".
            inOptions.Keys = Utility.AddRange(new List<string>(prefixOptions.ConfigurationPrefixes.Select(x =>
                    SetPrefix(x, prefixOptions.PrefixSplitter) +
                    key)), new[] { key })
                .ToArray();
            // With refresh options set, only the secret's refresh key and refresh state are
            // returned; the certificate itself is not loaded and Result stays unset.
            if (inOptions.CacheVersionRefreshOptions != null)
            {
                var result = AkvReader.GetSecret(key, inOptions);
                return new ConfigResult<X509Certificate2>
                    {
                        ExceptionHolder =
                            result.ExceptionHolder,
                        CacheVersionRefreshKey
                            = result.Result,
                        HasRefreshed = result.HasRefreshed
                    }
                    ;
            }
            AkvReader.TryGetCertificate(key, out ConfigResult<X509Certificate2> keyValue, inOptions);
            return keyValue;
        }

        /// <summary>
        /// Refreshes the specified key from store to memory. For cache based
        /// storages . Ex: Akv uses cache mechanism to hold the values in memory
        /// , which after the current cache is expired for the specified
        /// key,should be fetch again from the storage
        /// </summary>
        /// <param name="key">the key to referesh</param>
        public override void Refresh(string key)
        {
            // A null, empty or whitespace key refreshes every cached certificate instead of one
            // entry.
            if (string.IsNullOrWhiteSpace(key))
                AkvReader.Options.CertificatesCacheProvider.RefreshAll(AkvReader
                    .Options.Logger);
            else
                AkvReader.Options.CertificatesCacheProvider.Refresh(
                    key, AkvReader.Options.Logger);
            // The base refresh runs only after the certificate cache has been refreshed.
            base.Refresh(key);
        }
    }
}
