/*
 * Reads certificates and secrets through the options it holds, returns each as a ConfigResult and
 * lists the names it knows.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Abstractions
{
    public interface IAkvReader
    {
        IAkvOptions Options { get; set; }


        void Refresh();

        ConfigResult<X509Certificate2> GetCertificate(string certificateName, InputProviderOptions inOptions = null);
        /// <summary>
        /// Try-pattern form of GetCertificate: the bool tells whether a certificate came back in
        /// the out parameter.
        /// </summary>
        bool TryGetCertificate(string certificateName, out ConfigResult<X509Certificate2> certificate, InputProviderOptions inOptions = null);

        ConfigResult<string> GetSecret(string key, InputProviderOptions inOptions = null);

        IEnumerable<string> Secrets { get; }
        IEnumerable<string> Certificates { get; }
    }
}
