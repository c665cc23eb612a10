/*
 * Keeps the latest trades for each registered security in a fixed-size circular buffer and counts
 * that security's subscribers. RegisterSecurity creates the buffer on first use and otherwise
 * increments the count. UnregisterSecurity decrements the count and empties the buffer at zero,
 * but both the buffer and its map entry stay. Add routes a trade to its security's buffer, and
 * SelectTicks exposes that buffer directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraTro.Collections
{
    internal class TickCollection
    {
        private readonly Dictionary<string, CircularBuffer<PelteTra.Trade>> ticksMap;
        private readonly Dictionary<string, int> subscribersCountMap;
        private readonly int bufferCapacity;

        internal TickCollection(int bufferCapacity)
        {
            this.bufferCapacity = bufferCapacity;
            ticksMap = new Dictionary<string, CircularBuffer<PelteTra.Trade>>();
            subscribersCountMap = new Dictionary<string, int>();
        }

        internal void Add(PelteTra.Trade tick)
        {
            // Throws KeyNotFoundException for a security that was never registered. A trade pushed
            // out of a full buffer is discarded.
            var circ = ticksMap[tick.security_name];
            PelteTra.Trade dummy;
            circ.Add(tick, out dummy);
        }

        internal void Clear()
        {
            // Keys are copied first so the loops run over a snapshot. Buffers and entries stay and
            // only contents and counts reset, so a later RegisterSecurity on such a security
            // counts from 0 to 1.
            foreach (var symbol in ticksMap.Keys.ToList())
            {
                var ticks = ticksMap[symbol];
                ticks.Clear();
            }
            foreach (var security in subscribersCountMap.Keys.ToList())
            {
                subscribersCountMap[security] = 0;
            }
        }

        internal IEnumerable<PelteTra.Trade> SelectTicks(string symbol)
        {
            // Returns the live buffer, not a copy, so adding a trade while a caller enumerates it
            // makes that enumeration throw.
            if (ticksMap.ContainsKey(symbol))
                return ticksMap[symbol];

            System.Diagnostics.Trace.TraceError("SelectTicks() for not subscribed security {0}", symbol);
            return Enumerable.Empty<PelteTra.Trade>();
        }

        public void RegisterSecurity(string security)
        {
            if (ticksMap.ContainsKey(security))
            {
                subscribersCountMap[security]++;
                return;
            }

            ticksMap[security] = new CircularBuffer<PelteTra.Trade>(bufferCapacity, new ArrayBufferMemoryManager<PelteTra.Trade>(), BufferDirection.Straight);
            subscribersCountMap[security] = 1;
        }

        public void UnregisterSecurity(string security)
        {
            if (!subscribersCountMap.ContainsKey(security))
            {
                System.Diagnostics.Trace.TraceError("UnregisterSecurity() for not subscribed security {0}", security);
                return;
            }

            var subscribers = subscribersCountMap[security] - 1;
            if (subscribers < 0)
            {
                System.Diagnostics.Trace.TraceError("UnregisterSecurity() calls more than RegisterSecurity() for {0}", security);
            }
            // Extra unregister calls are logged, and the count is clamped so it never drops below
            // zero.
            subscribers = Math.Max(0, subscribers);

            // At zero the buffer is emptied but kept, so registering again reuses it.
            if (subscribers == 0)
            {
                ticksMap[security].Clear();
            }
            subscribersCountMap[security] = subscribers;
        }
    }
}
