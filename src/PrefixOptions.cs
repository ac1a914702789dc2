using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    /// <summary>
    /// Prefix options chained to a parent: Result fills each unset value from the parent's Result.
    /// </summary>
    public class PrefixOptions : IPrefixOptions
    {
        private static readonly char[] PrefixSeparators = { ',', ';' };

        public string ConfigurationPrefix { get; set; }
        public string PrefixSplitter { get; set; }
        public bool? TransitiveSplitPrefix { get; set; }
        public bool? EnablePrefixBasedSearch { get; set; }
        public string Name { get; set; }

        public PrefixOptions Parent { get; set; }

        public PrefixOptions Result
        {
            get
            {
                var parent = Parent?.Result;
                return new PrefixOptions
                {
                    ConfigurationPrefix = ConfigurationPrefix ?? parent?.ConfigurationPrefix,
                    PrefixSplitter = PrefixSplitter ?? parent?.PrefixSplitter,
                    TransitiveSplitPrefix = TransitiveSplitPrefix ?? parent?.TransitiveSplitPrefix,
                    EnablePrefixBasedSearch = EnablePrefixBasedSearch ?? parent?.EnablePrefixBasedSearch,
                    Name = Name
                };
            }
        }

        /// <summary>
        /// The prefixes to try, longest first: each one that ConfigurationPrefix lists, and with
        /// TransitiveSplitPrefix each one cut back at PrefixSplitter ("a-b-c", "a-b", "a").
        /// </summary>
        public List<string> ConfigurationPrefixes
        {
            get
            {
                var prefixes = new List<string>();
                if (EnablePrefixBasedSearch != true || string.IsNullOrWhiteSpace(ConfigurationPrefix)) return prefixes;
                foreach (var prefix in ConfigurationPrefix.Split(PrefixSeparators, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0))
                {
                    prefixes.Add(prefix);
                    if (TransitiveSplitPrefix != true || string.IsNullOrEmpty(PrefixSplitter)) continue;
                    for (var i = prefix.LastIndexOf(PrefixSplitter, StringComparison.Ordinal); i > 0; i = prefix.LastIndexOf(PrefixSplitter, i - 1, StringComparison.Ordinal))
                    {
                        prefixes.Add(prefix.Substring(0, i));
                    }
                }

                return prefixes.Distinct().ToList();
            }
        }

        /// <summary>
        /// Gives the prefix joined to its splitter, or "" for a blank prefix.
        /// </summary>
        public static string SetPrefix(string input, string splitter)
        {
            return string.IsNullOrWhiteSpace(input) ? string.Empty : input + splitter;
        }
    }
}
