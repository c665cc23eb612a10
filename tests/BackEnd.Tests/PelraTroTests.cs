/*
 * Unit tests for the lower-level parts. BarCollection merges incoming ticks into bars according to
 * its time frame's calculator, and CircularBuffer keeps only the newest items. SymbolManager
 * stores ticks per registered security, and array chunks are cut from shared pooled segments and
 * returned by reference count. LogServiceFactory hands out loggers and fires log events. Several
 * tests set process-wide static state, such as segment sizes, pool contents,
 * DirtyObjectPoolContainer.Disabled and log events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelraTro.Collections;
using PelraTro.Helpers;
using PelraTro.LogSevice;
using PelraTro.Model;
using PelraTro.ObjectPool;
using Xunit;

namespace BackEnd.Tests
{
    public class BarCollectionTests
    {
        static readonly DateTime Day = new DateTime(2026, 12, 7); // a Monday

        /// <summary>
        /// Stands for a single trade: a bar whose four prices all equal the trade price.
        /// </summary>
        static Bar Tick(float price, DateTime time, float volume = 1)
        {
            return new Bar(price, price, price, price, volume, time.Ticks);
        }

        // a collection that holds one bar from history
        static BarCollection Seeded(TimeFrameCalculator calculator, DateTime close, List<Bar> newBars)
        {
            // The time frame's name is unused here. Only its Calculator decides how ticks are
            // grouped, and the list starts with room for four bars.
            var bars = new BarCollection(new TimeFrame("test", "test", 0) { Calculator = calculator }, 4);
            var history = ConcurrentArraySegmentManager<Bar>.Instance.GetArrayChunk(1);
            history[0] = new Bar(100, 100, 100, 100, 1, close.Ticks);
            // Seeding through InsertRangeToBegin gives the list a last bar, which the ticks added
            // later are compared against.
            bars.InsertRangeToBegin(history);
            // The handler is attached after seeding and keeps only bars that follow an earlier
            // one, so each recorded bar is one opened by a tick.
            bars.OnNewBar += (bar, previous) => { if (previous.HasValue) newBars.Add(bar); };
            return bars;
        }

        [Fact]
        public void IntradayBarsMergeAPeriodAndOpenTheNextWithItsRoundedClose()
        {
            var newBars = new List<Bar>();
            var minutes = Seeded(new TimeFrameMinute(5), Day.AddHours(10), newBars);
            // Five-minute frame with the seed closing at 10:00. The 10:01 tick opens a bar closing
            // at 10:05, the 10:04 tick merges into it, and the 10:07 tick opens a bar closing at
            // 10:10.
            minutes.Add(Tick(101, Day.AddHours(10).AddMinutes(1)));
            minutes.Add(Tick(99, Day.AddHours(10).AddMinutes(4)));
            minutes.Add(Tick(102, Day.AddHours(10).AddMinutes(7)));
            Assert.Equal(3, minutes.Count);
            Assert.Equal(new[] { Day.AddHours(10).AddMinutes(5), Day.AddHours(10).AddMinutes(10) }, newBars.Select(b => b.TimeClose));
            var merged = minutes[1];
            // The merged bar keeps the first tick's open of 101, takes 99 as both low and close,
            // and sums the two volumes to 2.
            Assert.Equal(new[] { 101f, 99f, 101f, 99f, 2f }, new[] { merged.Open, merged.Low, merged.High, merged.Close, merged.Volume });
            Assert.Equal(2, minutes.GetBarIndex(Day.AddHours(10).AddMinutes(6)));
            // A time before the first bar gives -1, and a time after the last bar gives Count.
            Assert.Equal(-1, minutes.GetBarIndex(Day));
            Assert.Equal(3, minutes.GetBarIndex(Day.AddDays(1)));

            var hours = Seeded(new TimeFrameHour(2), Day.AddHours(10), newBars);
            // Two-hour frame: the ticks at 10:30 and 11:30 both fall in the bar closing at 12:00.
            hours.Add(Tick(101, Day.AddHours(10.5)));
            hours.Add(Tick(101, Day.AddHours(11.5)));
            Assert.Equal(2, hours.Count);
            Assert.Equal(Day.AddHours(12), hours.TimeTo);
        }

        [Fact]
        public void LongBarsRollBySessionDate()
        {
            var newBars = new List<Bar>();
            var days = Seeded(new TimeFrameDay(), Day.AddHours(23.99), newBars);
            days.Add(Tick(101, Day.AddHours(12)));
            // The newest bar now closes on Tuesday, so the Monday 20:00 tick belongs to the next
            // day's bar.
            days.Add(Tick(101, Day.AddHours(20)));
            Assert.Equal(2, days.Count);
            Assert.Equal(Day.AddDays(1), days.TimeTo.Date);
            var friday = new TimeFrameDay();
            // Friday 20:00 rounds to the date of the following Monday, skipping the weekend.
            Assert.Equal(Day.AddDays(7), friday.GetRoundTime(Day.AddDays(4).AddHours(20)).Date);

            // Weekly frame seeded on Friday night. The Wednesday tick and the tick on the next
            // Tuesday give two bars, and the newer one closes on the Friday of its week.
            var weeks = Seeded(new TimeFrameWeek(), Day.AddDays(4).AddHours(23), newBars);
            weeks.Add(Tick(101, Day.AddDays(2)));
            weeks.Add(Tick(101, Day.AddDays(8)));
            Assert.Equal(2, weeks.Count);
            Assert.Equal(Day.AddDays(11), weeks.TimeTo.Date);

            // A time early in a month rounds to that month's last second. An evening time on the
            // last day of a month, quarter or year rounds to the end of the following period.
            Assert.Equal(new DateTime(2027, 2, 28, 23, 59, 59), new TimeFrameMonth().GetRoundTime(new DateTime(2027, 1, 31, 20, 0, 0)));
            Assert.Equal(new DateTime(2027, 1, 31, 23, 59, 59), new TimeFrameMonth().GetRoundTime(new DateTime(2027, 1, 5)));
            Assert.Equal(new DateTime(2026, 12, 31, 23, 59, 59), new TimeFrameQuater().GetRoundTime(new DateTime(2026, 11, 5)));
            Assert.Equal(new DateTime(2027, 3, 31, 23, 59, 59), new TimeFrameQuater().GetRoundTime(new DateTime(2026, 12, 31, 19, 30, 0)));
            Assert.Equal(new DateTime(2027, 12, 31, 23, 59, 59), new TimeFrameYear().GetRoundTime(new DateTime(2026, 12, 31, 19, 30, 0)));

            // This gives two bars: the seed's month, plus a bar for the next month's tick that
            // closes at that month's end.
            var months = Seeded(new TimeFrameMonth(), new DateTime(2026, 11, 30, 23, 59, 59), newBars);
            months.Add(Tick(101, new DateTime(2026, 11, 30, 12, 0, 0)));
            months.Add(Tick(101, new DateTime(2026, 12, 1, 12, 0, 0)));
            Assert.Equal(2, months.Count);
            Assert.Equal(new DateTime(2026, 12, 31), months.TimeTo.Date);
        }

        [Fact]
        public void TickVolumeAndRangeBars()
        {
            var newBars = new List<Bar>();
            var ticks = Seeded(new TimeFrameTick(), Day, newBars);
            // Tick frame: each tick opens its own bar, even at an equal time, so two ticks after
            // the seed make three bars.
            ticks.Add(Tick(101, Day.AddSeconds(1)));
            ticks.Add(Tick(102, Day.AddSeconds(1)));
            Assert.Equal(3, ticks.Count);

            // Volume frame of 10. The seed's 1, plus 4, plus 5 of the 25 fill the first bar, and
            // the remaining 20 fill two more bars of exactly 10 each.
            var volume = Seeded(new TimeFrameVolume(10), Day, newBars);
            volume.Add(Tick(101, Day.AddSeconds(1), 4));
            volume.Add(Tick(102, Day.AddSeconds(2), 25));
            Assert.Equal(new[] { 10f, 10f, 10f }, volume.Take(volume.Count).Select(b => b.Volume));

            // Range frame of 1, starting from the seed's close of 100. The move up to 102.5 is cut
            // into bars closing at 101 and 102, plus a last bar at 102.5 that carries the tick's
            // volume of 3.
            var range = Seeded(new TimeFrameRange(1), Day, newBars);
            range.Add(Tick(100.5f, Day.AddSeconds(1)));
            range.Add(Tick(102.5f, Day.AddSeconds(2), 3));
            Assert.Equal(new[] { 101f, 102f, 102.5f }, range.Take(range.Count).Select(b => b.Close));
            Assert.Equal(3f, range.Last.Volume);
            // The drop to 100.5 ends the third bar at 101.5, one unit below 102.5, and opens a bar
            // closing at 100.5.
            range.Add(Tick(100.5f, Day.AddSeconds(3)));
            Assert.Equal(new[] { 101.5f, 100.5f }, range.Skip(2).Take(2).Select(b => b.Close));
        }

        [Fact]
        public void InsertRangeToBeginPutsOlderBarsFirstAndGrows()
        {
            // Capacity of two with a tick calculator, so every inserted bar stays separate.
            var bars = new BarCollection(new TimeFrame("test", "test", 0) { Calculator = new TimeFrameTick() }, 2);
            foreach (var closes in new[] { new[] { 3, 4 }, new[] { 1, 2 } })
            {
                var chunk = ConcurrentArraySegmentManager<Bar>.Instance.GetArrayChunk(closes.Length);
                for (int i = 0; i < closes.Length; i++)
                    chunk[i] = new Bar(closes[i], closes[i], closes[i], closes[i], 1, Day.AddMinutes(closes[i]).Ticks);
                // Only the first bar of each chunk is inserted. The older chunk goes in second and
                // lands in front, giving closes 1 then 3.
                bars.InsertRangeToBegin(chunk, 1);
            }
            Assert.Equal(new[] { 1f, 3f }, bars.Take(bars.Count).Select(b => b.Close));
            // Reading past Count gives an empty bar instead of throwing.
            Assert.Equal(0f, bars[5].Close);
            // Asking for two bars from a one-bar chunk throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => bars.InsertRangeToBegin(ConcurrentArraySegmentManager<Bar>.Instance.GetArrayChunk(1), 2));
            // A time frame without a Calculator is refused.
            Assert.Throws<ArgumentException>(() => new BarCollection(new TimeFrame("none", "none", 0), 2));
        }

        [Fact]
        public void CreateTimeFrameGivesEachIntervalItsOwnCalculator()
        {
            var day = TimeFrame.CreateTimeFrame(PelteTra.Bar.BarsInterval.Day);
            Assert.Equal("1 Day", day.Name);
            Assert.IsType<TimeFrameDay>(day.Calculator);
            // Each call builds its own calculator instance rather than sharing one.
            Assert.NotSame(day.Calculator, TimeFrame.CreateTimeFrame(PelteTra.Bar.BarsInterval.Day).Calculator);
            // Four-hour bars close on boundaries counted from midnight, so 09:00 falls in the bar
            // closing at 12:00. Fifteen-minute bars put 00:01 in the bar closing at 00:15.
            Assert.Equal(new DateTime(2026, 12, 7, 12, 0, 0), TimeFrame.CreateTimeFrame(PelteTra.Bar.BarsInterval.H4).Calculator.GetRoundTime(Day.AddHours(9)));
            Assert.Equal(new DateTime(2026, 12, 7, 0, 15, 0), TimeFrame.CreateTimeFrame(PelteTra.Bar.BarsInterval.Min15).Calculator.GetRoundTime(Day.AddMinutes(1)));
            // Second is the frame length in seconds: 5 times 60.
            Assert.Equal(300, TimeFrame.CreateTimeFrame(PelteTra.Bar.BarsInterval.Min5).Second);
            Assert.Equal("1Quater", TimeFrame.CreateTimeFrame(PelteTra.Bar.BarsInterval.Quarter).ShortName);
        }
    }

    public class BufferTests
    {
        /// <summary>
        /// Every buffer assertion runs once for each memory manager.
        /// </summary>
        static IEnumerable<IBufferMemoryManager<int>> Managers()
        {
            yield return new ArrayBufferMemoryManager<int>();
            yield return new PoolBufferMemoryManager<int>();
        }

        [Fact]
        public void CircularBufferKeepsTheNewestInEitherOrder()
        {
            foreach (var manager in Managers())
            {
                var straight = new CircularBuffer<int>(3, manager);
                // The reversed buffer always uses the array manager, whichever manager the loop is
                // on.
                var reversed = new CircularBuffer<int>(3, new ArrayBufferMemoryManager<int>(), BufferDirection.Reversed);
                int removed;
                var overwritten = new List<int>();
                // Adding 1 to 5 into three slots overwrites 1 and then 2. Add returns true and
                // reports the dropped item only in those two cases.
                for (int i = 1; i <= 5; i++)
                {
                    if (straight.Add(i, out removed))
                        overwritten.Add(removed);
                    reversed.Add(i, out removed);
                }
                // straight enumerates oldest first, and reversed enumerates newest first.
                Assert.Equal(new[] { 3, 4, 5 }, straight);
                Assert.Equal(new[] { 5, 4, 3 }, reversed);
                Assert.Equal(new[] { 1, 2 }, overwritten);
                // Index 3 is past the three items held, so it throws.
                Assert.Throws<IndexOutOfRangeException>(() => straight[3]);

                // Cloning into a capacity of 5 keeps 3, 4, 5 and leaves room, so 6 is added
                // without dropping anything. Cloning into a capacity below the three items held
                // throws.
                var clone = straight.CloneFast(new ArrayBufferMemoryManager<int>(), 5);
                clone.Add(6, out removed);
                Assert.Equal(new[] { 3, 4, 5, 6 }, clone);
                Assert.Throws<InvalidOperationException>(() => straight.CloneFast(new ArrayBufferMemoryManager<int>(), 2));
                // A full buffer has no room in front, so it refuses InsertToBegin.
                Assert.Throws<InvalidOperationException>(() => straight.InsertToBegin(ConcurrentArraySegmentManager<int>.Instance.GetArrayChunk(1), 0, 1));

                var older = ConcurrentArraySegmentManager<int>.Instance.GetArrayChunk(3);
                for (int i = 0; i < 3; i++)
                    older[i] = i;
                var partial = new CircularBuffer<int>(4, new ArrayBufferMemoryManager<int>());
                partial.Add(9, out removed);
                // Copies two items from offset 1 of the chunk in front of 9. Inserting two more
                // would need five slots in a buffer of four, so that call throws.
                partial.InsertToBegin(older, 1, 2);
                Assert.Equal(new[] { 1, 2, 9 }, partial);
                Assert.Throws<IndexOutOfRangeException>(() => partial.InsertToBegin(older, 0, 2));

                // Adding while enumerating throws.
                Assert.Throws<InvalidOperationException>(() => { foreach (var item in partial) partial.Add(item, out removed); });
                partial.Clear();
                Assert.Empty(partial);
            }
        }

        [Fact]
        public void SymbolManagerKeepsTicksWhileASubscriberIsRegistered()
        {
            // Registrations are counted. SBER is registered twice, so its tick survives the first
            // unregister and goes only with the second. Unregistering or reading the
            // never-registered GAZP yields nothing.
            var symbols = new SymbolManager(10);
            symbols.RegisterSecurity("SBER");
            symbols.RegisterSecurity("SBER");
            symbols.AddTick(new PelteTra.Trade { security_name = "SBER", tradeno = 1 });
            symbols.UnregisterSecurity("SBER");
            Assert.Single(symbols.SelectTicks("SBER"));
            symbols.UnregisterSecurity("SBER");
            symbols.UnregisterSecurity("GAZP");
            Assert.Empty(symbols.SelectTicks("SBER"));
            Assert.Empty(symbols.SelectTicks("GAZP"));
        }
    }

    public class PoolTests
    {
        /// <summary>
        /// This type is used only by this class, so the segment size its static constructor sets
        /// touches no other test's segments.
        /// </summary>
        public struct Item
        {
            public int Value;
        }

        // segments of ten items, before the manager makes its first one
        static PoolTests()
        {
            ConcurrentArraySegment<Item>.Initialize(10);
        }

        [Fact]
        public void ChunksComeFromSegmentsAndGoBackToTheirPools()
        {
            var manager = ConcurrentArraySegmentManager<Item>.Instance;
            // Segments hold ten items. first and second share one segment at offsets 0 and 4, and
            // third does not fit in the two items left, so it starts a new segment. A request for
            // 25 items, above the segment size, gets an array of exactly that length.
            var first = manager.GetArrayChunk(4);
            var second = manager.GetArrayChunk(4);
            var third = manager.GetArrayChunk(4);
            var large = manager.GetArrayChunk(25);
            Assert.Same(first.InnerArray, second.InnerArray);
            Assert.Equal(4, second.InnerArrayOffset);
            Assert.NotSame(first.InnerArray, third.InnerArray);
            Assert.Equal(25, large.InnerArray.Length);
            // A chunk's indexer stops at the chunk's own length, even though its inner array is
            // larger.
            Assert.Throws<IndexOutOfRangeException>(() => first[4]);

            var wrappers = ConcurrentExpandableDirtyObjectPool<ConcurrentArraySegment<Item>.ArrayChunkWrapper>.Instance;
            var segments = ConcurrentExpandableDirtyObjectPool<ConcurrentArraySegment<Item>>.Instance;
            long wrappersAvailable = wrappers.CountAvailable, segmentsAvailable = segments.CountAvailable;
            // With two references, the first RemoveReference returns nothing and the second
            // returns the wrapper. Disposing second twice returns it once. So two wrappers come
            // back, and the segment they shared comes back once.
            first.SetReferenceCount(2);
            first.RemoveReference();
            Assert.Equal(wrappersAvailable, wrappers.CountAvailable);
            first.RemoveReference();
            second.Dispose();
            second.Dispose();
            Assert.Equal(wrappersAvailable + 2, wrappers.CountAvailable);
            Assert.Equal(segmentsAvailable + 1, segments.CountAvailable);

            // With pooling turned off, a disposed chunk is not returned. The flag is static, so
            // finally restores it for the other tests.
            DirtyObjectPoolContainer.Disabled = true;
            try
            {
                third.Dispose();
                Assert.Equal(wrappersAvailable + 2, wrappers.CountAvailable);
            }
            finally
            {
                DirtyObjectPoolContainer.Disabled = false;
            }
        }

        [Fact]
        public void AnExhaustedSegmentGoesBackToItsPoolOnce()
        {
            // A fresh pool of Guid segments that starts empty lets the count show exactly when
            // this segment comes back.
            ConcurrentExpandableDirtyObjectPool<ConcurrentArraySegment<Guid>>.Initialize(0, 4);
            var pool = ConcurrentExpandableDirtyObjectPool<ConcurrentArraySegment<Guid>>.Instance;
            var segment = new ConcurrentArraySegment<Guid>(2);
            ConcurrentArraySegment<Guid>.ArrayChunkWrapper chunk, failed;
            bool tooLarge;
            Assert.True(segment.TryGetArrayChunk(2, out chunk, out tooLarge));
            // Once both slots are taken, any further request fails, and the exhausted segment
            // stays out of the pool while its chunk is in use.
            Assert.False(segment.TryGetArrayChunk(1, out failed, out tooLarge));
            Assert.Equal(0, pool.CountAvailable);
            // Releasing the last chunk returns the segment once. Later failed requests on it do
            // not return it again.
            chunk.Dispose();
            Assert.Equal(1, pool.CountAvailable);
            Assert.False(segment.TryGetArrayChunk(1, out failed, out tooLarge));
            Assert.False(segment.TryGetArrayChunk(1, out failed, out tooLarge));
            Assert.Equal(1, pool.CountAvailable);
        }

        public struct Owner
        {
            public int Id;
        }

        [Fact]
        public void ChunksTakenOnSeveralThreadsDoNotOverlap()
        {
            // Four threads each take 200000 chunks of 1 to 9 items, fill each with an id, spin so
            // other threads run, then count any item that changed meanwhile. A change would mean
            // two live chunks overlap.
            ConcurrentArraySegment<Owner>.Initialize(64);
            int overwritten = 0;
            Parallel.For(0, 4, thread =>
            {
                // Seeding with the thread index makes each thread repeat the same sequence of
                // sizes and spins on every run.
                var random = new Random(thread);
                for (int i = 0; i < 200000; i++)
                {
                    var chunk = ConcurrentArraySegmentManager<Owner>.Instance.GetArrayChunk(random.Next(1, 10));
                    // i stays below 200000, so thread*1000000+i never repeats, within a thread or
                    // across threads.
                    int id = thread * 1000000 + i;
                    for (int k = 0; k < chunk.Length; k++)
                        chunk[k] = new Owner { Id = id };
                    Thread.SpinWait(random.Next(50));
                    for (int k = 0; k < chunk.Length; k++)
                        if (chunk[k].Id != id)
                            Interlocked.Increment(ref overwritten);
                    chunk.Dispose();
                }
            });
            Assert.Equal(0, overwritten);
        }

        [Fact]
        public void APoolTheCallerInitializedIsKept()
        {
            // The pool is initialized with two objects before first use. Get takes one, leaving
            // one available and one outside, and the same pool instance is kept rather than
            // replaced.
            ConcurrentExpandableDirtyObjectPool<StringBuilderWrapper>.Initialize(2, 4);
            var pool = ConcurrentExpandableDirtyObjectPool<StringBuilderWrapper>.Instance;
            var wrapper = DirtyPoolHelper.Get<StringBuilderWrapper>();
            Assert.Same(pool, ConcurrentExpandableDirtyObjectPool<StringBuilderWrapper>.Instance);
            Assert.Equal(1, pool.CountAvailable);
            Assert.Equal(1, pool.CountOutside);
            // ReturnToPool reports success, and the available count goes back to two.
            Assert.True(wrapper.ReturnToPool(false));
            Assert.Equal(2, pool.CountAvailable);
        }
    }

    public class LogTests
    {
        [Fact]
        public void OneLoggerPerNameAndTheImplementationFromSettings()
        {
            // With the implementation name cleared, the logger is a NullLogger named after the
            // calling class. A second request for that name returns the same instance, and the
            // name afterwards reads TraceLogger.
            LogServiceFactory.LogImplementationName = null;
            var logger = (NullLogger)LogServiceFactory.GetCurrentClassLoggerService();
            Assert.Equal("LogTests", logger.Name);
            Assert.Same(logger, LogServiceFactory.GetLoggerService("LogTests"));
            Assert.Equal("TraceLogger", LogServiceFactory.LogImplementationName);
        }

        [Fact]
        public void FireEventsReachTheirSubscribers()
        {
            var seen = new List<string>();
            // One handler records every level as name:message.
            Action<string, string> record = (name, message) => seen.Add(name + ":" + message);
            LogServiceFactory.OnTrace += record;
            LogServiceFactory.OnDebug += record;
            LogServiceFactory.OnInfo += record;
            LogServiceFactory.OnWarning += record;
            LogServiceFactory.OnError += record;
            LogServiceFactory.OnFatal += record;
            LogServiceFactory.FireOnTrace("a", "1");
            LogServiceFactory.FireOnDegug("b", "2");
            LogServiceFactory.FireOnInfo("c", "3");
            LogServiceFactory.FireOnWarning("d", "4");
            LogServiceFactory.FireOnError("e", "5");
            LogServiceFactory.FireOnFatal("f", "6");
            // After OnError is removed, the e:7 call leaves no entry, so seen ends at f:6.
            LogServiceFactory.OnError -= record;
            LogServiceFactory.FireOnError("e", "7");
            Assert.Equal(new[] { "a:1", "b:2", "c:3", "d:4", "e:5", "f:6" }, seen);

            Action nothing = null;
            // Raising a null delegate does nothing. The other calls pass their arguments through
            // in order.
            EventHelper.RaiseEvent(ref nothing);
            var args = new List<object>();
            Action<int, string, double> three = (a, b, c) => args.AddRange(new object[] { a, b, c });
            EventHelper.RaiseEvent(ref three, 1, "2", 3.0);
            EventHandler handler = (sender, e) => args.Add(sender);
            EventHelper.RaiseEvent(ref handler, "sender", EventArgs.Empty);
            Assert.Equal(new object[] { 1, "2", 3.0, "sender" }, args);
        }
    }
}
