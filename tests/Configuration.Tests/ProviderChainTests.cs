/*
 * Tests custom provider chains on an alias: RefreshProviders replacing the chain,
 * RegisterProviders adding to it, caller key transforms and prefix options, and the JSON file
 * provider with its parser. Each test registers its own alias, so changing that alias's providers
 * leaves the default chain used elsewhere alone.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AzureEnterpriseBilling.Configuration.Providers;
using Xunit;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    public class ProviderChainTests
    {
        /// <summary>
        /// Answers only the exact key Func-Key and lists it as its only key. Any other key gets
        /// null, so the chain moves on to the next provider.
        /// </summary>
        private static FuncResolverAppSettingsProvider FuncProvider() =>
            new FuncResolverAppSettingsProvider((key, options) => key == "Func-Key" ? "from the function" : null, () => new[] { "Func-Key" });

        [Fact]
        public void Own_chains_replace_and_extend_the_default_one()
        {
            Environment.SetEnvironmentVariable("own_chain_env", "from the environment");
            var settings = AppConfiguration.RegisterAlias("own-chain");

            // RefreshProviders replaces the whole chain, so app settings are no longer asked and
            // OnlyInAppSettings comes back null.
            settings.RefreshProviders(FuncProvider(), new EnvironmentVariablesAppSettingsProvider());
            Assert.Equal("from the function", (string)settings.Get("Func-Key"));
            Assert.Equal("from the environment", (string)settings.Get("own:chain-env"));
            Assert.Null(settings.Get("OnlyInAppSettings").Result);

            // RegisterProviders adds app settings after the providers already in the chain instead
            // of replacing them.
            settings.RegisterProviders(new ConfigurationManagerAppSettingsProvider());
            Assert.Equal("from app settings", (string)settings.Get("OnlyInAppSettings"));
            // ContainsKey finds func-key although the function only answers Func-Key, so the match
            // ignores case.
            Assert.True(settings.ContainsKey("func-key"));
            Assert.True(settings.ContainsKey("OnlyInAppSettings"));
            Assert.Contains("Func-Key", settings.Keys);
            Assert.False(settings.ContainsKey("NowhereAtAll"));
        }

        [Fact]
        public void Caller_transforms_replace_the_provider_ones_unless_included()
        {
            Environment.SetEnvironmentVariable("caller_transform_env", "from the environment");
            var settings = AppConfiguration.RegisterAlias("transforms");
            settings.RefreshProviders(FuncProvider(), new EnvironmentVariablesAppSettingsProvider());

            // A caller's transform replaces the provider's own transforms. Mapping any key to
            // Func-Key lets the function answer any key.
            Assert.Equal("from the function", (string)settings.Get("anything", new InputOptions<string> { ProviderKeyTransforms = { key => "Func-Key" } }));
            // Upper-casing alone matches no variable, because the environment provider's own
            // mapping is skipped. With IncludeProviderTransforms that mapping runs as well and the
            // variable is found.
            Assert.Null(settings.Get("caller:transform-env", new InputOptions<string> { ProviderKeyTransforms = { key => key.ToUpperInvariant() } }).Result);
            Assert.Equal("from the environment", (string)settings.Get("caller:transform-env",
                new InputOptions<string> { ProviderKeyTransforms = { key => key.ToUpperInvariant() }, IncludeProviderTransforms = true }));
        }

        [Fact]
        public void Caller_prefix_options_take_unset_values_from_the_global_ones()
        {
            // The caller sets only the prefix and the search flag. The splitter and other unset
            // values come from the global prefix options, and Timeout is found only under a
            // prefix.
            var inOptions = new InputConfigurationOptions
            {
                ConfigurationPrefixOptions = new PrefixOptions { ConfigurationPrefix = "app-prod", EnablePrefixBasedSearch = true }
            };

            Assert.Equal("30", (string)AppConfiguration.Get("Timeout", inOptions));
        }

        [Fact]
        public void A_json_file_provider_answers_nested_keys_and_array_items()
        {
            var settings = AppConfiguration.RegisterAlias("json");
            var culture = CultureInfo.CurrentCulture;
            // The file is loaded under de-DE, which writes decimals with a comma, yet Ratio still
            // reads 1.5, so parsing does not follow the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                settings.RefreshProviders(new JsonFileAppSettingsProvider(Path.Combine(AppContext.BaseDirectory, "settings.json")));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal("db.local", (string)settings.Get("Database:Server"));
            // Keys ignore case, and an array item is addressed by its index as one more key
            // segment, as in Ports:1 and Ports:0.
            Assert.Equal("1434", (string)settings.Get("database:ports:1"));
            Assert.Equal("1.5", (string)settings.Get("Database:Ratio"));
            Assert.Contains("Database:Ports:0", settings.Keys);

            var parser = new JsonConfigurationFileParser();
            // Keys that differ only in case count as duplicates, so b and B under a raise
            // FormatException.
            Assert.Throws<FormatException>(() => parser.Parse(new MemoryStream(Encoding.UTF8.GetBytes("{ \"a\": { \"b\": 1, \"B\": 2 } }"))));
            // Reused after that failure, the parser returns only the keys of the stream it was
            // just given.
            Assert.Equal(new[] { "c" }, parser.Parse(new MemoryStream(Encoding.UTF8.GetBytes("{ \"c\": 3 }"))).Keys);
        }

        [Fact]
        public void An_unreadable_json_file_gives_no_value_and_the_chain_goes_on()
        {
            var unreadable = Path.Combine(AppContext.BaseDirectory, "not-json.json");
            // The file holds JSON cut off in the middle of an object. The JSON provider yields
            // nothing, and the function provider after it still answers.
            File.WriteAllText(unreadable, "{ \"Func-Key\": ");
            var settings = AppConfiguration.RegisterAlias("bad-json");
            settings.RefreshProviders(new JsonFileAppSettingsProvider(unreadable), FuncProvider());

            Assert.Equal("from the function", (string)settings.Get("Func-Key"));
            // Keys lists only Func-Key, so the unreadable file adds no keys.
            Assert.Equal(new[] { "Func-Key" }, settings.Keys.ToArray());
        }
    }
}
