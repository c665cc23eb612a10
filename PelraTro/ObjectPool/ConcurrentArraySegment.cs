/*
 * Hands out chunks of one large array to many threads by atomically bumping an offset. The whole
 * array is recycled as a pooled object once it is full and every chunk given out has come back.
 * TryGetArrayChunk reserves space and wraps it in a pooled ArrayChunkWrapper; disposing the
 * wrapper reaches ReturnChunk, which counts the chunk back. Space inside a segment is never reused
 * chunk by chunk, only after Reset rewinds it. If the pool rejects a finished segment, a static
 * flag asks the next Reset to run a full garbage collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PelraTro.ObjectPool
{
    public class ConcurrentArraySegment<TData> : PoolableDirtyObject<ConcurrentArraySegment<TData>>
    {
        /// <summary>
        /// Size for segments built by the parameterless constructor, which the pool uses. It has to
        /// be set through Initialize before those segments are created; a value of zero or less
        /// falls back to MinElementCount.
        /// </summary>
        private static int customMinElementCount;
        /// <summary>
        /// Set to 1 when a finished segment could not go back to the pool; it is shared by every
        /// segment of this element type.
        /// </summary>
        private static long performGc;

        public static void Initialize(int minElementCount)
        {
            customMinElementCount = minElementCount;
        }

        /// <summary>
        /// Next free position. It keeps growing past the array length on failed requests, so after
        /// one request fails, every later request fails too until Reset.
        /// </summary>
        private long currentOffset;
        private readonly TData[] innerArray;
        /// <summary>
        /// Counts chunks still out plus requests in progress.
        /// </summary>
        private long chunksOutside;
        private long filled;

        public ConcurrentArraySegment() : this(customMinElementCount > 0 ? customMinElementCount : MinElementCount)
        {
        }

        public ConcurrentArraySegment(int capacity)
        {
            innerArray = new TData[capacity];
        }

        /// <summary>
        /// Rewinds the offset to 0, so it must run only while no chunk of this segment is out.
        /// Clearing is optional, and without it a reused segment hands out chunks that still hold
        /// old values.
        /// </summary>
        public void Reset(bool clearArraySegment)
        {
            currentOffset = 0;
            chunksOutside = 0;
            filled = 0;
            if (clearArraySegment)
                Array.Clear(innerArray, 0, innerArray.Length);

            // Consumes the flag atomically, so one Reset runs the collection and clears the
            // request.
            if (Interlocked.CompareExchange(ref performGc, 0, 1) == 1)
            {
                Trace.WriteLine("!!! GC call from ConcurrentArraySegment");
                GC.Collect();
            }
        }

        public bool TryGetArrayChunk(int chunkLength, out ArrayChunkWrapper chunk, out bool tooLarge)
        {
            // counted out before the space is taken, so that a failing request sees every chunk in progress
            Interlocked.Increment(ref chunksOutside);
            // The atomic add gives each caller a distinct range. With a 100000-slot array at
            // offset 99990, a request for 20 gets result 100010 and fails, while a request for 10
            // would get slots 99990..99999.
            var result = (int) Interlocked.Add(ref currentOffset, chunkLength);
            // True when the request exceeds the whole array, which no segment of this size could
            // satisfy even when empty.
            tooLarge = chunkLength > innerArray.Length;
            var acquired = result <= innerArray.Length;
            if (acquired)
            {
                chunk = DirtyPoolHelper.Get<ArrayChunkWrapper>();
                chunk.Reset(this, result - chunkLength, chunkLength);
            }
            else
            {
                // Marks the segment finished; only the first failing request changes 0 to 1, and a
                // value of 2 is left alone.
                Interlocked.CompareExchange(ref filled, 1, 0);
                var leftChunks = Interlocked.Decrement(ref chunksOutside);
                // back to the pool once, by the request or the returned chunk that leaves no chunk out
                if (leftChunks == 0 && Interlocked.CompareExchange(ref filled, 2, 1) == 1)
                {
                    var chunkReturned = ConcurrentExpandableDirtyObjectPool<ConcurrentArraySegment<TData>>.Instance.ReturnObject(this);
                    // The rejected segment is left to the garbage collector, and the flag makes
                    // the next Reset run a collection.
                    if (!chunkReturned)
                        Interlocked.Exchange(ref performGc, 1);
                }
                chunk = null;
            }
            return acquired;
        }

        private void ReturnChunk()
        {
            var result = Interlocked.Decrement(ref chunksOutside);
            // filled: 1 once a request failed, 2 once the segment went back to the pool
            if (result == 0 && Interlocked.CompareExchange(ref filled, 2, 1) == 1)
            {
                var chunkReturned = ConcurrentExpandableDirtyObjectPool<ConcurrentArraySegment<TData>>.Instance.ReturnObject(this);
                if (!chunkReturned)
                    Interlocked.Exchange(ref performGc, 1);
            }
        }

        private const int MinElementCount = 100000;

        /// <summary>
        /// Pooled view of the range [InnerArrayOffset, InnerArrayOffset+Length) of a segment's
        /// array. The indexer keeps access inside that range, but InnerArray exposes the whole
        /// shared array, so bulk copies through it must add InnerArrayOffset themselves and stay
        /// within Length.
        /// </summary>
        public class ArrayChunkWrapper : PoolableDirtyObject<ArrayChunkWrapper>, IList<TData>, IDisposable
        {
            private ConcurrentArraySegment<TData> arraySegmentRoot;
            private int largeArrayOffset;
            private int length;
            /// <summary>
            /// Keeps counting across pool reuse, so an enumerator from an earlier use of the same
            /// wrapper fails instead of reading the new range.
            /// </summary>
            private int version;
            private bool disposed;
            
            /// <summary>
            /// Called after the wrapper is taken from the pool. Clearing disposed lets the reused
            /// wrapper be disposed again.
            /// </summary>
            public void Reset(ConcurrentArraySegment<TData> arraySegment, int offset, int chunkLength)
            {
                arraySegmentRoot = arraySegment;
                largeArrayOffset = offset;
                length = chunkLength;
                disposed = false;
            }

            public int Length { get { return length; } }
            public TData[] InnerArray { get { return arraySegmentRoot.innerArray; } }
            public int InnerArrayOffset { get { return largeArrayOffset; } }
            public int Version { get { return version; } }

            public TData this[int index]
            {
                get
                {
                    if (index < 0 || index >= length)
                        throw new IndexOutOfRangeException("Индекс за пределами диапазона");

                    var largeIndex = largeArrayOffset + index;
                    return arraySegmentRoot.innerArray[largeIndex];
                }
                set
                {
                    version++;
                    if (index < 0 || index >= length)
                        throw new IndexOutOfRangeException("Индекс за пределами диапазона");

                    var largeIndex = largeArrayOffset + index;
                    arraySegmentRoot.innerArray[largeIndex] = value;
                }
            }

            public void Reverse()
            {
                version++;
                Array.Reverse(arraySegmentRoot.innerArray, largeArrayOffset, length);
            }

            public void Clear()
            {
                version++;
                Array.Clear(arraySegmentRoot.innerArray, largeArrayOffset, length);
            }

            /// <summary>
            /// Copies count items between two chunks, possibly of different segments, after
            /// checking both ranges. A start index equal to a chunk's length is rejected even when
            /// count is zero. Only the target's version changes.
            /// </summary>
            public static void CopyTo(ArrayChunkWrapper sourceChunk, ArrayChunkWrapper targetChunk, int sourceStartIndex, int targetStartIndex, int count)
            {
                if (sourceStartIndex < 0 || sourceStartIndex >= sourceChunk.length)
                    throw new IndexOutOfRangeException("sourceStartIndex");
                if (sourceStartIndex + count > sourceChunk.length)
                    throw new IndexOutOfRangeException("count");
                if (targetStartIndex < 0 || targetStartIndex >= targetChunk.length)
                    throw new IndexOutOfRangeException("targetStartIndex");
                if (targetStartIndex + count > targetChunk.length)
                    throw new IndexOutOfRangeException("count");
                
                targetChunk.version++;

                Array.Copy(
                    sourceChunk.arraySegmentRoot.innerArray,
                    sourceChunk.largeArrayOffset + sourceStartIndex,
                    targetChunk.arraySegmentRoot.innerArray,
                    targetChunk.largeArrayOffset + targetStartIndex,
                    count);
            }
            
            public IEnumerator<TData> GetEnumerator()
            {
                return new Enumerator(this);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            private struct Enumerator : IEnumerator<TData>
            {
                private int index;
                private TData current;
                private readonly ArrayChunkWrapper arrayChunk;
                private readonly int enumVersion;

                public Enumerator(ArrayChunkWrapper arrayChunk)
                {
                    this.arrayChunk = arrayChunk;
                    index = 0;
                    enumVersion = arrayChunk.version;
                    current = default(TData);
                }

                public void Dispose()
                {
                }

                public bool MoveNext()
                {
                    var localChunk = arrayChunk;
                    if (enumVersion == localChunk.version && index < localChunk.length)
                    {
                        current = localChunk[index];
                        index++;

                        return true;
                    }

                    return MoveNextRare();
                }

                private bool MoveNextRare()
                {
                    if (enumVersion != arrayChunk.version)
                        throw new InvalidOperationException(string.Format("Collection {0} has been modified outside enumeration", arrayChunk.GetType()));

                    index = arrayChunk.length + 1;
                    current = default(TData);
                    return false;
                }

                public void Reset()
                {
                    if (enumVersion != arrayChunk.version)
                        throw new InvalidOperationException(string.Format("Collection {0} has been modified outside enumeration", arrayChunk.GetType()));

                    index = 0;
                    current = default(TData);
                }

                public TData Current
                {
                    get { return current; }
                }

                object IEnumerator.Current
                {
                    get { return Current; }
                }
            }

            /// <summary>
            /// The flag makes repeated Dispose calls harmless, so each use of the wrapper counts
            /// back to its segment once.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                    return;
                
                disposed = true;
                version++;
                ReturnToPool(false);
            }

            /// <summary>
            /// Counts the chunk back to its segment, which may send the segment to its pool if it
            /// is finished and this was its last chunk. Dropping the reference leaves the pooled
            /// wrapper holding no segment, so any access after that fails.
            /// </summary>
            protected override void BeforeReturnToPool()
            {
                version++;
                arraySegmentRoot.ReturnChunk();
                arraySegmentRoot = null;
            }

            int IList<TData>.IndexOf(TData item)
            {
                throw new NotImplementedException();
            }

            void IList<TData>.Insert(int index, TData item)
            {
                throw new NotImplementedException();
            }

            void IList<TData>.RemoveAt(int index)
            {
                throw new NotImplementedException();
            }

            TData IList<TData>.this[int index] { get { return this[index]; } set { this[index] = value; } }

            void ICollection<TData>.Add(TData item)
            {
                throw new NotImplementedException();
            }

            void ICollection<TData>.Clear()
            {
                Clear();
            }

            bool ICollection<TData>.Contains(TData item)
            {
                throw new NotImplementedException();
            }

            void ICollection<TData>.CopyTo(TData[] array, int arrayIndex)
            {
                version++;
                Array.Copy(arraySegmentRoot.innerArray, largeArrayOffset, array, arrayIndex, Length);
            }

            int ICollection<TData>.Count { get { return Length; } }

            bool ICollection<TData>.IsReadOnly { get { return true; } }

            bool ICollection<TData>.Remove(TData item)
            {
                throw new NotImplementedException();
            }

            IEnumerator<TData> IEnumerable<TData>.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
