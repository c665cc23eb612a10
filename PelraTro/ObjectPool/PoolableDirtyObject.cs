/*
 * Base for pooled objects: tracks a reference count and returns the object to the pool registered
 * for its runtime type. The finalizer also sends objects back, so an object dropped without
 * disposal is resurrected into the pool. ReRegisterForFinalize lets the same object be caught
 * again the next time it is dropped.
 */
using System;

namespace PelraTro.ObjectPool
{
    public abstract class PoolableDirtyObjectBase
    {
        /// <summary>
        /// The runtime type is the key used to find the pool, so each subclass needs its own
        /// registered pool.
        /// </summary>
        internal readonly Type Type;
        private int referenceCount;
        internal bool ManualCreated;

        protected PoolableDirtyObjectBase()
        {
            Type = GetType();
        }

        ~PoolableDirtyObjectBase()
        {
            if (ReturnToPool(true))
                GC.ReRegisterForFinalize(this);
        }

        public void ClearReferences()
        {
            referenceCount = 0;
        }

        public void SetReferenceCount(int refCount)
        {
            referenceCount = refCount;
        }

        public void AddReference()
        {
            referenceCount++;
        }

        /// <summary>
        /// Returns the object to its pool when the count falls from 1 to 0.
        /// </summary>
        public void RemoveReference()
        {
            if (--referenceCount == 0)
                ReturnToPool(false);
        }

        /// <summary>
        /// Returns object to pool; calls BeforeReturnToPool() unless called from the finalizer
        /// </summary>
        /// <returns>true if the object returned to pool</returns>
        public bool ReturnToPool(bool fromFinalizer)
        {
            if (DirtyObjectPoolContainer.Disabled)
                return false;

            if (!fromFinalizer)
                BeforeReturnToPool();

            return DirtyObjectPoolContainer.ReleaseObject(Type, this);
        }

        protected virtual void BeforeReturnToPool()
        {
        }
    }

    /// <summary>
    /// Carries the derived type as a parameter, so pools can constrain their objects to their own
    /// type.
    /// </summary>
    public class PoolableDirtyObject<TDerived> : PoolableDirtyObjectBase where TDerived : PoolableDirtyObject<TDerived>
    {
    }
}
