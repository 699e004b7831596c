using System.Collections.Generic;

namespace GalvaRia.Widgets.FutureSecurityList;

/// <summary>
/// 期货列表自动保存的持久化配置
/// </summary>
public sealed class FutureSecurityListPersistentConfig
{
    /// <summary>用户置顶的数据源列表</summary>
    public List<string> PinnedSources { get; set; } = new();
}
