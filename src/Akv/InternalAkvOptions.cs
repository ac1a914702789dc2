/*
 * Default Key Vault options used when AkvReader is given none. They build in-memory secret and
 * certificate caches, read identity, retry and vault settings from global configuration, and
 * prepare an authentication callback. The KeyVaultClient is created lazily on first access and may
 * get an exponential retry policy. KeyVaultParameters switches between certificate and secret
 * vault settings on AkvSecretType, and token generation reads it at call time.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Rest.TransientFaultHandling;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.Azure.Services.AppAuthentication;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;
using Microsoft.AzureEnterpriseBilling.Configuration.Cache;
using Microsoft.AzureEnterpriseBilling.Configuration.MsalIdentityModel;
using System.Threading.Tasks;
using EC.VL.Shared.Configuration.ManagedServiceIdentity;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Akv
{
    internal sealed class InternalAkvOptions: AkvOptions
    {
        /// <summary>
        /// The cache name suffix; both cache providers are named "IAkvReader" plus this value, for
        /// example "IAkvReaderDefault".
        /// </summary>
        private string _cacheStoreName = DefaultCacheStoreName;
        private const string DefaultCacheStoreName = "Default";
        private IGenericCacheContainerCacheProvider<X509Certificate2> _certificatesCacheProvider;
        private IGenericCacheContainerCacheProvider<string> _secretsCacheProvider;
        private IKeyVaultClient _keyVaultClientInstance;
        private readonly bool _useManagedIdentity;
        private readonly int _defaultNumberOfAttempts;
        private ConfigurationOptions.KeyVaultParameters _keyVaultParameters;
        public readonly string managedIdentityClientID;
        private ConfigurationOptions.KeyVaultParameters _secretKeyVaultParameters;
        private ConfigurationOptions.KeyVaultParameters _certKeyVaultParameters;
        public InternalAkvOptions(): this(
            ConfigurationMappers.Current.Logger)
        {
        }
        /// <summary>
        /// Order matters here. The caches are assigned through their setters, so they are named and
        /// non-null before AkvCacheStoreName's setter can touch them. Logger is set before
        /// configuration is read, and the identity flag is set before the callback is built.
        /// </summary>
        public InternalAkvOptions(ILogger logger)
        {
            CertificatesCacheProvider = new DefaultInMemoryCacheProvider<X509Certificate2>();
            SecretsCacheProvider = new DefaultInMemoryCacheProvider<string>();
            Logger = logger;
            var configurationOptions = ConfigurationOptionsManager.GetOptions(Logger);
            // Missing configuration falls back to no managed identity, an empty client id and
            // refresh-on-error turned off.
            _useManagedIdentity = configurationOptions?.UseManagedIdentity ?? false;
            managedIdentityClientID = configurationOptions?.AKVMiClientId ?? "";
            EnableRefreshFromAkvOnError = configurationOptions?.EnableRefreshFromAkvOnError ?? false;
            // An absent or zero attempt count becomes 1 for the retry policy.
            _defaultNumberOfAttempts = configurationOptions?.DefaultNumberOfAttempts ?? default(int);
            if (_defaultNumberOfAttempts == 0)
                _defaultNumberOfAttempts = 1;
            TrySetKeyVaultParameters(configurationOptions);
            AuthenticationCallback = TrySetAuthenticationCallback();
            // Both makes KeyVaultParameters return the secrets vault settings, since only Cert
            // selects the certificate settings.
            AkvSecretType = SecretType.Both;
        }


        /// <summary>
        /// The getter creates a named in-memory cache if none is set. The setter renames the
        /// assigned provider at once, so it requires a non-null value.
        /// </summary>
        public override IGenericCacheContainerCacheProvider<X509Certificate2> CertificatesCacheProvider
        {
            get => _certificatesCacheProvider ??  
                   (_certificatesCacheProvider =new DefaultInMemoryCacheProvider<X509Certificate2>
                   {
                       CacheStoreName="IAkvReader"+AkvCacheStoreName
                   });   
            set{_certificatesCacheProvider = value;
                _certificatesCacheProvider.CacheStoreName = "IAkvReader" + AkvCacheStoreName;
            }
        }

        public override IGenericCacheContainerCacheProvider<string> SecretsCacheProvider
        {
            get => _secretsCacheProvider ??
                   (_secretsCacheProvider = new DefaultInMemoryCacheProvider<string>
                   {
                       CacheStoreName = "IAkvReader" + AkvCacheStoreName
                   });
            set
            {
                _secretsCacheProvider = value;
                _secretsCacheProvider.CacheStoreName = "IAkvReader" + AkvCacheStoreName;
            }
        }

        /// <summary>
        /// A null or whitespace name reads back as "Default". The setter pushes the name to both
        /// caches, so "Prod" gives "IAkvReaderProd" and an empty string gives "IAkvReaderDefault".
        /// </summary>
        public override string AkvCacheStoreName
        { 
            get => !string.IsNullOrWhiteSpace(_cacheStoreName) ? _cacheStoreName : _cacheStoreName=DefaultCacheStoreName;
            set
            {
                _cacheStoreName = value;
                _secretsCacheProvider.CacheStoreName = "IAkvReader" + AkvCacheStoreName;
                _certificatesCacheProvider.CacheStoreName = "IAkvReader" + AkvCacheStoreName;
            }
        }
        /// <summary>
        /// Gets the KeyVaultClient instance, creating it on first use.
        /// </summary>
        public override IKeyVaultClient KeyVaultClientInstance
        {
            // The client is created on first access. If creation yields null because there is no
            // callback and no vault parameters, each later access tries again.
            get
            {
                if (_keyVaultClientInstance != null) return _keyVaultClientInstance;
                SetKeyVaultClientInstance();
                return _keyVaultClientInstance;
            }
        }


        /// <summary>
        /// Gets the certificate or secret KeyVaultParameters depending on AkvSecretType.
        /// </summary>
        public override ConfigurationOptions.KeyVaultParameters KeyVaultParameters { 
            get
            {
                // Cert selects the certificate vault settings; Both and Secret use the secrets
                // settings.
                if(AkvSecretType==SecretType.Cert)
                    return _certKeyVaultParameters;
                return _secretKeyVaultParameters;
            }set{
                this._keyVaultParameters=value;
            }
        }


        /// <summary>
        /// Internal method which sets the KeyVaultClientInstance by default using authentication callbacks.
        /// Retry Policies are set over default Policy
        /// </summary>
        private void SetKeyVaultClientInstance()
        {
            _keyVaultClientInstance = GetKeyVaultClient();
            // Transience settings on these options take precedence over the global ones, and the
            // retry policy is replaced only when OverrideKeyVaultRetryPolicyIntervals is true.
            var keyVaultTransience = KeyVaultTransience ?? ConfigurationOptionsManager.GetOptions(Logger).KeyVaultTransienceConfig;
            if (keyVaultTransience?.OverrideKeyVaultRetryPolicyIntervals == true)
            {
                // Values are in seconds. Missing ones default to a delta of 10, a maximum of 10
                // and a minimum of 1, so retries wait between 1 and 10 seconds.
                var backoffDelta = new TimeSpan(0, 0, keyVaultTransience?.DefaultBackoffDelta ?? 10);
                var maxBackoff = new TimeSpan(0, 0, keyVaultTransience?.DefaultMaxBackoff ?? 10);
                var minBackoff = new TimeSpan(0, 0, keyVaultTransience?.DefaultMinBackoff ?? 1);
                ((KeyVaultClient) _keyVaultClientInstance)?.SetRetryPolicy(new
                    RetryPolicy<HttpStatusCodeErrorDetectionStrategy>(new
                        ExponentialBackoffRetryStrategy(_defaultNumberOfAttempts, minBackoff, maxBackoff, backoffDelta)));
            }
        }

        /// <summary>
        /// Internal method which sets KeyVaultParameters by checking null from configurationOptions.
        /// </summary>
        /// <param name="configurationOptions"></param>
        private void TrySetKeyVaultParameters(ConfigurationOptions configurationOptions)
        {
            // Null configuration leaves both parameter sets null. GetKeyVaultClient then returns
            // null when there is no callback, and GetAccessToken returns an empty token.
            try
            {
                _secretKeyVaultParameters = configurationOptions?.SecretsKeyVaultParameters;
                _certKeyVaultParameters = configurationOptions?.CertKeyVaultParameters;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Internal Method which sets AuthenticationCallback based on the parameters from
        /// ConfigurationOptions
        /// </summary>
        /// <returns></returns>
        private KeyVaultClient.AuthenticationCallback TrySetAuthenticationCallback()
        {
            try
            {
                Logger.Information(string.Format("InternalAkvOptions TrySetAuthenticationCallback usemanagedIdentity : {0}", _useManagedIdentity));
                // Managed identity uses the MSI callback bound to the configured client id.
                // Otherwise tokens come from GetAccessToken, and the scope argument is dropped.
                if (_useManagedIdentity)
                {

                    return MSIOperation.GetAuthenticationCallback(Logger, managedIdentityClientID);
                }

                return (authority, resource, scope) => GetAccessToken(authority, resource);
            }
            catch (Exception)
            {
                //ignored. We can have other authentication callbacks in case users are using something else.
                return null;
            }
        }


        /// <summary>
        ///  Used in Authentication callbacks 
        /// </summary>
        /// <param name="authority"></param>
        /// <param name="resource"></param>
        /// <returns></returns>
        private Task<string> GetAccessToken(string authority, string resource)
        {
            // Parameters are read on each call, so the settings for the current AkvSecretType
            // apply. With none set, an empty token is returned without calling MSAL.
            if(KeyVaultParameters==null) return Task.FromResult(string.Empty);
            Logger.Information("InternalAkvOptions:Generating MSAL token");
            // GetCertificateForAkvAuth is passed as a delegate here, not invoked.
            var token = MsalTokenProvider.GetAccessToken(new Utility.AccessTokenParameters()
            {
                Authority = authority,
                ClientId = KeyVaultParameters.ClientId,
                ClientAccess = KeyVaultParameters.ClientAccess,
                ClientAccessType = KeyVaultParameters.ClientAccessType,
                Resource = resource,
                Certificate = GetCertificateForAkvAuth,
                Logger = Logger
            });
            return Task.FromResult(token);
        }

        /// <summary>
        /// Used in Authentication callbacks to get the certificate that is the base for token callback.
        /// The Certificate is fetched from Store based on thumbprint provided through ConfigurationOptions.
        /// </summary>
        /// <param name="thumbprint"></param>
        /// <returns></returns>
        private X509Certificate2 GetCertificateForAkvAuth(string thumbprint)
        {
            var configurationOptions = ConfigurationOptionsManager.GetOptions(Logger);
            X509Certificate2 certificate;
            // The store name and location come from global configuration.
            var store = new X509Store(configurationOptions.X509StoreName, configurationOptions.X509StoreLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // Invalid and expired certificates also match, because validOnly is false. Single
                // throws when the thumbprint matches none or more than one, and the finally block
                // still closes the store.
                certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)
                    .OfType<X509Certificate2>()
                    .Single();
                Logger.Information($@"{nameof(InternalAkvOptions)}/{nameof(GetCertificateForAkvAuth)} - ByThumbprint - Returning Certificate from {configurationOptions.X509StoreName}/{configurationOptions.X509StoreLocation} with Thumbprint - {certificate.Thumbprint} and SubjectName - {certificate?.SubjectName?.Name} and IssuerName - {certificate?.IssuerName?.Name} and ExpiresOn - {certificate.GetExpirationDateString()}");
                Logger.Information($@"{nameof(GetCertificateForAkvAuth)}: {certificate != null}");
            }
            finally
            {
                store.Close();
            }

            return certificate;
        }       
        /// <summary>
        /// Generates the KeyVaultClient instance used to get secrets or Get Certificates using AuthenticationCallbacks.
        /// </summary>
        /// <returns></returns>
        private IKeyVaultClient GetKeyVaultClient()
        {
            // Precedence is a non-null AuthenticationCallback first, then no client when vault
            // parameters are missing. After that comes managed identity through
            // AzureServiceTokenProvider for the configured app id, and last MSAL tokens via
            // GetAccessToken.
            if (AuthenticationCallback != null)
            {
                return new KeyVaultClient(AuthenticationCallback);
            }
            if (KeyVaultParameters == null) return null;

            if (_useManagedIdentity)
            {
                var managedIdentityAccessToken = new AzureServiceTokenProvider($"RunAs=App;AppId={managedIdentityClientID}");
                var callback = new KeyVaultClient.AuthenticationCallback(managedIdentityAccessToken.KeyVaultTokenCallback.Invoke);
                return new KeyVaultClient(callback);

            }

            return new KeyVaultClient((authority, resource, scope) => GetAccessToken(authority, resource));
        }

    }
}
