/*
 * Keeps a time-ordered series of bars in a buffer rented from ConcurrentArraySegmentManager, with
 * lastIndex marking the last filled slot so that Count is lastIndex + 1. Add merges each incoming
 * bar into the last slot through the time frame's calculator, then drains the calculator's
 * BarsCache, appending new bars and raising OnNewBar. InsertRangeToBegin shifts the existing bars
 * right and copies the given bars in front of them, moving to a larger rented chunk when needed
 * and disposing the old one. GetBarIndex binary-searches TimeClose, so the bars must stay in
 * ascending TimeClose order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using PelraTro.Model;
using PelraTro.ObjectPool;

namespace PelraTro.Collections
{
    public class BarCollection : IBarList
    {
        // расчетчик текущего РУ
        private TimeFrameCalculator calculator;

        // Внутренний буфер
        private ConcurrentArraySegment<Bar>.ArrayChunkWrapper barChunk;
        /// <summary>
        /// Chunk size requested at construction, also added as extra headroom when
        /// InsertRangeToBegin grows the buffer.
        /// </summary>
        private readonly int defaultCapacity;

        private TimeFrame timeframe;
        public TimeFrame TimeFrame
        {
            get { return timeframe; }
            set
            {
                if (value == null || value.Calculator == null)
                {
                    throw new NullReferenceException("timeframe or calculator cannot be null!");
                }

                // Switching the time frame empties the series first; only the index is reset and
                // the buffer itself is kept.
                Clear();
                timeframe = value;
                calculator = value.Calculator;
            }
        }

        /// <summary>
        /// Requires a time frame with a calculator; the TimeFrame setter applies the same check.
        /// </summary>
        public BarCollection(TimeFrame timeframe, int defaultCapacity)
        {
            if (timeframe.Calculator == null)
            {
                throw new ArgumentException("TimeFrame calculator must be defined");
            }

            // -1 means empty; Count, TimeFrom, TimeTo and GetBarIndex all read a negative
            // lastIndex as no bars.
            lastIndex = -1;
            this.timeframe = timeframe;
            this.defaultCapacity = defaultCapacity;
            calculator = this.timeframe.Calculator;

            // The buffer is rented from the shared pool and handed back in Dispose.
            barChunk = ConcurrentArraySegmentManager<Bar>.Instance.GetArrayChunk(defaultCapacity);
            versionDelta = 0;
        }

        // реализаци IBarList
        #region Implements IBarList

        public int Count
        {
            get
            {
                return lastIndex + 1;
            }
        }

        public int Capacity
        {
            get
            {
                return barChunk.Length;
            }
        }

        private int lastIndex;
        public Bar Last
        {
            get
            {
                return barChunk[lastIndex];
            }
        }

        public Bar this[int index]
        {
            get
            {
                // An out-of-range index returns a default Bar instead of throwing.
                if (index < 0 || index > lastIndex)
                {
                    return new Bar();
                }

                return barChunk[index];
            }
        }

        // Вставляем НОВЫЕ бары в начало коллекции
        public void InsertRangeToBegin(ConcurrentArraySegment<Bar>.ArrayChunkWrapper barsToInsert, int count = 0)
        {
            // если нечего добавлять, то выходим
            if (barsToInsert == null || barsToInsert.Length == 0)
            {
                return;
            }
            // A positive count takes only the first count bars of barsToInsert; zero or a negative
            // value takes all of them.
            if (count > 0 && barsToInsert.Length < count)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            int currCount = this.Count;
            int currCapacity = this.Capacity;
            int addCount = count <= 0 ? barsToInsert.Length : count;
            int newCount = currCount + addCount;

            bool needToResize = newCount > currCapacity;
            var newArray = this.barChunk;
            if (needToResize)
            {
                // меняется размер буфера
                int barsCnt = Math.Max(currCapacity * 2, newCount + this.defaultCapacity);
                // Grows to the larger of double the capacity and the needed size plus
                // defaultCapacity: capacity 100, 90 bars stored, 20 inserted and defaultCapacity
                // 50 give max(200, 160) = 200.
                newArray = ConcurrentArraySegmentManager<Bar>.Instance.GetArrayChunk(barsCnt);
            }

            if (currCount > 0)
            {
                // Existing bars move right by addCount so the inserted block can fill slots 0 to
                // addCount - 1.
                ConcurrentArraySegment<Bar>.ArrayChunkWrapper.CopyTo(this.barChunk, newArray, 0, addCount, currCount);
            }

            ConcurrentArraySegment<Bar>.ArrayChunkWrapper.CopyTo(barsToInsert, newArray, 0, 0, addCount);

            lastIndex += addCount;

            // The old chunk is released only after both copies have read from it.
            if (needToResize)
            {
                // Dispose прежнего массива
                barChunk.Dispose();
            }

            this.barChunk = newArray;
        }

        // добавить расчитанный Bar со следующим(после предыдущего!) RoundTime
        public void Add(Bar bar)
        {
            // возможно меняли РУ, тогда его калькулятор изменился на новый!
            calculator = TimeFrame.Calculator;

            // если коллекция пуста, создаем бар-заготовку для следующего bar-а
            if (lastIndex < 0)
            {
                // Rounds the incoming close time to the time frame boundary before the seed bar is
                // built from it.
                bar.TicksClose = calculator.GetRoundTime(bar.TimeClose).Ticks;

                // Seed bar with all four prices set to the incoming Open and zero volume, so
                // MergeBars below builds the first real bar from it.
                Bar resBar = new Bar(bar.Open, bar.Open, bar.Open, bar.Open, 0, bar.TicksClose, 0);

                barChunk[++lastIndex] = resBar;
            }

            // мержим поступающую фиксу
            Bar resultBar = calculator.MergeBars(Last, bar);

            // если фикса правильная - заменяем в наборе
            // иначе - стираем заготовку
            if (resultBar.Volume > 0)
            {
                barChunk[lastIndex] = resultBar;
            }
            else
            {
                // A zero-volume merge result removes the last slot, whether it was the fresh seed
                // or an earlier bar.
                lastIndex--;
            }

            // достаем паразитные(набранные из-за смещения РУ в прошлое) бары из кеша калькулятора
            while (calculator.BarsCache.Count > 0)
            {
                var cacheItem = calculator.BarsCache.Dequeue();
                var newBar = cacheItem.Bar;

                // Entries not marked new only raise OnNewBar with no previous bar and are not
                // stored.
                if (cacheItem.IsNew == false)
                {
                    // это просто копия - обновляем хвост внешним event-ом
                    if (OnNewBar != null)
                    {
                        OnNewBar(newBar, null);
                    }
                    continue;
                }

                // если буфер кончился - расширяем!
                if (++lastIndex >= Capacity)
                {
                    // An append past the end doubles the buffer: with 64 slots full, the 65th bar
                    // moves everything into a 128-slot chunk.
                    var newArray = ConcurrentArraySegmentManager<Bar>.Instance.GetArrayChunk(Capacity * 2);
                    ConcurrentArraySegment<Bar>.ArrayChunkWrapper.CopyTo(barChunk, newArray, 0, 0, Capacity);
                    barChunk.Dispose();
                    barChunk = newArray;
                }

                barChunk[lastIndex] = newBar;

                if (OnNewBar != null)
                {
                    // The second argument is the bar before the one just appended, or null when
                    // that bar sits at index 0.
                    OnNewBar(newBar, lastIndex <= 0 ? (Bar?) null : barChunk[lastIndex - 1]);
                }
            }
        }

        // очистить коллекцию
        public void Clear()
        {
            // Only resets the index; the chunk and its contents stay allocated for reuse.
            lastIndex = -1;
        }

        // время первого(или равно TimeFrom) бара в коллекции
        public DateTime TimeFrom
        {
            get { return lastIndex < 0 ? EmptyDatetime : barChunk[0].TimeClose; }
        }

        // время последнего(или равно TimeTo) бара в коллекции
        public DateTime TimeTo
        {
            get { return lastIndex < 0 ? EmptyDatetime : barChunk[lastIndex].TimeClose; }
        }

        /// <summary>
        /// Returned by TimeFrom and TimeTo when the collection is empty.
        /// </summary>
        public static readonly DateTime EmptyDatetime = new DateTime(1970, 1, 1);

        // Индекс бара, который имеет ПЕРВЫЙ(если несколько,то первый) TimeClose не меньше, чем указанная: time.
        // Если индекса такого нет, возвращает Count или -1. означающие - вне диапазона
        public int GetBarIndex(DateTime time)
        {
            if (lastIndex < 0)
            {
                return -1;
            }

            // Inside the stored range, a lower-bound search finds the first bar whose TimeClose is
            // not earlier than time.
            if (TimeFrom <= time && time <= TimeTo)
            {
                // бинарный поиск
                int left = 0, right = lastIndex;
                while (left < right)
                {
                    int middle = (left + right) / 2;
                    var barTime = barChunk[middle].TimeClose;
                    if (barTime < time)
                    {
                        left = middle + 1;
                    }
                    else
                    {
                        right = middle;
                    }
                }

                // Example: with closes 10:00, 10:05 and 10:10 and a time of 10:03, middle 1 gives
                // right = 1 (10:05 >= 10:03), then middle 0 gives left = 1 (10:00 < 10:03), so the
                // result is 1.
                return right;
            }

            // если время раньше первого бара, возвращаем признак, что нет в диапазоне 
            // если после последнего - признак конца диапазона
            return TimeFrom <= time ? this.Count : -1;
        }
        #endregion


        // # операций добавления в коллекцию бара(время закрытия меняется)
        private int versionDelta;
        public int Version
        {
            get
            {
                // Combines the chunk's own version with the number of IncreaseVersion calls.
                return barChunk.Version + versionDelta;
            }
        }

        public void IncreaseVersion()
        {
            versionDelta++;
        }

        /// <summary>
        /// Raised from Add for each bar drained from the calculator cache.
        /// </summary>
        public event Action<Bar, Bar?> OnNewBar;

        #region Implements the IDisposable

        public void Dispose()
        {
            if (barChunk != null)
            {
                barChunk.Dispose();
            }
            // Nulled after disposal so that a second Dispose call does nothing.
            barChunk = null;
        }

        public IEnumerator<Bar> GetEnumerator()
        {
            return barChunk.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return barChunk.GetEnumerator();
        }

        #endregion
    }
}
