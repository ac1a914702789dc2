/*
 * Checks that an alias registered on AppConfiguration and AppCertificates gets its own instances
 * and its own cache. A value cached by the default configuration stays there, while the alias
 * reads the vault afresh. An alias that was never registered falls back to the defaults.
 */
using Xunit;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    public class AliasTests
    {
        [Fact]
        public void Each_alias_has_its_own_configuration_and_cache_store()
        {
            StandIn.SetSecret("AliasSecret", "one");
            Assert.Equal("one", (string)AppConfiguration.Get("AliasSecret"));

            var settings = AppConfiguration.RegisterAlias("tenant-b");
            var certificates = AppCertificates.RegisterAlias("tenant-b");
            // The secret is changed after the default configuration has already cached "one", so
            // only the new alias reads "two".
            StandIn.SetSecret("AliasSecret", "two");

            Assert.Same(settings, AppConfiguration.GetCurrent("tenant-b"));
            Assert.NotSame(AppConfiguration.Current, settings);
            Assert.Same(certificates, AppCertificates.GetCurrent("tenant-b"));
            Assert.NotSame(AppCertificates.Current, certificates);
            Assert.Equal("two", (string)AppConfiguration.Get("AliasSecret", new InputConfigurationOptions { ConfigurationAlias = "tenant-b" }));
            Assert.Equal("one", (string)AppConfiguration.Get("AliasSecret"));
            Assert.Equal("one", (string)AppConfiguration.Get("AliasSecret", new InputConfigurationOptions { ConfigurationAlias = "unknown" }));
            Assert.Same(AppCertificates.Current, AppCertificates.GetCurrent("unknown"));
        }
    }
}
