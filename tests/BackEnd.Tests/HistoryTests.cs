/*
 * Checks bar history on a connector linked to a test server, where a helper loads ten one-minute
 * SBER bars whose close equals their minute offset from Start. One test reads the bars through the
 * blocking calls and the other through the callback calls. Both expect bars oldest first and an
 * empty result for the unknown security XXXX.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jelly;
using PelraTro.Collections;
using PelteTra;
using Xunit;

namespace BackEnd.Tests
{
    public class HistoryTests
    {
        static readonly DateTime Start = new DateTime(2026, 12, 1, 10, 0, 0);

        // ten minute bars of SBER, closing at 10:01 ... 10:10
        static TestConnector WithBars(out TradingServer server)
        {
            var connector = World.Connected(out server);
            // Bar i closes at Start plus i minutes with close i, so an expected close also names
            // the minute at which that bar closes.
            server.AddBars("SBER", Bar.BarsInterval.Min1, Enumerable.Range(1, 10).Select(i =>
                new Bar { datetime = Start.AddMinutes(i), open = i, high = i + 1, low = i - 1, close = i, volume = 10 * i }));
            return connector;
        }

        [Fact]
        public void BlockingHistoryGivesBarsInTimeOrder()
        {
            TradingServer server;
            var connector = WithBars(out server);

            // The three newest bars at or before 10:05 are bars 3, 4 and 5, and they come back
            // oldest first.
            var chunk = connector.GetHistoryOfTime("SBER", Start.AddMinutes(5), Bar.BarsInterval.Min1, 3);
            Assert.Equal(new double[] { 3, 4, 5 }, chunk.Select(b => b.close));
            Assert.Equal(0, connector.GetHistoryOfTime("XXXX", Start.AddMinutes(5), Bar.BarsInterval.Min1, 3).Length);
            Assert.Equal(0, connector.Inner.requestHistory("EQ", "XXXX", Bar.BarsInterval.Min1, Start.AddDays(1), 3).Length);

            // exactly the list's capacity
            var bars = connector.GetBars("EQ", "SBER", Bar.BarsInterval.Min1, Start.AddMinutes(10), 10);
            Assert.Equal(10, bars.Count);
            Assert.Equal("1 Min", bars.TimeFrame.Name);
            Assert.Equal(Start.AddMinutes(1), bars.TimeFrom);
            Assert.Equal(Start.AddMinutes(10), bars.TimeTo);
            // Index 3 holds the bar closing at 10:04 and index 4 the bar closing at 10:05, so a
            // time inside a minute maps to the bar that closes after it.
            Assert.Equal(4, bars.GetBarIndex(Start.AddMinutes(4.5)));
            Assert.Equal(new[] { 9f, 10f }, new[] { bars[8].Close, bars[9].Close });
            Assert.Equal(3, connector.GetBars("EQ", "SBER", Bar.BarsInterval.Min1, 3).Count);
            Assert.Equal(0, connector.GetBars("EQ", "XXXX", Bar.BarsInterval.Min1, 3).Count);

            var newBars = new List<PelraTro.Model.Bar>();
            // Only bars that follow an earlier one are recorded, because previous has a value only
            // then.
            bars.OnNewBar += (bar, previous) => { if (previous.HasValue) newBars.Add(bar); };
            // 10:10:30 lies past the last close of 10:10, so it opens an eleventh bar closing at
            // 10:11. The tick at 10:10:45 then merges into that bar, leaving close 12 and volume 5
            // plus 5.
            bars.Add(new PelraTro.Model.Bar(11, 11, 11, 11, 5, Start.AddMinutes(10.5).Ticks));
            bars.Add(new PelraTro.Model.Bar(12, 12, 12, 12, 5, Start.AddMinutes(10.75).Ticks));
            Assert.Equal(11, bars.Count);
            Assert.Equal(Start.AddMinutes(11), newBars.Single().TimeClose);
            Assert.Equal(12, bars.Last.Close);
            Assert.Equal(10, bars.Last.Volume);
        }

        [Fact]
        public void CallbackHistoryGivesBarsInTimeOrder()
        {
            TradingServer server;
            var connector = WithBars(out server);
            IBarList bars = null;
            var chunks = new List<Bar[]>();

            connector.GetBars("SBER", Start.AddMinutes(8), Bar.BarsInterval.Min1, 5, list => bars = list);
            connector.GetHistoryOfTime("SBER", Start.AddMinutes(3), Bar.BarsInterval.Min1, 2, chunk => chunks.Add(chunk.ToArray()));
            connector.GetHistoryOfTime("XXXX", Start.AddMinutes(3), Bar.BarsInterval.Min1, 2, chunk => chunks.Add(chunk.ToArray()));
            connector.WaitFor(() => bars != null && chunks.Count == 2);

            // Take(bars.Count) limits the check to the filled bars. Five bars up to 10:08 are
            // closes 4 to 8, so TimeFrom is 10:04.
            Assert.Equal(new[] { 4f, 5f, 6f, 7f, 8f }, bars.Select(b => b.Close).Take(bars.Count));
            Assert.Equal(Start.AddMinutes(4), bars.TimeFrom);
            // The reply for XXXX is expected to arrive first, so chunks are indexed by arrival,
            // not by request order.
            Assert.Empty(chunks[0]);
            Assert.Equal(new double[] { 2, 3 }, chunks[1].Select(b => b.close));
        }
    }
}
