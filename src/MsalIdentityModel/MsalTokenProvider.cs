using System;
using Microsoft.Identity.Client;

namespace Microsoft.AzureEnterpriseBilling.Configuration.MsalIdentityModel
{
    /// <summary>
    /// Gets a client-credentials token from Microsoft Entra ID through MSAL, signed in with a client
    /// secret or a certificate.
    /// </summary>
    public static class MsalTokenProvider
    {
        private const string CertificateAccessType = "Certificate";

        public static string GetAccessToken(Utility.AccessTokenParameters parameters)
        {
            var builder = ConfidentialClientApplicationBuilder.Create(parameters.ClientId)
                .WithAuthority(parameters.Authority);
            builder = string.Equals(parameters.ClientAccessType, CertificateAccessType, StringComparison.OrdinalIgnoreCase)
                ? builder.WithCertificate(parameters.Certificate(parameters.ClientAccess))
                : builder.WithClientSecret(parameters.ClientAccess);
            var result = builder.Build()
                .AcquireTokenForClient(new[] { parameters.Resource + "/.default" })
                .ExecuteAsync().GetAwaiter().GetResult();
            parameters.Logger?.Information("MsalTokenProvider: token acquired for " + parameters.Resource);
            return result.AccessToken;
        }
    }
}
