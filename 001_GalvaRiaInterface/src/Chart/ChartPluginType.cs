namespace GalvaRia.Interface.Chart;

/// <summary>
/// 插件类型枚举
/// </summary>
public enum ChartPluginType
{
    /// <summary>
    /// Implicit ordinals from zero; append new types at the end to keep existing values.
    /// </summary>
    FloatWindow,        // 浮动信息窗口
    LastPriceLine,      // 最新价水平线
    CandleTitle,        // K线标题信息
    TrendTitle,         // 走势标题信息
    MainIndicator,      // 主图指标
    ViceIndicator,      // 副图指标
    DrawLine,       // 画线
    CloudWarnLine,     // 预警线
    TimeRangeShadow,    // 时间范围遮罩
    CountDown,          // 倒计时
    TradeLine,          // 持仓线/委托线
    TradeLineOverlay    // 持仓线/委托线交互层
}
