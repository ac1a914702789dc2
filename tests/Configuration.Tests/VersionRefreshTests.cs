/*
 * Verifies that refreshing on a version secret reloads cached settings and certificates only after
 * that secret changes and the check interval has passed. The test seeds version secrets and
 * values, primes each cache, changes every secret, then sleeps past the expiry before checking
 * again. An alias registered with a counting provider shows that its provider is refreshed once
 * when its own version key changes.
 */
using System.Threading;
using Microsoft.AzureEnterpriseBilling.Configuration.Providers;
using Xunit;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    public class VersionRefreshTests
    {
        /// <summary>Hours; the cache counts expiries of 0.01 hours or less as never.</summary>
        private const double Expiry = 0.0105;

        /// <summary>
        /// Counts Refresh calls before passing them on, so the test can see how often the aliased
        /// store is refreshed.
        /// </summary>
        private sealed class RefreshCountingStore : EnvironmentCertificateProvider
        {
            public int Refreshes;

            public override void Refresh(string key)
            {
                Refreshes++;
                base.Refresh(key);
            }
        }

        [Fact]
        public void A_changed_version_secret_clears_the_caches_it_names()
        {
            StandIn.SetSecret("SettingsVersion", "1");
            StandIn.SetSecret("CertVersion", "1");
            StandIn.SetSecret("CertSecretsVersion", "1");
            StandIn.SetSecret("AliasCertSecretsVersion", "1");
            StandIn.SetSecret("VersionedSetting", "old");
            StandIn.SetSecret("VersionedCert", StandIn.Base64Pfx(StandIn.NewCertificate("old")));
            // These first calls record version "1" as the baseline; nothing has changed yet, so
            // none of them reports a refresh.
            Assert.False(AppConfiguration.RefreshOnVersionKey("SettingsVersion", Expiry).HasRefreshed);
            Assert.Equal("1", AppCertificates.RefreshOnVersionKey("CertVersion", Expiry).Result);
            Assert.False(AppCertificates.RefreshOnCertVersionKeyWithSecretsKeyVaultKey("CertSecretsVersion", Expiry).HasRefreshed);
            var aliasStore = new RefreshCountingStore();
            // The alias's providers are set to the counting store, so refreshes under this alias
            // can be counted.
            AppCertificates.RegisterAlias("versioned").RefreshProviders(aliasStore);
            var aliased = new InputConfigurationOptions { ConfigurationAlias = "versioned" };
            Assert.False(AppCertificates.RefreshOnCertVersionKeyWithSecretsKeyVaultKey("AliasCertSecretsVersion", Expiry, aliased).HasRefreshed);
            Assert.Equal("old", (string)AppConfiguration.Get("VersionedSetting"));
            AppCertificates.GetCertificate("VersionedCert");

            var renewed = StandIn.NewCertificate("new");
            StandIn.SetSecret("VersionedSetting", "new");
            StandIn.SetSecret("VersionedCert", StandIn.Base64Pfx(renewed));
            StandIn.SetSecret("SettingsVersion", "2");
            StandIn.SetSecret("CertVersion", "2");
            StandIn.SetSecret("CertSecretsVersion", "2");
            StandIn.SetSecret("AliasCertSecretsVersion", "2");
            // The new value is not visible yet, because the cached value stays until a version
            // check runs after expiry.
            Assert.Equal("old", (string)AppConfiguration.Get("VersionedSetting"));
            // 0.0105 h × 3600 × 1000 gives 37 800 ms; the extra 1 500 ms makes sure the expiry has
            // passed before the next check.
            Thread.Sleep((int)(Expiry * 3600 * 1000) + 1500);

            var certSecrets = AppCertificates.RefreshOnCertVersionKeyWithSecretsKeyVaultKey("CertSecretsVersion", Expiry);
            Assert.True(certSecrets.HasRefreshed);
            // The refresh on the secrets version key dropped the cached certificate, so the
            // renewed one is read back by thumbprint.
            Assert.Equal(renewed.Thumbprint, AppCertificates.GetCertificate("VersionedCert").Thumbprint);
            Assert.True(AppCertificates.RefreshOnCertVersionKeyWithSecretsKeyVaultKey("AliasCertSecretsVersion", Expiry, aliased).HasRefreshed);
            // One refresh shows that the aliased version change reached the alias's own provider
            // exactly once.
            Assert.Equal(1, aliasStore.Refreshes);
            var cert = AppCertificates.RefreshOnVersionKey("CertVersion", Expiry);
            Assert.True(cert.HasRefreshed);
            Assert.Equal("2", cert.Result);
            var settings = AppConfiguration.RefreshOnVersionKey("SettingsVersion", Expiry);
            Assert.True(settings.HasRefreshed);
            Assert.Equal("2", (string)settings);
            // The settings refresh cleared the cached value, so the changed secret is now read.
            Assert.Equal("new", (string)AppConfiguration.Get("VersionedSetting"));
        }
    }
}
