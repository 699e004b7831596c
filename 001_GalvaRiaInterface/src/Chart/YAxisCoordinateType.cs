namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// 纵坐标计算模式（对应 Kotlin: YAxisCoordinateType）。
    /// 决定价格→Y 坐标与坐标的映射关系。
    /// </summary>
    public enum YAxisCoordinateType
    {
        /// <summary>普通模式：纵坐标显示绝对值（价格 = 昨收 × y）</summary>
        Ordinary = 0,

        /// <summary>
        /// 涨跌停模式：纵坐标最大值 = max(最大绝对值, 昨收×0.1)，最小值 = -max，
        /// 使涨跌 10% 在图表中始终可见。
        /// </summary>
        LimitUpDown = 1,

        /// <summary>完整模式：固定最大值 = 昨收×0.1，最小值 = -上限，不随数据变化</summary>
        Full = 2,

        /// <summary>百分比模式：显示 (y - 1) × 100%</summary>
        Percent = 3,

        /// <summary>
        /// 对数模式：通过数据变换实现对数坐标（与 Kotlin 安卓端一致）。
        /// 做多图（上涨 y > 1）：v = (y-1)×ln(y) + 1  → PriceToY: y=yAtData
        /// 做空图（下跌 y &lt; 1）：v = ln(1/y)×(1-y) + 1  → PriceToY: y=1/yAtData
        /// 纵坐标始终为线性像素映射。
        /// </summary>
        Logarithmic = 4,
    }
}
