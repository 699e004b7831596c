namespace GalvaRia.Model.Quote;

/// <summary>
/// Level-1 to level-5 order-book snapshot. Missing prices default to NaN and missing volumes to 0,
/// so a missing price can be told apart from a real 0 price.
/// </summary>
public class QuoteInfo
{
    /// <summary>
    /// 代码
    /// </summary>
    public string Symbol { get; set; }

    /// <summary>
    /// Ask level 1. NaN means there is no quote at this level.
    /// </summary>
    public double AskPrice1 { get; set; } = double.NaN;
    /// <summary>
    /// 卖二
    /// </summary>
    public double AskPrice2 { get; set; } = double.NaN;

    /// <summary>
    /// 卖三
    /// </summary>
    public double AskPrice3 { get; set; } = double.NaN;

    /// <summary>
    /// 卖四
    /// </summary>
    public double AskPrice4 { get; set; } = double.NaN;

    /// <summary>
    /// 卖五
    /// </summary>
    public double AskPrice5 { get; set; } = double.NaN;

    /// <summary>
    /// 卖量1
    /// </summary>
    public int AskVolume1 { get; set; } = 0;

    /// <summary>
    /// 卖量2
    /// </summary>
    public int AskVolume2 { get; set; } = 0;

    /// <summary>
    /// 卖量3
    /// </summary>
    public int AskVolume3 { get; set; } = 0;

    /// <summary>
    /// 卖量4
    /// </summary>
    public int AskVolume4 { get; set; } = 0;

    /// <summary>
    /// 卖量5
    /// </summary>
    public int AskVolume5 { get; set; } = 0;

    /// <summary>
    /// 买一
    /// </summary>
    public double BidPrice1 { get; set; } = double.NaN;

    /// <summary>
    /// 买二
    /// </summary>
    public double BidPrice2 { get; set; } = double.NaN;

    /// <summary>
    /// 买三
    /// </summary>
    public double BidPrice3 { get; set; } = double.NaN;

    /// <summary>
    /// 买四
    /// </summary>
    public double BidPrice4 { get; set; } = double.NaN;

    /// <summary>
    /// 买五
    /// </summary>
    public double BidPrice5 { get; set; } = double.NaN;

    /// <summary>
    /// 买量1
    /// </summary>
    public int BidVolume1 { get; set; } = 0;

    /// <summary>
    /// 买量2
    /// </summary>
    public int BidVolume2 { get; set; } = 0;

    /// <summary>
    /// 买量3
    /// </summary>
    public int BidVolume3 { get; set; } = 0;

    /// <summary>
    /// 买量4
    /// </summary>
    public int BidVolume4 { get; set; } = 0;

    /// <summary>
    /// 买量5
    /// </summary>
    public int BidVolume5 { get; set; } = 0;

    /// <summary>
    /// 涨板价（静态数据）
    /// </summary>
    public double UpperLimitPx { get; set; } = double.NaN;

    /// <summary>
    /// 跌板价（静态数据）
    /// </summary>
    public double LowerLimitPx { get; set; } = double.NaN;

    /// <summary>
    /// 现价
    /// </summary>
    public double LastPrice { get; set; } = double.NaN;

    /// <summary>
    /// 涨幅
    /// </summary>
    public double RisePercent { get; set; } = 0;
    /// <summary>
    /// 涨跌
    /// </summary>
    public double Rise { get; set; } = 0;
    /// <summary>
    /// 昨收
    /// </summary>
    public double PreClosePx { get; set; } = double.NaN;
    /// <summary>
    /// 昨结算价
    /// </summary>
    public double PreSettlementPx { get; set; } = double.NaN;
    /// <summary>
    /// 昨持仓量(只有期货、期权类才有，其余的都传0)
    /// </summary>
    public int PrePosition { get; set; } = 0;
    /// <summary>
    /// 开盘价
    /// </summary>
    public double OpenPrice { get; set; } = double.NaN;
    /// <summary>
    /// 持仓量(只有期货、期权类才有，其余的都传0)
    /// </summary>
    public int Position { get; set; } = 0;
    /// <summary>
    /// 结算价(只有期货、期权类才有，其余的都传0)
    /// </summary>
    public double SettlementPx { get; set; } = double.NaN;
    /// <summary>
    /// 成交量
    /// </summary>
    public int Volume { get; set; } = 0;
    /// <summary>
    /// 今持仓量
    /// </summary>
    public int TodayPosition { get; set; } = 0;

}
