/*
 * An indexed buffer backed by an offset inner array, initialized with a capacity, clearable and
 * disposable.
 */
using System;

namespace PelraTro.Collections
{
    public interface IBufferMemoryManager<T> : IDisposable
    {
        void Initialize(int capacity);

        T this[int idx] { get; set; }

        T[] InnerArray { get; }

        int InnerArrayOffset { get; }

        // Полная очистка всего
        void Clear();
    }
}
