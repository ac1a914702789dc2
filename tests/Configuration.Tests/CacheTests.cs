/*
 * Tests the cache layer on its own. It covers DefaultInMemoryCacheProvider adding, updating,
 * refreshing and removing entries within a named store, and CacheContainer deciding from its
 * expiry duration when a read must reload. It also checks that a per-thread lifetime hides a store
 * from other threads. Loader functions count their calls, so each asserted number shows how many
 * loads have run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AzureEnterpriseBilling.Configuration.Cache;
using Microsoft.AzureEnterpriseBilling.Configuration.Cache.LifeTime;
using Xunit;

namespace Microsoft.AzureEnterpriseBilling.Configuration.Tests
{
    public class CacheTests
    {
        [Fact]
        public void The_in_memory_cache_adds_updates_refreshes_and_removes()
        {
            var cache = new DefaultInMemoryCacheProvider<int> { CacheStoreName = "numbers" };
            var other = new DefaultInMemoryCacheProvider<int> { CacheStoreName = "others" };
            IGenericCacheContainerCacheProvider<int> containers = cache;
            var loads = 0;

            // TryAdd keeps the first value for a key and returns false for a second add instead of
            // replacing it.
            Assert.True(cache.TryAdd("a", 1));
            Assert.False(cache.TryAdd("a", 2));
            Assert.Equal(1, ((Lazy<ICacheContainer<int>>)cache["a"]).Value.Values);
            // GetOrAdd runs the loader only when the key is absent. The first call loads 1 * 10 =
            // 10; the second call's loader never runs, so -1 never appears.
            Assert.Equal(10, containers.GetOrAdd("b", () => Task.FromResult(++loads * 10), null, 1d).Value.Values);
            Assert.Equal(10, containers.GetOrAdd("b", () => Task.FromResult(-1), null, 1d).Value.Values);
            Assert.True(containers.TryUpdate("a", 5, out var updated));
            Assert.Equal(5, updated.Value.Values);
            Assert.False(other.TryGetValue("a", out _));

            // Refresh and RefreshAll rerun the loader stored for b, so the second load gives 20
            // and the third gives 30.
            cache.Refresh("b");
            Assert.Equal(20, containers["b"].Value.Values);
            cache.RefreshAll();
            Assert.Equal(30, containers["b"].Value.Values);
            // GetCurrentCacheKeys gives keys without the store name, while the dictionary view
            // holds them prefixed with it, as in numbers plus a. The filters drop entries of other
            // stores.
            Assert.Equal(new[] { "a", "b" }, cache.GetCurrentCacheKeys.Where(x => !x.StartsWith("others")).OrderBy(x => x));
            Assert.Equal(new[] { "numbersa", "numbersb" }, ((Dictionary<string, Lazy<ICacheContainer<int>>>)cache).Keys.Where(x => x.StartsWith("numbers")).OrderBy(x => x));

            Assert.True(cache.TryRemove("a"));
            Assert.False(cache.TryGetValue("a", out _));
            cache.Clear();
            Assert.Empty(cache.GetCurrentCacheKeys);
        }

        [Fact]
        public void A_container_reloads_only_once_expired()
        {
            var loads = 0;
            // The three durations behave differently: -1 makes a container count as expired, 0
            // makes it never expire, and 1 leaves a new one unexpired. The two loaders share the
            // loads counter.
            var alwaysExpired = new CacheContainer<int>(() => Task.FromResult(++loads), null, -1);
            var neverExpires = new CacheContainer<int>(() => Task.FromResult(++loads), null, 0);
            var hourly = new CacheContainer<int>(7, 1);

            // Nothing is loaded at construction. The first read of the expired container loads 1,
            // ForceRefresh loads 2, and the next read finds it still expired and loads again,
            // giving 3.
            Assert.Equal(1, alwaysExpired.GetCurrentValues);
            Assert.True(alwaysExpired.IsExpired);
            alwaysExpired.ForceRefresh();
            Assert.Equal(3, alwaysExpired.GetCurrentValues);
            Assert.False(neverExpires.IsExpired);
            // ForceRefresh makes load 4 for the never-expiring container, and the read that
            // follows reuses that value instead of loading a fifth time.
            neverExpires.ForceRefresh();
            Assert.Equal(4, neverExpires.GetCurrentValues);
            Assert.False(hourly.IsExpired);
            // A container built from a value has no loader, so ForceRefresh leaves 7 in place.
            hourly.ForceRefresh();
            Assert.Equal(7, hourly.Values);
        }

        [Fact]
        public void A_per_thread_store_is_not_seen_by_other_threads()
        {
            // Both stores get the same key on the test thread. The flags start opposite to the
            // expected outcome, so the assertions fail if the other thread never ran.
            var perThread = new DefaultInMemoryCacheProvider<long> { LifeTime = CacheLifeTime.PerThread, CacheStoreName = "per-thread" };
            var singleton = new DefaultInMemoryCacheProvider<long> { CacheStoreName = "singleton" };
            perThread.TryAdd("key", 1L);
            singleton.TryAdd("key", 1L);
            bool seenPerThread = true, seenSingleton = false;

            var thread = new Thread(() =>
            {
                seenPerThread = perThread.TryGetValue("key", out _);
                seenSingleton = singleton.TryGetValue("key", out _);
            });
            thread.Start();
            thread.Join();

            Assert.True(perThread.TryGetValue("key", out _));
            Assert.False(seenPerThread);
            Assert.True(seenSingleton);
        }
    }
}
