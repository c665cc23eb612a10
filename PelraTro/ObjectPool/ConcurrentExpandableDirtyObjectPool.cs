/*
 * Lock-free pool of reusable objects of one type, kept in a ConcurrentQueue with counters for
 * pooled and handed-out objects. GetObject dequeues an object or, when the queue is empty, creates
 * a new one, so the pool grows on demand. ReturnObject takes an object back only while fewer than
 * maxCapacity are pooled and the object wasn't made through CreateObject. Rejected objects are
 * left to the garbage collector with their finalizer suppressed, so they don't try to return
 * again.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace PelraTro.ObjectPool
{
    public class ConcurrentExpandableDirtyObjectPool<TPoolObject> : IDirtyObjectPool<TPoolObject>, IDirtyObjectReleaser where TPoolObject : PoolableDirtyObject<TPoolObject>, new()
    {
        /// <summary>
        /// Holds one pool per closed type; Initialize replaces any earlier instance.
        /// </summary>
        public static ConcurrentExpandableDirtyObjectPool<TPoolObject> Instance;

        private readonly ConcurrentQueue<TPoolObject> innerObjectContainer;

        private long countOutside;
        private long countAvailable;
        private readonly int maxCapacity;

        public long CountAvailable { get { return Interlocked.Read(ref countAvailable); } }
        public long CountOutside { get { return Interlocked.Read(ref countOutside); } }
        
        /// <summary>
        /// Preallocates defaultPoolCapacity objects and registers the pool with
        /// DirtyObjectPoolContainer so ReturnToPool can find it by type.
        /// </summary>
        public static void Initialize(int defaultPoolCapacity, int maxPoolCapacity)
        {
            Instance = new ConcurrentExpandableDirtyObjectPool<TPoolObject>(defaultPoolCapacity, maxPoolCapacity);
        }

        private ConcurrentExpandableDirtyObjectPool(int defaultPoolCapacity, int maxPoolCapacity)
        {
            DirtyObjectPoolContainer.RegisterPool<TPoolObject>(this);
            innerObjectContainer = new ConcurrentQueue<TPoolObject>();
            maxCapacity = maxPoolCapacity;

            for (var i = 0; i < defaultPoolCapacity; i++)
            {
                var dirtyObject = new TPoolObject();
                innerObjectContainer.Enqueue(dirtyObject);
                Interlocked.Increment(ref countAvailable);
            }
        }

        public TPoolObject GetObject()
        {
            TPoolObject obj;
            if (innerObjectContainer.TryDequeue(out obj))
            {
                Interlocked.Increment(ref countOutside);
                Interlocked.Decrement(ref countAvailable);
                return obj;
            }

            // A newly made object still counts as outside, so the pool accepts it back like any
            // other object.
            Interlocked.Increment(ref countOutside);
            return new TPoolObject();
        }

        /// <summary>
        /// Objects from a custom creator are counted as outside but flagged, so ReturnObject never
        /// pools them.
        /// </summary>
        public TPoolObject CreateObject(Func<TPoolObject> creator)
        {
            Interlocked.Increment(ref countOutside);
            var obj = creator.Invoke();
            obj.ManualCreated = true;
            return obj;
        }

        public bool ReturnObject(PoolableDirtyObjectBase obj)
        {
            var typedObj = (TPoolObject)obj;
            // Resets the reference count so the next owner starts from zero.
            typedObj.ClearReferences();

            // a place in the pool is taken by the same compare-exchange that checks it
            long curAvailable;
            do
                curAvailable = Interlocked.Read(ref countAvailable);
            while (curAvailable < maxCapacity && !obj.ManualCreated && Interlocked.CompareExchange(ref countAvailable, curAvailable + 1, curAvailable) != curAvailable);
            // curAvailable below the cap here means the compare-exchange succeeded and a slot was
            // reserved. With a cap of 1024 and 1023 pooled, two racing returns both read 1023; one
            // moves it to 1024, and the other rereads 1024 and is rejected.
            if (curAvailable < maxCapacity && !obj.ManualCreated)
            {
                Interlocked.Decrement(ref countOutside);
                innerObjectContainer.Enqueue(typedObj);
                return true;
            }
            // Stops the finalizer from running on the rejected object, since it would otherwise
            // try to return the object again.
            GC.SuppressFinalize(obj);
            Interlocked.Decrement(ref countOutside);
            if (curAvailable >= maxCapacity)
                Trace.TraceWarning("!!!!!!!!!!! Pool max limit exceeded: Count={0} Type={1}", curAvailable, obj.Type.FullName);

            if (obj.ManualCreated)
                Trace.TraceWarning("!!!!!!!!!!! Return manual created obj -> to GC. Type={0}", obj.Type.FullName);

            return false;
        }
    }
}
