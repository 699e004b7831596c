using System;

using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.ServiceBase.Instruments;
/// <summary>
/// 合约交易信息(期权定价)
/// </summary>
public class KindInfo
{
    public int Id
    {
        get; set;
    }
    /// <summary>
    /// 所属市场
    /// </summary>
    public string Market
    {
        get; set;
    }

    /// <summary>
    /// 券种类型
    /// </summary>
    public string Type
    {
        get; set;
    }

    /// <summary>
    /// 券种名称
    /// </summary>
    public string Name
    {
        get; set;
    }

    /// <summary>
    /// 交易单位
    /// </summary>
    public int TradeUnit
    {
        get; set;
    }

    /// <summary>
    /// 申赎单位
    /// </summary>
    public int BidUnit
    {
        get; set;
    }

    /// <summary>
    /// 报价单位
    /// </summary>
    public string PriceUnit
    {
        get; set;
    }

    /// <summary>
    /// 计量单位
    /// </summary>
    public string UnitName
    {
        get; set;
    }

    /// <summary>
    /// 最小变动价格
    /// </summary>
    public double PriceStep
    {
        get; set;
    }

    /// <summary>
    /// Sets nothing: strings stay null and numbers stay 0 until assigned, so readers must allow for
    /// unset values.
    /// </summary>
    public KindInfo()
    {
    }
}
