/*
 * Condition order models: a typed snapshot of the form's condition, the command that submits it,
 * the queried order row with its attached stops, and the price trigger check.
 * ConditionTriggerRules compares a draft's Value against a last price in the direction set by
 * IsGreaterOrEqual. Only price conditions are judged, and an unready price or an unparsable value
 * counts as not reached.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;
using System.Globalization;

namespace GalvaRia.Interface.Trade;

/// <summary>条件单表单快照：把输入框里的原始 string 一次性转换为强类型后传给运行时。</summary>
public sealed class ConditionDraft
{
    public ConditionType Type { get; set; }

    /// <summary>设置条件的触发方向：true 为 ≥，false 为 ≤。</summary>
    public bool IsGreaterOrEqual { get; set; }

    /// <summary>附加条件的触发方向：true 为 ≥，false 为 ≤。</summary>
    public bool AddedIsGreaterOrEqual { get; set; }

    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Kept as text. The trigger check parses it with the invariant culture and NumberStyles.Any,
    /// so '.' is the decimal point and '3,500' reads as 3500.
    /// </summary>
    public string Value { get; set; } = string.Empty;

    public string AddedValue { get; set; } = string.Empty;

    public int PriceLimitUnit { get; set; }

    public OrderType OrderType { get; set; }

    public OrderSide Side { get; set; }
}

/// <summary>条件单运行时命令。</summary>
public sealed class CondiOrderCommand
{
    public BrokerAccount Account { get; set; } = null!;

    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// Account and Condition start as null behind the null-forgiving operator, so a command is
    /// usable only after the caller assigns both.
    /// </summary>
    public ConditionDraft Condition { get; set; } = null!;

    public OrderSide Side { get; set; }

    public Offset Offset { get; set; }

    public bool IsReverse { get; set; }

    public OrderType OrderType { get; set; }

    public double OrderPrice { get; set; }

    public int Volume { get; set; }

    public int ValidDays { get; set; }

    public bool IsOption { get; set; }

    public string ExchangeId { get; set; } = string.Empty;

    public SlidePriceType SlidePriceType { get; set; } = SlidePriceType.INVALID;

    public double SlideValue { get; set; }
}

/// <summary>条件单行情触发判定。</summary>
public static class ConditionTriggerRules
{
    /// <summary>
    /// Both comparisons are inclusive. With Value '3500' and IsGreaterOrEqual true, a last price of
    /// 3500 is reached and 3499.8 is not; with false, both 3500 and 3499.8 are reached.
    /// </summary>
    public static bool IsPriceConditionReached(ConditionDraft? condition, double lastPrice)
    {
        if (condition == null || condition.Type != ConditionType.Price || !IsUsablePrice(lastPrice))
        {
            return false;
        }
        // A value that fails to parse, or parses to 0 or less, never triggers.
        if (!decimal.TryParse(condition.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal conditionPrice) || conditionPrice <= 0)
        {
            return false;
        }
        // The parsed decimal is converted to double for the comparison, so the threshold is
        // compared at double precision.
        return condition.IsGreaterOrEqual ? lastPrice >= (double)conditionPrice : lastPrice <= (double)conditionPrice;
    }

    /// <summary>最新价必须是真实可用价格：0、负值、NaN 或无穷都代表快照未就绪，不能参与条件判定。</summary>
    private static bool IsUsablePrice(double price)
    {
        return price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);
    }
}

/// <summary>条件单查询条目。</summary>
public sealed class CondiOrderInfo
{
    public string OrderNo { get; set; } = string.Empty;

    public string Symbol { get; set; } = string.Empty;

    public string ExchangeId { get; set; } = string.Empty;

    public ConditionStatus Status { get; set; }

    public ConditionListCategory Category { get; set; }

    public OrderSide Side { get; set; }

    public Offset Offset { get; set; }

    public OrderType OrderType { get; set; }

    public double OrderPrice { get; set; }

    public int Volume { get; set; }

    public int ValidDays { get; set; }

    public SlidePriceType SlidePriceType { get; set; } = SlidePriceType.INVALID;

    public double SlideValue { get; set; }

    public string RawCondition { get; set; } = string.Empty;

    /// <summary>
    /// Nullable; the trigger check treats a null condition as not reached.
    /// </summary>
    public ConditionDraft? Condition { get; set; }

    public double TriggerPrice { get; set; }

    public string Message { get; set; } = string.Empty;

    /// <summary>条件单触发后的下单是否已失败。</summary>
    public bool OrderFailed { get; set; }

    /// <summary>条件单是否为反向触发。</summary>
    public bool IsReverse { get; set; }

    public string InsertTime { get; set; } = string.Empty;

    public string ModifyTime { get; set; } = string.Empty;

    public string TriggerTime { get; set; } = string.Empty;

    public string EndTime { get; set; } = string.Empty;

    public string ExpireDate { get; set; } = string.Empty;

    public BrokerAccount Account { get; set; } = null!;

    /// <summary>此条件单是否挂有附带止损止盈单。</summary>
    public bool HasAttachedStops { get; set; }

    /// <summary>条件单查询返回的附带止损止盈单快照。</summary>
    public IReadOnlyList<StopOrderInfo> AttachedStops { get; set; } = [];

    /// <summary>关联标识。</summary>
    public string PreOrderNo { get; set; } = string.Empty;

    /// <summary>
    /// MemberwiseClone is shallow: the copy shares Account, Condition and the AttachedStops list
    /// with the original.
    /// </summary>
    public CondiOrderInfo Clone() => (CondiOrderInfo)MemberwiseClone();
}

/// <summary>
/// 持仓条件单批量修改参数。
/// </summary>
public sealed class ConditionNestModifyArg
{
    /// <summary>关联开仓条件单号。</summary>
    public string OrderNo { get; set; } = string.Empty;

    /// <summary>关联标识。</summary>
    public string PreOrderNo { get; set; } = string.Empty;

    /// <summary>组合内的条件单参数。</summary>
    public List<ConditionInsertArg> Items { get; } = [];

    /// <summary>条件组合类型，默认 "NestConditionType_OpenAndStop"。</summary>
    public string NestType { get; set; } = "NestConditionType_OpenAndStop";
}
