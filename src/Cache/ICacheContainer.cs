/*
 * Holds one cached value with an expiry, set either directly or through an asynchronous factory
 * plus a refresh action, which can be forced.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AzureEnterpriseBilling.Configuration.Cache;


namespace Microsoft.AzureEnterpriseBilling.Configuration.Cache
{
    public interface ICacheContainer<T>
    {
        T GetCurrentValues { get; }

        T Values { get; }
        Action RefreshAction { get; }
        double ExpireDuration { get; }
        bool IsExpired { get; }

        void ForceRefresh();

        void SetValuesFunc(Func<Task<T>> valuesFunc);

        void Initialize(T values, double? expireDuration = null);

        void Initialize(Func<Task<T>> valuesFunc, Action refreshAction, double? expireDuration = null);
    }
}
