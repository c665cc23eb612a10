/*
 * Wraps one TickCollection and forwards registering, unregistering, adding, selecting and clearing
 * ticks to it unchanged, so how duplicates, unknown symbols or a full buffer are handled is
 * decided there.
 */
using System.Collections.Generic;

namespace PelraTro.Collections
{
    public class SymbolManager
    {
        /// <summary>
        /// 已注册symbol集合代表关注的symbol(tick数据管理)
        /// </summary>
        private readonly TickCollection ticks;

        /// <summary>
        /// The capacity goes straight to TickCollection; the collection is set once here, since the
        /// field is readonly and no method replaces it.
        /// </summary>
        public SymbolManager(int tickBufferCapacity)
        {
            this.ticks = new TickCollection(tickBufferCapacity);
        }

        /// <summary>
        /// tick集合市场可见
        /// </summary>
        /// <param name="security"></param>
        public void RegisterSecurity(string security)
        {
            ticks.RegisterSecurity(security);
        }

        /// <summary>
        /// tick集合市场不可见
        /// </summary>
        /// <param name="security"></param>
        public void UnregisterSecurity(string security)
        {
            ticks.UnregisterSecurity(security);
        }

        /// <summary>
        /// tick集合追加tick
        /// </summary>
        /// <param name="tick"></param>
        public void AddTick(PelteTra.Trade tick)
        {
            ticks.Add(tick);
        }

        /// <summary>
        /// 获取tick集合指定symbol的tick
        /// </summary>
        /// <param name="symbol"></param>
        public IEnumerable<PelteTra.Trade> SelectTicks(string symbol)
        {
            return ticks.SelectTicks(symbol);
        }

        /// <summary>
        /// tick集合被清除
        /// </summary>
        public void ClearTicks()
        {
            ticks.Clear();
        }
    }
}
