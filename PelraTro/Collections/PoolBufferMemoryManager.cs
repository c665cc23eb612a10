/*
 * Backs a CircularBuffer with a chunk of a shared pooled segment, sized by Initialize to the
 * buffer's capacity. Element access goes through the chunk's bounds-checked indexer, while
 * InnerArray and InnerArrayOffset expose the shared array for bulk copies. Dispose hands the chunk
 * back once, and later calls do nothing.
 */
using PelraTro.ObjectPool;

namespace PelraTro.Collections
{
    public class PoolBufferMemoryManager<T> : IBufferMemoryManager<T>
    {
        private ConcurrentArraySegment<T>.ArrayChunkWrapper arrayChunk;

        public void Initialize(int capacity)
        {
            arrayChunk = ConcurrentArraySegmentManager<T>.Instance.GetArrayChunk(capacity);
        }

        public T this[int idx]
        {
            get { return arrayChunk[idx]; }
            set { arrayChunk[idx] = value; }
        }

        public T[] InnerArray { get { return arrayChunk.InnerArray; } }
        public int InnerArrayOffset { get { return arrayChunk.InnerArrayOffset; } }

        public void Clear()
        {
            arrayChunk.Clear();
        }

        public void Dispose()
        {
            if (arrayChunk == null)
                return;

            arrayChunk.Dispose();
            arrayChunk = null;
        }
    }
}
