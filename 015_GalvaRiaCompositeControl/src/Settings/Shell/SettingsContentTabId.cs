namespace GalvaRia.CompositeControl.Settings.Shell;

/// <summary>
/// 设置页子标签稳定身份。
/// </summary>
public enum SettingsContentTabId
{
    /// <summary>
    /// 常规设置中的外观选项卡。
    /// </summary>
    GeneralAppearance,

    /// <summary>
    /// K线图设置中的基本选项卡。
    /// </summary>
    ChartBase,

    /// <summary>
    /// K线图设置中的趋势表选项卡。
    /// </summary>
    ChartTrend,

    /// <summary>
    /// K线图设置中的蜡烛图设置选项卡。
    /// </summary>
    ChartCandle,

    /// <summary>
    /// K线图设置中的画线设置选项卡。
    /// </summary>
    ChartDrawing,

    /// <summary>
    /// K线图设置中的坐标轴选项卡。
    /// </summary>
    ChartAxis,

    /// <summary>
    /// K线图设置中的交易选项卡。
    /// </summary>
    ChartTrade,

    /// <summary>
    /// 行情设置中的基本选项卡。
    /// </summary>
    QuoteBase,

    /// <summary>
    /// 交易设置中的交易通用选项卡。
    /// </summary>
    TradeGeneral,

    /// <summary>
    /// 交易设置中的默认价格选项卡。
    /// </summary>
    TradeDefaultPrice,

    /// <summary>
    /// 交易设置中的默认数量选项卡。
    /// </summary>
    TradeDefaultQuantity,

    /// <summary>
    /// 交易设置中的指定价格选项卡。
    /// </summary>
    TradeFollowPrice,

    /// <summary>
    /// 交易设置中的条件交易选项卡。
    /// </summary>
    TradeCondition,

    /// <summary>
    /// 交易设置中的止损委托选项卡。
    /// </summary>
    TradeStopOrder
}
