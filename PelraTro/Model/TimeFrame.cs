/*
 * Describes a bar period by display name, short name and length in seconds, and attaches the
 * TimeFrameCalculator that merges incoming bars for that period. CreateTimeFrame builds one from a
 * PelteTra.Bar.BarsInterval, taking the name from GetTimeFrameName, the seconds from
 * GetTimeFrameSeconds and a fresh calculator from its own switch. The static fields offer
 * ready-made Tick, 1, 5, 10 and 30 minute instances, collected in StandardTimeFrames.
 */
using PelteTra;

namespace PelraTro.Model
{
    public class TimeFrame
    {
        public static string GetTimeFrameName(PelteTra.Bar.BarsInterval timeframe)
        {
            // These strings feed both Name and, with spaces removed, ShortName, so changing one
            // here changes both for TimeFrames made by CreateTimeFrame.
            switch (timeframe)
            {
                case PelteTra.Bar.BarsInterval.Tick: return "Tick";
                case PelteTra.Bar.BarsInterval.Min1: return "1 Min";
                case PelteTra.Bar.BarsInterval.Min5: return "5 Min";
                case PelteTra.Bar.BarsInterval.Min10: return "10 Min";
                case PelteTra.Bar.BarsInterval.Min15: return "15 Min";
                case PelteTra.Bar.BarsInterval.Min30: return "30 Min";
                case PelteTra.Bar.BarsInterval.H1: return "1 Hour";
                case PelteTra.Bar.BarsInterval.H2: return "2 Hour";
                case PelteTra.Bar.BarsInterval.H4: return "4 Hour";
                case PelteTra.Bar.BarsInterval.Day: return "1 Day";
                case PelteTra.Bar.BarsInterval.Week: return "1 Week";
                case PelteTra.Bar.BarsInterval.Month: return "1 Month";
                case PelteTra.Bar.BarsInterval.Quarter: return "1 Quater";
                case PelteTra.Bar.BarsInterval.Year: return "1 Year";
                // Intervals not listed get an empty name, and CreateTimeFrame then also yields an
                // empty short name.
                default:
                    return "";
            }
        }

        /// <summary>
        /// 按周期创建时间段, 每次带自己的计算器(计算器保存bar队列)
        /// </summary>
        public static TimeFrame CreateTimeFrame(PelteTra.Bar.BarsInterval timeframe)
        {
            var name = GetTimeFrameName(timeframe);
            // The short name is the display name with spaces removed, e.g. "1 Min" becomes "1Min"
            // and "1 Quater" becomes "1Quater".
            var timeFrame = new TimeFrame(name, name.Replace(" ", ""), GetTimeFrameSeconds(timeframe));
            // An interval outside this switch leaves Calculator null.
            switch (timeframe)
            {
                // Each call creates new calculator objects, so TimeFrames made here never share
                // one; each static field below holds a single calculator shared by every user of
                // that field.
                case PelteTra.Bar.BarsInterval.Tick: timeFrame.Calculator = new TimeFrameTick(); break;
                case PelteTra.Bar.BarsInterval.Min1: timeFrame.Calculator = new TimeFrameMinute(1); break;
                case PelteTra.Bar.BarsInterval.Min5: timeFrame.Calculator = new TimeFrameMinute(5); break;
                case PelteTra.Bar.BarsInterval.Min10: timeFrame.Calculator = new TimeFrameMinute(10); break;
                case PelteTra.Bar.BarsInterval.Min15: timeFrame.Calculator = new TimeFrameMinute(15); break;
                case PelteTra.Bar.BarsInterval.Min30: timeFrame.Calculator = new TimeFrameMinute(30); break;
                case PelteTra.Bar.BarsInterval.H1: timeFrame.Calculator = new TimeFrameHour(1); break;
                case PelteTra.Bar.BarsInterval.H2: timeFrame.Calculator = new TimeFrameHour(2); break;
                case PelteTra.Bar.BarsInterval.H4: timeFrame.Calculator = new TimeFrameHour(4); break;
                case PelteTra.Bar.BarsInterval.Day: timeFrame.Calculator = new TimeFrameDay(); break;
                case PelteTra.Bar.BarsInterval.Week: timeFrame.Calculator = new TimeFrameWeek(); break;
                case PelteTra.Bar.BarsInterval.Month: timeFrame.Calculator = new TimeFrameMonth(); break;
                case PelteTra.Bar.BarsInterval.Quarter: timeFrame.Calculator = new TimeFrameQuater(); break;
                case PelteTra.Bar.BarsInterval.Year: timeFrame.Calculator = new TimeFrameYear(); break;
            }
            return timeFrame;
        }

