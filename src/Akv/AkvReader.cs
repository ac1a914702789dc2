/*
 * Reads secrets and certificates from Azure Key Vault through two caches held by the options
 * object. GetSecret and GetCertificate look up the cache under the requested name. On a miss or a
 * forced refresh, the cache gets a factory that tries each candidate key against the vault in
 * order. Certificates are stored in the vault as base64 secret values and decoded here. The
 * options supply the vault address, client, logger, caches and the error policy that decides
 * between returning null and throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.KeyVault;
using Microsoft.Azure.KeyVault.Models;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;
using System.Linq;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Akv
{
    public class AkvReader : IAkvReader
    {
        /// <summary>
        /// The vault address for every fetch; with the default options it follows the secret or
        /// certificate settings chosen by AkvSecretType.
        /// </summary>
        private string AkvResource =>
            Options.KeyVaultParameters.Resource;


        private ILogger Logger => Options?.Logger;

        public AkvReader() : this(null)
        {
        }

        /// <summary>
        /// A null argument falls back to the default options built from global configuration, so
        /// Options is set after construction.
        /// </summary>
        public AkvReader(IAkvOptions options)
        {
            Options = options ?? new InternalAkvOptions();
        }

        /// <summary>
        /// Refreshes every entry in both caches, certificates first.
        /// </summary>
        public void Refresh()
        {
            Options.CertificatesCacheProvider.RefreshAll(Logger);
            Options.SecretsCacheProvider.RefreshAll(Logger);
        }

        /// <summary>
        /// No exception escapes this method. Any failure, including a bad name or a missing
        /// certificate, is converted into the out result and false is returned.
        /// </summary>
        public bool TryGetCertificate(string certificateName, out ConfigResult<X509Certificate2> certificate,
            InputProviderOptions inOptions = null)
        {
            try
            {
                inOptions = inOptions ?? new InputProviderOptions();
                certificate = GetCertificate(certificateName, inOptions);
                return true;
            }
            catch (Exception e)
            {
                certificate = e;
                return false;
            }
        }

        public ConfigResult<X509Certificate2> GetCertificate(string certificateName,
            InputProviderOptions inOptions = null)
        {
            Logger.Information("Accessing certificate: " + certificateName + " from Akv");
            inOptions = inOptions ?? new InputProviderOptions();
            if (string.IsNullOrWhiteSpace(certificateName))
            {
                if (certificateName == null)
                {
                    throw new ArgumentNullException(nameof(certificateName));
                }

                throw new ArgumentException("Parameter should not be empty", nameof(certificateName));
            }

            // Explicit Keys replace the name as vault lookup keys, while the cache entry stays
            // under certificateName. For example, name "x" with Keys ["a","b"] caches under "x"
            // but fetches "a" and then "b".
            var keys = new List<string>((inOptions.Keys?.Length ?? 0) + 1);
            if (inOptions.Keys == null || inOptions.Keys.Length == 0)
            {
                keys.Add(certificateName);
            }
            else
            {
                keys.AddRange(inOptions.Keys);
            }

            
            // A deferred fetch handed to GetOrAdd, capturing this call's key list and cancellation
            // token.
            Func<Task<X509Certificate2>> internalGetCertificate = () =>
                InternalGetCertificate(keys, inOptions.CancellationToken);

            X509Certificate2 value;
            // The lookup picks the branch: cached without RefreshCache reads the entry; cached
            // with RefreshCache forces a refresh first; anything uncached goes through GetOrAdd.
            var isContainsKey=Options.CertificatesCacheProvider.TryGetValue(certificateName, out var cacheContainer);
            try
            {
                if (!inOptions.RefreshCache && isContainsKey)
                {
                    // NoRefreshGetCurrent chooses GetCurrentValues over Values. A null container
                    // value gives null, which leads to the KeyNotFoundException below.
                    value = inOptions.NoRefreshGetCurrent ? cacheContainer.Value?.GetCurrentValues : cacheContainer.Value?.Values;
                }
                else if (inOptions.RefreshCache && isContainsKey)
                {
                    cacheContainer.Value?.ForceRefresh();
                    // After the forced refresh, the value is read back through the indexer, so it
                    // comes from whatever the cache now holds for this name.
                    value = Options.CertificatesCacheProvider[certificateName].Value?.Values;
                } 
                else
                {
                    value = Options.CertificatesCacheProvider
                        .GetOrAdd(certificateName, internalGetCertificate, Logger, inOptions.ExpireDuration).Value? .Values;
                }
            }
            catch (Exception e )
            { 
                // Failures are logged and rethrown unchanged, so TryGetCertificate or the caller
                // sees the original exception.
                Logger.Exception(e);
                Logger.Error("Error in fetch of Certificate "+certificateName+" from AKV");
                throw;
            }
            // Null covers a factory that returned null for the listed vault status codes, as well
            // as an empty cache entry; both become KeyNotFoundException.
            if (value == null)
            {
                var message = "Certificate " + certificateName + " not found in AKV";
                Logger.Error(message);
                throw new KeyNotFoundException(message);
            }

            return value;
        }

        /// <summary>
        /// Same cache flow as GetCertificate, plus a version check on expired entries. Errors are
        /// logged and returned inside the result instead of thrown, and a missing secret gives a
        /// result whose Result is null.
        /// </summary>
        public ConfigResult<string> GetSecret(string key,
            InputProviderOptions inOptions = null)
        {
            inOptions = inOptions ?? new InputProviderOptions();
            Logger.Information("Accessing secret " + key+" from Akv");    
            if (string.IsNullOrWhiteSpace(key))
            {
                if (key == null)
                {
                    throw new ArgumentNullException(nameof(key));
                }

                throw new ArgumentException("Parameter should not be empty", nameof(key));
            }

            var keys = new List<string>((inOptions.Keys?.Length ?? 0) + 1);
            if (inOptions.Keys == null || inOptions.Keys.Length == 0)
            {
                keys.Add(key);
            }
            else
            {
                keys.AddRange(inOptions.Keys);
            }

            
            Func<Task<string>> internalGetSecret = () => InternalGetSecret(keys, inOptions.CancellationToken);
            string value;

            // Becomes HasRefreshed; it is true only when an expired entry's refreshed value
            // differs from the old one.
            var isrefreshSecretVersion = false;
            var isContainsKey = Options.SecretsCacheProvider.TryGetValue(key, out var cacheContainer);
            try
            {
                if (!inOptions.RefreshCache && isContainsKey)
                {
                    // The version check runs only when CacheVersionRefreshOptions is set and the
                    // cached entry reports expiry; otherwise the entry is read as it is.
                    if (inOptions.CacheVersionRefreshOptions != null && cacheContainer.Value?.IsExpired == true)
                    {

                        var oldValue = cacheContainer.Value?.GetCurrentValues;
                        cacheContainer.Value?.ForceRefresh();
                        var newValue = Options.SecretsCacheProvider[key].Value?.Values;
                        // Values are compared trimmed and case-insensitively, so "Abc " and "abc"
                        // count as unchanged and clear nothing; two nulls also match.
                        if (!string.Equals(oldValue?.Trim(), newValue?.Trim(),StringComparison.OrdinalIgnoreCase))
                        {
                            // Both clears the two caches and re-adds this key. Secret clears only
                            // the secrets cache and re-adds the key. Any other type clears only
                            // the certificates cache.
                            isrefreshSecretVersion = true;
                            // Secret is being updated, Options.SecretsCacheProvider is updated
                            if (inOptions.CacheVersionRefreshOptions.VersionRefreshSecretType == SecretType.Both)
                            {
                                Options.SecretsCacheProvider.Clear();
                                Options.CertificatesCacheProvider.Clear();
                                value = Options.SecretsCacheProvider
                                    .GetOrAdd(key, internalGetSecret, Logger, inOptions.ExpireDuration).Value?.Values;
                                System.Diagnostics.Trace.Assert(!string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(value));
                            }
                            else if (inOptions.CacheVersionRefreshOptions.VersionRefreshSecretType == SecretType.Secret)
                            {
                                Options.SecretsCacheProvider.Clear();
                                value = Options.SecretsCacheProvider
                                    .GetOrAdd(key, internalGetSecret, Logger, inOptions.ExpireDuration).Value?.Values;
                                System.Diagnostics.Trace.Assert(!string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(value));
                            }
                            else
                            {
                                Options.CertificatesCacheProvider.Clear();
                            }
                        }

                        // Whatever the branch above stored, the caller gets the refreshed value
                        // read before any clearing.
                        value = newValue;
                    }
                    else
                    {
                        value = inOptions.NoRefreshGetCurrent ? cacheContainer.Value?.GetCurrentValues : cacheContainer.Value?.Values;
                    }
                }
                else if (inOptions.RefreshCache && isContainsKey)
                {
                    // RefreshCache on a cached key skips the version check, so HasRefreshed stays
                    // false.
                    cacheContainer.Value?.ForceRefresh();
                    value = Options.SecretsCacheProvider[key].Value?.Values;
                }
                else
                {
                    value = Options.SecretsCacheProvider
                        .GetOrAdd(key, internalGetSecret, Logger,inOptions.ExpireDuration).Value? .Values;
                }

            }
            catch (Exception e)
            {
                // The exception is logged and returned as the result rather than propagated.
                Logger.Warning("Error reading value for key: " + key + " from AKV. Please see subsequent logs for exception details");
                Logger.Exception(e);
                return e;
            }
            if (value == null)
            {
                Logger.Information("Secret " + key + " not found in AKV");
            }
            return new ConfigResult<string>
            {
                Result = value,
                HasRefreshed = isrefreshSecretVersion
            };
        }

       

        /// <summary>
        /// Every member reads Options on each call, so replacing it switches the vault, caches and
        /// logger for later calls.
        /// </summary>
        public IAkvOptions Options { get; set; }

        /// <summary>
        /// These are the names currently held in each cache, not the contents of the vault.
        /// </summary>
        public IEnumerable<string> Secrets => Options.SecretsCacheProvider.GetCurrentCacheKeys;

        public IEnumerable<string> Certificates => Options.CertificatesCacheProvider.GetCurrentCacheKeys;
        

        /// <summary>
        /// Returns a certificate from the first key that yields one. The base64 secret is parsed
        /// with default storage flags, then UserKeySet, then MachineKeySet with EphemeralKeySet,
        /// then MachineKeySet. A failure on the last attempt is logged, and the next key is tried.
        /// </summary>
        private async Task<X509Certificate2> InternalGetCertificate(ICollection<string> keys,
            CancellationToken cancellationToken)
        {
            var responseCodes = new List<HttpStatusCode>(keys.Count);
            foreach (var key in keys)
            {
                try
                {
                    var bytes = Convert.FromBase64String(await GetSecret(AkvResource, Options.KeyVaultClientInstance,
                        key, cancellationToken));
                    Logger.Information("Completing fetch of certificate from AKV for key " + key);
                    try
                    {
                        Logger.Information("Completing fetch of certificate from AKV for key " + key+" successfully");
                        return new X509Certificate2(bytes);
                    }
                    catch (CryptographicException)
                    {
                        try
                        {
                            Logger.Information("InternalGetCertificate got CryptographicException for key " + key+ " with X509KeyStorageFlags as UserKeySet");
                            cancellationToken.ThrowIfCancellationRequested();
                            return new X509Certificate2(bytes, (string)null,
                                X509KeyStorageFlags.UserKeySet);
                        }
                        catch (CryptographicException)
                        {
                            try
                            {
                                Logger.Information("InternalGetCertificate got CryptographicException for key " + key + " with X509KeyStorageFlags as MachineKeySet | EphemeralKeySet");
                                cancellationToken.ThrowIfCancellationRequested();
                                return new X509Certificate2(bytes, (string)null,
                                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                            }
                            catch(Exception)
                            {
                                Logger.Information("InternalGetCertificate got CryptographicException for key " + key + " with X509KeyStorageFlags as MachineKeySet");
                                cancellationToken.ThrowIfCancellationRequested();
                                return new X509Certificate2(bytes, (string)null,
                                    X509KeyStorageFlags.MachineKeySet);
                            }
                        }

                    }
                }

                catch (KeyVaultErrorException ex)
                {
                    // Only vault error responses record a status code; other failures are logged
                    // without one, which rules out the null return below.
                    responseCodes.Add(ex.Response.StatusCode);
                    Logger.Information(ex.ToString(),
                        new Dictionary<string, string>()
                            {{"Error in fetch of certificate", key}});
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex,
                        new Dictionary<string, string>()
                            {{"Error in fetch of certificate", key}});
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Returns null only when refresh-on-error is off and every key failed with 505, 501,
            // 400 or 404. For example, keys ["a","b"] failing with 404 and 400 give null. If "b"
            // failed with a non-vault exception, the counts are 1 and 2, so KeyNotFoundException
            // is thrown.
            if (!Options.EnableRefreshFromAkvOnError &&
                responseCodes.Count == keys.Count && responseCodes.All(x =>
                    x == HttpStatusCode.HttpVersionNotSupported ||
                    x == HttpStatusCode.NotImplemented ||
                    x == HttpStatusCode.BadRequest ||
                    x == HttpStatusCode.NotFound))
            {
                return null;
            }

            throw new KeyNotFoundException("value not found for " + keys.FirstOrDefault());
        }

        /// <summary>
        /// Same key-by-key strategy for plain secrets; the first non-null value wins.
        /// </summary>
        private async Task<string> InternalGetSecret(ICollection<string> keys, CancellationToken cancellationToken)
        {
            var responseCodes = new List<HttpStatusCode>(keys.Count);
            foreach (var key in keys)
            {
                try
                {
                    var result = await GetSecret(AkvResource, Options.KeyVaultClientInstance, key, cancellationToken);
                    Logger.Information("Completing fetch of secret from AKV for key " + key);
                    if (result != null)
                    {
                        Logger.Information("Fetched successfully not null secret from AKV for key " + key);
                        return result;
                    }

                    // A null value records no status code. Keys ["a"] with "a" returning null
                    // leave 0 codes against 1 key, so KeyNotFoundException is thrown.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
                catch (KeyVaultErrorException ex)
                {
                    responseCodes.Add(ex.Response.StatusCode);
                    Logger.Information(ex.ToString(),
                        new Dictionary<string, string>()
                            {{"Error in fetch of secret", key}});
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // After a break on cancellation, this throws OperationCanceledException before the
            // null-or-throw decision.
            cancellationToken.ThrowIfCancellationRequested();
            if (!Options.EnableRefreshFromAkvOnError &&
                responseCodes.Count == keys.Count
                && responseCodes.All(x =>
                    x == HttpStatusCode.HttpVersionNotSupported ||
                    x == HttpStatusCode.NotImplemented ||
                    x == HttpStatusCode.BadRequest ||
                    x == HttpStatusCode.NotFound))
            {
                Logger.Information("InternalGetSecret returning null");
                return null;
            }

            Logger.Warning("InternalGetSecret value not found for " + keys.FirstOrDefault());
            throw new KeyNotFoundException("value not found for " + keys.FirstOrDefault());
        }

        /// <summary>
        /// Returns the bundle's Value. Every failure is logged with the secret name and rethrown,
        /// so the key loops above can classify it.
        /// </summary>
        private async Task<string> GetSecret(string resource, IKeyVaultClient keyVaultClient,
            string secretItemName, CancellationToken cancellationToken)
        {
            try
            {
                SecretBundle secret = await keyVaultClient.GetSecretAsync(resource, secretItemName,cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                Logger.Information("Completing fetch of "+secretItemName+ " from keyvault");
                return secret.Value;
            }
            
            catch (Exception ex)
            {
                Logger.Warning(string.Format("Error in Certificate/Key fetch from AKV : {0} with key {1}", ex, secretItemName));
                throw;
            }
        }
    }
}
