using System;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    public sealed class CacheVersionRefreshOptions
    {
        /// <summary>
        /// Lets a VersionUpdateMode be assigned where refresh options are expected; the secret type
        /// is left null.
        /// </summary>
        public static implicit operator CacheVersionRefreshOptions(VersionUpdateMode value)
        {
            return new CacheVersionRefreshOptions() {VersionUpdateMode = value};
        }

        /// <summary>
        /// Lets a SecretType be assigned directly; the update mode keeps its default value.
        /// </summary>
        public static implicit operator CacheVersionRefreshOptions(SecretType value)
        {
            return new CacheVersionRefreshOptions() {VersionRefreshSecretType = value};
        }

        /// <summary>
        /// Specify the Version update type
        /// </summary>
        public VersionUpdateMode VersionUpdateMode { get; set; }
        /// <summary>
        /// Specifies the value type for cached version key
        /// </summary>
        public SecretType? VersionRefreshSecretType { get; set; }
    }
}
