/*
 * Checks logging in two parts. TraceLogger merges the caller's properties with values taken from
 * the current RequestParameters and writes them with the message to System.Diagnostics trace
 * listeners. LogEventSource raises one event per level. The first test captures the trace output
 * in a StringWriter and inspects the whole text once the listener has been flushed and removed.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using Microsoft.AzureEnterpriseBilling.Configuration.Logging;
using Xunit;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void TraceLogger_writes_the_request_values_with_the_message()
        {
            object additional = null;
            // SetAdditionalHeaders receives the dictionary given to SetHeaders, so additional ends
            // up as that same instance.
            var request = new RequestParameters { SetAdditionalHeaders = headers => additional = headers };
            var headers = new Dictionary<string, IEnumerable<string>>
            {
                { "X-MS-Correlation-Id", new[] { "corr-1", "corr-2" } },
                { "x-ms-test-header", new[] { "a", "b" } },
                { "authorization", new[] { "Bearer token" } }
            };
            // Of the correlation id values only the first is written, and the test header's values
            // are joined with a comma. The authorization header is kept on AuthorizationHeader
            // instead of being logged.
            request.SetHeaders(headers);
            request.CustomAttributes["tenant"] = "contoso";
            // PreMergeRequestParameters runs on the caller's properties before the request values
            // are merged in; PostMergeRequestParameters runs on the merged set. Here merged=5
            // counts own, pre, the correlation id, the test header and tenant.
            var logger = new TraceLogger(() => request)
            {
                PreMergeRequestParameters = properties => new Dictionary<string, string>(properties) { ["pre"] = "1" },
                PostMergeRequestParameters = properties => { properties["merged"] = properties.Count.ToString(); return properties; }
            };
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            try
            {
                logger.Information("hello", new Dictionary<string, string> { ["own"] = "x" });
                // The same dictionary, already holding a correlation id, is logged by two new
                // loggers in turn. The second message must still be written when the dictionary
                // may already hold the request keys.
                var reused = new Dictionary<string, string> { [RequestParameters.CorrelationIdKey] = "own" };
                new TraceLogger(() => request).Information("first", reused);
                new TraceLogger(() => request).Information("second", reused);
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            var line = output.ToString();
            Assert.Contains("hello", line);
            Assert.Contains("own=x", line);
            Assert.Contains("pre=1", line);
            Assert.Contains(RequestParameters.CorrelationIdKey + "=corr-1", line);
            Assert.Contains(RequestParameters.TestHeaderName + "=a, b", line);
            Assert.Contains("tenant=contoso", line);
            Assert.Contains("merged=5", line);
            Assert.Contains("second", line);
            Assert.Equal("Bearer token", request.AuthorizationHeader.Single());
            Assert.Same(headers, additional);
        }

        /// <summary>
        /// Collects the events written by any source it has been enabled for, in order, so ids,
        /// levels and payloads can be checked.
        /// </summary>
        private sealed class Listener : EventListener
        {
            public readonly List<EventWrittenEventArgs> Events = new List<EventWrittenEventArgs>();
            protected override void OnEventWritten(EventWrittenEventArgs eventData) => Events.Add(eventData);
        }

        [Fact]
        public void LogEventSource_raises_its_four_events()
        {
            using var listener = new Listener();
            listener.EnableEvents(LogEventSource.Log, EventLevel.Verbose);

            // All four calls take the same argument shape; the third argument, the message, is the
            // payload item checked at index 2.
            LogEventSource.Log.Debug("c", 1, "debug", null, "f", "m", 1);
            LogEventSource.Log.Info("c", 2, "info", null, "f", "m", 2);
            LogEventSource.Log.Warning("c", 3, "warning", null, "f", "m", 3);
            LogEventSource.Log.CriticalError("c", 4, "critical", null, "f", "m", 4);

            // Debug, Info, Warning and CriticalError map to event ids 1 to 4 at the Verbose,
            // Informational, Warning and Critical levels.
            Assert.Equal(new[] { 1, 2, 3, 4 }, listener.Events.Select(x => x.EventId));
            Assert.Equal(new[] { EventLevel.Verbose, EventLevel.Informational, EventLevel.Warning, EventLevel.Critical }, listener.Events.Select(x => x.Level));
            Assert.Equal("critical", listener.Events[3].Payload[2]);
        }
    }
}
