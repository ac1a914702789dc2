/*
 * Checks the default provider chain of AppConfiguration: the vault first, then app settings, then
 * environment variables, with a blank value passed over. It also checks that prefixes from the
 * options are tried before the bare key. Keys that are not set here, such as OnlyInAppSettings,
 * Timeout and RetryCount, are expected to be answered by the app settings the chain reads.
 */
using System;
using Xunit;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    public class DefaultChainTests
    {
        [Fact]
        public void Get_takes_the_vault_then_app_settings_then_environment_variables()
        {
            StandIn.SetSecret("OnlyInVault", "from the vault");
            // SharedKey gets a vault value, and the vault's answer is taken ahead of the providers
            // later in the chain.
            StandIn.SetSecret("SharedKey", "from the vault");
            Environment.SetEnvironmentVariable("only_in_env", "from the environment");
            Environment.SetEnvironmentVariable("nested__env__key", "from the nested variable");

            Assert.Equal("from the vault", (string)AppConfiguration.Get("OnlyInVault"));
            Assert.Equal("from the vault", (string)AppConfiguration.Get("SharedKey"));
            Assert.Equal("from app settings", (string)AppConfiguration.Get("OnlyInAppSettings"));
            // The environment provider maps a configuration key to variable names. The test
            // expects only:in-env to reach only_in_env and nested:env-key to reach
            // nested__env__key.
            Assert.Equal("from the environment", (string)AppConfiguration.Get("only:in-env"));
            Assert.Equal("from the nested variable", (string)AppConfiguration.Get("nested:env-key"));
            Assert.Null(AppConfiguration.Get("NowhereAtAll").Result);
        }

        [Fact]
        public void A_blank_value_counts_as_missing()
        {
            // BlankInAppSettings is blank in app settings, which come earlier in the chain. The
            // expected environment value shows that the blank one is skipped.
            Environment.SetEnvironmentVariable("BlankInAppSettings", "from the environment");

            Assert.Equal("from the environment", (string)AppConfiguration.Get("BlankInAppSettings"));
        }

        [Fact]
        public void Prefixes_from_the_options_are_tried_before_the_bare_key()
        {
            // The prefix list holds app-prod-eu and other. With TransitiveSplitPrefix each is also
            // cut back at the splitter, giving app-prod-eu, app-prod, app and other.
            var options = new ConfigurationOptions
            {
                ConfigurationPrefix = "app-prod-eu; other", PrefixSplitter = "-", TransitiveSplitPrefix = true,
                EnablePrefixBasedSearch = true, SecretsKeyVaultParameters = StandIn.Vault()
            };
            StandIn.SetSecret("other-Mode", "from the vault");

            var inAlias = new InputConfigurationOptions { ConfigurationAlias = "prefixed" };

            // Providers read the options when they first look a key up.
            StandIn.WithOptions(options, () =>
            {
                var prefixed = AppConfiguration.RegisterAlias("prefixed");
                // Timeout has no bare value, as the last assertion shows, so 30 must come from a
                // prefixed key. Mode is read from the vault as other-Mode.
                Assert.Equal("30", (string)AppConfiguration.Get("Timeout", inAlias));
                Assert.Equal("from the vault", (string)prefixed.Get("Mode"));
                Assert.Equal("5", (string)prefixed.Get("RetryCount"));
                return prefixed;
            });
            // Outside WithOptions the default configuration has no prefixes, so the bare Timeout
            // key is not found.
            Assert.Null(AppConfiguration.Get("Timeout").Result);
        }
    }
}
