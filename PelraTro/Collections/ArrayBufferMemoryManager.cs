/*
 * Stores buffer elements in one plain array of fixed capacity, so the indexer reads and writes
 * slots directly and InnerArrayOffset is 0 because the data starts at the array's first slot.
 */
using System;

namespace PelraTro.Collections
{
    public class ArrayBufferMemoryManager<T> : IBufferMemoryManager<T>
    {
        private T[] array;

        public void Initialize(int capacity)
        {
            // Must run before the indexer or Clear; calling it again replaces the array and drops
            // all earlier contents.
            array = new T[capacity];
        }

        public T this[int idx]
        {
            get
            {
                return array[idx];
            }
            set
            {
                array[idx] = value;
            }
        }

        public T[] InnerArray { get { return array; } }

        public int InnerArrayOffset { get { return 0; } }

        public void Clear()
        {
            Array.Clear(array, 0, array.Length);
        }
 
        public void Dispose()
        {
            array = null;
        }

    }
}
