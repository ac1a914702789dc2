using System.Collections.Generic;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Abstractions
{
    /// <summary>
    /// Specifies the common base abstraction for Prefix Options parameters uses
    /// by the various providers implementations.
    /// </summary>
    public interface IPrefixOptions
    {
        /// <summary>Configuration Prefix</summary>
        string ConfigurationPrefix { get; set; }
        /// <summary>
        /// Separator placed between a prefix and a key when a prefixed key is built.
        /// </summary>
        string PrefixSplitter { get; set; }

        /// <summary>
        /// Boolean flag to split provider overriden keys for multiple splitters and perform transitive lookup.
        /// Should be set before the providers are registered.
        /// </summary>
        bool? TransitiveSplitPrefix { get; set; }
        /// <summary>
        /// Nullable so an unset value can be told apart from an explicit false.
        /// </summary>
        bool? EnablePrefixBasedSearch { get; set; }


        /// <summary>Configuration Prefix</summary>
        List<string> ConfigurationPrefixes { get; }

        /// <summary>
        /// Label identifying this prefix set.
        /// </summary>
        string Name { get; set; }
    }
}
