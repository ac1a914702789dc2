/*
 * Checks how options reach the library. GetOptions with null reads the defaults from the settings
 * file. Register with an alias makes a ConfigurationMap's logger, app settings configuration and
 * vault authentication callback the ones resolved for that alias. Registering under an alias
 * leaves the default options untouched.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;
using Microsoft.AzureEnterpriseBilling.Configuration.Configurations;
using Microsoft.Azure.KeyVault;
using Xunit;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void GetOptions_reads_the_settings_file()
        {
            // Null asks for the default options. The expected values are those of the settings
            // file, including vault parameters that point at StandIn.VaultUrl.
            var options = ConfigurationOptionsManager.GetOptions(null);

            Assert.Equal(1d, options.DefaultCacheExpireDuration);
            Assert.Equal(StoreName.My, options.X509StoreName);
            Assert.Equal(StoreLocation.CurrentUser, options.X509StoreLocation);
            Assert.Equal("-", options.PrefixSplitter);
            Assert.True(options.TransitiveSplitPrefix);
            Assert.False(options.UseManagedIdentity);
            Assert.Equal("standin-mi-client-id", options.AKVMiClientId);
            Assert.Equal(2, options.DefaultNumberOfAttempts);
            Assert.True(options.KeyVaultTransienceConfig.OverrideKeyVaultRetryPolicyIntervals);
            Assert.Equal(2, options.KeyVaultTransienceConfig.DefaultMaxBackoff);
            Assert.Equal("standin-client-secret", options.SecretsKeyVaultParameters.ClientAccess);
            Assert.Equal(StandIn.VaultUrl, options.CertKeyVaultParameters.Resource);
            Assert.Equal("-", options.GlobalPrefixOptions.PrefixSplitter);
        }

        [Fact]
        public void Options_set_in_code_register_their_map_under_the_alias()
        {
            // A null request accessor is enough here, as the logger is only compared by reference.
            var logger = new TraceLogger(null);
            var settings = new DefaultAppSettingsConfiguration(null);
            var callbacks = 0;
            var options = new ConfigurationOptions
            {
                ConfigurationMap = new ConfigurationMap
                {
                    Logger = new Lazy<ILogger>(() => logger),
                    AppSettingsConfiguration = new Lazy<IAppSettingsConfiguration>(() => settings),
                    AkvSettingsReaderAuthenticationCallback = new Lazy<KeyVaultClient.AuthenticationCallback>(() => (authority, resource, scope) =>
                    {
                        callbacks++;
                        // Returns a token the vault does not accept, so the read below goes
                        // through this callback and fails.
                        return Task.FromResult("not a token of the vault's");
                    })
                }
            };
            StandIn.SetSecret("MappedSecret", "from the vault");

            // Registering under an alias leaves the default options in place, as the last
            // assertion checks.
            ConfigurationOptionsManager.Register(options, "mapped");

            Assert.Same(settings, AppConfiguration.GetCurrent("mapped"));
            Assert.Same(logger, ConfigurationMappers.Resolve("mapped").Logger);
            // The reader resolved for the alias signs in through the mapped callback, which counts
            // its calls. The rejected token gives a null secret rather than a thrown exception.
            var secret = ConfigurationMappers.Resolve("mapped").AkvSettingsReader.GetSecret("MappedSecret");
            Assert.True(callbacks > 0);
            Assert.Null(secret.Result);
            Assert.NotSame(options, ConfigurationOptionsManager.GetOptions(null));
        }
    }
}
