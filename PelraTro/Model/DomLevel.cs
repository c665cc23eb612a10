/*
 * Three doubles, price, volume and sum volume, in sequential memory layout.
 */
using System.Runtime.InteropServices;

namespace PelraTro.Model
{
    [StructLayout(LayoutKind.Sequential)]
    public struct DomLevel
    {
        public double Price;
        public double Volume;
        public double SumVolume;
    }
}
