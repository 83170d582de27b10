using System.Collections.Generic;

namespace Zalvovex.Core
{
    /// <summary>
    /// Thread-safe cache of decoded images and track bitmaps by key. It holds at most Capacity
    /// entries; adding one more drops the one used least recently.
    /// </summary>
    public static class ObjectPool
    {
        const int Capacity = 8;

        static readonly Dictionary<int, object> pool = new Dictionary<int, object>();
        /// <summary>
        /// Keys from least to most recently used.
        /// </summary>
        static readonly List<int> order = new List<int>();

        /// <summary>
        /// The object stored under key, or null when there is none.
        /// </summary>
        public static object Get(int key)
        {
            lock (pool)
            {
                object value;
                if (!pool.TryGetValue(key, out value))
                {
                    return null;
                }
                order.Remove(key);
                order.Add(key);
                return value;
            }
        }

        /// <summary>
        /// Stores value under key, replacing what was there.
        /// </summary>
        public static void Add(int key, object value)
        {
            lock (pool)
            {
                if (!pool.ContainsKey(key) && pool.Count >= Capacity)
                {
                    pool.Remove(order[0]);
                    order.RemoveAt(0);
                }
                order.Remove(key);
                order.Add(key);
                pool[key] = value;
            }
        }
    }
}
