/*
 * Checks the order of AppCertificates lookups. A name found in the vault gives the PFX stored
 * there; otherwise a thumbprint is found in the X509 store, with or without prefix options. A name
 * found nowhere gives a null result. The vault certificate also stays cached until Refresh is
 * called for its name.
 */
using Xunit;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void GetCertificate_takes_the_vault_then_the_X509_store()
        {
            var inVault = StandIn.NewCertificate("in-vault");
            var inStore = StandIn.NewCertificate("in-store");
            StandIn.SetSecret("AppCert", StandIn.Base64Pfx(inVault));
            StandIn.AddToStore(inStore);

            Assert.Equal(inVault.Thumbprint, AppCertificates.GetCertificate("AppCert").Thumbprint);
            Assert.Equal(inStore.Thumbprint, AppCertificates.Get(inStore.Thumbprint).Result.Thumbprint);
            // Prefix search is on here, yet the bare thumbprint is still found in the store.
            var prefixed = new InputCertOptions { ConfigurationPrefixOptions = new PrefixOptions { ConfigurationPrefix = "team", PrefixSplitter = "-", EnablePrefixBasedSearch = true } };
            Assert.Equal(inStore.Thumbprint, AppCertificates.Get(inStore.Thumbprint, prefixed).Result.Thumbprint);
            Assert.Null(AppCertificates.Get("NoSuchCert").Result);

            var renewed = StandIn.NewCertificate("renewed");
            StandIn.SetSecret("AppCert", StandIn.Base64Pfx(renewed));
            Assert.Equal(inVault.Thumbprint, AppCertificates.GetCertificate("AppCert").Thumbprint);
            AppCertificates.Refresh("AppCert");
            Assert.Equal(renewed.Thumbprint, AppCertificates.GetCertificate("AppCert").Thumbprint);
        }
    }
}
