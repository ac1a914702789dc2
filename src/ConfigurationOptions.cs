/*
 * Holds XML-serializable settings for cache expiry, the X509 store, key prefixes, logging, managed
 * identity, key vault retries and per-vault client parameters, plus a map of component overrides.
 * Each element name matches its property, except AkvCert and AkvSecrets, which carry the
 * certificate and secrets vault parameters.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    [Serializable]
    public class ConfigurationOptions
    {        
        [XmlElement("DefaultCacheExpireDuration")]
        public double DefaultCacheExpireDuration { get; set; } 
        [XmlElement("X509StoreName")]
        public StoreName X509StoreName { get; set; } = StoreName.My;
        [XmlElement("X509StoreLocation")]
        public StoreLocation X509StoreLocation { get; set; } = StoreLocation.CurrentUser;
        [XmlElement("ConfigurationPrefix")]
        public string ConfigurationPrefix { get; set; }
        [XmlElement("PrefixSplitter")]
        public string PrefixSplitter { get; set; }
        [XmlElement("TransitiveSplitPrefix")]
        public bool TransitiveSplitPrefix { get; set; }
        [XmlElement("EnablePrefixBasedSearch")]
        public bool EnablePrefixBasedSearch { get; set; }
        [XmlElement("AiLoggerFlushAlways")]
        public bool AiLoggerFlushAlways { get; set; }
        /// <summary>
        /// Nullable, so an absent element stays null rather than reading as false.
        /// </summary>
        [XmlElement("UseManagedIdentity")]
        public bool? UseManagedIdentity { get; set; }
        [XmlElement("AKVMiClientId")]
        public string AKVMiClientId { get; set; }
        [XmlElement("EnableRefreshFromAkvOnError")]
        public bool EnableRefreshFromAkvOnError { get; set; }
        [XmlElement("DefaultNumberOfAttempts")]
        public int DefaultNumberOfAttempts { get; set; }
        private KeyVaultTransience _keyVaultTransienceConfig;
        public KeyVaultTransience KeyVaultTransienceConfig
        {
            // Never null on read: a default instance is created on first access, and assigning
            // null makes the next read create a new one.
            get => _keyVaultTransienceConfig ?? (_keyVaultTransienceConfig = new KeyVaultTransience());
            set { _keyVaultTransienceConfig = value; }
        }
        public class KeyVaultTransience
        {
            [XmlElement("OverrideKeyVaultRetryPolicyIntervals")]
            public bool OverrideKeyVaultRetryPolicyIntervals { get; set; }
            /// <summary>
            /// Defaults are a delta of 10, a maximum of 10 and a minimum of 1. They apply whenever
            /// the XML omits these elements.
            /// </summary>
            [XmlElement("DefaultBackoffDelta")]
            public int DefaultBackoffDelta { get; set; } = 10;
            [XmlElement("DefaultMaxBackoff")]
            public int DefaultMaxBackoff { get; set; } = 10;
            [XmlElement("DefaultMinBackoff")]
            public int DefaultMinBackoff { get; set; } = 1;
        }
        public class KeyVaultParameters
        {
            [XmlElement("ClientId")]
            public string ClientId { get; set; }
            [XmlElement("ClientAccess")]
            public string ClientAccess { get; set; }
            [XmlElement("ClientAccessType")]
            public string ClientAccessType { get; set; }
            [XmlElement("Resource")]
            public string Resource { get; set; }
        }
        [XmlElement("AkvCert")]
        public KeyVaultParameters CertKeyVaultParameters { get; set; }
        [XmlElement("AkvSecrets")]
        public KeyVaultParameters SecretsKeyVaultParameters { get; set; }

        /// <summary>
        /// XmlSerializer writes only public members, so the internal GlobalPrefixOptions below is
        /// left out of the XML.
        /// </summary>
        public ConfigurationMap ConfigurationMap { get; set; }

        internal PrefixOptions GlobalPrefixOptions { get; set; }

    }   
}
