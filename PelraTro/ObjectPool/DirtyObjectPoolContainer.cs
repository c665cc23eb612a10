/*
 * Global registry that maps each pooled object type to the pool that releases it, used by objects
 * returning themselves to a pool. RegisterPool overwrites any earlier pool for the type, and
 * ReleaseObject throws KeyNotFoundException for a type with none. Setting Disabled stops every
 * ReturnToPool call before it reaches the registry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PelraTro.ObjectPool
{
    public static class DirtyObjectPoolContainer
    {
        public static bool Disabled;
        private static readonly ConcurrentDictionary<Type, IDirtyObjectReleaser> Pools = new ConcurrentDictionary<Type, IDirtyObjectReleaser>();

        public static void RegisterPool<TPoolObject>(IDirtyObjectReleaser objectPool) where TPoolObject : class, new()
        {
            var poolType = typeof(TPoolObject);
            Pools[poolType] = objectPool;
        }

        public static bool ReleaseObject(Type objectType, PoolableDirtyObjectBase obj)
        {
            return Pools[objectType].ReturnObject(obj);
        }

        public static IEnumerable<KeyValuePair<Type, IDirtyObjectReleaser>> GetAllPools()
        {
            return Pools;
        }
    }
}
