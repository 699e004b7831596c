namespace GalvaRia.Interface.Capabilities.Trade;

using System.ComponentModel;

/// <summary>读取当前会话成交的能力请求。</summary>
public sealed class GetTransactionsCapabilityRequest
{
    /// <summary>证券账户标识；为空时使用默认交易账户。</summary>
    public string? AccountId { get; set; }

    /// <summary>证券代码过滤。</summary>
    public string? Symbol { get; set; }

    /// <summary>一页最大成交记录数。</summary>
    [DefaultValue(20)]
    [System.ComponentModel.Description("成交列表单页条数，默认 20，最大 100；使用 collection.nextPage 续读")]
    [System.ComponentModel.DataAnnotations.Range(1, 100)]
    public int PageSize { get; set; } = 20;
    /// <summary>成交列表页码，从 1 开始。</summary>
    [DefaultValue(1)]
    [System.ComponentModel.Description("成交列表页码，从 1 开始，默认 1")]
    [System.ComponentModel.DataAnnotations.Range(1, 10_000)]
    public int Page { get; set; } = 1;
}
