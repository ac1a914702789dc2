using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AzureEnterpriseBilling.Configuration.Cache;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    /// <summary>
    /// Helpers shared by the providers, the caches and the Key Vault options.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Gives null when the type or its assembly is absent, so optional assemblies can be probed.
        /// </summary>
        public static Type GetType(string typeName)
        {
            try
            {
                return Type.GetType(typeName, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Adds the items, if any, to the list and returns the list.
        /// </summary>
        public static List<T> AddRange<T>(List<T> list, IEnumerable<T> items)
        {
            if (items != null) list.AddRange(items);
            return list;
        }

        /// <summary>
        /// A fresh container for the key that loads from valuesFunc with the replaced entry's expiry;
        /// its refresh action swaps in a fresh one the same way.
        /// </summary>
        internal static Lazy<ICacheContainer<T>> GetCacheContainer<T>(ConcurrentDictionary<string, Lazy<ICacheContainer<T>>> cacheDictionary,
            Func<Task<T>> valuesFunc, string key, ILogger logger)
        {
            var expireDuration = cacheDictionary.TryGetValue(key, out var current) ? current.Value?.ExpireDuration : null;
            logger?.Verbose("Reloading cache entry " + key);
            return new Lazy<ICacheContainer<T>>(() => new CacheContainer<T>(valuesFunc,
                () => cacheDictionary.TryUpdate(key, GetCacheContainer(cacheDictionary, valuesFunc, key, logger), cacheDictionary[key]),
                expireDuration), LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// What the MSAL token callback needs to sign in to Key Vault.
        /// </summary>
        public class AccessTokenParameters
        {
            public string Authority { get; set; }
            public string ClientId { get; set; }
            /// <summary>The client secret, or the certificate's thumbprint.</summary>
            public string ClientAccess { get; set; }
            /// <summary>"Secret" or "Certificate".</summary>
            public string ClientAccessType { get; set; }
            public string Resource { get; set; }
            public Func<string, X509Certificate2> Certificate { get; set; }
            public ILogger Logger { get; set; }
        }
    }
}
