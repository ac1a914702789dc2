/*
 * Per-provider options whose prefix settings chain to the global prefix options and are named
 * after the runtime type of the options object. It also holds a lazily created list of key
 * transform functions.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Abstractions
{
    public class ProviderOptions:IProviderOptions
    {
        private readonly PrefixOptions _globalPrefixOptions;
        private IPrefixOptions _prefixOptions;
        private List<Func<string, string>> _providerKeyTransforms;

        /// <summary>
        /// The global prefix options are fetched once here and kept as the parent for any prefix
        /// options built or assigned later.
        /// </summary>
        public ProviderOptions()
        {
            _globalPrefixOptions = ConfigurationOptionsManager.GetOptions(ConfigurationMappers.Current.Logger).GlobalPrefixOptions;
        }
        public IPrefixOptions PrefixOptions
        {
            get => _prefixOptions ?? (_prefixOptions = new PrefixOptions()
            {
                Parent = _globalPrefixOptions,
                Name=GetType().Name
            });
            // Only a concrete PrefixOptions gets the global parent. Any non-null value is renamed
            // to GetType().Name, which for a subclass is the subclass name. A null value is
            // stored, so the next get builds a fresh default.
            set
            {
                _prefixOptions = value;
                switch (_prefixOptions)
                {
                    case null:
                        return;
                    case PrefixOptions options:
                        options.Parent = _globalPrefixOptions;
                        break;
                }

                _prefixOptions.Name = GetType().Name;
            }
        }
        /// <summary>
        /// Assigning null is allowed, because the next read replaces it with a new empty list.
        /// </summary>
        public List<Func<string, string>> ProviderKeyTransforms { get => _providerKeyTransforms??(_providerKeyTransforms=new List<Func<string, string>>());
            set => _providerKeyTransforms = value;
        }
    }
}
