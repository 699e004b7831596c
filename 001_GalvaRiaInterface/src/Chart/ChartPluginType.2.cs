namespace GalvaRia.Interface.Chart
{
    /// <summary>
    /// 标识当前指标类型（主图/副图）
    /// </summary>
    public enum ChartPluginType
    {
        /// <summary>
        /// 浮动窗口
        /// </summary>
        FloatWindow,
        /// <summary>
        /// 当前价格线
        /// </summary>
        LastPriceLine,
        /// <summary>
        /// 标题上图标和文字区域
        /// </summary>
        CandleTitle,
        /// <summary>
        /// 角标
        /// </summary>
        TrendTitle,
        /// <summary>
        /// 标题下方主图区域
        /// </summary>
        MainIndicator,
        /// <summary>
        /// 主图基础线
        /// </summary>
        ViceIndicator,
        /// <summary>
        /// 窗口绘图区
        /// </summary>
        DrawLine,
        /// <summary>
        /// 云预警线
        /// </summary>
        CloudWarnLine,
        /// <summary>
        /// 暗区
        /// </summary>
        TimeRangeShadow,
        /// <summary>
        /// 倒计时图形元素
        /// </summary>
        CountDown,
        /// <summary>
        /// 交易线绘制
        /// </summary>
        TradeLine,
        /// <summary>
        /// 交易线命中/交互层
        /// </summary>
        TradeLineOverlay
    }
}
