using System.Collections.Concurrent;

namespace PelraTro.ObjectPool
{
    /// <summary>
    /// ReturnObject takes PoolableDirtyObjectBase rather than a type parameter, so this interface
    /// is non-generic.
    /// </summary>
    public interface IDirtyObjectReleaser
    {
        long CountAvailable { get; }
        long CountOutside { get; }

        // возвращает bool - возвращен ли объект пула (?результат) 
        bool ReturnObject(PoolableDirtyObjectBase obj);
    }
}
