using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;
using Microsoft.AzureEnterpriseBilling.Configuration.Providers;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Configurations
{
    /// <summary>
    /// Settings from Key Vault secrets, else app.config appSettings, else environment variables.
    /// </summary>
    public class DefaultAppSettingsConfiguration : BaseAppConfiguration<string>, IAppSettingsConfiguration
    {
        private static readonly char[] ValueSeparators = { ',', ';' };

        public DefaultAppSettingsConfiguration(IAkvReader akvReader)
        {
            RegisterProviders(new AkvAppSettingsProvider(akvReader),
                new ConfigurationManagerAppSettingsProvider(),
                new EnvironmentVariablesAppSettingsProvider());
        }

        public ConfigResult<string> Get(string key, InputConfigurationOptions inOptions = null) =>
            Get(key, (InputOptions<string>)inOptions);

        /// <summary>
        /// The value split at ',' and ';', trimmed, without empty items; an absent key gives none.
        /// </summary>
        public IEnumerable<string> GetValuesOrDefault(string key, InputOptions<string> inputOptions = null) =>
            Split(GetResult(key, inputOptions).Result);

        public IEnumerable<string> GetValuesOrDefault(string key, InputConfigurationOptions inputOptions = null) =>
            GetValuesOrDefault(key, (InputOptions<string>)inputOptions);

        public IEnumerable<T> GetValuesOrDefault<T>(string key, InputOptions<T> inputOptions = null) where T : struct =>
            Split(GetResult(key, inputOptions).Result).Select(ConvertTo<T>).ToList();

        private static List<string> Split(string value) =>
            (value ?? string.Empty).Split(ValueSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }
}
