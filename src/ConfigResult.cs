/*
 * Wraps a configuration value together with a captured exception and refresh state. Implicit
 * conversions let code return a value, an Exception or an ExceptionDispatchInfo directly as a
 * result, and read the value or the source exception back out.
 */
using System;
using System.Runtime.ExceptionServices;

namespace Microsoft.AzureEnterpriseBilling.Configuration
{
    public class ConfigResult<TConfigType>
    {
        public TConfigType Result { get; internal set; }

        public ExceptionDispatchInfo ExceptionHolder { get; internal set; }

        internal string CacheVersionRefreshKey { get; set; }

        public bool HasRefreshed { get; set; }

        public static implicit operator TConfigType(ConfigResult<TConfigType> @this)
        {
            // A null result converts to the type's default value instead of throwing.
            return @this is null ? default : @this.Result;
        }
        
        public static implicit operator Exception(ConfigResult<TConfigType> @this)
        {
            // Yields null when the result or its holder is null.
            return @this?.ExceptionHolder?.SourceException;
        }

        public static implicit operator ExceptionDispatchInfo(ConfigResult<TConfigType> @this)
        {
            return @this?.ExceptionHolder;
        }

        public static implicit operator ConfigResult<TConfigType>(TConfigType result)
        {
            return new ConfigResult<TConfigType>() {Result = result};
        }
        
        public static implicit operator ConfigResult<TConfigType>(Exception exception)
        {
            // Capturing preserves the original stack trace, so ExceptionHolder.Throw() can rethrow
            // it later with that trace intact.
            return new ConfigResult<TConfigType>() {ExceptionHolder = ExceptionDispatchInfo.Capture(exception)};
        }

        public static implicit operator ConfigResult<TConfigType>(ExceptionDispatchInfo exceptionDispatchInfo)
        {
            return new ConfigResult<TConfigType>() {ExceptionHolder = exceptionDispatchInfo};
        }
    }
}
