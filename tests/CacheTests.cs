/*
 * xUnit tests that pin down the behaviour expected of TPLCache, CacheKey and ExceptionCache. They
 * cover one load per key, stale entries returned while a background refresh runs, cached loader
 * failures, a wait timeout, keys derived from a call expression, invalidation, order-sensitive key
 * equality and the counting of repeated exception reports. Each test builds its own cache;
 * ExceptionCache is static and shared, so its test keeps its entries apart with a fresh Guid
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EVVEVAN.Common.Data.Cache;
using Xunit;

namespace EVVEVAN.Common.Data.Tests
{
    public class TPLCacheTests
    {
        /// <summary>
        /// Counts real runs of Load, so the smart-key test can tell how many calls missed the
        /// cache.
        /// </summary>
        private int _loads;

        private string Load(int id, int version)
        {
            _loads++;
            return "item " + id + "/" + version;
        }

        private string LoadOther(int id, int version)
        {
            return "other " + id + "/" + version;
        }

        private string LoadAll()
        {
            return "all";
        }

        [Fact]
        public void GetStaleOrWaitLoadsOncePerKeyAndRaisesEvents()
        {
            var cache = new TPLCache<string>(60);
            var events = new List<string>();
            cache.ItemRetrieved += (sender, key) => events.Add("retrieved " + key.Keys[0]);
            cache.ItemRefreshed += (sender, key) => events.Add("refreshed " + key.Keys[0]);
            cache.ItemLoaded += (sender, key, ms) => events.Add("loaded " + key.Keys[0]);
            var loads = 0;

            Assert.Equal("a1", cache.GetStaleOrWait(() => "a" + ++loads, "a"));
            Assert.Equal("a1", cache.GetStaleOrWait(() => "a" + ++loads, "a"));
            Assert.Equal("b2", cache.GetStaleOrWait(() => "b" + ++loads, "b"));

            Assert.Equal(2, loads);
            // A miss raises retrieved, refreshed and loaded in that order; a hit raises only
            // retrieved.
            Assert.Equal(new[] { "retrieved a", "refreshed a", "loaded a", "retrieved a", "retrieved b", "refreshed b", "loaded b" }, events);
        }

        [Fact]
        public void GetStaleOrWaitReturnsEntryOlderThanMaxAgeAtOnceAndRefreshesItInBackground()
        {
            var cache = new TPLCache<string>(1);
            var gate = new ManualResetEvent(false);
            var refreshed = new ManualResetEvent(false);
            cache.GetStaleOrWait(() => "old", "k");
            // The handler is subscribed after the first load, so that load's refresh event cannot
            // set the flag.
            cache.ItemRefreshed += (sender, key) => refreshed.Set();
            // The test waits over two seconds, past the age limit of 1 given to the constructor,
            // so the entry is stale.
            Thread.Sleep(2100);

            // The loader blocks on gate, so getting "old" here shows that the stale value comes
            // back without waiting for the refresh.
            Assert.Equal("old", cache.GetStaleOrWait(() => { gate.WaitOne(); return "new"; }, "k"));
            Assert.False(refreshed.WaitOne(0));
            gate.Set();

            Assert.True(refreshed.WaitOne(5000));
            Assert.Equal("new", cache.GetStale("k"));
        }

        [Fact]
        public void GetStaleOrWaitRethrowsLoaderExceptionToLaterCallers()
        {
            var cache = new TPLCache<string>(60);
            var loads = 0;
            Func<string> failing = () => { loads++; throw new InvalidOperationException("down"); };

            Assert.Equal("down", Assert.Throws<InvalidOperationException>(() => cache.GetStaleOrWait(failing, "k")).Message);
            // The failure is cached, so this call rethrows without running the loader again and
            // loads stays at 1.
            Assert.Throws<InvalidOperationException>(() => cache.GetStaleOrWait(failing, "k"));
            Assert.Equal(1, loads);
        }

        [Fact]
        public void GetStaleOrWaitTimesOutOnSlowLoader()
        {
            var cache = new TPLCache<string>(60, 3600, 100);
            var gate = new ManualResetEvent(false);

            Assert.Throws<TimeoutException>(() => cache.GetStaleOrWait(() => { gate.WaitOne(); return "late"; }, "k"));
            // Releases the loader that is still blocked, so its thread can finish.
            gate.Set();
        }

        [Fact]
        public void GetStaleOrWaitSmartKeysOnCapturedLocalsAndConstants()
        {
            var cache = new TPLCache<string>(60);
            var id = 1;

            // The key is built from the called method and the values of its arguments at call
            // time. Once id becomes 3 a new key results, and LoadOther with the same arguments
            // gets another, so Load runs twice in all.
            Assert.Equal("item 1/2", cache.GetStaleOrWaitSmart(() => Load(id, 2)));
            Assert.Equal("item 1/2", cache.GetStaleOrWaitSmart(() => Load(id, 2)));
            id = 3;
            Assert.Equal("item 3/2", cache.GetStaleOrWaitSmart(() => Load(id, 2)));
            Assert.Equal(2, _loads);
            Assert.Equal("other 3/2", cache.GetStaleOrWaitSmart(() => LoadOther(id, 2)));

            // A call with no arguments leaves nothing to key on and is rejected.
            Assert.Throws<ArgumentException>(() => cache.GetStaleOrWaitSmart(() => LoadAll()));
        }

        [Fact]
        public void GetStaleIsNullWhenAbsentAndInvalidateItemForcesReload()
        {
            var cache = new TPLCache<string>(60);
            var loads = 0;
            Assert.Null(cache.GetStale("k"));

            cache.GetStaleOrWait(() => "v" + ++loads, "k");
            Assert.Equal("v1", cache.GetStale("k"));
            // Returns true because the key was present. The entry is removed, so the next
            // GetStaleOrWait runs the loader again.
            Assert.True(cache.InvalidateItem("k"));

            Assert.Null(cache.GetStale("k"));
            Assert.Equal("v2", cache.GetStaleOrWait(() => "v" + ++loads, "k"));
        }
    }

    public class CacheKeyTests
    {
        [Fact]
        public void SameElementsInSameOrderAreEqual()
        {
            var key = new CacheKey("a", 1, null);

            Assert.True(key.Equals(new CacheKey("a", 1, null)));
            Assert.Equal(key.GetHashCode(), new CacheKey("a", 1, null).GetHashCode());
            // The same elements in another order give an unequal key.
            Assert.False(key.Equals(new CacheKey(1, "a", null)));
        }
    }

    public class ExceptionCacheTests
    {
        [Fact]
        public void SameReportIsCountedInOneEntry()
        {
            var message = Guid.NewGuid().ToString();
            ExceptionCache.AddException(message, "custom", "location", "Method");
            ExceptionCache.AddException(message, "custom", "location", "Method");
            // This report differs only in its custom message, so it is counted as a separate
            // entry.
            ExceptionCache.AddException(message, "other", "location", "Method");

            var entries = ExceptionCache.GetAll().Where(x => x.ErrorMessage == message).OrderBy(x => x.CustomMessage).ToList();
            Assert.Equal(new[] { "custom", "other" }, entries.Select(x => x.CustomMessage));
            Assert.Equal(new[] { 2, 1 }, entries.Select(x => x.Occurrences));
        }
    }
}
