/*
 * Wraps an ordered list of values as one dictionary key, comparing element by element and hashing
 * in the same order so that equal lists land in the same bucket; the caches use it to tell loaded
 * items apart.
 */
using System;
using System.Linq;

namespace EVVEVAN.Common.Data.Cache
{
    public class CacheKey
    {
        public object[] Keys { get; private set; }


        /// <summary>
        /// Rejects null and empty lists; the array itself is kept as passed.
        /// </summary>
        public CacheKey(params object[] keys)
        {
            if (keys == null)
            {
                throw new ArgumentNullException("keys", "keys cannot be null");
            }
            if (keys.Length == 0)
            {
                throw new ArgumentException("Keys must be at least one item", "keys");
            }
            Keys = keys;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var otherKey = obj as CacheKey;
            return Equals(otherKey);
        }

        public bool Equals(CacheKey otherKey)
        {
            if (otherKey == null || Keys == null) return false;
            // Order matters: ("a", "b") and ("b", "a") are different keys.
            return Keys.SequenceEqual(otherKey.Keys);
        }

        public override int GetHashCode()
        {
            if (Keys != null)
            {
                // Overflow is fine, just wrap
                unchecked
                {
                    var hash = 17;
                    foreach (var item in Keys)
                    {
                        // For keys 1 and 2, where an int hashes to itself: 17*23+1 = 392, then
                        // 392*23+2 = 9018.
                        hash = (hash * 23) + (item != null ? item.GetHashCode() : 0);
                    }
                    return hash;
                }
            }

            return 0;
        }
    }
}
