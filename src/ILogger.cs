using System;
using System.Collections.Generic;
using Microsoft.AzureEnterpriseBilling.Configuration.Abstractions;



namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    /// <summary>
    /// Logging contract used by the configuration readers. AkvReader calls it directly without a
    /// null check.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Supplies request parameters to the logger; the logger decides when this is called.
        /// </summary>
        Func<IRequestParameters> RequestParametersFunc { get; set; }
        /// <summary>
        /// Method to track Tracing information
        /// </summary>
        /// <param name="message">The message Information that needs to be logged</param>
        /// <param name="properties">Any additional properties that may be desired to be logged</param>
        void Verbose(string message, IDictionary<string, string> properties = null);

        /// <summary>
        /// Method to trace Information level logging
        /// </summary>
        /// <param name="message">The message Information that needs to be logged</param>
        /// <param name="properties">Any additional properties that may be desired to be logged</param>
        void Information(string message, IDictionary<string, string> properties = null);
        /// <summary>
        /// Method to track a Warning
        /// </summary>
        /// <param name="message">The message Warning that needs to be logged</param>
        /// <param name="properties">Any additional properties that may be desired to be logged</param>
        void Warning(string message, IDictionary<string, string> properties = null);

        /// <summary>
        /// Method to track an Error
        /// </summary>
        /// <param name="message">The message error that needs to be logged</param>
        /// <param name="properties">Any additional properties that may be desired to be logged</param>
        void Error(string message, IDictionary<string, string> properties = null);
        /// <summary>
        /// Method to track an Exception
        /// </summary>
        /// <param name="exception">The exception error that needs to be logged</param>
        /// <param name="properties">Any additional properties that may be desired to be logged</param>
        void Exception(Exception exception, IDictionary<string, string> properties = null);

        /// <summary>
        /// Method to track an Event
        /// </summary>
        /// <param name="eventName">The eventName that needs to be logged</param>
        /// <param name="properties">Any additional properties that may be desired to be logged</param>
        /// <param name="metrics">Any additional metrics values that may be desired to be logged</param>
        void Event(string eventName, IDictionary<string, string> properties, IDictionary<string, double> metrics = null);

        /// <summary>
        /// Method to track an Dependency
        /// </summary>
        /// <param name="dependecyName">Dependency Name</param>
        /// <param name="commandName">Request Name</param>
        /// <param name="startTime">Start time of the request</param>
        /// <param name="duration">Duration of the request</param>
        /// <param name="success">false if the operation failed; otherwise, true.</param>
        void Dependency(string dependecyName,string commandName, DateTimeOffset startTime, TimeSpan duration,bool success);

        /// <summary>
        /// Method to track a Request
        /// </summary>
        /// <param name="name">Request Name</param>
        /// <param name="startTime">Start time of the request</param>
        /// <param name="duration">Duration of the request</param>
        /// <param name="responseCode">Request Response code</param>
        /// <param name="success">false if the operation failed; otherwise, true.</param>
        void Request(string name, DateTimeOffset startTime, TimeSpan duration, string responseCode, bool success);

        /// <summary>
        /// Method to track a PreMergeRequestParameters
        /// </summary>
        /// <param name="PreMergeRequestParameters"> This dictionary will hold the request parameters set at the time of construction if the Iconfigurationprovider</param>
        /// <returns>A dictionary with request parameters</returns>
        Func<IDictionary<string, string>, IDictionary<string, string>> PreMergeRequestParameters { get; set; }


        /// <summary>
        /// Method to track a PostMergeRequestParameters
        /// </summary>
        /// <param name="PostMergeRequestParameters"> This dictionary will hold the request parameters set at the time of construction if the Iconfigurationprovider</param>
        /// <returns>A dictionary with request parameters</returns>
        Func<IDictionary<string, string>, IDictionary<string, string>> PostMergeRequestParameters { get; set; }
    }
}
