/*
 * Exercises AkvReader against the vault that StandIn writes secrets to. It covers reading plain
 * secrets and base64 PFX certificates through the reader's caches, refreshing those caches, and
 * three ways of signing in: a managed identity, a client secret and a client certificate. It also
 * covers the case where no vault client can be built. Values are set with StandIn.SetSecret before
 * the reader's first lookup, because a value changed later is only seen after a refresh. Tests
 * that need other sign-in settings create and use the reader inside StandIn.WithOptions, so the
 * default options are back in place afterwards.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AzureEnterpriseBilling.Configuration.Akv;
using Xunit;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    public class AkvReaderTests
    {
        /// <summary>
        /// Gives each reader its own cache store name, so entries cached by one test's reader stay
        /// apart from another's. DefaultInMemoryCacheProvider keys entries by store name plus key,
        /// as CacheTests shows.
        /// </summary>
        private static AkvReader NewReader(string cacheStoreName)
        {
            var reader = new AkvReader();
            reader.Options.AkvCacheStoreName = cacheStoreName;
            return reader;
        }

        [Fact]
        public void Reads_secrets_and_certificates_through_its_caches()
        {
            var certificate = StandIn.NewCertificate("reader");
            StandIn.SetSecret("ReaderSecret", "first");
            StandIn.SetSecret("ReaderAlternate", "alternate");
            // A certificate is kept in the vault as a secret holding its PFX bytes in base64.
            // GetCertificate turns it back into a certificate with the same thumbprint.
            StandIn.SetSecret("ReaderCert", StandIn.Base64Pfx(certificate));
            var reader = NewReader("reader");

            Assert.Equal("first", reader.GetSecret("ReaderSecret").Result);
            // With Keys set, the reader looks up those keys instead of the given name.
            // ReaderMissing has no value, so the value of ReaderAlternate comes back.
            Assert.Equal("alternate", reader.GetSecret("AnyName", new InputProviderOptions { Keys = new[] { "ReaderMissing", "ReaderAlternate" } }).Result);
            // A missing secret is not an error: the result is null and no exception is held.
            var missing = reader.GetSecret("ReaderMissing");
            Assert.Null(missing.Result);
            Assert.Null(missing.ExceptionHolder);
            Assert.Equal(certificate.Thumbprint, reader.GetCertificate("ReaderCert").Result.Thumbprint);
            // For a missing certificate, TryGetCertificate returns false, while GetCertificate
            // throws KeyNotFoundException.
            Assert.False(reader.TryGetCertificate("ReaderMissingCert", out _));
            Assert.Throws<KeyNotFoundException>(() => reader.GetCertificate("ReaderOtherMissingCert"));
            // Secrets and Certificates list the names the reader has loaded so far.
            Assert.Contains("ReaderSecret", reader.Secrets);
            Assert.Contains("ReaderCert", reader.Certificates);

            // After the vault value changes, a plain read and a NoRefreshGetCurrent read both
            // still answer from the cache. Only RefreshCache = true goes back to the vault and
            // sees the second value.
            StandIn.SetSecret("ReaderSecret", "second");
            Assert.Equal("first", reader.GetSecret("ReaderSecret").Result);
            Assert.Equal("first", reader.GetSecret("ReaderSecret", new InputProviderOptions { NoRefreshGetCurrent = true }).Result);
            Assert.Equal("second", reader.GetSecret("ReaderSecret", new InputProviderOptions { RefreshCache = true }).Result);
        }

        [Fact]
        public void Refresh_reloads_every_cached_entry()
        {
            StandIn.SetSecret("RefreshedSecret", "first");
            var reader = NewReader("refresh");
            // Caches the entry with an ExpireDuration of 1, which does not expire during the test,
            // so the second value read below can only come from Refresh.
            reader.GetSecret("RefreshedSecret", new InputProviderOptions { ExpireDuration = 1 });

            StandIn.SetSecret("RefreshedSecret", "second");
            reader.Refresh();

            Assert.Equal("second", reader.GetSecret("RefreshedSecret").Result);
        }

        [Theory]
        [InlineData("managed identity")]
        [InlineData("client secret")]
        [InlineData("certificate")]
        public void Signs_in_to_the_vault(string signIn)
        {
            // Each case sets only what its sign-in needs. The reader is created inside WithOptions
            // so that it picks up these options rather than the defaults.
            var options = new ConfigurationOptions();
            switch (signIn)
            {
                case "managed identity":
                    options.UseManagedIdentity = true;
                    options.AKVMiClientId = "standin-mi-client-id";
                    // With a managed identity only the vault address is given; the identity's
                    // client id comes from AKVMiClientId.
                    options.SecretsKeyVaultParameters = new ConfigurationOptions.KeyVaultParameters { Resource = StandIn.VaultUrl };
                    break;
                case "client secret":
                    options.SecretsKeyVaultParameters = StandIn.Vault();
                    break;
                default:
                    // Loads the client certificate with its private key from the PFX file named by
                    // KEYVAULT_STANDIN_CLIENT_PFX and puts it in the CurrentUser My store. Its
                    // thumbprint is then passed as the client access, with the Certificate access
                    // type.
                    var client = X509CertificateLoader.LoadPkcs12FromFile(Environment.GetEnvironmentVariable("KEYVAULT_STANDIN_CLIENT_PFX"), null, X509KeyStorageFlags.Exportable);
                    StandIn.AddToStore(client);
                    options.SecretsKeyVaultParameters = StandIn.Vault(client.Thumbprint, "Certificate");
                    break;
            }

            StandIn.SetSecret("SignInSecret", "signed in");

            // The sign-in name doubles as the cache store name, so each case reads through its own
            // cache.
            Assert.Equal("signed in", StandIn.WithOptions(options, () => NewReader(signIn).GetSecret("SignInSecret").Result));
        }

        [Fact]
        public void A_wrong_client_secret_gets_no_secret()
        {
            StandIn.SetSecret("SignInSecret", "signed in");
            var options = new ConfigurationOptions { SecretsKeyVaultParameters = StandIn.Vault("wrong secret") };

            // A rejected sign-in does not throw from GetSecret: the result is null and the failure
            // is kept in ExceptionHolder.
            var secret = StandIn.WithOptions(options, () => NewReader("wrong-secret").GetSecret("SignInSecret"));

            Assert.Null(secret.Result);
            Assert.NotNull(secret.ExceptionHolder);
        }

        [Fact]
        public void With_the_retry_override_and_no_callback_or_vault_parameters_there_is_no_client()
        {
            // Only the retry override is set, with no SecretsKeyVaultParameters and no
            // authentication callback, so KeyVaultClientInstance has nothing to sign in with and
            // comes back null.
            var options = new ConfigurationOptions { KeyVaultTransienceConfig = new ConfigurationOptions.KeyVaultTransience { OverrideKeyVaultRetryPolicyIntervals = true } };

            Assert.Null(StandIn.WithOptions(options, () => new InternalAkvOptions { AuthenticationCallback = null }.KeyVaultClientInstance));
        }
    }
}
