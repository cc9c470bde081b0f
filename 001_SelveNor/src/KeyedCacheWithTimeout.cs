/*
 * Keeps a size-bounded cache in a concurrent dictionary, where each entry carries a stopwatch
 * measuring time since it was stored or last read. Get returns the value and restarts its
 * stopwatch, or removes an entry idle longer than CacheExpiration and returns the default. Set
 * first purges expired entries, then evicts the longest-idle ones to make room, and finally stores
 * the new value with a fresh stopwatch.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace SelveNor
{
    public class KeyedCacheWithTimeout<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, Tuple<TValue, Stopwatch>> innerDictionary = new ConcurrentDictionary<TKey, Tuple<TValue, Stopwatch>>();

        public TimeSpan CacheExpiration { get; set; } = TimeSpan.FromHours(1);

        public int Capacity { get; set; } = 10;

        public void Remove(TKey key)
        {
            Tuple<TValue, Stopwatch> value;
            innerDictionary.TryRemove(key, out value);
        }

        public TValue Get(TKey key)
        {
            Tuple<TValue, Stopwatch> val;

            if (innerDictionary.TryGetValue(key, out val))
            {
                // Check Timeout
                if (val.Item2.Elapsed > CacheExpiration)
                {
                    // Expired
                    innerDictionary.TryRemove(key, out val);
                    return default(TValue);
                }

                // Restarting makes expiry sliding: it counts from the last read, not from the Set.
                val.Item2.Restart();
                return val.Item1;
            }

            return default(TValue);
        }

        public void Set(TKey key, TValue value)
        {
            // Clean up cache if needed
            var expired = innerDictionary.Where(t => t.Value.Item2.Elapsed > CacheExpiration).Select(t => t.Key);
            foreach (var closerKey in expired)
            {
                Remove(closerKey);
            }

            // Counts entries to evict before adding: with Capacity 10 and 10 entries, 10 - 10 + 1
            // = 1 entry is removed, leaving room for the new one.
            var difference = innerDictionary.Count - Capacity + 1;
            if (difference > 0)
            {
                foreach (var closerKey in innerDictionary.OrderByDescending(t => t.Value.Item2.Elapsed).Select(t => t.Key).Take(difference))
                {
                    Remove(closerKey);
                }
            }

            var sw = new Stopwatch();
            sw.Start();
            innerDictionary[key] = new Tuple<TValue, Stopwatch>(value, sw);
        }
    }
}
