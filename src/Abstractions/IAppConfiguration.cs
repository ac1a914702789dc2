using System.Collections.Generic;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Abstractions
{
    /// <summary>
    /// Configures the source for hierarchical configuration data by adding configuration source.
    /// </summary>
    public interface IAppConfiguration<TConfig> : IAppConfigurationCommon
    {

        /// <summary>
        /// Gets the configuration value
        /// </summary>
        /// <param name="key">Specify the key to retrieve the configuration value</param>
        ConfigResult<TConfig> Get(string key, InputOptions<TConfig> inOptions = null);
        /// <summary>
        /// Gets the configuration value
        /// </summary>
        /// <param name="key">Specify the key to retrieve the configuration value</param>
        /// <param name="inOptions">Provides the ability to override option values during the API call.</param>
        /// <typeparam name="T">Generic type T</typeparam>
        ConfigResult<T> Get<T>(string key, InputOptions<T> inOptions = null);

        /// <summary>
        /// Remove/Refresh Cache
        /// </summary>
        /// <param name="key">If key is null, then all keys are removed.
        /// If key is not null, just the specific key configuration is removed. Cache will be updated when API is invoked next time.</param>
        void Refresh(string key = null);

        /// <summary>
        /// Set configuration providers for the application. Multiple providers can be attached one to another.
        /// This will ensure that if the configuration for a key is not available in the first provider, 
        /// it will evaluate the next provider and get the configuration value.
        /// </summary>
        /// <param name="providers">IAppConfigurationProvider provider</param>
        IAppConfiguration<TConfig> RegisterProviders(params IAppConfigurationProvider<TConfig>[] providers);

        /// <summary>Refresh just the providers</summary>
        IAppConfiguration<TConfig> RefreshProviders(IAppConfigurationProvider<TConfig> provider,
            params IAppConfigurationProvider<TConfig>[] providers);
    }

    /// <summary>Abstraction that is used user facing for AppSettingsConfiguration</summary>
    public interface IAppSettingsConfiguration : IAppConfiguration<string>, IAppConfigurationCommon
    {
        /// <summary>
        /// Gets the configuration value
        /// </summary>
        /// <param name="key">Specify the key to retrieve the configuration value</param>
        /// <param name="inOptions">Provides the ability to override option values during the API call. Overrides IProviderOptions.</param>
        ConfigResult<string> Get(string key, InputConfigurationOptions inOptions = null); 

        /// <summary>
        /// Returns the value of a key split into several values, or a default when the key is
        /// absent.
        /// </summary>
        IEnumerable<string> GetValuesOrDefault(string key, InputOptions<string> inputOptions = null);

        IEnumerable<string> GetValuesOrDefault(string key, InputConfigurationOptions inputOptions = null);

        /// <summary>
        /// Restricted to value types so each element can be parsed from the stored string.
        /// </summary>
        IEnumerable<T> GetValuesOrDefault<T>(string key, InputOptions<T> inputOptions = null) where T : struct;
    }

    /// <summary>Abstraction that is used user facing for the certificates configuration</summary>
    public interface IAppCertificatesConfiguration : IAppConfiguration<System.Security.Cryptography.X509Certificates.X509Certificate2>
    {
    }
}
