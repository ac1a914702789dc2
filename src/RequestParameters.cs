using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    /// <summary>
    /// Values of one request that the logger merges into the properties it writes.
    /// </summary>
    public class RequestParameters : IRequestParameters
    {
        public const string CorrelationIdKey = "x-ms-correlation-id";
        public const string TestHeaderName = "x-ms-test-header";
        public const string ContextTypeHeaderName = "x-ms-context-type";
        public const string ActorEmailHeaderName = "x-ms-actor-email";
        public const string PolicyGroupHeaderName = "x-ms-policy-group";
        public const string WebHookHeaderName = "x-ms-webhook";

        private readonly List<string> _correlationIdHeader = new List<string>();

        public string CorrelationId => _correlationIdHeader.FirstOrDefault();
        public List<string> TestHeaderList { get; } = new List<string>();
        public List<string> ContextTypeHeader { get; } = new List<string>();
        public List<string> AuthorizationHeader { get; } = new List<string>();
        public List<string> ActorEmailHeader { get; } = new List<string>();
        public List<string> PolicyGroupHeader { get; } = new List<string>();
        public List<string> WebHookHeader { get; } = new List<string>();
        public ConcurrentDictionary<string, object> CustomAttributes { get; } = new ConcurrentDictionary<string, object>();
        public Action<object> SetAdditionalHeaders { get; set; }

        public void SetHeaders(IEnumerable<KeyValuePair<string, IEnumerable<string>>> requestHeaders)
        {
            SetHeaders<IEnumerable<string>>(requestHeaders);
        }

        public void SetHeaders<T>(IEnumerable<KeyValuePair<string, T>> headersInput) where T : IEnumerable<string>
        {
            var headerLists = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase)
            {
                { CorrelationIdKey, _correlationIdHeader },
                { TestHeaderName, TestHeaderList },
                { ContextTypeHeaderName, ContextTypeHeader },
                { SharedConstants.Authorization, AuthorizationHeader },
                { ActorEmailHeaderName, ActorEmailHeader },
                { PolicyGroupHeaderName, PolicyGroupHeader },
                { WebHookHeaderName, WebHookHeader }
            };
            foreach (var header in headersInput ?? Enumerable.Empty<KeyValuePair<string, T>>())
            {
                if (header.Key != null && header.Value != null && headerLists.TryGetValue(header.Key, out var list))
                {
                    list.AddRange(header.Value);
                }
            }

            SetAdditionalHeaders?.Invoke(headersInput);
        }
    }
}
