/*
 * Holds one price bar's open, low, high, close, volume and open interest as floats, plus its close
 * time as DateTime ticks.
 */
using System;

namespace PelraTro.Model
{
    public struct Bar
    {
        /// <summary>
        /// Parameter order is open, low, high, close, not open, high, low, close; Initialized
        /// becomes true only here, so default(Bar) reads false.
        /// </summary>
        public Bar(float open,
                    float low,
                    float high,
                    float close,
                    float volume,
                    long ticksClose,
                    float openint=0)
        {
            Open = open;
            Low = low;
            High = high;
            Close = close;
            Volume = volume;
            OpenInt = openint;
            TicksClose = ticksClose;
            Initialized = true;
        }

        public float Open;

        public float Low;

        public float High;

        public float Close;

        public float Volume;

        public float OpenInt;

        /// <summary>
        /// bar的收盘时间
        /// </summary>
        public long TicksClose;


        public DateTime TimeClose
        {
            get
            {
                return new DateTime(TicksClose);
            }
        }

        public bool Initialized;
    }
}
