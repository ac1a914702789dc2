using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure.KeyVault;
using Microsoft.AzureEnterpriseBilling.Configuration.Cache;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Akv
{
    /// <summary>
    ///     Options class that allows the runtime configuration of WAPEPConfigurationRemoteProvider by code. How
    ///     providers work and how options are merged
    ///     (<see href="https://msdn.microsoft.com/en-us/library/cc664166.aspx">Understanding how providers work</see>) was
    ///     inspired by the ASP.NET OptionsManager implementation by
    ///     <see href="https://github.com/aspnet/Options">aspnet-github</see>
    /// </summary>
    public class AkvOptions : IAkvOptions
    {
        /// <summary>
        /// Starting from version 6.5.0 this member is ignored in favour of AkvCache preconfigured options (e.g. KeyVaultCache with a Transience setting of KeyVaultTransience.PollForever) which effectively result in calls to the Azure Key Vault 
        /// to refresh secrets and certificates
        /// </summary>
        public virtual bool EnableRefreshFromAkvOnError { get; set; }

#region IAkvOptions Implementation
        /// <inheritdoc />
        public virtual ILogger Logger { get; set; }

        /// <inheritdoc />
        public virtual string AkvCacheStoreName { get; set; }

        /// <inheritdoc />
        public virtual IGenericCacheContainerCacheProvider<X509Certificate2> CertificatesCacheProvider { get; set; }

        /// <inheritdoc />
        public virtual IGenericCacheContainerCacheProvider<string> SecretsCacheProvider { get; set; }

        /// <inheritdoc />
        public virtual KeyVaultClient.AuthenticationCallback AuthenticationCallback { get; set; }

        /// <inheritdoc />
        public virtual ConfigurationOptions.KeyVaultParameters KeyVaultParameters { get; set; }

        /// <inheritdoc />
        /// <summary>
        ///     Note: The cache abstraction is not taking effect in master branch. This might be lifted in upcoming versions.
        ///     The current cache implementations have direct calls to the in-memory cache object.
        /// </summary>
        public virtual ConfigurationOptions.KeyVaultTransience KeyVaultTransience { get; set; }

        /// <inheritdoc />
        public virtual SecretType AkvSecretType { get; set; }

        /// <inheritdoc />
        public virtual IKeyVaultClient KeyVaultClientInstance { get; }
#endregion
    }
}
