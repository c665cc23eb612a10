using System;
using System.Collections.Concurrent;

namespace PelraTro.ObjectPool
{
    // Объектный пул dirty-объектов
    public interface IDirtyObjectPool<TPoolObject>
        where TPoolObject : PoolableDirtyObject<TPoolObject>, new()
    {
        // берет freeObject со дна
        TPoolObject GetObject();

        // Есть потребность создавать объекты определенным способом.
        TPoolObject CreateObject(Func<TPoolObject> creator);
    }
}
