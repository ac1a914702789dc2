using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Providers
{
    /// <summary>
    /// The base certificate provider that supports a chain of responsibility.
    /// </summary>
    public abstract class BaseCertificateProvider : BaseAppConfigurationProvider<X509Certificate2>
    {
        /// <summary>
        /// The get.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <param name="inOptions">
        /// The in Options.
        /// </param>
        /// <returns>
        /// The <see cref="T:ConfigResult{X509Certificate2}"/>.
        /// </returns>
        public override ConfigResult<X509Certificate2> Get(string key, InputProviderOptions inOptions = null)
        {
            var value = new ConfigResult<X509Certificate2>();
            var prefixOptions = GetPrefixOptions(inOptions);

            // Each configured prefix is joined to the key first and the bare key is tried last, so
            // with prefix "Prod" and splitter ":" the order is "Prod:key", then "key". The first
            // non-null result wins; otherwise the lookup passes to the next provider, or null
            // comes back at the end of the chain.
            return Utility.AddRange(prefixOptions.ConfigurationPrefixes.Select(x => SetPrefix(x, prefixOptions.PrefixSplitter) + key).ToList(), new[] { key }).Any(x => (X509Certificate2)(value = InternalGet(x, inOptions)) != null)
                       ? value
                       : Next?.Get(key, inOptions);
        }
    }
}
