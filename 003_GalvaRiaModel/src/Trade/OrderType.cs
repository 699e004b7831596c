using System.ComponentModel;

namespace GalvaRia.Model;

/// <summary>
/// Price type of an order (how its price is chosen). Each description is the name the trade
/// screens use for that price; AckMarket has none in any screen.
/// </summary>
public enum OrderType
{
    [Description("限价")] Limit,
    [Description("市价")] Market,
    [Description("对手价")] CounterParty,
    [Description("排队价")] LineUp,
    [Description("超价")] OverPrice,
    [Description("中间价")] Middle,
    [Description("最新价")] Last,
    [Description("任意价")] AnyPrice,
    [Description("浮动")] FV,
    [Description("最优价")] Best,
    [Description("简易")] Simple,
    [Description("涨跌停价")] UpDown,
    AckMarket,
}
