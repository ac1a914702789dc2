/*
 * Shared string constants for authorization, access token and AAD enabling keys.
 */
namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    public static class SharedConstants
    {
        public const string Authorization = "Authorization";
        public const string AccessToken = "AccessToken";

        public const string EnableAAD = "EnableAAD";
    }
}