        private static int GetTimeFrameSeconds(PelteTra.Bar.BarsInterval timeframe)
        {
            switch (timeframe)
            {
                // Values are minutes times 60, e.g. Min15 gives 15 × 60 = 900.
                case PelteTra.Bar.BarsInterval.Min1: return 60;
                case PelteTra.Bar.BarsInterval.Min5: return 300;
                case PelteTra.Bar.BarsInterval.Min10: return 600;
                case PelteTra.Bar.BarsInterval.Min15: return 900;
                case PelteTra.Bar.BarsInterval.Min30: return 1800;
                case PelteTra.Bar.BarsInterval.H1: return 3600;
                case PelteTra.Bar.BarsInterval.H2: return 7200;
                case PelteTra.Bar.BarsInterval.H4: return 14400;
                case PelteTra.Bar.BarsInterval.Day: return 86400;
                case PelteTra.Bar.BarsInterval.Week: return 604800;
                // Tick, Month, Quarter and Year have no fixed length here and get 0, as do
                // unlisted intervals.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// tick
        /// </summary>
        public static readonly TimeFrame TimeFrameTick = new TimeFrame("Tick", "Tick", 0) { Calculator = new TimeFrameTick() };

        /// <summary>
        /// 1 分钟
        /// </summary>
        public static readonly TimeFrame TimeFrame1Min = new TimeFrame("1 Min", "1Min", 60) { Calculator = new TimeFrameMinute(1) };

        /// <summary>
        /// 5 分钟
        /// </summary>
        public static readonly TimeFrame TimeFrame5Min = new TimeFrame("5 Min", "5Min", 300) { Calculator = new TimeFrameMinute(5) };

        /// <summary>
        /// 10 分钟
        /// </summary>
        public static readonly TimeFrame TimeFrame10Min = new TimeFrame("10 Min", "10Min", 600) { Calculator = new TimeFrameMinute(10) };

        /// <summary>
        /// 30 分钟
        /// </summary>
        public static readonly TimeFrame TimeFrame30Min = new TimeFrame("30 Min", "30Min", 1800) { Calculator = new TimeFrameMinute(30) };

        /// <summary>
        /// 标准时间段
        /// </summary>
        public static readonly TimeFrame[] StandardTimeFrames = {
                                                                    TimeFrameTick
                                                                    , TimeFrame1Min
                                                                    , TimeFrame5Min
                                                                    , TimeFrame10Min
                                                                    , TimeFrame30Min
                                                                };

        /// <summary>
        /// Name is the only mutable field; changing it also changes ToString but not ShortName,
        /// which keeps the value set at construction.
        /// </summary>
        string name;

        readonly string shortName;
        readonly int second;

        /// <summary>
        /// 源bar 变化帧处理方法
        /// </summary>
        public TimeFrameCalculator Calculator { get; set; }


        /// <summary>
        /// No calculator is set here; it is assigned through the Calculator property, as the object
        /// initializers and CreateTimeFrame do.
        /// </summary>
        public TimeFrame(string name, string shortName, int second)
        {
            this.name = name;
            this.shortName = shortName;
            this.second = second;
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public string ShortName
        {
            get { return shortName; }
        }
        public int Second
        {
            get { return second; }
        }

        public override string ToString()
        {
            // Returns the current display name, e.g. "5 Min" for TimeFrame5Min.
            return name;
        }
    }
}
