using System.Linq;

using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Providers
{
    /// <summary>
    /// The base App Settings provider that supports a chain of responsibility.
    /// </summary>
    public abstract class BaseAppSettingsProvider : BaseAppConfigurationProvider<string>, IAppSettingsProvider
    {
        /// <summary>
        /// The is config result valid.
        /// </summary>
        /// <param name="result">
        /// The config result.
        /// </param>
        /// <returns>
        /// The is valid.
        /// </returns>
        protected override bool IsConfigResultValid(ConfigResult<string> result)
        {
            // For strings, empty and whitespace-only values count as missing, so lookup keeps
            // trying other keys and providers.
            return result != null && !string.IsNullOrWhiteSpace(result.Result);
        }

        /// <summary>
        /// The get.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <param name="inOptions">
        /// The in options.
        /// </param>
        /// <returns>
        /// The <see cref="T:ConfigResult{string}"/>.
        /// </returns>
        public override ConfigResult<string> Get(string key, InputProviderOptions inOptions = null)
        {
            var value = new ConfigResult<string>();
            var prefixOptions = GetPrefixOptions(inOptions);

            // Same order as the certificate provider: prefixed keys first, then the bare key. The
            // cast to string means a whitespace-only value also counts as not found and defers to
            // the next provider.
            return Utility.AddRange(prefixOptions.ConfigurationPrefixes.Select(x => SetPrefix(x, prefixOptions.PrefixSplitter) + key).ToList(), new[] { key }).Any(x => !string.IsNullOrWhiteSpace((string)(value = InternalGet(x, inOptions))))
                       ? value
                       : Next?.Get(key, inOptions);
        }
    }
}
