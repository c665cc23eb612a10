/*
 * Defines TimeFrameCalculator subclasses that decide how an incoming bar joins the current bar.
 * Time-based ones round times up to the end of their period with GetRoundTime; the tick, volume
 * and range ones ignore time and split bars by count, volume or price move. MergeBars returns the
 * updated current bar and passes each produced or updated bar to CacheBar in a BarFrame whose
 * IsNew flag marks a new bar.
 */
using System;
using System.Linq;
using PelteTra;

namespace PelraTro.Model
{
    /// <summary>
    /// 1周
    /// </summary>
    public class TimeFrameWeek : TimeFrameCalculator
    {
        public override Bar MergeBars(Bar lastBar, Bar newBar)
        {
            return MergeBarsLongPeriod(lastBar, newBar);
        }
        public override bool LongTerm
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// The cut-off is Friday 18:59:59.999: a time up to it maps to that week's Friday 23:59:59,
        /// a later one to the next Friday. Example: Wednesday 10:00 gives Friday 23:59:59; Friday
        /// 20:00 gives the following Friday.
        /// </summary>
        public override DateTime GetRoundTime(DateTime time)
        {
            DateTime workTime;
            workTime = new DateTime(time.Year, time.Month, time.Day, 18, 59, 59, 999);
            while (workTime.DayOfWeek != DayOfWeek.Friday)
                workTime = workTime.AddDays(1);
            if (time > workTime)
                workTime = workTime.AddDays(7);
            return new DateTime(workTime.Year, workTime.Month, workTime.Day, 23, 59, 59);
        }
    }

    /// <summary>
    /// 1天
    /// </summary>
    public class TimeFrameDay : TimeFrameCalculator
    {
        public override Bar MergeBars(Bar lastBar, Bar newBar)
        {
            return MergeBarsLongPeriod(lastBar, newBar);
        }

        /// <summary>
        /// Times up to 18:59:59.999 close at 23:59:59.999 the same day; later ones close on the
        /// next day, moved past the weekend, so Friday 20:00 closes on Monday at 23:59:59.999.
        /// </summary>
        public override DateTime GetRoundTime(DateTime time)
        {
            //由于恒生指数与道琼斯指数存在两个交易时间段,
            DateTime workTime;
            workTime = new DateTime(time.Year, time.Month, time.Day, 18, 59, 59, 999); //下午6.59分进第2段交易
            if (time <= workTime) //在上午交易时段
                return new DateTime(workTime.Year, workTime.Month, workTime.Day, 23, 59, 59, 999); //今天

            //在下午交易时段,将出现跨天情况(注意毫秒数要往上递进)
            workTime = workTime.AddDays(1); //加1天
            switch (workTime.DayOfWeek)
            {
                case DayOfWeek.Sunday:  //周日
                    workTime = workTime.AddDays(1);    //后移1天
                    break;
                case DayOfWeek.Saturday: //周六
                    workTime = workTime.AddDays(2);    //后移2天        
                    break;
            }
            return new DateTime(workTime.Year, workTime.Month, workTime.Day, 23, 59, 59, 999); //明天
        }
    }

    /// <summary>
    /// 1小时
    /// </summary>
    public class TimeFrameHour : TimeFrameCalculator
    {
        readonly int _Hours;
        public TimeFrameHour(int hours)
        {
            this._Hours = hours;
        }

        public override Bar MergeBars(Bar lastBar, Bar newBar)
        {
            return MergeBarsIntraday(lastBar, newBar);
        }

        public override DateTime GetRoundTime(DateTime time)
        {
            // Rounds up to the next multiple of _Hours even when the time is on a boundary: with 4
            // hours, 13:20 gives (3 + 1) × 4 = 16, so 16:00; 22:10 gives 24, which AddHours
            // carries to the next day's 00:00.
            int hours = (time.Hour / _Hours + 1) * _Hours;
            return (new DateTime(time.Year, time.Month, time.Day, 0, 0, 0, 0)).AddHours(hours);
        }
    }


    /// <summary>
    /// 1分
    /// </summary>
    public class TimeFrameMinute : TimeFrameCalculator
    {
        readonly int _Minutes;

        public TimeFrameMinute(int minutes)
        {
            this._Minutes = minutes;
        }

        public override Bar MergeBars(Bar lastBar, Bar newBar)
        {
            //newBar出现时间小于等于lastBar  这个是由于CUtp返回的sSrvTime量只到4位,小数点后第5位以上是没用的秒毫秒
            //数据经载入Bars对象此问题会更严重,因为之前代码保留使用7位也与C#的DateTime所支持的7位不兼容
            if (newBar.TicksClose >= lastBar.TicksClose)
            {
                // A bar at or after the current bar's close boundary starts a new bar, with its
                // close time rounded up and lastBar returned untouched. Example with 5 minutes:
                // against a close of 10:10, a bar at 10:10:00 opens a bar closing at 10:15.
                newBar.TicksClose = GetRoundTime(newBar.TimeClose).Ticks;
                CacheBar(new BarFrame(newBar, true));
                return lastBar;
            }

            // Earlier bars, e.g. 10:08 against a 10:10 close, are cached as updates and merged
            // into the current bar.
            CacheBar(new BarFrame(newBar, false));
            return MergeBarsInternal(lastBar, newBar);
        }

