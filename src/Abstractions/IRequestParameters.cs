using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Abstractions
{
    /// <summary>Generic Key Vault Reader parameters object</summary>
    public interface IRequestParameters
    {
        /// <summary>String containing correlation id</summary>
        string CorrelationId { get; }
        /// <summary>
        /// Each header list holds every value received for that header, since one header can
        /// repeat.
        /// </summary>
        List<string> TestHeaderList { get; }
        List<string> ContextTypeHeader { get; }
        List<string> AuthorizationHeader { get; }
        List<string> ActorEmailHeader { get; }
        List<string> PolicyGroupHeader { get; }
        List<string> WebHookHeader { get; }


        /// <summary>
        /// Concurrent so attributes can be added from several threads for the same request.
        /// </summary>
        ConcurrentDictionary<string, object> CustomAttributes { get; }

        /// <summary>
        ///     Iterates the headers to populate them in this class
        /// </summary>
        /// <param name="requestHeaders">requestHeader is collection of HttpHeaders</param>
        void SetHeaders(IEnumerable<KeyValuePair<string, IEnumerable<string>>> requestHeaders);

        /// <summary>
        /// Generic form accepting any header collection whose values are string sequences.
        /// </summary>
        void SetHeaders<T>(IEnumerable<KeyValuePair<string, T>> headersInput) where T : IEnumerable<string>;

        /// <summary>
        /// Hook for filling extra, caller-defined headers from an arbitrary source object.
        /// </summary>
        Action<object> SetAdditionalHeaders { get; set; }
    }
}
