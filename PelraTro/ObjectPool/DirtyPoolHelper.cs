/*
 * Gets pooled objects of any type, creating that type's pool on first request with nothing
 * preallocated and room for 1024 pooled objects.
 */
namespace PelraTro.ObjectPool
{
    public static class DirtyPoolHelper
    {
        private const int MaxPoolCapacity = 1024;
        private static readonly object syncRoot = new object();

        public static TDirtyObject Get<TDirtyObject>() where TDirtyObject : PoolableDirtyObject<TDirtyObject>, new()
        {
            // the pool is made on first use, unless the caller initialized it already
            if (ConcurrentExpandableDirtyObjectPool<TDirtyObject>.Instance == null)
            {
                // Checked again inside the lock, so two threads racing on first use create only
                // one pool.
                lock (syncRoot)
                {
                    if (ConcurrentExpandableDirtyObjectPool<TDirtyObject>.Instance == null)
                        ConcurrentExpandableDirtyObjectPool<TDirtyObject>.Initialize(0, MaxPoolCapacity);
                }
            }
            return ConcurrentExpandableDirtyObjectPool<TDirtyObject>.Instance.GetObject();
        }
    }
}
