using System;
using System.Threading.Tasks;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Cache
{
    /// <summary>
    /// A simple data container that has primitives for values, refresh action, and refresh period.
    /// It's mainly there for readonly purpose.
    /// </summary>
    public sealed class CacheContainer<T>: BaseCacheContainer<T>
    {
        /// <see cref="IGenericCacheContainer{TCacheValueType}"/>
        public CacheContainer(T values, double? expireDuration = null) : base(values, expireDuration)
        {
        }

        /// <see cref="BaseCacheContainer{TCacheValueType}"/>
        public CacheContainer(Func<Task<T>> valuesFunc, Action refreshAction, double? expireDuration = null) : base(valuesFunc, refreshAction, expireDuration)
        {
        }
    }
}
