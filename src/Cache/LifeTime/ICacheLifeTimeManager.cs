/*
 * Supplies the store a cache uses, covariant in store type.
 */
using System.Collections.Concurrent;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Cache.LifeTime
{
    internal interface ICacheLifeTimeManager<out TStoreType>
    {
        TStoreType GetStore();
    }


}
