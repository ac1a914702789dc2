using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;
using System;
using System.Runtime.ExceptionServices;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    /// <summary>
    /// Used to fetch settings from App Configuration
    /// </summary>
    public sealed class AppConfiguration
    {
        /// <summary>
        /// This lock is used only while creating the singleton instance.
        /// </summary>
        private static readonly object ThatLock = new object();
        private static AppConfiguration _that;

        private AppConfiguration() { }
        
        /// <summary>
        /// Singleton
        /// </summary>
        public static AppConfiguration That
        {
            get
            {
                // Double-checked creation: the outer test avoids locking after startup, and the
                // inner test stops a second instance when threads race.
                if (_that is null)
                {
                    lock (ThatLock)
                    {
                        if (_that is null)
                        {
                            _that = new AppConfiguration();
                        }
                    }
                }
                return _that;
            }
        }

        /// <summary>
        /// Resets the application setting configuration, primarily used for Test support
        /// </summary>
        internal static void ResetCurrent()
        {
            // Re-reads the default alias mapping so that an app settings configuration replaced
            // through ConfigurationMappers takes effect here.
            AppSettingsConfiguration = Current;
        }

        /// <summary>
        /// AppSettings configuration with for the default app configuration, use GetCurrent() for specific usage
        /// </summary>
        public static IAppSettingsConfiguration Current => GetCurrent();

        /// <summary>
        /// Resolved once on first use of the type; after that, calls without an alias go through
        /// this cached value until ResetCurrent runs.
        /// </summary>
        private static IAppSettingsConfiguration AppSettingsConfiguration { get; set; } = Current;

        /// <summary>
        /// Gets the current AppSettings for a given configuration alias
        /// </summary>
        /// <param name="configurationAlias">hash key for the cached store i.e. ConfigurationName</param>
        /// <returns></returns>
        public static IAppSettingsConfiguration GetCurrent(string configurationAlias = default)
        {
            return ConfigurationMappers.Resolve(configurationAlias).AppSettingsConfiguration;
        }

        /// <summary>
        /// Registers AppSettings with alias
        /// </summary>
        /// <param name="configurationAlias">hash key for the cached store i.e. ConfigurationName</param>
        /// <returns></returns>
        public static IAppSettingsConfiguration RegisterAlias(string configurationAlias = default)
        {
            return ConfigurationMappers.Register(configurationAlias).AppSettingsConfiguration;
        }

        /// <summary>
        /// Gets string value associated with the Key
        /// </summary>
        /// <param name="key"> Secret Key used to fetch the value from App Conifg</param>
        /// <param name="inOptions">Input options allows to change the caching behaviour, default is not to refresh cache unless it expires</param>
        /// <returns></returns>
        public static ConfigResult<string> Get(string key, InputConfigurationOptions inOptions = default)
        {
            // A null options object or a null alias uses the default configuration; an alias that
            // is not registered resolves back to the default.
            return inOptions?.ConfigurationAlias is null ? AppSettingsConfiguration.Get(key, inOptions) : GetCurrent(inOptions.ConfigurationAlias).Get(key, inOptions);
        }

        /// <summary>
        /// Get  value associated with the Key as generic type
        /// </summary>
        /// <typeparam name="T">Type of value associated with the key</typeparam>
        /// <param name="key"> Secret Key used to fetch the value from App Conifg</param>
        /// <param name="inOptions">InputOptions<T> allows to change the caching behaviour, default is not to refresh cache unless it expires</param>
        /// <returns></returns>
        public static ConfigResult<T> Get<T>(string key, InputOptions<T> inOptions = default)
        {
            return inOptions?.ConfigurationAlias is null ? AppSettingsConfiguration.Get<T>(key, inOptions) : GetCurrent(inOptions.ConfigurationAlias).Get<T>(key, inOptions);
        }

        /// <summary>
        /// Refreshes the cache for the key
        /// </summary>
        /// <param name="key"> Secret Key used to refresh the value from App Conifg</param>
        public static void Refresh(string key = default)
        {
            AppSettingsConfiguration.Refresh(key);
        }
        
        /// <summary>
        /// Refreshes the cache if cache version key has changed 
        /// </summary>
        /// <param name="key">Key to find value in cache and refresh if is different</param>
        /// <param name="expireDuration">Duration time frame to wait before checking cache</param>
        /// <param name="inOptions">Input options used to call string from app configuration default settings are secret</param>
        /// <returns></returns>
        public static ConfigResult<string> RefreshOnVersionKey(string key, double expireDuration,
            InputOptions<string> inOptions = default)
        {
            // An empty or whitespace key returns an empty result and skips the lookup.
            if (string.IsNullOrWhiteSpace(key)) return new ConfigResult<string>();
            inOptions = SetRefreshOptions(expireDuration, inOptions, SecretType.Secret);
            return Get<string>(key, inOptions);
        }

        /// <summary>
        /// This changes the passed options in place and returns it. The expiry is always
        /// overwritten, but a version type the caller already set is kept. Example: options that
        /// already carry Secret stay Secret even when Cert is passed in.
        /// </summary>
        internal static InputOptions<T> SetRefreshOptions<T>(double expireDuration,
            InputOptions<T> inOptions, SecretType secretType)
        {
            if (inOptions is null)
            {
                // With no options given, a new object is built; the implicit conversion from
                // SecretType leaves VersionUpdateMode at its default.
                inOptions = new InputOptions<T>()
                {
                    ExpireDuration = expireDuration,
                    CacheVersionRefreshOptions = secretType
                };
            }
            else
            {
                inOptions.ExpireDuration = expireDuration;
                if (inOptions.CacheVersionRefreshOptions is null)
                {
                    inOptions.CacheVersionRefreshOptions = secretType;
                }
                else
                {
                    // When refresh options exist but have no version type, the whole object is
                    // replaced, so any VersionUpdateMode the caller set is discarded.
                    if (inOptions.CacheVersionRefreshOptions.VersionRefreshSecretType == null)
                    {
                        inOptions.CacheVersionRefreshOptions = secretType;
                    }
                }
            }

            return inOptions;
        }
    }
}
