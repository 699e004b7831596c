namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// 指标绘制类型（对应 Kotlin: IndicatorSingleTitle.drawType）。
    /// 平台提供绘制原语，指标层声明要画什么。
    /// 数值与 StyleLineType 中对应的绘制类型一致。
    /// </summary>
    public enum IndicatorDrawType
    {
        /// <summary>不绘制</summary>
        NotDraw = 0,

        /// <summary>折线</summary>
        Curve = 1,

        /// <summary>成交量柱（平台按内置行情值直接绘制）</summary>
        VolStick = 1001,

        /// <summary>变色柱（需配合 AddExtraDrawData 输出颜色码）</summary>
        ColorStick = 2005,

        /// <summary>柱状图（需配合 AddExtraDrawData 输出颜色码）</summary>
        Column = 2000,

        /// <summary>小柱图（需配合 AddExtraDrawData 输出颜色码）</summary>
        LittleColumn = 2001,

        /// <summary>竖杆线（需配合 AddExtraDrawData 输出颜色码）</summary>
        StickLine = 2011,
        HLine = 3,
        VolStick2 = 1002,
        BackgroundColorStick = 2002,
        ColorVolumeStick = 2010,
        LongAreaStick = 2012,
    }
}
