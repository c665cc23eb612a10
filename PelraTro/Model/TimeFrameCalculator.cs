/*
 * Merges incoming bars into bars of a larger time frame. Each calculator decides whether a new bar
 * starts a fresh frame or extends the last one, and records every incoming bar in BarsCache
 * together with that decision. A bar that starts a frame has its close time moved to the frame end
 * given by GetRoundTime. Intraday calculators compare close times directly, while the year,
 * quarter and month calculators compare session dates, where a session starting at 19:00 belongs
 * to the next day.
 */
using System;
using System.Collections.Generic;

namespace PelraTro.Model
{
    public abstract class TimeFrameCalculator
    {
        /// <summary>
        /// Grows with every merge, and nothing in this class dequeues from it. The flag in each
        /// BarFrame is true when that bar opened a new frame.
        /// </summary>
        private readonly Queue<BarFrame> cacheInternal = new Queue<BarFrame>();
        public Queue<BarFrame> BarsCache { get { return cacheInternal; } }
        public virtual bool LongTerm { get { return false; } }
        public abstract Bar MergeBars(Bar lastBar, Bar newBar);
        public abstract DateTime GetRoundTime(DateTime time);

        protected void CacheBar(BarFrame barFrame)
        {
            cacheInternal.Enqueue(barFrame);
        }

        /// <summary>
        /// Keeps the last bar's open and close time, widens low and high, takes the new close, and
        /// adds the volumes, so volumes 100 and 40 give 140. The close time stays at the frame end
        /// set when the frame began.
        /// </summary>
        protected Bar MergeBarsInternal(Bar lastBar, Bar bar)
        {
            var volume = lastBar.Volume + bar.Volume;
            return new Bar(lastBar.Open, Math.Min(lastBar.Low, bar.Low), Math.Max(lastBar.High, bar.High), bar.Close, volume,
                lastBar.TicksClose, bar.OpenInt);
        }

        protected Bar MergeBarsIntraday(Bar lastBar, Bar newBar)
        {
            // The last bar's close already holds its frame end, so a new bar closing at or past it
            // begins the next frame, and the last bar is returned unchanged.
            if (newBar.TicksClose >= lastBar.TicksClose)
            {
                newBar.TicksClose = GetRoundTime(newBar.TimeClose).Ticks;
                CacheBar(new BarFrame(newBar, true));
                return lastBar;
            }
            CacheBar(new BarFrame(newBar, false));
            return MergeBarsInternal(lastBar, newBar);
        }

        protected Bar MergeBarsLongPeriod(Bar lastBar, Bar newBar)
        {
            var time = newBar.TimeClose;
            var ltime = lastBar.TimeClose;
            // This comparison depends on lastBar's close having been rounded to the frame end when
            // its frame began. New bars whose session date is on or before that date merge, and
            // the first one past it opens a new frame; an unrounded close would split the frame at
            // every session day.
            if (ltime.Date < GetSessionDate(time))
            {
                newBar.TicksClose = GetRoundTime(time).Ticks;
                CacheBar(new BarFrame(newBar, true));
                return lastBar;
            }
            CacheBar(new BarFrame(newBar, false));
            return MergeBarsInternal(lastBar, newBar);
        }

        /// <summary>
        /// Times from 19:00 on count toward the next day's session: 18:59 stays on its own date,
        /// and 19:00 moves to the following one.
        /// </summary>
        protected DateTime GetSessionDate(DateTime time)
        {
            if (time.Hour < 19) return time.Date;
            return time.Date.AddDays(1);
        }
    }

    public class TimeFrameYear : TimeFrameCalculator
    {
        public override Bar MergeBars(Bar lastBar, Bar newBar)
        {
            return MergeBarsLongPeriod(lastBar, newBar);
        }

        public override bool LongTerm
        {
            get { return true; }
        }

        public override DateTime GetRoundTime(DateTime time)
        {
            // The cutoff of 18:59:59.999 on the last day matches the 19:00 session boundary, so
            // anything later already belongs to the next year's frame.
            var prevYearEndDay = new DateTime(time.Year, 12, 31, 18, 59, 59, 999);
            if (time > prevYearEndDay)
            {
                prevYearEndDay = prevYearEndDay.AddYears(1);
            }
            // The frame end is reported as 23:59:59 on the last day of the chosen year.
            return new DateTime(prevYearEndDay.Year, 12, 31, 23, 59, 59);
        }
    }

    public class TimeFrameQuater : TimeFrameCalculator
    {
        public override Bar MergeBars(Bar lastBar, Bar newBar)
        {
            return MergeBarsLongPeriod(lastBar, newBar);
        }

        public override bool LongTerm
        {
            get { return true; }
        }

        public override DateTime GetRoundTime(DateTime time)
        {
            var monthShift = time.Month%3;
            // Rounds the month up to the quarter's last month: month 5 has shift 2 and gives
            // (1+1)*3 = 6, month 6 stays 6, and month 7 gives 9.
            var quarterEndMonth = monthShift == 0 ? time.Month : (time.Month/3 + 1)*3;
            var prevQuarterEndDay = new DateTime(time.Year, quarterEndMonth, DateTime.DaysInMonth(time.Year, quarterEndMonth), 18, 59, 59, 999);
            if (time > prevQuarterEndDay)
            {
                prevQuarterEndDay = prevQuarterEndDay.AddMonths(3);
            }
            // The day count is recomputed because AddMonths keeps the day when it can; moving from
            // the 30th of month 9 lands on the 30th of month 12 rather than the 31st.
            return new DateTime(prevQuarterEndDay.Year, prevQuarterEndDay.Month, DateTime.DaysInMonth(prevQuarterEndDay.Year, prevQuarterEndDay.Month), 23, 59, 59);
        }
    }

    public class TimeFrameMonth : TimeFrameCalculator
    {
        public override Bar MergeBars(Bar lastBar, Bar newBar)
        {
            return MergeBarsLongPeriod(lastBar, newBar);
        }

        public override bool LongTerm
        {
            get { return true; }
        }

        public override DateTime GetRoundTime(DateTime time)
        {
            // Uses the same cutoff as the other long frames, so a time after 18:59:59.999 on the
            // month's last day rolls to the next month. From month 12, AddMonths moves into
            // January of the next year.
            var prevMonthEndDay = new DateTime(time.Year, time.Month, DateTime.DaysInMonth(time.Year, time.Month), 18, 59, 59, 999);
            if (time > prevMonthEndDay)
            {
                prevMonthEndDay = prevMonthEndDay.AddMonths(1);
            }
            // Recomputed because AddMonths from a short month can stop before the next month's
            // last day.
            return new DateTime(prevMonthEndDay.Year, prevMonthEndDay.Month, DateTime.DaysInMonth(prevMonthEndDay.Year, prevMonthEndDay.Month), 23, 59, 59);
        }
    }
}
