/*
 * Enums for version update direction and for selecting a secret type.
 */
namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    public enum VersionUpdateMode
    {
        Change,
        Increment,
        Decrement
    }

    public enum SecretType
    {
        Both,
        Cert,
        Secret
    }
}
