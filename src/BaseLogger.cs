/*
 * Provides a shared base for loggers that enrich each call's property dictionary with values of
 * the current request. The request parameters come from a settable delegate, and any failure in
 * that delegate is absorbed. MergeRequestParameters runs an optional pre-hook, overlays the
 * correlation id, the joined test headers and the custom attributes, then runs an optional
 * post-hook. Subclasses implement the abstract log methods and can call the merge to build their
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    public abstract class BaseLogger : ILogger
    {
        /// <summary>
        /// Invokes RequestParametersFunc on every read. Any exception thrown by the delegate is
        /// caught and null is returned, so merging simply skips request values.
        /// </summary>
        protected Abstractions.IRequestParameters RequestParametersInstance
        {
            get
            {
                try
                {
                    return RequestParametersFunc.Invoke();
                }
                catch (Exception)
                {
                    return default;
                }
            }
        }

        /// <summary>
        /// The pre-hook sees the caller's dictionary and the post-hook sees the merged one. When no
        /// request parameters exist, only the hooks touch the dictionary, which may stay null. A
        /// non-null dictionary is written to in place, so the caller's own instance is changed.
        /// </summary>
        protected IDictionary<string, string> MergeRequestParameters(IDictionary<string, string> properties)
        {
            properties = PreMergeRequestParameters != null ? PreMergeRequestParameters(properties) : properties;
            var requestParam = RequestParametersInstance;
            if (requestParam != null)
            {
                // A null dictionary is replaced by one sized for the custom attributes plus the
                // two fixed keys.
                if (properties == null)
                    properties = new Dictionary<string, string>(requestParam.CustomAttributes.Count + 2);

                // The request values overwrite properties that already hold any of these keys.
                if (!string.IsNullOrWhiteSpace(requestParam.CorrelationId))
                    properties[RequestParameters.CorrelationIdKey] = requestParam.CorrelationId;

                // Example: headers "a" and "b" aggregate from an empty seed to ", a, b", and
                // trimming commas and spaces from both ends leaves "a, b".
                if (requestParam.TestHeaderList?.Any() is true)
                    properties[RequestParameters.TestHeaderName] =
                        requestParam.TestHeaderList
                            .Aggregate(string.Empty, (current, next) => $"{current}, {next}").Trim(',', ' ');

                // Custom attributes are written last, so one with the correlation id or test
                // header key overrides those values. A null value is stored as null.
                foreach (var property in requestParam.CustomAttributes)
                    properties[property.Key] = property.Value?.ToString();
            }

            properties = PostMergeRequestParameters != null ? PostMergeRequestParameters(properties) : properties;
            return properties;
        }

        /// <summary>
        /// The default delegate returns null, so no request values are merged until a real delegate
        /// is assigned.
        /// </summary>
        public Func<Abstractions.IRequestParameters> RequestParametersFunc { get; set; } = () => default;

        public virtual Func<IDictionary<string, string>, IDictionary<string, string>> PreMergeRequestParameters { get; set; }

        public virtual Func<IDictionary<string, string>, IDictionary<string, string>> PostMergeRequestParameters { get; set; }

        public abstract void Verbose(string message, IDictionary<string, string> properties = null);

        public abstract void Information(string message, IDictionary<string, string> properties = null);

        public abstract void Warning(string message, IDictionary<string, string> properties = null);

        public abstract void Error(string message, IDictionary<string, string> properties = null);

        public abstract void Exception(Exception exception, IDictionary<string, string> properties = null);

        public abstract void Event(string eventName, IDictionary<string, string> properties,
            IDictionary<string, double> metrics = null);

        public abstract void Dependency(string dependecyName, string commandName, DateTimeOffset startTime,
            TimeSpan duration, bool success);

        public abstract void Request(string name, DateTimeOffset startTime, TimeSpan duration, string responseCode,
            bool success);
    }
}
