using System.Diagnostics.Tracing;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Logging
{
    /// <summary>
    /// The log event source.
    /// </summary>
    public class LogEventSource : EventSource
    {
        /// <summary>
        /// The log.
        /// </summary>
        public static LogEventSource Log = new LogEventSource();

        /// <summary>
        /// The debug.
        /// </summary>
        /// <param name="correlationId">
        /// The correlation id.
        /// </param>
        /// <param name="errorCode">
        /// The error code.
        /// </param>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="stacktrace">
        /// The stacktrace.
        /// </param>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <param name="memberName">
        /// The member name.
        /// </param>
        /// <param name="lineNumber">
        /// The line number.
        /// </param>
        [Event(1, Level = EventLevel.Verbose)]
        public void Debug(string correlationId, int errorCode, string message, string stacktrace, string filePath, string memberName, int lineNumber)
        {
            // The event id passed here must match the Event attribute id; if they differ,
            // EventSource reports an error for the event.
            WriteEvent(1, correlationId, errorCode, message, stacktrace, filePath, memberName, lineNumber);
        }

        /// <summary>
        /// The info.
        /// </summary>
        /// <param name="correlationId">
        /// The correlation id.
        /// </param>
        /// <param name="errorCode">
        /// The error code.
        /// </param>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="stacktrace">
        /// The stacktrace.
        /// </param>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <param name="memberName">
        /// The member name.
        /// </param>
        /// <param name="lineNumber">
        /// The line number.
        /// </param>
        [Event(2, Level = EventLevel.Informational)]
        public void Info(string correlationId, int errorCode, string message, string stacktrace, string filePath, string memberName, int lineNumber)
        {
            // Informational events use id 2, and the parameters are passed in their declared
            // order.
            WriteEvent(2, correlationId, errorCode, message, stacktrace, filePath, memberName, lineNumber);
        }

        /// <summary>
        /// The warning.
        /// </summary>
        /// <param name="correlationId">
        /// The correlation id.
        /// </param>
        /// <param name="errorCode">
        /// The error code.
        /// </param>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="stacktrace">
        /// The stacktrace.
        /// </param>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <param name="memberName">
        /// The member name.
        /// </param>
        /// <param name="lineNumber">
        /// The line number.
        /// </param>
        [Event(3, Level = EventLevel.Warning)]
        public void Warning(string correlationId, int errorCode, string message, string stacktrace, string filePath, string memberName, int lineNumber)
        {
            // Warning events use id 3 and carry the same fields as the others.
            WriteEvent(3, correlationId, errorCode, message, stacktrace, filePath, memberName, lineNumber);
        }

        /// <summary>
        /// The critical error.
        /// </summary>
        /// <param name="correlationId">
        /// The correlation id.
        /// </param>
        /// <param name="errorCode">
        /// The error code.
        /// </param>
        /// <param name="message">
        /// The message.
        /// </param>
        /// <param name="stacktrace">
        /// The stacktrace.
        /// </param>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <param name="memberName">
        /// The member name.
        /// </param>
        /// <param name="lineNumber">
        /// The line number.
        /// </param>
        [Event(4, Level = EventLevel.Critical)]
        public void CriticalError(string correlationId, int errorCode, string message, string stacktrace, string filePath, string memberName, int lineNumber)
        {
            // Critical events use id 4, the highest severity among these methods.
            WriteEvent(4, correlationId, errorCode, message, stacktrace, filePath, memberName, lineNumber);
        }
    }
}
