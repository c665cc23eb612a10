/*
 * Keeps one shared ConcurrentArraySegment per TData and hands out chunks from it; when a chunk
 * cannot be taken, the segment is swapped for a new one under a lock and the request retried. The
 * current segment is read without locking, hence the volatile field.
 */
using System.Diagnostics;

namespace PelraTro.ObjectPool
{
    public class ConcurrentArraySegmentManager<TData>
    {
        /// <summary>
        /// One manager per closed TData type.
        /// </summary>
        public static ConcurrentArraySegmentManager<TData> Instance = new ConcurrentArraySegmentManager<TData>();
        volatile ConcurrentArraySegment<TData> arraySegment;

        readonly object arraySegmentSwapSyncRoot = new object();

        private ConcurrentArraySegmentManager()
        {
            arraySegment = DirtyPoolHelper.Get<ConcurrentArraySegment<TData>>();
            arraySegment.Reset(true);
        }

        public ConcurrentArraySegment<TData>.ArrayChunkWrapper GetArrayChunk(int chunkLength)
        {
            ConcurrentArraySegment<TData> oldArraySegment = arraySegment;
            ConcurrentArraySegment<TData>.ArrayChunkWrapper arraySegmentWrapper;
            bool endOfFreespace;
            while (!oldArraySegment.TryGetArrayChunk(chunkLength, out arraySegmentWrapper, out endOfFreespace))
            {
                lock (arraySegmentSwapSyncRoot)
                {
                    // Only the first thread to fail on a given segment replaces it; others that
                    // failed on the same segment find it swapped, skip creation and retry on the
                    // new one.
                    if (ReferenceEquals(oldArraySegment, arraySegment))
                    {
                        // reset before it is published: other threads read arraySegment outside the lock
                        ConcurrentArraySegment<TData> newArraySegment;
                        if (!endOfFreespace)
                        {
                            newArraySegment = DirtyPoolHelper.Get<ConcurrentArraySegment<TData>>();
                            newArraySegment.Reset(true);
                        }
                        else
                        {
                            // When the failure reports endOfFreespace, the replacement is sized to
                            // chunkLength and built through the expandable pool instead of
                            // DirtyPoolHelper.
                            Trace.TraceWarning("!!!!!!!! Too large ArrayChunkWrapper requested: Count={0} -> create new BIG array in LOH ({1})" , chunkLength, typeof(TData));
                            newArraySegment = ConcurrentExpandableDirtyObjectPool<ConcurrentArraySegment<TData>>.Instance
                                .CreateObject(() => new ConcurrentArraySegment<TData>(chunkLength));
                            newArraySegment.Reset(true);
                        }
                        arraySegment = newArraySegment;
                    }
                    oldArraySegment = arraySegment;
                }
            }

            return arraySegmentWrapper;
        }

    }
}
