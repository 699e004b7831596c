using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 描述 SDK 返回的单个条件单。
/// </summary>
public sealed class CondiOrderInfo
{
    /// <summary>
    /// 返回该对象的浅表副本，供查询快照使用。
    /// </summary>
    public CondiOrderInfo Clone() => (CondiOrderInfo)MemberwiseClone();

    /// <summary>
    /// 获取或设置交易账户快照。
    /// </summary>
    public BrokerAccount Account { get; set; } = null!;

    /// <summary>
    /// Server-side order number, which ConditionNestModifyArg.OrderNo also holds.
    /// </summary>
    public string OrderNo { get; set; } = string.Empty;

    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置交易所代码。
    /// </summary>
    public string ExchangeId { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置条件单状态。
    /// </summary>
    public ConditionStatus Status { get; set; }

    /// <summary>
    /// 获取或设置条件分类。
    /// </summary>
    public ConditionListCategory Category { get; set; }

    /// <summary>
    /// 获取或设置买卖方向。
    /// </summary>
    public OrderSide Side { get; set; }

    /// <summary>
    /// 获取或设置开平标志。
    /// </summary>
    public Offset Offset { get; set; }

    /// <summary>
    /// 获取或设置报单价格类型。
    /// </summary>
    public OrderType OrderType { get; set; }

    /// <summary>
    /// 获取或设置委托价格。
    /// </summary>
    public double OrderPrice { get; set; }

    /// <summary>
    /// 获取或设置委托手数。
    /// </summary>
    public int Volume { get; set; }

    /// <summary>
    /// 获取或设置委托有效天数。
    /// </summary>
    public int ValidDays { get; set; }

    /// <summary>
    /// 获取或设置条件定义，TICK条件保留SDK透传文本。
    /// </summary>
    public ConditionDraft Condition { get; set; } = null!;

    /// <summary>
    /// 获取或设置SDK透传条件信号文本。
    /// </summary>
    public string RawCondition { get; set; } = string.Empty;

    /// <summary>
    /// Message text returned with the order, left empty when none is given.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置委托时间（SDK 格式：YYYYMMDD-HH:MM:SS.sss）。
    /// </summary>
    public string InsertTime { get; set; } = string.Empty;

    /// <summary>
    /// Modify, trigger and end times are kept as the raw SDK text and are not parsed here.
    /// </summary>
    public string ModifyTime { get; set; } = string.Empty;

    public string TriggerTime { get; set; } = string.Empty;

    public string EndTime { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置到期日（YYYYMMDD）。
    /// </summary>
    public string ExpireDate { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置触发价（条件判断阈值，不是成交价）。
    /// </summary>
    public double TriggerPrice { get; set; }

    /// <summary>
    /// 获取或设置下单失败标志。
    /// </summary>
    public bool OrderFailed { get; set; }

    /// <summary>
    /// 获取或设置逆反操作标志。
    /// </summary>
    public bool IsReverse { get; set; }

    /// <summary>
    /// 获取或设置追价点数。
    /// </summary>
    public double SlideValue { get; set; }

    /// <summary>
    /// 获取或设置追价类型。
    /// </summary>
    public SlidePriceType SlidePriceType { get; set; } = SlidePriceType.SLPT_ANYPRICE;

    /// <summary>
    /// 获取或设置附加单列表。
    /// </summary>
    public IReadOnlyList<StopOrderInfo> AttachedStops { get; set; } = new List<StopOrderInfo>();

    /// <summary>
    /// 获取或设置附加单标志。
    /// </summary>
    public bool HasAttachedStops { get; set; }

    /// <summary>
    /// 获取或设置前置单号。
    /// </summary>
    public string PreOrderNo { get; set; } = string.Empty;
}
