/*
 * Describes how a Key Vault reader is set up: the client, its authentication callback, vault
 * parameters, transience settings, secret type and logger, along with separate certificate and
 * secret caches that share a store name.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure.KeyVault;
using Microsoft.AzureEnterpriseBilling.Configuration.Cache;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Abstractions
{
    public interface IAkvOptions
    {
        bool EnableRefreshFromAkvOnError { get; set; }

        ILogger Logger { get; set; }
        string AkvCacheStoreName { get; set; }

        IGenericCacheContainerCacheProvider<X509Certificate2> CertificatesCacheProvider { get; set; }
        IGenericCacheContainerCacheProvider<string> SecretsCacheProvider { get; set; }

        KeyVaultClient.AuthenticationCallback AuthenticationCallback { get; set; }


        ConfigurationOptions.KeyVaultParameters KeyVaultParameters { get; set; }

        ConfigurationOptions.KeyVaultTransience KeyVaultTransience { get; set; }

        SecretType AkvSecretType { get; set; }

        /// <summary>
        /// The client is read-only here, so callers can use it through these options but cannot
        /// replace it.
        /// </summary>
        IKeyVaultClient KeyVaultClientInstance { get; }
    }
}
