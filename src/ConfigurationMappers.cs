/*
 * Keeps one ConfigurationMappers per configuration alias in an in-memory cache provider, under the
 * key "ConfigurationMappers" plus the alias, with the alias-less entry exposed as Current. Each
 * instance builds its parts lazily on first read, and each part depends on the ones before it. The
 * logger feeds the secret and certificate key vault readers, which also take the alias as their
 * cache store name, and the readers feed the settings and certificate holders. Register creates
 * entries, while Resolve only looks them up and falls back to Current.
 */
using System;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;
using Microsoft.AzureEnterpriseBilling.Configuration.Akv;
using Microsoft.AzureEnterpriseBilling.Configuration.Cache;
using Microsoft.AzureEnterpriseBilling.Configuration.Configurations;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    /// <summary>
    /// ConfigurationMappers are a midway holder to resolve variables used by providers
    /// </summary>
    internal class ConfigurationMappers
    {
        private ConfigurationMappers() { }

        #region statics

        /// <summary>
        /// Set to true once the default instance is in the cache. Because the field is volatile,
        /// other threads see the write without a lock.
        /// </summary>
        internal static volatile bool CacheStoreContainerInitialized = false;
        
        /// <summary>
        /// Loaded by name when the class initializes. When this is null, TrySetLogger uses a
        /// TraceLogger instead.
        /// </summary>
        private static readonly Type AppInsightsLoggingType = Utility.GetType("Microsoft.AzureEnterpriseBilling.Configuration.AppInsightsLogging.AiLogger, Microsoft.AzureEnterpriseBilling.Configuration.AppInsightsLogging");

        /// <summary>
        /// When this type is available, the AppSettingsConfiguration getter constructs it with the
        /// settings reader as the only argument, in place of DefaultAppSettingsConfiguration.
        /// </summary>
        private static readonly Type
            DefaultCoreAppConfigurationType =
                Utility.GetType(
                    "Microsoft.AzureEnterpriseBilling.Configuration.NetCore.Configurations.DefaultCoreAppConfiguration, Microsoft.AzureEnterpriseBilling.Configuration.NetCore");

        /// <summary>
        /// Static initializers run in textual order, so this must stay above Current. Otherwise
        /// CreateDefaultInstance would find the provider still null.
        /// </summary>
        private static IGenericCacheContainerCacheProvider<ConfigurationMappers> ConfigurationMappersCacheProvider { get; } = new DefaultInMemoryCacheProvider<ConfigurationMappers>();
        /// <summary>
        /// Default instance for current application configs
        /// </summary>
        public static ConfigurationMappers Current { get; } = CreateDefaultInstance();

        #endregion statics

        #region Funcs
        
        private static ConfigurationMappers CreateDefaultInstance()
        {
            // The instance returned is the one held in the cache under the plain key, which is not
            // necessarily the new object passed in.
            var container = ConfigurationMappersCacheProvider.GetOrAdd("ConfigurationMappers", new ConfigurationMappers(), null, 0d).Value.Values;
            CacheStoreContainerInitialized = true;
            return container;
        }

        /// <summary>
        /// Registers and Gets and options
        /// </summary>
        /// <param name="cacheKey">Gets options based on the cacheKey</param>
        public static ConfigurationMappers Register(string cacheKey)
        {
            // Example: alias "Billing" maps to "ConfigurationMappersBilling". A null alias
            // concatenates to just "ConfigurationMappers", the default's key, so Register(null)
            // returns the default entry. A new instance is constructed on every call, even when an
            // entry already exists.
            return ConfigurationMappersCacheProvider
                .GetOrAdd("ConfigurationMappers" + cacheKey, new ConfigurationMappers {CacheKey = cacheKey}, null, 0d).Value.Values;
        }

        /// <summary>
        /// Safe retrieve an options of a custom key from unbounded options collection
        /// use this instead of options[key] = value
        /// </summary>
        public static ConfigurationMappers Resolve(string cacheKey)
        {
            // A null, empty or whitespace alias, or one never registered, resolves to Current;
            // Resolve never adds entries.
            if (string.IsNullOrWhiteSpace(cacheKey) ||
                !ConfigurationMappersCacheProvider.TryGetValue("ConfigurationMappers" + cacheKey,
                    out var optionsCacheHolder)) return Current;
            return optionsCacheHolder?.Value?.Values ?? Current;
        }

        /// <summary>
        /// Creates logger using the profiler optimised logger
        /// </summary>
        private static ILogger TrySetLogger()
        {
            try
            {
                if (AppInsightsLoggingType != null)
                {
                    // Passing false for nonPublic means only a public parameterless constructor is
                    // used. If the created object is not an ILogger, or creation throws, a
                    // TraceLogger is returned instead.
                    return Activator.CreateInstance(AppInsightsLoggingType, false) as ILogger ?? new TraceLogger(null);
                }
            }
            catch (Exception)
            {
                // ignored
            }
            
            return new TraceLogger(null);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Null on the default instance. It serves as the readers' cache store name and decides
        /// whether holder setters reset the static defaults.
        /// </summary>
        private string CacheKey { get; set; }

        private IAppSettingsConfiguration _defaultAppSettingsConfiguration;
        private IAppCertificatesConfiguration _defaultCertificateConfiguration;
        private IAkvReader _akvSettingsReader;
        private IAkvReader _akvCertReader;
        private ILogger _logger;
        
        public ILogger Logger
        {
            get { return _logger ?? (_logger = TrySetLogger()); }
            set { _logger = value; }
        }
        /// <summary>
        /// Key Vault reader for App Settings containing Secrets
        /// </summary>
        public IAkvReader AkvSettingsReader
        {
            get
            {
                if (_akvSettingsReader != null)
                {
                    return _akvSettingsReader;
                }

                // On first read, the reader is created with Secret type and the alias as store
                // name. Reading Logger here may create the logger first.
                _akvSettingsReader =
                    new AkvReader(new InternalAkvOptions(Logger)
                    {
                        AkvCacheStoreName = CacheKey,
                        AkvSecretType = SecretType.Secret
                    });
                return _akvSettingsReader;
            }
            set { _akvSettingsReader = value; }
        }
        /// <summary>
        /// Key Vault Reader for Secrets holding X509Certificates
        /// </summary>
        public IAkvReader AkvCertReader
        {
            get
            {
                if (_akvCertReader != null)
                {
                    return _akvCertReader;
                }

                // Mirrors the settings reader but uses Cert type, so the two readers keep separate
                // caches and types under the same store name.
                _akvCertReader =
                    new AkvReader(new InternalAkvOptions(Logger)
                    {
                        AkvCacheStoreName = CacheKey,
                        AkvSecretType = SecretType.Cert
                    });
                return _akvCertReader;
            }
            set { _akvCertReader = value; }
        }
        
        /// <summary>
        /// Configuration Setting holder
        /// </summary>
        public IAppSettingsConfiguration AppSettingsConfiguration
        {
            // First read also creates the settings reader, and through it the logger, if they do
            // not exist yet.
            get => _defaultAppSettingsConfiguration ??
                   (_defaultAppSettingsConfiguration = DefaultCoreAppConfigurationType == null
                       ? new DefaultAppSettingsConfiguration(AkvSettingsReader)
                       : (IAppSettingsConfiguration)Activator.CreateInstance(
                           DefaultCoreAppConfigurationType, AkvSettingsReader));
            set
            {
                _defaultAppSettingsConfiguration = value;
                // Only the alias-less instance backs AppConfiguration's static default, so only
                // then is ResetCurrent called to pick up the new holder. Aliased holders are
                // reached through GetCurrent(alias).
                if (string.IsNullOrWhiteSpace(CacheKey))
                {
                    AppConfiguration.ResetCurrent();
                }
            }
        }
        /// <summary>
        /// Configuration Certificate holder
        /// </summary>
        public IAppCertificatesConfiguration CertificateConfiguration
        {
            get => _defaultCertificateConfiguration ??
                   (_defaultCertificateConfiguration = new DefaultCertificateConfiguration(AkvCertReader));
            set
            {
                _defaultCertificateConfiguration = value;
                // Same rule as the settings holder: only the alias-less instance refreshes
                // AppCertificates' static default.
                if (string.IsNullOrWhiteSpace(CacheKey))
                {
                    AppCertificates.ResetCurrent();
                }
            }
        }
        #endregion
    }
}
