/*
 * Checks typed reads of configuration: Get<T> converts a stored value, and on a failed conversion
 * returns the type's default with the error kept in ExceptionHolder. GetValuesOrDefault splits one
 * stored value into a sequence.
 */
using System.Linq;
using Xunit;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    public class TypedAndMultiValueTests
    {
        [Fact]
        public void Get_of_T_converts_and_keeps_a_bad_value_in_the_exception_holder()
        {
            Assert.Equal(5, AppConfiguration.Get<int>("RetryCount").Result);

            var bad = AppConfiguration.Get<int>("BadNumber");
            Assert.Equal(0, bad.Result);
            Assert.NotNull(bad.ExceptionHolder);
            // A key with no value is not treated as a conversion failure, so no exception is
            // recorded.
            Assert.Null(AppConfiguration.Get<int>("NowhereAtAll").ExceptionHolder);
        }

        [Fact]
        public void GetValuesOrDefault_splits_one_value_into_several()
        {
            var settings = AppConfiguration.Current;

            Assert.Equal(new[] { "east", "west", "north" }, settings.GetValuesOrDefault("Regions", new InputConfigurationOptions()));
            Assert.Equal(new[] { "east", "west", "north" }, settings.GetValuesOrDefault("Regions", new InputOptions<string>()));
            Assert.Equal(new[] { 80, 443 }, settings.GetValuesOrDefault<int>("Ports"));
            // A missing key gives an empty sequence, not null, for both the string and the typed
            // overloads.
            Assert.Empty(settings.GetValuesOrDefault("NowhereAtAll", new InputConfigurationOptions()));
            Assert.Empty(settings.GetValuesOrDefault<int>("NowhereAtAll").ToList());
        }
    }
}
