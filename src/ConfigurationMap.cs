/*
 * Holds lazily created overrides for one alias's logger, key vault readers, configuration holders
 * and reader authentication callbacks. Register copies each override that is set into the
 * ConfigurationMappers entry for that alias.
 */
using System;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;
using Microsoft.Azure.KeyVault;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    /// <summary>
    /// ConfigurationMap contains definition for variables used by eating services
    /// </summary>
    public sealed class ConfigurationMap
    {
        public Lazy<ILogger> Logger { get; set; }
        public Lazy<IAkvReader> AkvSettingsReader { get; set; }
        public Lazy<IAkvReader> AkvCertReader { get; set; }
        public Lazy<IAppSettingsConfiguration> AppSettingsConfiguration { get; set; }
        public Lazy<IAppCertificatesConfiguration> CertificateConfiguration { get; set; }
        public Lazy<KeyVaultClient.AuthenticationCallback> AkvSettingsReaderAuthenticationCallback { get; set; }
        public Lazy<KeyVaultClient.AuthenticationCallback> AkvCertReaderAuthenticationCallback { get; set; }

        /// <summary>
        /// Each Lazy is evaluated only here and only when it is non-null; a null property leaves
        /// the mapper's own default. The readers are assigned before the callbacks, so a callback
        /// lands on the override reader when one is given. Otherwise it lands on the mapper's
        /// default reader, which its getter creates on that first access. With no alias, assigning
        /// a configuration holder also resets the static default in AppConfiguration or
        /// AppCertificates through the mapper's setters.
        /// </summary>
        internal void Register(string optionsAlias = default)
        {
            var map = ConfigurationMappers.Register(optionsAlias);
            if(Logger != null) map.Logger = Logger.Value;
            if(AkvSettingsReader != null) map.AkvSettingsReader = AkvSettingsReader.Value;
            if(AkvCertReader != null) map.AkvCertReader = AkvCertReader.Value;
            if(AppSettingsConfiguration != null) map.AppSettingsConfiguration = AppSettingsConfiguration.Value;
            if(CertificateConfiguration != null) map.CertificateConfiguration = CertificateConfiguration.Value;
            if(AkvSettingsReaderAuthenticationCallback != null) map.AkvSettingsReader.Options.AuthenticationCallback = AkvSettingsReaderAuthenticationCallback.Value;
            if(AkvCertReaderAuthenticationCallback != null) map.AkvCertReader.Options.AuthenticationCallback = AkvCertReaderAuthenticationCallback.Value;
        }
    }
}
