namespace GalvaRia.Business.Formatting;

/// <summary>
/// 表头指标的取值来源。Realtime 为默认值，其余成员按表头控制器与字段目录的用法列出。
/// </summary>
public enum QuoteHeaderFieldSource
{
    /// <summary>实时报价字段。</summary>
    Realtime,
    /// <summary>推送字段。</summary>
    Push,
    /// <summary>期权参数字段。</summary>
    Option,
    /// <summary>已解析期权合约的字段。</summary>
    ResolvedOption,
    /// <summary>由其它字段推算。</summary>
    Derived,
    /// <summary>比例类字段。</summary>
    Ratio,
    /// <summary>补充加载器给出的结构化值。</summary>
    Supplement,
    /// <summary>补充加载器给出的文本值。</summary>
    TextSupplement,
    /// <summary>自由流通市值。</summary>
    FreeFloatValue,
    /// <summary>美股盘后涨跌额。</summary>
    UsaAfterRiseAmount,
    /// <summary>名义价值。</summary>
    NotionalValue,
    /// <summary>相对参考价的差额。</summary>
    ReferenceDifferenceAmount,
    /// <summary>当前用户持仓占比。</summary>
    CurrentUserRatio,
    /// <summary>最大可买数量。</summary>
    MaximumBuyQuantity,
    /// <summary>最大可卖数量。</summary>
    MaximumSellQuantity,
    /// <summary>保证金。</summary>
    Margin,
    /// <summary>杠杆。</summary>
    Leverage,
    /// <summary>权利金。</summary>
    Premium,
    /// <summary>约需成本（多头保证金）。</summary>
    ApproxCost,
    /// <summary>空头成本（空头保证金）。</summary>
    ShortCost
}
