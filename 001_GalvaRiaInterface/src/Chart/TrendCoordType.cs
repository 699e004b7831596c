namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// 分时坐标模式（对应安卓 TrendCoordType）。
    /// </summary>
    public enum TrendCoordType
    {
        /// <summary>普通模式：纵坐标显示绝对值</summary>
        Ordinary = 0,

        /// <summary>涨跌停模式：纵坐标最大值 = max(最大绝对值, 昨收×0.1)</summary>
        LimitUp = 1,

        /// <summary>完整模式：固定 ±昨收×0.1</summary>
        Full = 2,
    }
}
