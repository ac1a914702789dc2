using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    /// <summary>
    /// The default logger: writes through System.Diagnostics.Trace, with the request values merged
    /// into the properties.
    /// </summary>
    public class TraceLogger : BaseLogger
    {
        /// <param name="requestParametersFunc">Gives the current request's values; null keeps the default.</param>
        public TraceLogger(Func<IRequestParameters> requestParametersFunc)
        {
            if (requestParametersFunc != null) RequestParametersFunc = requestParametersFunc;
        }

        public override void Verbose(string message, IDictionary<string, string> properties = null) =>
            Trace.WriteLine(Format(message, properties), "Verbose");

        public override void Information(string message, IDictionary<string, string> properties = null) =>
            Trace.TraceInformation(Format(message, properties));

        public override void Warning(string message, IDictionary<string, string> properties = null) =>
            Trace.TraceWarning(Format(message, properties));

        public override void Error(string message, IDictionary<string, string> properties = null) =>
            Trace.TraceError(Format(message, properties));

        public override void Exception(Exception exception, IDictionary<string, string> properties = null) =>
            Trace.TraceError(Format(exception?.ToString(), properties));

        public override void Event(string eventName, IDictionary<string, string> properties, IDictionary<string, double> metrics = null) =>
            Trace.WriteLine(Format(eventName + Join(metrics), properties), "Event");

        public override void Dependency(string dependecyName, string commandName, DateTimeOffset startTime, TimeSpan duration, bool success) =>
            Trace.WriteLine(Format($"{dependecyName} {commandName} started {startTime:o} took {duration} success {success}", null), "Dependency");

        public override void Request(string name, DateTimeOffset startTime, TimeSpan duration, string responseCode, bool success) =>
            Trace.WriteLine(Format($"{name} started {startTime:o} took {duration} response {responseCode} success {success}", null), "Request");

        private string Format(string message, IDictionary<string, string> properties) =>
            message + Join(MergeRequestParameters(properties));

        private static string Join<T>(IDictionary<string, T> values) =>
            values == null || values.Count == 0 ? string.Empty : " | " + string.Join(", ", values.Select(x => x.Key + "=" + x.Value));
    }
}
