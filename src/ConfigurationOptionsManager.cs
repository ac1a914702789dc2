using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.AzureEnterpriseBilling.Configuration.Cache;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    /// <summary>
    /// Holds the options in force: those registered in code, else those read once from the
    /// settings file ConfigurationOptions.xml in the application's base directory, else defaults.
    /// </summary>
    public static class ConfigurationOptionsManager
    {
        private const string OptionsFileName = "ConfigurationOptions.xml";
        private const string OptionsCacheKey = "ConfigurationOptions";
        private static readonly object StoreLock = new object();

        /// <summary>
        /// True once options are stored; false again while an entry is being built, so that no
        /// cache container reads options meanwhile.
        /// </summary>
        internal static volatile bool CacheStoreContainerInitialized = false;

        private static IGenericCacheContainerCacheProvider<ConfigurationOptions> OptionsCacheProvider { get; } = new DefaultInMemoryCacheProvider<ConfigurationOptions>();

        /// <summary>
        /// The default options in force; never null.
        /// </summary>
        public static ConfigurationOptions GetOptions(ILogger logger)
        {
            return OptionsCacheProvider.TryGetValue(OptionsCacheKey, out var holder)
                ? holder.Value.Values
                : Store(null, ReadOptions(logger));
        }

        /// <summary>
        /// Keeps options set in code, the default ones for a blank alias, and registers their
        /// ConfigurationMap under that alias.
        /// </summary>
        public static ConfigurationOptions Register(ConfigurationOptions options, string optionsAlias = default)
        {
            Store(string.IsNullOrWhiteSpace(optionsAlias) ? null : optionsAlias, options);
            options.ConfigurationMap?.Register(optionsAlias);
            return options;
        }

        private static ConfigurationOptions Store(string optionsAlias, ConfigurationOptions options)
        {
            options.GlobalPrefixOptions = new PrefixOptions
            {
                ConfigurationPrefix = options.ConfigurationPrefix,
                PrefixSplitter = options.PrefixSplitter,
                TransitiveSplitPrefix = options.TransitiveSplitPrefix,
                EnablePrefixBasedSearch = options.EnablePrefixBasedSearch,
                Name = nameof(ConfigurationOptions.GlobalPrefixOptions)
            };
            lock (StoreLock)
            {
                CacheStoreContainerInitialized = false;
                try
                {
                    OptionsCacheProvider.TryRemove(OptionsCacheKey + optionsAlias);
                    return OptionsCacheProvider.GetOrAdd(OptionsCacheKey + optionsAlias, options, null, 0d).Value.Values;
                }
                finally
                {
                    CacheStoreContainerInitialized = true;
                }
            }
        }

        private static ConfigurationOptions ReadOptions(ILogger logger)
        {
            var path = Path.Combine(AppContext.BaseDirectory, OptionsFileName);
            if (!File.Exists(path))
            {
                logger?.Information(OptionsFileName + " not found, default options are used");
                return new ConfigurationOptions();
            }

            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return (ConfigurationOptions)new XmlSerializer(typeof(ConfigurationOptions)).Deserialize(stream) ?? new ConfigurationOptions();
                }
            }
            catch (Exception e)
            {
                logger?.Exception(e, new System.Collections.Generic.Dictionary<string, string> { { "Message", "Reading " + path + " failed, default options are used" } });
                return new ConfigurationOptions();
            }
        }
    }
}
