using System.Collections.Generic;
using System.Configuration;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Providers
{
    /// <summary>
    /// A provider that will use Application Settings as a backup if a KeyVaultSecret doesn't exist.
    /// </summary>
    public class ConfigurationManagerAppSettingsProvider : BaseAppSettingsProvider
    {
        /// <summary>
        /// Gets SelfKeys.
        /// </summary>
        public override IEnumerable<string> SelfKeys => ConfigurationManager.AppSettings.AllKeys;

        /// <summary>
        /// The get.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <param name="inOptions">
        /// The optional inOptions.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        protected override ConfigResult<string> ProviderGet(string key, InputProviderOptions inOptions = null)
        {
            // A missing app setting gives null, which the conversion to ConfigResult wraps; the
            // base class then treats it as not found.
            return ConfigurationManager.AppSettings[key];
        }
    }
}
