namespace GalvaRia.Capabilities.WatchList;

/// <summary>加入自选的客户端能力请求。</summary>
public sealed class AddWatchListCapabilityRequest
{
    /// <summary>模糊品种关键词</summary>
    public string? Keyword { get; set; }

    /// <summary>明确合约代码</summary>
    public string? Code { get; set; }

    /// <summary>明确市场代码</summary>
    public string? Market { get; set; }

    /// <summary>目标自选表类型键</summary>
    public string? WatchListType { get; set; }

    /// <summary>是否加到自选表前面</summary>
    public bool AddToBegin { get; set; } = true;
}
