using System.Security.Cryptography.X509Certificates;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;
using Microsoft.AzureEnterpriseBilling.Configuration.Providers;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Configurations
{
    /// <summary>
    /// Certificates kept as Key Vault secrets, else found by thumbprint in the local X509 store.
    /// </summary>
    public class DefaultCertificateConfiguration : BaseAppConfiguration<X509Certificate2>, IAppCertificatesConfiguration
    {
        public DefaultCertificateConfiguration(IAkvReader akvReader)
        {
            RegisterProviders(new AkvCertificateProvider(akvReader), new EnvironmentCertificateProvider());
        }
    }
}
