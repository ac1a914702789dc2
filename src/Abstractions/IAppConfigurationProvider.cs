using System.Collections.Generic;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Abstractions
{


    /// <summary>Abstraction that is used to set and remove multiple provider</summary>
    public interface IAppConfigurationProvider<TConfigType> : IAppConfigurationCommon
    {
        /// <summary>
        /// Keys held by this provider alone, as opposed to Keys, which can span the chain.
        /// </summary>
        IEnumerable<string> SelfKeys { get; }

        ConfigResult<TConfigType> Get(string key, InputProviderOptions inOptions = null);
        /// <summary>
        /// Links the next provider in the lookup chain and returns a provider so registrations can
        /// be chained.
        /// </summary>
        IAppConfigurationProvider<TConfigType> SetSuccessor(IAppConfigurationProvider<TConfigType> successor);

        IProviderOptions ProviderOptions { get; set; }

        /// <summary>
        /// Provider consulted when this one has no value for a key; null ends the chain.
        /// </summary>
        IAppConfigurationProvider<TConfigType> Next { get; }

        /// <summary>
        ///     Removes key value pair from Dictionary
        /// </summary>
        /// <param name="key"></param>
        void Refresh(string key);
    }

    /// <summary>Abstraction of a provider of string settings</summary>
    public interface IAppSettingsProvider : IAppConfigurationProvider<string>
    {
    }
}
