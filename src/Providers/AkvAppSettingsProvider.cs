using System.Collections.Generic;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Providers
{
    /// <summary>
    /// Akv settings provider: settings kept as Key Vault secrets
    /// </summary>
    /// <seealso cref="Microsoft.AzureEnterpriseBilling.Configuration.Providers.BaseAppSettingsProvider" />
    public class AkvAppSettingsProvider : BaseAppSettingsProvider
    {
        /// <summary>
        /// Gets the akv reader.
        /// </summary>
        private IAkvReader AkvReader { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="AkvAppSettingsProvider" /> class.
        /// </summary>
        /// <param name="akvReader">The akv reader; null takes the shared settings reader.</param>
        public AkvAppSettingsProvider(IAkvReader akvReader)
        {
            AkvReader = akvReader ?? ConfigurationMappers.Current.AkvSettingsReader;
        }

        /// <summary>
        /// The secrets read so far.
        /// </summary>
        public override IEnumerable<string> SelfKeys => AkvReader.Secrets;

        /// <summary>
        /// The reader's result as it is, so HasRefreshed and the version reach the caller.
        /// </summary>
        protected override ConfigResult<string> ProviderGet(string key, InputProviderOptions inOptions = null)
        {
            return AkvReader.GetSecret(key, inOptions);
        }

        /// <summary>
        /// Refreshes the key, or every secret for a blank key, then the rest of the chain.
        /// </summary>
        public override void Refresh(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                AkvReader.Options.SecretsCacheProvider.RefreshAll(AkvReader.Options.Logger);
            else
                AkvReader.Options.SecretsCacheProvider.Refresh(key, AkvReader.Options.Logger);
            base.Refresh(key);
        }
    }
}
