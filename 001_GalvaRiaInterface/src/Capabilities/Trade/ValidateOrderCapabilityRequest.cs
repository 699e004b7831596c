namespace GalvaRia.Interface.Capabilities.Trade;

/// <summary>普通委托候选校验请求。</summary>
public sealed class ValidateOrderCapabilityRequest
{
    /// <summary>证券账户标识；为空时使用默认交易账户。</summary>
    public string? AccountId { get; set; }

    /// <summary>已先解析的确定证券代码。</summary>
    public string? Keyword { get; set; }

    /// <summary>显式提供的证券代码；正常路径必须先经过 trade.resolve_symbol.。</summary>
    public string? Code { get; set; }

    /// <summary>显式证券代码对应的市场；缺失或不确定时拒绝校验而不是推导。</summary>
    public string? Market { get; set; }
    /// <summary>买卖方向；有效值为 buy 或 sell，区大小写。</summary>
    public string Side { get; set; } = "buy";

    /// <summary>开平标记；有效值为 open、close，区大小写。</summary>
    public string Offset { get; set; } = "open";

    /// <summary>委托数量；必须为正整数。</summary>
    public int Quantity { get; set; } = 1;

    /// <summary>委托价格。</summary>
    public double Price { get; set; }

    /// <summary>投机套保标记。</summary>
    public string? HedgeFlag { get; set; }
}
