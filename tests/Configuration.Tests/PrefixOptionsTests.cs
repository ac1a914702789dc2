/*
 * Checks PrefixOptions. Prefixes are split from a comma list, and a child takes unset values from
 * its Parent. TransitiveSplitPrefix cuts each prefix back at the splitter, longest first, and no
 * prefixes are listed once search is off. SetPrefix appends the splitter only to a non-blank
 * prefix.
 */
using Xunit;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    public class PrefixOptionsTests
    {
        [Fact]
        public void Prefixes_are_listed_longest_first_and_only_when_enabled()
        {
            var parent = new PrefixOptions { ConfigurationPrefix = "a-b-c, x", PrefixSplitter = "-", EnablePrefixBasedSearch = true };
            var child = new PrefixOptions { Parent = parent, TransitiveSplitPrefix = true };

            Assert.Equal(new[] { "a-b-c", "x" }, parent.Result.ConfigurationPrefixes);
            Assert.Equal(new[] { "a-b-c", "a-b", "a", "x" }, child.Result.ConfigurationPrefixes);
            // Turning search off on the child overrides the parent's true value.
            child.EnablePrefixBasedSearch = false;
            Assert.Empty(child.Result.ConfigurationPrefixes);
            Assert.Equal("a-", PrefixOptions.SetPrefix("a", "-"));
            Assert.Equal("", PrefixOptions.SetPrefix(" ", "-"));
        }
    }
}
