using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Providers
{
    /// <summary>
    /// An AppSettings provider that uses a Func to get settings.
    /// </summary>
    public class FuncResolverAppSettingsProvider : BaseAppSettingsProvider
    {
        /// <summary>
        /// Gets or sets GetSettingsFunc.
        /// </summary>
        protected Func<string, InputProviderOptions, ConfigResult<string>> GetSettingsFunc { private get; set; }

        /// <summary>
        /// Gets or sets GetKeysFunc.
        /// </summary>
        protected Func<IEnumerable<string>> GetKeysFunc { private get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FuncResolverAppSettingsProvider"/> class.
        /// </summary>
        public FuncResolverAppSettingsProvider()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FuncResolverAppSettingsProvider"/> class.
        /// </summary>
        /// <param name="getSettingsFunc">
        /// The get settings func.
        /// </param>
        /// <param name="getKeysFunc">
        /// The get keys func.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ..
        /// </exception>
        public FuncResolverAppSettingsProvider(Func<string, InputProviderOptions, ConfigResult<string>> getSettingsFunc, Func<IEnumerable<string>> getKeysFunc)
        {
            // A resolver function is required, but the key list is optional and defaults to empty,
            // which makes ContainsKey false for this provider.
            GetSettingsFunc = getSettingsFunc ?? throw new ArgumentNullException(nameof(getSettingsFunc));
            GetKeysFunc = getKeysFunc ?? (() => new List<string>());
        }

        /// <summary>
        /// Gets SelfKeys.
        /// </summary>
        public override IEnumerable<string> SelfKeys => GetKeysFunc();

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
        /// The <see cref="string"/>.
        /// </returns>
        protected override ConfigResult<string> ProviderGet(string key, InputProviderOptions inOptions = null)
        {
            // Exceptions from the resolver are captured into the result rather than thrown, so the
            // result's value stays null and lookup moves on.
            var result = new ConfigResult<string>();
            try
            {
                result.Result = GetSettingsFunc(key, inOptions);
            }
            catch (Exception e)
            {
                result.ExceptionHolder = ExceptionDispatchInfo.Capture(e);
            }

            return result;
        }
    }
}
