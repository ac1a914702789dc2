using Microsoft.Azure.KeyVault;
using Microsoft.Azure.Services.AppAuthentication;
using Microsoft.AzureEnterpriseBilling.Configuration;


namespace EC.VL.Shared.Configuration.ManagedServiceIdentity
{
    public static class MSIOperation
    {
        /// <summary>
        /// Creates a Authentication callback with token provider based on ManagedIdentityClientID, which will be used to access the KeyVaults
        /// </summary>
        /// <param name="Logger"></param>
        /// <param name="ManagedIdentityClientID"></param>
        /// <returns></returns>
        public static KeyVaultClient.AuthenticationCallback GetAuthenticationCallback(ILogger Logger, string ManagedIdentityClientID)
        {
            // The connection string tells the token provider to sign in as the managed identity
            // whose client ID is given here, instead of picking one automatically.
            string connectionString = $"RunAs=App;AppId={ManagedIdentityClientID}";
            Logger.Information($"MSIOperation GetAuthenticationCallback connectionString : {connectionString}");

            // The callback is bound to this provider instance, so token caching and renewal belong
            // to the provider that the returned delegate captures.
            AzureServiceTokenProvider azureServiceTokenProvider = new AzureServiceTokenProvider(connectionString);
            return new KeyVaultClient.AuthenticationCallback(azureServiceTokenProvider.KeyVaultTokenCallback);
        }

    }
}
