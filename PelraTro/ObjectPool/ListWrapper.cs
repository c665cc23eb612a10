/*
 * Pooled wrapper around a List with initial capacity 50. Reset empties it while keeping its
 * capacity; returning it to the pool doesn't clear it, so its contents survive until Reset.
 */
using System.Collections.Generic;

namespace PelraTro.ObjectPool
{
    public class ListWrapper<T> : PoolableDirtyObject<ListWrapper<T>>
    {
        private readonly List<T> inner;

        public ListWrapper()
        {
            inner = new List<T>(50);
        }

        public void Reset()
        {
            inner.Clear();
        }

        public List<T> InnerList
        {
            get { return inner; }
        }
    }
}
