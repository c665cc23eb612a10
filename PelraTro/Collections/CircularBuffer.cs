/*
 * Keeps the most recent items up to a fixed capacity in memory supplied by an
 * IBufferMemoryManager, and overwrites the oldest item once the buffer is full. Add moves a write
 * pointer through the physical slots. The indexer maps logical positions to physical ones through
 * GetRealIdx: oldest first in Straight direction, newest first in Reversed. Every mutation bumps a
 * version counter, and the struct enumerator checks it so that iteration fails after any change,
 * including Dispose. CloneFast and InsertToBegin copy straight through the manager's inner array,
 * so they rely on the slots living contiguously from InnerArrayOffset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PelraTro.ObjectPool;

namespace PelraTro.Collections
{
    public class CircularBuffer<T> : IEnumerable<T>, IDisposable
    {
        private readonly int capacity;
        private IBufferMemoryManager<T> bufferManager;
        /// <summary>
        /// Physical slot of the newest item, or -1 while empty; after a wrap it sits just before
        /// the oldest item.
        /// </summary>
        private int pointer;
        private int size;
        private readonly BufferDirection bufferDirection;
        private int version;
        /// <summary>
        /// Set on the first wrap of pointer and cleared only by Clear. From then on each Add
        /// replaces an item, and InsertToBegin refuses to run.
        /// </summary>
        private bool overridden;

        public CircularBuffer(int size, IBufferMemoryManager<T> bufferManager, BufferDirection bufferDirection = BufferDirection.Straight)
        {
            capacity = size;
            this.bufferManager = bufferManager;
            this.bufferDirection = bufferDirection;
            // The manager must provide capacity slots before any access; pointer -1 makes the
            // first Add write to slot 0.
            bufferManager.Initialize(capacity);
            this.size = 0;
            pointer = -1;
        }

        public int Count
        {
            get { return size; }
        }

        public int Capacity
        {
            get { return capacity; }
        }

        public int Version
        {
            get { return version; }
        }

        public T this[int i]
        {
            get
            {
                if (i < 0 || i >= size)
                    throw new IndexOutOfRangeException();

                var realI = GetRealIdx(i);
                return bufferManager[realI];
            }
            set
            {
                version++;
                if (i < 0 || i >= size)
                    throw new IndexOutOfRangeException();

                var realI = GetRealIdx(i);
                bufferManager[realI] = value;
            }
        }

        private int GetRealIdx(int i)
        {
            // In Straight direction the oldest item is the slot after pointer, so with capacity 4
            // full and pointer 1, index 0 maps to (1+0+1+4)%4 = 2. In Reversed direction index 0
            // is pointer itself and later indexes step back, so index 2 maps to (1-2+4)%4 = 3.
            // Before any wrap pointer is size-1, so Straight gives slot i for index i.
            var idxShift = bufferDirection == BufferDirection.Reversed ? pointer - i : pointer + i + 1;
            // Adding size keeps the Reversed value non-negative, since pointer - i is always
            // greater than -size. The modulus uses size, which equals capacity once a wrap has
            // happened.
            return (idxShift + size)%size;
        }

        /// <summary>
        /// Returns true, with the dropped item in removedItem, once the buffer has wrapped. For
        /// example, with capacity 3 the fourth Add resets pointer to 0 and hands back the item
        /// stored first. Before any wrap, removedItem is default(T).
        /// </summary>
        public bool Add(T item, out T removedItem)
        {
            version++;
            if (size < capacity)
                size++;

            pointer++;
            if (pointer >= capacity)
            {
                pointer = 0;
                overridden = true;
            }

            removedItem = overridden ? bufferManager[pointer] : default(T);
            bufferManager[pointer] = item;

            return overridden;
        }

        /// <summary>
        /// Produces an unwrapped copy in a new manager: the oldest item lands at slot 0 and pointer
        /// becomes size-1. A wrapped source is copied in two runs; with capacity 5 full and pointer
        /// 1, copyOffset is 3, slots 2..4 go to 0..2 and slots 0..1 go to 3..4. An empty source
        /// copies nothing. The clone starts with overridden false, so InsertToBegin works on it
        /// while it has room.
        /// </summary>
        public CircularBuffer<T> CloneFast(IBufferMemoryManager<T> newMemoryManager, int newCapacity)
        {
            if (newCapacity < size)
                throw new InvalidOperationException("newCapacity < size");

            var newBuffer = new CircularBuffer<T>(newCapacity, newMemoryManager, bufferDirection);
            newBuffer.size = size;
            newBuffer.pointer = size - 1;
            
            var copyOffset = 0;
            if (pointer < size - 1)
            {
                copyOffset = size - pointer - 1;
                Array.Copy(bufferManager.InnerArray, bufferManager.InnerArrayOffset + pointer + 1, newBuffer.bufferManager.InnerArray, newBuffer.bufferManager.InnerArrayOffset, copyOffset);
            }
            
            if (pointer >= 0) {
                Array.Copy(bufferManager.InnerArray, bufferManager.InnerArrayOffset, newBuffer.bufferManager.InnerArray, newBuffer.bufferManager.InnerArrayOffset + copyOffset, pointer + 1);
            }
            
            return newBuffer;
        }

        /// <summary>
        /// Valid only before the first wrap, while items sit in slots 0..size-1. Existing items
        /// shift right by count, and toInsert[fromIndex..fromIndex+count) is copied into slots
        /// 0..count-1. With size 3 and count 2, items move to slots 2..4, the new ones fill 0..1,
        /// and size and pointer become 5 and 4. The inserted items come first in Straight order and
        /// last in Reversed order.
        /// </summary>
        public void InsertToBegin(ConcurrentArraySegment<T>.ArrayChunkWrapper toInsert, int fromIndex, int count)
        {
            if (overridden)
                throw new InvalidOperationException("Insertion to filled circular buffer");

            if (size + count > capacity)
                throw new IndexOutOfRangeException("count");
            if (fromIndex < 0 || fromIndex >= toInsert.Length)
                throw new IndexOutOfRangeException("fromIndex");
            if (fromIndex + count > toInsert.Length)
                throw new IndexOutOfRangeException("count");
            if (count == 0)
                return;

            version++;
            // Array.Copy handles overlapping ranges within one array, so shifting right in place
            // doesn't overwrite items before they move.
            Array.Copy(bufferManager.InnerArray, bufferManager.InnerArrayOffset, bufferManager.InnerArray, bufferManager.InnerArrayOffset + count, size);
            Array.Copy(toInsert.InnerArray, toInsert.InnerArrayOffset+fromIndex, bufferManager.InnerArray, bufferManager.InnerArrayOffset, count);

            size += count;
            pointer += count;
        }

        public void Clear()
        {
            // Clears the slots through the manager and restores the initial state, so the next Add
            // writes slot 0 again.
            version++;
            overridden = false;
            bufferManager.Clear();
            pointer = -1;
            size = 0;
        }

        public void Dispose()
        {
            // The version bump makes any still-open enumerator throw on its next step. Once the
            // manager is set to null, any later element access fails.
            version++;
            if (bufferManager != null)
                bufferManager.Dispose();
            bufferManager = null;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Walks logical indexes 0..size-1 through the indexer, so it yields items in the buffer's
        /// direction.
        /// </summary>
        private struct Enumerator : IEnumerator<T>
        {
            private int index;
            private T current;
            private readonly CircularBuffer<T> circularBuffer;
            private readonly int enumVersion;

            public Enumerator(CircularBuffer<T> circularBuffer)
            {
                this.circularBuffer = circularBuffer;
                index = 0;
                enumVersion = circularBuffer.version;
                current = default(T);
            }

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                var localBuffer = circularBuffer;
                if (enumVersion == localBuffer.version && index < localBuffer.size)
                {
                    current = localBuffer[index];
                    index++;
                    return true;
                }
                return MoveNextRare();
            }

            /// <summary>
            /// Reached at the end or after a change. A version mismatch throws; otherwise index
            /// moves past the end, so further MoveNext calls keep returning false.
            /// </summary>
            private bool MoveNextRare()
            {
                if (enumVersion != circularBuffer.version)
                    throw new InvalidOperationException(string.Format("Collection {0} has been modified outside enumeration", circularBuffer.GetType()));

                index = circularBuffer.size + 1;
                current = default(T);
                return false;
            }

            public void Reset()
            {
                if (enumVersion != circularBuffer.version)
                    throw new InvalidOperationException(string.Format("Collection {0} has been modified outside enumeration", circularBuffer.GetType()));

                index = 0;
                current = default(T);
            }

            public T Current
            {
                get { return current; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }
        }
    }
}
