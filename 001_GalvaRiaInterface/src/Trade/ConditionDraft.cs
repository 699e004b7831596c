using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 描述条件单的触发条件定义。
/// </summary>
public sealed class ConditionDraft
{
    /// <summary>
    /// 获取或设置条件类型。
    /// </summary>
    public ConditionType Type { get; set; }

    /// <summary>
    /// 获取或设置合约代码。
    /// </summary>
    public string Symbol { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置一个值，指示条件是否为大于等于。
    /// </summary>
    public bool IsGreaterOrEqual { get; set; }

    /// <summary>
    /// 获取或设置条件阈值文本。
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置一个值，指示附加条件是否为大于等于。
    /// </summary>
    public bool AddedIsGreaterOrEqual { get; set; }

    /// <summary>
    /// 获取或设置附加条件阈值文本。
    /// </summary>
    public string AddedValue { get; set; } = string.Empty;

    /// <summary>
    /// 获取或设置价格限制单位。
    /// </summary>
    public int PriceLimitUnit { get; set; }

    /// <summary>
    /// 获取或设置报单价格类型。
    /// </summary>
    public OrderType OrderType { get; set; }

    /// <summary>
    /// 获取或设置买卖方向。
    /// </summary>
    public OrderSide Side { get; set; }
}
