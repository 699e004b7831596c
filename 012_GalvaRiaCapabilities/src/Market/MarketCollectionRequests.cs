using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalvaRia.Capabilities.Market;

/// <summary>
/// 分页查询行情快搜集合内容能力请求。
/// </summary>
public sealed class MarketQueryCollectionCapabilityRequest
{
    /// <summary>
    /// 稳定 collectionKey；先调用 market_list_collections 获取，不能传内部 block ID。
    /// </summary>
    [Required]
    [Description("market_list_collections 返回的稳定 collectionKey；不能传内部 block ID")]
    public string CollectionKey { get; set; } = string.Empty;

    /// <summary>
    /// 页码；从 1 开始。
    /// </summary>
    [DefaultValue(1)]
    [Range(1, 10000)]
    public int Page { get; set; } = 1;

    /// <summary>
    /// 每页数量；范围 1 至 100。
    /// </summary>
    [DefaultValue(50)]
    [Range(1, 100)]
    public int PageSize { get; set; } = 50;

    /// <summary>
    /// 排序字段：code、changePercent、volume 或 amount。
    /// </summary>
    [DefaultValue("changePercent")]
    [Description("排序字段：code、changePercent、volume 或 amount")]
    public string SortBy { get; set; } = "changePercent";

    /// <summary>
    /// 排序方向：asc 或 desc。
    /// </summary>
    [DefaultValue("desc")]
    [Description("排序方向：asc=升序，desc=降序")]
    public string Order { get; set; } = "desc";
}

/// <summary>
/// 聚合行情快搜集合概览能力請求。
/// </summary>
public sealed class MarketGetCollectionOverviewCapabilityRequest
{
    /// <summary>
    /// 稳定 collectionKey；先调用 market_list_collections 获取，不能传内部 block ID。
    /// </summary>
    [Required]
    [Description("market_list_collections 返回的稳定 collectionKey；不能传内部 block ID")]
    public string CollectionKey { get; set; } = string.Empty;
}
