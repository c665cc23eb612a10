/*
 * Wraps a HashSet so it can be pooled as a PoolableDirtyObject; Reset empties the set so the
 * instance can be reused, and Inner exposes it.
 */
using System.Collections.Generic;

namespace PelraTro.ObjectPool
{
    public class HashSetWrapper<T> : PoolableDirtyObject<HashSetWrapper<T>>
    {
        readonly HashSet<T> inner;
        public HashSetWrapper()
        {
            inner = new HashSet<T>();
        }

        public void Reset()
        {
            inner.Clear();
        }

        public HashSet<T> Inner { get { return inner; } }
    }
}
