using System.Collections.Generic;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Abstractions
{

    /// <summary>
    /// Defines for common members in AppConfiguration
    /// </summary>
    public interface IAppConfigurationCommon
    {
        /// <summary>
        /// Returns all the supported configuration keys in the data structure.
        /// </summary>
        IEnumerable<string> Keys { get; }

        /// <summary>
        /// Check whether the configuration key is configured or not.
        /// </summary>
        /// <param name="key">key</param>
        bool ContainsKey(string key);
    }
}
