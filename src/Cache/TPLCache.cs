/*
 * Caches one result per key from a caller-supplied loader and serves it until it grows too old. In
 * GetStaleOrWait, callers for a key first pass a shared reset event. They then get the cached
 * value, or get a stale one while a background task refreshes it, or wait for a fresh load. Loader
 * exceptions are cached and rethrown like values. GetStaleOrWaitSmart builds the key from a
 * lambda's method and argument values, and GetStale reads without loading.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace EVVEVAN.Common.Data.Cache
{
    /// <summary>
    /// Carries the events the cache raises; each On method invokes its event only when it has
    /// subscribers.
    /// </summary>
    public abstract class TPLCacheBase
    {
        public delegate void TplCacheItemEventHandler(TPLCacheBase sender, CacheKey item);

        public delegate void TplCacheItemLoadedEventHandler(TPLCacheBase sender, CacheKey item, int timeMs);

        public event TplCacheItemEventHandler ItemRefreshed;

        public event TplCacheItemEventHandler ItemRetrieved;

        public event TplCacheItemLoadedEventHandler ItemLoaded;

        protected void OnItemRefreshed(TPLCacheBase sender, CacheKey item)
        {
            if (this.ItemRefreshed != null)
            {
                this.ItemRefreshed(sender, item);
            }
        }

        protected void OnItemRetrived(TPLCacheBase sender, CacheKey item)
        {
            if (this.ItemRetrieved != null)
            {
                this.ItemRetrieved(sender, item);
            }
        }

        protected void OnItemLoaded(TPLCacheBase sender, CacheKey item, int timeMs)
        {
            if (this.ItemLoaded != null)
            {
                this.ItemLoaded(sender, item, timeMs);
            }
        }
    }

    public class TPLCache<T> : TPLCacheBase where T : class
    {
        /// <summary>
        /// Seconds after which an item is refreshed. Until MaxAge plus MaxCacheStaleness it is
        /// still served while the refresh runs; after that it is discarded.
        /// </summary>
        public int MaxAge { get; private set; }

        public int MaxCacheStaleness { get; private set; }

        /// <summary>
        /// Milliseconds a caller waits for a blocking load; -1 waits without limit, as Task.Wait
        /// treats it.
        /// </summary>
        public int ReadTimeout { get; private set; }

        private readonly IDictionary<CacheKey, CachedItem<T>> _cache =
            new ConcurrentDictionary<CacheKey, CachedItem<T>>();

        /// <summary>
        /// Holds one event per key ever requested, guarded by _locksPadLock. Entries are never
        /// removed, and a set event lets callers through.
        /// </summary>
        private readonly IDictionary<CacheKey, ManualResetEvent> _loaderResetEvents =
            new Dictionary<CacheKey, ManualResetEvent>();

        private readonly object _locksPadLock = new object();

        public TPLCache(int maxAgeSecs)
            : this(maxAgeSecs, 3600)
        {
        }

        /// <summary>
        ///     Constructs new cache object
        /// </summary>
        /// <param name="maxAgeSecs">The maximum allowed cache age</param>
        public TPLCache(int maxAgeSecs, int maxCacheStaleness, int readTimeout = -1)
        {
            // Only the maximum age is checked; the staleness and timeout values are taken as
            // given.
            if (maxAgeSecs <= 0) throw new ArgumentOutOfRangeException("maxAge", maxAgeSecs,
                    "maxAge is not allowed to be less than or equal to zero!");

            //set up
            MaxAge = maxAgeSecs;
            MaxCacheStaleness = maxCacheStaleness;

            ReadTimeout = readTimeout;
        }

        /// <summary>
        ///     Gets the currently stored, potentially stale version of the item. return default without a blink.
        /// </summary>
        /// <param name="keys">The keys to use in the cache search</param>
        /// <returns></returns>
        public T GetStale(params object[] keys)
        {
            var cacheKey = new CacheKey(keys);
            CachedItem<T> ci;
            //stale
            if (_cache.TryGetValue(cacheKey, out ci))
            {
                // With MaxAge 60 and staleness 3600, an item aged 3000 seconds is still returned,
                // while one aged 3700 is treated as absent and null comes back.
                if (ci != null && ci.Age > (MaxAge + MaxCacheStaleness))
                {
                    ci = null;
                }
            }
            if (ci == null) return null;
            // A cached loader failure is rethrown instead of a value being returned.
            if (ci.ThrownException != null) throw ci.ThrownException;
            return ci.StoredObject;
        }

        /// <summary>
        ///     Gets the item from the cache, if it is too old then it is recalculated
        /// </summary>
        /// <param name="loader">The function to be used to populate the cache. Must be a simple call, variables are extracted from the call. Manual specift keys with the other overload.</param>
        /// <returns></returns>
        public T GetStaleOrWaitSmart(Expression<Func<T>> loader)
        {
            var keys = new List<object>();
            // Anything but a direct method call leaves call null, and the resulting error becomes
            // the ArgumentException below.
            var call = loader.Body as MethodCallExpression;

            try
            {
                keys.AddRange(call.Arguments.Select(FindValue));
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch
            {
                // Other failures, such as an argument read from a property, which fails the
                // FieldInfo cast, become this ArgumentException.
                throw new ArgumentException("Unable to properly determine keys used in passed expression", "loader");
            }

            if (!(keys.Count > 0))
            {
                throw new ArgumentException("GetStaleOrWaitSmart requires an expression based on variables to work. Please use GetStaleOrWait with manually specified key parameters");
            }
            // The called method leads the key, so two loaders given the same values keep apart.
            keys.Insert(0, call.Method);
            return GetStaleOrWait(loader.Compile(), keys.ToArray());
        }


        /// <summary>
        /// Accepts a primitive constant, such as a literal 5, or a field read from a constant
        /// object, which is how a lambda's captured local appears; for () =&gt; Load(id) it returns
        /// the current value of id. String and other non-primitive constants throw.
        /// </summary>
        private static object FindValue(Expression expr)
        {
            if (expr is ConstantExpression)
            {
                var expConst = expr as ConstantExpression;
                if (expConst.Type.IsPrimitive)
                {
                    return expConst.Value;
                }
            }
            else if (expr is MemberExpression)
            {
                var me = (MemberExpression)expr;
                var ce = me.Expression as ConstantExpression;
                return ((FieldInfo)me.Member).GetValue(ce.Value);
            }
            throw new ArgumentException("Expression type could not be determined", "loader");
        }


        /// <summary>
        ///     Gets the item from the cache, if it is too old then it is recalculated
        /// </summary>
        /// <param name="loader">The function to be used to populate the cache</param>
        /// <param name="keys">The keys to used</param>
        /// <returns>The stored object</returns>
        public T GetStaleOrWait(Func<T> loader, params object[] keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException("keys", "keys cannot be null");
            }
            if (keys.Length == 0)
            {
                throw new ArgumentException("Keys must be at least one item", "keys");
            }
            var cacheKey = new CacheKey(keys);

            var amLoadingResource = false;
            ManualResetEvent resetEvent;

            // The first caller for a key creates its event unset and becomes the loader; later
            // callers find the event and block below until it is set.
            lock (_locksPadLock)
            {
                if (!_loaderResetEvents.TryGetValue(cacheKey, out resetEvent))
                {
                    resetEvent = new ManualResetEvent(false);
                    _loaderResetEvents[cacheKey] = resetEvent;
                    amLoadingResource = true;
                }
            }

            if (!amLoadingResource)
            {
                // Once set, the event stays set until a load resets it, so callers pass straight
                // through between loads.
                resetEvent.WaitOne();
            }

            // Raised on every call, whether or not the loader then runs.
            OnItemRetrived(this, cacheKey);
            // The task is built but not started; it runs only when the item is missing or past
            // MaxAge.
            var task = new Task<CachedItem<T>>(
                () =>
                {
                    var sw = new Stopwatch();
                    sw.Start();

                    CachedItem<T> ci = null;
                    try
                    {
                        var newObject = loader();
                        ci = new CachedItem<T>(newObject);
                    }
                    catch (Exception ex)
                    {
                        ci = new CachedItem<T>(ex);
                    }
                    finally
                    {
                        sw.Stop();
                        var ms = (int)sw.ElapsedMilliseconds;
                        Debug.WriteLine(cacheKey + " has beed committed to memory (" + Thread.CurrentThread.ManagedThreadId + ")");
                        // The outcome is stored and the event is set in finally, so waiters are
                        // released even when the loader throws.
                        _cache[cacheKey] = ci;
                        OnItemRefreshed(this, cacheKey);
                        OnItemLoaded(this, cacheKey, ms);
                        resetEvent.Set();
                    }

                    return ci;
                });

            CachedItem<T> cachedItem;
            _cache.TryGetValue(cacheKey, out cachedItem);

            // With MaxAge 60 and staleness 3600, an item aged 3700 is dropped and loaded again
            // while the caller waits, and one aged 100 falls to the refresh branch below.
            if (cachedItem != null && cachedItem.Age > (MaxAge + MaxCacheStaleness))
            {
                Debug.WriteLine(cacheKey + " was too old, and is not reused");
                _cache.Remove(cacheKey);
                cachedItem = null;
            }
            // A failure is rethrown to callers for five seconds, then dropped so that the next
            // call retries the loader.
            if (cachedItem != null && cachedItem.ThrownException != null && cachedItem.Age > 5)
            {
                Debug.WriteLine(cacheKey + " was an exception older than 5 seconds. Ditch it from cache");
                _cache.Remove(cacheKey);
                cachedItem = null;
            }

            //if the item was not already loaded
            if (cachedItem == null)
            {
                Debug.WriteLine(cacheKey + " is not in memory (" + Thread.CurrentThread.ManagedThreadId + ")");
                // Closes the gate so that callers arriving now wait for this load.
                resetEvent.Reset();

                try
                {
                    //start the loader
                    task.Start();

                    // Loader exceptions are caught inside the task, so Wait returns normally and a
                    // failure surfaces through ThrownException below.
                    if (task.Wait(ReadTimeout))
                    {
                        if (task.IsCompleted)
                        {
                            cachedItem = task.Result;
                        }
                    }
                    else
                    {
                        // On timeout the task keeps running and may still store its result later.
                        throw new TimeoutException(
                            "Loader failed to load within the time specified timeout");
                    }
                }
                catch
                {
                    // Reopens the gate so that a timeout or error does not leave other callers
                    // blocked.
                    resetEvent.Set();
                    throw;
                }
            }
            else if (cachedItem.Age > MaxAge)
            {
                //older than max age, however better than nothing, kickstart a task to refresh the object, and use that.
                if (!cachedItem.IsUpdating)
                {
                    cachedItem.IsUpdating = true;
                    task.Start();
                }
            }
            if (cachedItem.ThrownException != null)
            {
                throw cachedItem.ThrownException;
            }
            //return the new object.
            return cachedItem.StoredObject;
        }

        /// <summary>
        ///     Invalidates this item in the cache
        /// </summary>
        /// <param name="keys">Item to remove</param>
        /// <returns>True if it key was removed</returns>
        public bool InvalidateItem(params object[] keys)
        {
            // Removes only the stored value, so the next GetStaleOrWait loads again; the key's
            // event stays.
            var cacheKey = new CacheKey(keys);
            if (_cache.ContainsKey(cacheKey))
            {
                _cache.Remove(cacheKey);
                return true;
            }

            return false;
        }
    }
}
