using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Providers
{
    /// <summary>
    /// A provider that reads settings from environment variables.
    /// </summary>
    public class EnvironmentVariablesAppSettingsProvider : BaseAppSettingsProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentVariablesAppSettingsProvider"/> class.
        /// </summary>
        public EnvironmentVariablesAppSettingsProvider()
        {
            // Colons and hyphens cannot be used in many environment variable names, so "a:b-c" is
            // tried as "a_b_c" first.
            ProviderOptions.ProviderKeyTransforms.Add(key => key?.Replace(':', '_').Replace('-', '_'));
            // Then as "a__b__c", the double-underscore form for nested keys.
            ProviderOptions.ProviderKeyTransforms.Add(key => key?.Replace(":", "__").Replace("-", "__"));
        }

        /// <summary>
        /// Gets SelfKeys.
        /// </summary>
        public override IEnumerable<string> SelfKeys => System.Environment.GetEnvironmentVariables().Keys.OfType<string>();

        /// <summary>
        /// The get.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <param name="inOptions">
        /// The inOptions.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        protected override ConfigResult<string> ProviderGet(string key, InputProviderOptions inOptions = null)
        {
            // An unset variable gives null, which is treated as not found.
            return System.Environment.GetEnvironmentVariable(key);
        }
    }
}
