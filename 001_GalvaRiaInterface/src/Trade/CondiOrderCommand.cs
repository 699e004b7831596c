using System.Globalization;

using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 描述统一条件单提交命令。
/// </summary>
public sealed class CondiOrderCommand
{
    /// <summary>
    /// 获取或设置交易账户。
    /// </summary>
    public BrokerAccount Account { get; set; } = null!;

    /// <summary>
    /// 获取或设置条件定义。
    /// </summary>
    public ConditionDraft Condition { get; set; } = null!;

    /// <summary>
    /// 获取或设置主单买卖方向。
    /// </summary>
    public OrderSide Side { get; set; }

    /// <summary>
    /// 获取或设置开平标志。
    /// </summary>
    public Offset Offset { get; set; }

    /// <summary>
    /// 获取或设置合约代码。
    /// </summary>
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置交易所代码。
    /// </summary>
    public string ExchangeId { get; set; } = string.Empty;
    /// <summary>
    /// 获取或设置是否逆反操作。
    /// </summary>
    public bool IsReverse { get; set; }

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
    /// 获取或设置是否期权。
    /// </summary>
    public bool IsOption { get; set; }

    /// <summary>
    /// 获取或设置追价类型。
    /// </summary>
    public SlidePriceType SlidePriceType { get; set; } = SlidePriceType.SLPT_ANYPRICE;

    /// <summary>
    /// 获取或设置追价点数。
    /// </summary>
    public double SlideValue { get; set; }
}

/// <summary>
/// 条件单触发判定的纯规则。
/// </summary>
/// <remarks>
/// 阈值文本一律使用 <see cref="CultureInfo.InvariantCulture" /> 解析，
/// 避免不同区域小数分隔符。
/// </remarks>
public static class ConditionTriggerRules
{
    /// <summary>
    /// 判定价格条件是否已经满足。
    /// </summary>
    /// <param name="condition">待检查的条件草稿。</param>
    /// <param name="lastPrice">最新价。</param>
    /// <returns>条件是价格条件、价格有效且最新价达到阈值时返回 <c>true</c>；否则返回 <c>false</c>。</returns>
    public static bool IsPriceConditionReached(ConditionDraft condition, double lastPrice)
    {
        // Only last-price conditions are checked; a non-positive, NaN or infinite last price, or
        // unparsable threshold text, returns false rather than throwing.
        if (condition is null
            || condition.Type != ConditionType.LastPrice
            || !IsUsablePrice(lastPrice)
            || !decimal.TryParse(
                condition.Value,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var threshold)
            || threshold <= 0)
        {
            // A threshold of zero or below is treated as not set, so the condition never fires.
            return false;
        }

        // Both comparisons include equality, so a last price exactly at the threshold fires in
        // either direction.
        return condition.IsGreaterOrEqual
            ? lastPrice >= (double)threshold
            : lastPrice <= (double)threshold;
    }

    /// <summary>
    /// 判定价格是否为可用的正有限值。
    /// </summary>
    /// <param name="price">待判定的价格。</param>
    /// <returns>价格为正且有限时返回 <c>true</c>；否则返回 <c>false</c>。</returns>
    private static bool IsUsablePrice(double price)
        => price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);
}
