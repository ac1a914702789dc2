using System;
using System.Collections.Generic;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Abstractions
{
    /// <summary>
    /// Specifies the common base abstraction for option parameters uses by the
    /// various providers implementations.
    /// </summary>
    public interface IProviderOptions
    {
        /// <summary>
        /// Prefix rules applied to keys before this provider looks them up.
        /// </summary>
        IPrefixOptions PrefixOptions { get; set; }
        /// <summary>
        /// Functions that rewrite a key before lookup, presumably run in list order.
        /// </summary>
        List<Func<string, string>> ProviderKeyTransforms { get; set; }


    }
}