        public override DateTime GetRoundTime(DateTime time)
        {
            // Same rounding within the hour: with 5 minutes, 10:07 gives (1 + 1) × 5 = 10, so
            // 10:10; 10:57 gives 60, which AddMinutes carries to 11:00.
            int minutes = (time.Minute / _Minutes + 1) * _Minutes;
            return (new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0, 0)).AddMinutes(minutes);
        }
    }
    /// <summary>
    /// 每个Tick
    /// </summary>
    public class TimeFrameTick : TimeFrameCalculator
    {
        public override Bar MergeBars(Bar lastBar, Bar newBar)
        {
            // Every incoming bar becomes its own new bar.
            CacheBar(new BarFrame(newBar, true));
            return lastBar;
        }

        public override DateTime GetRoundTime(DateTime time)
        {
            //不需改变最后Bar的Ticks
            return time;
        }
    }

    /// <summary>
    /// 瞬时量
    /// </summary>
    public class TimeFrameVolume : TimeFrameCalculator
    {
        readonly float _Volume;
        public TimeFrameVolume(float volume)
        {
            _Volume = volume;
        }

        public override Bar MergeBars(Bar lastBar, Bar newBar)
        {
            // Example with _Volume 100: a current bar at 80 and an incoming 250 fill the current
            // bar to 100 (f1 = 20), leaving f2 = 230, which the loop splits into new bars of 100,
            // 100 and 30, each flat at the incoming close.
            if (lastBar.Volume + newBar.Volume > _Volume)
            {
                //当发现newBar.Volume超过volume,将多出的Volume凑足完整Bar,剩余直接单列出
                float f1 = _Volume - lastBar.Volume; //多出的量用于凑足一个volume量

                lastBar.Volume = _Volume; //最后Bar量为_Volume

                float f2 = newBar.Volume - f1;  //引起Bar变化的量扣除了多出凑成后剩余量
                float c = newBar.Close;

                do
                {
                    Bar b = new Bar(c, c, c, c, Math.Min(_Volume, f2), newBar.TicksClose, newBar.OpenInt);
                    CacheBar(new BarFrame(b, true));
                    f2 -= _Volume;  //由于newBar由几个volume量组成,为实际c的余量;
                } while (f2 > 0);

                //不与新Bar并列
                return lastBar;
            }

            CacheBar(new BarFrame(newBar, false));
            // Under the limit the incoming bar is cached as an update and merged, and the current
            // bar takes its close time.
            lastBar.TicksClose = newBar.TicksClose;
            return MergeBarsInternal(lastBar, newBar);
        }

        public override DateTime GetRoundTime(DateTime time)
        {
            //不使用
            return time;
        }
    }

    /// <summary>
    /// 间隔一段point
    /// </summary>
    public class TimeFrameRange : TimeFrameCalculator
    {
        private readonly float range;
        public TimeFrameRange(float range)
        {
            this.range = range;
        }

        public override Bar MergeBars(Bar lastBar, Bar newBar)
        {
            //取得参考价
            float price = newBar.Close;

            //判断newbar的参考价是否比上一个bar价格上涨超过range

            if (price >lastBar.High)
            {
                // Example with range 5: current low 100, high 103 and an incoming close of 112 cap
                // the current bar at 105, then add a bar 105 to 110 with volume 0 and a bar 110 to
                // 112 carrying the incoming volume.
                if (price - lastBar.Low >= range)
                {
                    //如果newbar的参考价比上一个bar价格上涨超过range
                    float price2 = lastBar.Low + range;

                    lastBar.High = price2;
                    lastBar.Close = price2;

                    float start = price2;

                    float volume = 0;

                    float end = 0;
                    do
                    {
                        end = start + range;
                        if (end >= price)
                        {
                            volume = newBar.Volume;
                            end = price;
                        }
                        Bar b = new Bar(start, start, end, end, volume, newBar.TicksClose, newBar.OpenInt);
                        start += range;
                        CacheBar(new BarFrame(b, true));

                    } while (end < price);
                    return lastBar;
                }
            }
            // Mirror of the rising case: a price at least range below the current high caps the
            // bar at High minus range and steps down in range-sized bars to the price, the last
            // taking the incoming volume.
            if (price < lastBar.Low)
            {
                if (lastBar.High - price >= range)
                {
                    //如果newbar的参考价比上一个bar价格下跌超过range
                    float price2 = lastBar.High - range;

                    lastBar.Low = price2;
                    lastBar.Close = price2;

                    float start = price2;
                    float volume = 0;
                    float end = 0;
                    do
                    {
                        end = start - range;
                        if (end <= price)
                        {
                            volume = newBar.Volume;
                            end = price;
                        }
                        Bar b = new Bar(start, end, start, end, volume, newBar.TicksClose, newBar.OpenInt);
                        start -= range;
                        CacheBar(new BarFrame(b, true));

                    } while (end > price);
                    return lastBar;
                }
            }
            // Closes inside the current high to low span, or beyond it by less than range from the
            // opposite extreme, are cached as updates and merged.
            CacheBar(new BarFrame(newBar, false));
            lastBar.TicksClose = newBar.TicksClose;
            return MergeBarsInternal(lastBar, newBar);

        }

        public override DateTime GetRoundTime(DateTime time)
        {
            //不使用
            return time;
        }


    }


}
