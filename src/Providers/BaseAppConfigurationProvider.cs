using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Providers
{
    /// <summary>
    /// The base App Config provider that supports a chain of responsibility.
    /// </summary>
    /// <typeparam name="TConfigType">
    /// The configuration value type.
    /// </typeparam>
    public abstract class BaseAppConfigurationProvider<TConfigType> : IAppConfigurationProvider<TConfigType>
    {
        private IProviderOptions _providerOptions;

        /// <summary>
        /// Gets SelfKeys.
        /// </summary>
        public abstract IEnumerable<string> SelfKeys { get; }

        /// <summary>
        /// The get.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <param name="inOptions">
        /// Input Provider Options
        /// </param>
        /// <returns>
        /// The <see cref="T:ConfigResult{T}"/>.
        /// </returns>
        public abstract ConfigResult<TConfigType> Get(string key, InputProviderOptions inOptions = null);

        /// <summary>
        /// The get.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <param name="inOptions">
        /// Input Provider Options
        /// </param>
        /// <returns>
        /// The <see cref="T:ConfigResult{T}"/>.
        /// </returns>
        protected abstract ConfigResult<TConfigType> ProviderGet(string key, InputProviderOptions inOptions = null);

        /// <summary>
        /// The get prefix options.
        /// </summary>
        /// <param name="inOptions">
        /// The in options.
        /// </param>
        /// <returns>
        /// The <see cref="IPrefixOptions"/>.
        /// </returns>
        protected IPrefixOptions GetPrefixOptions(InputProviderOptions inOptions)
        {
            // A null options argument is treated as empty options, so callers may omit it.
            inOptions = inOptions ?? new InputProviderOptions();

            var prefixOptions = inOptions.ConfigurationPrefixOptions;
            // Without caller prefix options, the provider's own resolved prefixes are used
            // unchanged.
            if (prefixOptions == null)
            {
                return PrefixOptionsResult;
            }

            // Caller prefix options are chained to the provider's prefixes as their parent before
            // being resolved, so the result combines both.
            prefixOptions.Parent = PrefixOptionsResult;
            return prefixOptions.Result;
        }

        /// <summary>
        /// Gives every key this provider can answer: each self key under each prefix, the self keys
        /// as they are, and self keys that already carry a prefix with that prefix stripped.
        /// Duplicates may occur; Keys removes them.
        /// </summary>
        private List<string> InternalSelfKeys
        {
            get
            {
                var prefixOptionsResult = PrefixOptionsResult;
                return Utility.AddRange(new List<string>(prefixOptionsResult.ConfigurationPrefixes.SelectMany(x => SelfKeys.Select(z => SetPrefix(x, prefixOptionsResult.PrefixSplitter) + z))),
                                        Utility.AddRange(SelfKeys as List<string> ?? SelfKeys.ToList(),
                                                       prefixOptionsResult.ConfigurationPrefixes.SelectMany(x => SelfKeys.Where(z => !string.IsNullOrWhiteSpace(z) && z.StartsWith(SetPrefix(x, prefixOptionsResult.PrefixSplitter), StringComparison.OrdinalIgnoreCase)).Select(z => z.Substring(SetPrefix(x, prefixOptionsResult.PrefixSplitter).Length)))));
            }
        }

        /// <summary>
        /// Gets all keys of this provider and its successors.
        /// </summary>
        /// <value>
        /// The keys.
        /// </value>
        public IEnumerable<string> Keys => Utility.AddRange(InternalSelfKeys.Distinct().ToList(), Next?.Keys);

        /// <summary>
        /// Returns if a Key is present in the Provider.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <returns>
        /// The value.
        /// </returns>
        public bool ContainsKey(string key)
        {
            // Matching ignores case, and the search falls through to the successors when this
            // provider lacks the key.
            return InternalSelfKeys.Contains(key, StringComparer.OrdinalIgnoreCase) || (Next?.ContainsKey(key) ?? false);
        }

        /// <summary>
        /// The get.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        /// <param name="inOptions">
        /// The in option.
        /// </param>
        /// <returns>
        /// The <see cref="T:ConfigResult{T}"/>.
        /// </returns>
        protected ConfigResult<TConfigType> InternalGet(string key, InputProviderOptions inOptions = null)
        {
            inOptions = inOptions ?? new InputProviderOptions();
            // Caller transforms are tried first, in order; the first valid result wins.
            foreach (var transform in inOptions.ProviderKeyTransforms)
            {
                var transformKey = transform(key);
                var value = ProviderGet(transformKey, inOptions);
                if (IsConfigResultValid(value))
                {
                    return value;
                }
            }

            // Provider transforms run only when the caller gave none, or when the caller asks to
            // include them as well.
            if (inOptions.ProviderKeyTransforms.Count == 0 || inOptions.IncludeProviderTransforms)
            {
                foreach (var transform in ProviderOptions.ProviderKeyTransforms)
                {
                    var transformKey = transform(key);
                    var value = ProviderGet(transformKey, inOptions);
                    if (IsConfigResultValid(value))
                    {
                        return value;
                    }
                }
            }

            // The untransformed key is the last attempt, and its result is returned even when it
            // is not valid.
            return ProviderGet(key, inOptions);
        }

        /// <summary>
        /// The is config result valid.
        /// </summary>
        /// <param name="result">
        /// The config result.
        /// </param>
        /// <returns>
        /// The is valid.
        /// </returns>
        protected virtual bool IsConfigResultValid(ConfigResult<TConfigType> result)
        {
            // A result counts as valid only when both the wrapper and its value are non-null.
            return result != null && result.Result != null;
        }

        /// <summary>
        /// Gets Next.
        /// </summary>
        public IAppConfigurationProvider<TConfigType> Next
        {
            get;
            private set;
        }

        /// <summary>
        /// The refresh.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        public virtual void Refresh(string key)
        {
            Next?.Refresh(key);
        }

        /// <summary>
        /// The set successor.
        /// </summary>
        /// <param name="successor">
        /// The successor.
        /// </param>
        /// <returns>
        /// The <see cref="IAppConfigurationProvider{TConfigType}"/>.
        /// </returns>
        public IAppConfigurationProvider<TConfigType> SetSuccessor(IAppConfigurationProvider<TConfigType> successor)
        {
            // The new successor is appended to the end of the chain, not inserted right after this
            // provider, and this provider is returned so calls can be chained.
            if (Next == null)
            {
                Next = successor;
            }
            else
            {
                Next.SetSuccessor(successor);
            }

            return this;
        }

        /// <summary>
        /// Gets PrefixOptions.
        /// </summary>
        protected IPrefixOptions ProviderPrefixOptions => ProviderOptions.PrefixOptions;

        /// <summary>
        /// Gets or sets ProviderOptions.
        /// </summary>
        public IProviderOptions ProviderOptions
        {
            // Options are created lazily on first access, so this getter never returns null.
            get => _providerOptions ?? (_providerOptions = new ProviderOptions());
            set => _providerOptions = value;
        }

        /// <summary>
        /// Assumes the configured prefix options are the concrete PrefixOptions type; any other
        /// implementation makes this cast throw.
        /// </summary>
        private PrefixOptions PrefixOptionsResult => ((PrefixOptions)ProviderOptions.PrefixOptions).Result;

        /// <summary>
        /// The set prefix.
        /// </summary>
        /// <param name="input">
        /// The input.
        /// </param>
        /// <param name="splitter">
        /// The splitter.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        protected string SetPrefix(string input, string splitter)
        {
            return PrefixOptions.SetPrefix(input, splitter);
        }
    }
}
