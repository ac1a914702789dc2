using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    /// <summary>
    /// Used to fetch Certification from App Configuration
    /// </summary>
    public sealed class AppCertificates
    {
        /// <summary>
        /// This lock is used only while creating the singleton instance and never guards
        /// certificate reads.
        /// </summary>
        private static readonly object ThatLock = new object();
        private static AppCertificates _that;

        private AppCertificates() { }
        
        /// <summary>
        /// Singleton
        /// </summary>
        public static AppCertificates That
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from creating two
                // instances.
                if (_that is null)
                {
                    lock (ThatLock)
                    {
                        if (_that is null)
                        {
                            _that = new AppCertificates();
                        }
                    }
                }
                return _that;
            }
        }

        /// <summary>
        /// Resets the certificate configuration, primarily used for Test support
        /// </summary>
        internal static void ResetCurrent()
        {
            // Re-reads the default alias mapping so that a certificate configuration replaced
            // through ConfigurationMappers is picked up by the static methods below.
            CertificatesConfiguration = Current;
        }

        /// <summary>
        /// Certificate configuration with for the default app configuration, use GetCurrent() for specific usage
        /// </summary>
        public static IAppCertificatesConfiguration Current => GetCurrent();

        /// <summary>
        /// This static initializer resolves the default mapping as soon as the type is first used,
        /// and that can create the default key vault reader.
        /// </summary>
        private static IAppCertificatesConfiguration CertificatesConfiguration { get; set; } = Current;

        /// <summary>
        /// Gets the current AppCertificates for a given configuration alias
        /// </summary>
        /// <param name="configurationAlias">hash key for the cached store i.e. ConfigurationName</param>
        /// <returns></returns>
        public static IAppCertificatesConfiguration GetCurrent(string configurationAlias = default)
        {
            return ConfigurationMappers.Resolve(configurationAlias).CertificateConfiguration;
        }

        /// <summary>
        /// Registers AppCertificates with alias
        /// </summary>
        /// <param name="configurationAlias">hash key for the cached store i.e. ConfigurationName</param>
        /// <returns></returns>
        public static IAppCertificatesConfiguration RegisterAlias(string configurationAlias = default)
        {
            return ConfigurationMappers.Register(configurationAlias).CertificateConfiguration;
        }

        /// <summary>
        /// Gets the certificate value associated with the Key
        /// </summary>
        /// <param name="key"> Secret Key used to fetch the certificate from App Conifg</param>
        /// <returns></returns>
        public static X509Certificate2 GetCertificate(string key)
        {
            return Get(key);
        }

        /// <summary>
        /// A null options object or a null alias uses the cached default configuration; any other
        /// alias is resolved on every call, and an unregistered alias falls back to the default.
        /// </summary>
        public static ConfigResult<X509Certificate2> Get(string key, InputCertOptions inOptions = default)
        {
            return inOptions?.ConfigurationAlias is null ? CertificatesConfiguration.Get(key, inOptions) : GetCurrent(inOptions.ConfigurationAlias).Get(key, inOptions);
        }
        /// <summary>
        /// Refreshes the cache for the key
        /// </summary>
        /// <param name="key"> Secret Key used to refresh the certificate from App Conifg</param>
        public static void Refresh(string key = default)
        {
            CertificatesConfiguration.Refresh(key);
        }
        
        /// <summary>
        /// Refreshes the cache if cache version key has changed 
        /// </summary>
        /// <param name="key">Key to find value in cache and refresh if is different</param>
        /// <param name="expireDuration">Duration time frame to wait before checking cache</param>
        /// <param name="inOptions">Input options used to call cert from app configuration default settings are secret</param>
        /// <returns></returns>
        public static ConfigResult<string> RefreshOnVersionKey(string key, double expireDuration,
            InputOptions<X509Certificate2> inOptions = default)
        {
            // An empty or whitespace key returns an empty result without touching the cache or the
            // vault.
            if (string.IsNullOrWhiteSpace(key)) return new ConfigResult<string>();
            // This may change the caller's options object in place: it sets the expiry and fills
            // in Cert as the version type when none is given.
            inOptions = AppConfiguration.SetRefreshOptions(expireDuration, inOptions, SecretType.Cert);
            var result = inOptions?.ConfigurationAlias is null
                ? CertificatesConfiguration.Get(key, inOptions)
                : GetCurrent(inOptions.ConfigurationAlias).Get(key, inOptions);
            // Only the version key is returned, not the certificate; it tells the caller which
            // version the cache now holds.
            return new ConfigResult<string>()
            {
                Result = result.CacheVersionRefreshKey, ExceptionHolder = result.ExceptionHolder, HasRefreshed = result.HasRefreshed
            };
        }
        
        /// <summary>
        /// Refreshes the cache if secret version key has changed, can be used for Cert where key vault is stored in secret and access via x509 certificate 
        /// checks version in key vault and refreshes cache
        /// </summary>
        /// <param name="key">key to find value in cache and refresh if different</param>
        /// <param name="expireDuration">Duration time frame to wait before checking cache</param>
        /// <param name="inOptions">Input options used to call cert from app configuration default settings are secret</param>
        /// <returns></returns>
        public static ConfigResult<string> RefreshOnCertVersionKeyWithSecretsKeyVaultKey(string key, double expireDuration,
            InputOptions<string> inOptions = default)
        {
            if (string.IsNullOrWhiteSpace(key)) return new ConfigResult<string>();
            // The version is read through the settings path with Cert marking the version type, so
            // the version check runs against the secrets vault.
            inOptions = AppConfiguration.SetRefreshOptions(expireDuration, inOptions, SecretType.Cert);
            var result = AppConfiguration.Get(key, inOptions);
            // The certificate configuration of the alias the options name is cleared, else the
            // default one.
            if (result.HasRefreshed)
            {
                if (inOptions?.ConfigurationAlias is null)
                    Refresh();
                else
                    GetCurrent(inOptions.ConfigurationAlias).Refresh();
            }

            return result;
        }
    }
}
