/*
 * Pooled holder for one order book snapshot: sorted bid and ask levels in pooled array chunks, the
 * exchange and security, and the positions of the largest-volume levels. Reset fills every field
 * after the object is taken from the pool.
 */
using PelraTro.ObjectPool;

namespace PelraTro.Model
{
    public class DomSnapshot : PoolableDirtyObject<DomSnapshot>
    {
        public ConcurrentArraySegment<DomLevel>.ArrayChunkWrapper SortedBids;
        public ConcurrentArraySegment<DomLevel>.ArrayChunkWrapper SortedAsks;
        public string Exchange;
        public string Security;
        public int MaxBidsVolumeIndex;
        public int MaxAsksVolumeIndex;

        public void Reset(ConcurrentArraySegment<DomLevel>.ArrayChunkWrapper sortedBids, ConcurrentArraySegment<DomLevel>.ArrayChunkWrapper sortedAsks,
            string exchange, string security, int maxBidsVolumeIndex, int maxAsksVolumeIndex)
        {
            SortedBids = sortedBids;
            SortedAsks = sortedAsks;
            Exchange = exchange;
            Security = security;
            MaxBidsVolumeIndex = maxBidsVolumeIndex;
            MaxAsksVolumeIndex = maxAsksVolumeIndex;
        }

        /// <summary>
        /// Both chunks are disposed without a null check, so Reset must have set them before the
        /// snapshot returns to the pool. Disposing them hands their space back to their segments.
        /// </summary>
        protected override void BeforeReturnToPool()
        {
            SortedBids.Dispose();
            SortedBids = null;
            SortedAsks.Dispose();
            SortedAsks = null;
        }
    }
}
