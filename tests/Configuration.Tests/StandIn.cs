/*
 * Shared helpers for the tests. They write secrets into the JSON file the vault serves from, make
 * self-signed certificates and their base64 PFX form, and add certificates to the CurrentUser My
 * store. They also build vault parameters aimed at VaultUrl and swap the default options around a
 * single call. The library reads these secrets through its vault client and caches them, so a
 * secret should be set before its first read or refreshed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    /// <summary>
    /// Reaches the vault stand-in that stubs/with-standin.sh starts: its secrets file, and options
    /// that point at it.
    /// </summary>
    internal static class StandIn
    {
        /// <summary>
        /// Serializes the read-modify-write of the secrets file, so concurrent SetSecret calls in
        /// this process do not drop each other's entries.
        /// </summary>
        private static readonly object SecretsLock = new object();
        public const string VaultUrl = "http://127.0.0.1:47801";

        public static void SetSecret(string name, string value)
        {
            // Fails at once with a hint when the environment does not name the secrets file.
            var path = Environment.GetEnvironmentVariable("KEYVAULT_STANDIN_SECRETS")
                       ?? throw new InvalidOperationException("Run the tests through stubs/with-standin.sh");
            lock (SecretsLock)
            {
                var secrets = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                secrets[name] = value;
                // Writes the whole map to a .tmp file and moves it over the old one, rather than
                // rewriting the served file in place.
                File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(secrets));
                File.Move(path + ".tmp", path, true);
            }
        }

        public static X509Certificate2 NewCertificate(string subject)
        {
            // The validity window runs from a day before now to a day after, so the certificate is
            // valid whenever the tests run.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // The PKCS#12 round trip gives a certificate that carries its private key as
            // exportable, so Base64Pfx and the X509 store get it with the key.
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Base64 PFX is the form in which vault secrets hold certificates for the reader and
        /// AppCertificates.
        /// </summary>
        public static string Base64Pfx(X509Certificate2 certificate) => Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12));

        public static void AddToStore(X509Certificate2 certificate)
        {
            // Uses CurrentUser My, the store that the default options name, as OptionsTests
            // checks.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }

        public static ConfigurationOptions.KeyVaultParameters Vault(string clientAccess = "standin-client-secret", string clientAccessType = "Secret") =>
            new ConfigurationOptions.KeyVaultParameters
            {
                ClientId = "standin-client-id", ClientAccess = clientAccess, ClientAccessType = clientAccessType, Resource = VaultUrl
            };

        /// <summary>Runs the action with these options as the default ones, then puts the old ones back.</summary>
        public static T WithOptions<T>(ConfigurationOptions options, Func<T> action)
        {
            // GetOptions(null) gives the defaults that Register without an alias replaces, and
            // these are registered back in the finally block.
            var old = ConfigurationOptionsManager.GetOptions(null);
            ConfigurationOptionsManager.Register(options);
            try
            {
                return action();
            }
            finally
            {
                ConfigurationOptionsManager.Register(old);
            }
        }
    }
}
