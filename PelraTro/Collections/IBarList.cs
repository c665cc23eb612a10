using System;
using System.Collections.Generic;
using PelraTro.Model;
using PelraTro.ObjectPool;

namespace PelraTro.Collections
{
    // Описывает любых ArraySegment баров
    public interface IBarList : IEnumerable<Bar>, IDisposable
    {
        int Count { get; }

        Bar this[int index] { get; }

        Bar Last { get; }

        TimeFrame TimeFrame { get; set; }

        /// <summary>
        /// TimeFrom and TimeTo have no setters here; of the time properties only TimeFrame can be
        /// reassigned through this interface.
        /// </summary>
        DateTime TimeFrom { get; }
        DateTime TimeTo { get; }

        /// <summary>
        /// Read-only through this interface; callers raise it with IncreaseVersion.
        /// </summary>
        int Version { get; }
        void InsertRangeToBegin(ConcurrentArraySegment<Bar>.ArrayChunkWrapper bars, int count = 0);

        void Add(Bar bar);

        // очистить коллекцию
        void Clear();

        void IncreaseVersion();

        // Индекс бара, который имеет ПЕРВЫЙ(если несколько,то первый) TimeClose не меньше, чем указанная: time.
        // Если индекса такого нет, возвращает Count или -1
        int GetBarIndex(DateTime time);

        // событие на добавления нового бара в ряд
        // замещает внутренние данные(нового нет!). Дополнительный параметр - предыдущий бар
        event Action<Bar, Bar?> OnNewBar;
    }

    /// <summary>
    /// Straight is the zero value, so a default BufferDirection means Straight.
    /// </summary>
    public enum BufferDirection
    {
        Straight,
        Reversed
    }
}
