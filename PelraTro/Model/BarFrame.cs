/*
 * Pairs a Bar with IsNew; the calculators pass true when the bar starts a new bar and false when
 * it updates the current one.
 */
namespace PelraTro.Model
{
    public struct BarFrame
    {
        public BarFrame(Bar newBar,
            bool isNew)
        {
            this.Bar = newBar;
            this.IsNew = isNew;
        }

        /// <summary>
        /// 是否new关键字
        /// </summary>
        public bool IsNew;

        /// <summary>
        /// 从connect库传来的bar(cutp有两种传bar方式),ticks及bar打包后都被转为Bar对象,几乎所有指标采用;
        /// </summary>
        public Bar Bar;
    }
}
