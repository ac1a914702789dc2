/*
 * Looks up X509 certificates by thumbprint in local certificate stores, as one link in the
 * certificate provider chain. The constructor fixes an ordered list of store name and location
 * pairs. Without arguments it uses the current user's personal store, and it appends a second
 * store when the configuration options name a different one. SelfKeys exposes the thumbprints
 * found in those stores. ProviderGet searches the stores in order for one thumbprint, while the
 * base class adds prefixes and key transforms and falls through to the next provider when nothing
 * is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Providers
{
    /// <summary>
    /// A certificate provider that reads certificates from the local X509 stores.
    /// </summary>
    public class EnvironmentCertificateProvider : BaseCertificateProvider
    {
        /// <summary>
        /// The default stores.
        /// </summary>
        private readonly Tuple<StoreName, StoreLocation>[] _defaultStores = { new Tuple<StoreName, StoreLocation>(StoreName.My, StoreLocation.CurrentUser) };

        /// <summary>
        /// The self keys.
        /// </summary>
        private IEnumerable<string> _selfKeys;

        /// <summary>
        /// The stores.
        /// </summary>
        private Tuple<StoreName, StoreLocation>[] _stores;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentCertificateProvider"/> class.
        /// </summary>
        /// <param name="stores">
        /// The stores.
        /// </param>
        public EnvironmentCertificateProvider(params Tuple<StoreName, StoreLocation>[] stores)
        {
            // A null array and an empty array both select the defaults; for example, `new
            // EnvironmentCertificateProvider()` passes a zero-length params array, so useDefault
            // is true.
            var useDefault = (stores?.Length ?? 0) == 0;
            _stores = useDefault ? _defaultStores : stores;

            if (useDefault)
            {
                // Options can only add a store. CurrentUser/My stays first, so it is searched
                // before the configured store. If the options themselves name CurrentUser/My,
                // nothing is appended, so the same store is not searched twice.
                var options = ConfigurationOptionsManager.GetOptions(ConfigurationMappers.Current.Logger);
                if (options != null
                    && (options.X509StoreLocation != StoreLocation.CurrentUser || options.X509StoreName != StoreName.My))
                {
                    // ToList copies the array, so the shared `_defaultStores` array is left
                    // unchanged when the configured store is added.
                    var lstStores = _stores.ToList();
                    lstStores.Add(new Tuple<StoreName, StoreLocation>(options.X509StoreName, options.X509StoreLocation));
                    _stores = lstStores.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets SelfKeys.
        /// </summary>
        public override IEnumerable<string> SelfKeys => _selfKeys ?? (_selfKeys = GetKeys());

        /// <summary>
        /// The get keys.
        /// </summary>
        /// <returns>
        /// The <see cref="IEnumerable{T}"/>.
        /// </returns>
        private IEnumerable<string> GetKeys()
        {
            // SelectMany is deferred, so the stores are opened each time the key sequence is
            // enumerated, not here. A certificate held in two stores yields its thumbprint twice;
            // the base Keys property removes such repeats with Distinct.
            return _stores.SelectMany(
                x =>
                    {
                        using var store = new X509Store(x.Item1, x.Item2);
                        store.Open(OpenFlags.ReadOnly);
                        // ToList copies the thumbprints before the using declaration disposes the
                        // store at the end of the lambda.
                        return store.Certificates.OfType<X509Certificate2>().Select(z => z.Thumbprint).ToList();
                    });
        }

        /// <summary>
        /// The get.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <param name="inOptions">
        /// The in options.
        /// </param>
        /// <returns>
        /// The <see cref="X509Certificate2"/>.
        /// </returns>
        protected override ConfigResult<X509Certificate2> ProviderGet(string key, InputProviderOptions inOptions = null)
        {
            try
            {
                // Select is lazy and FirstOrDefault stops at the first non-null certificate, so
                // once a match is found the later stores are not opened. A store without a match
                // still logs a line, with empty certificate fields.
                return _stores.Select(
                                                       x =>
                                                           {
                                                               using var store = new X509Store(x.Item1, x.Item2);
                                                               store.Open(OpenFlags.ReadOnly);
                                                               // Passing false to Find returns matching
                                                               // certificates even if they are expired or fail
                                                               // validation.
                                                               var cert = store.Certificates
                                                                   .Find(X509FindType.FindByThumbprint, key, false)
                                                                   .OfType<X509Certificate2>().FirstOrDefault();
                                                               ConfigurationMappers.Current.Logger.Information(
                                                                   $"EnvironmentCertificateProvider/ProviderGet - ByThumbprint - Returning Certificate from {x.Item1}/{x.Item2} with Thumbprint - {cert?.Thumbprint} and SubjectName - {cert?.SubjectName?.Name} and IssuerName - {cert?.IssuerName?.Name} and ExpiresOn - {cert?.GetExpirationDateString()}");
                                                               return cert;
                                                           }).FirstOrDefault(x => x != null);
            }
            catch (Exception exception)
            {
                // Any failure while opening or searching a store is returned as the result through
                // ConfigResult's conversion from an exception, rather than being thrown to the
                // caller.
                return exception;
            }
        }

        /// <summary>
        /// The refresh stores.
        /// </summary>
        /// <param name="stores">
        /// The stores.
        /// </param>
        protected internal virtual void RefreshSotres(Tuple<StoreName, StoreLocation>[] stores)
        {
            // Only later ProviderGet calls see the new array; a key sequence already stored in
            // `_selfKeys` is not rebuilt.
            _stores = stores;
        }
    }
}
