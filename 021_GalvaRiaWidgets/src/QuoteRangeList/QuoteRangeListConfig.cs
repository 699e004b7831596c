/*
 * Persisted list of chosen quote ranges, each stored as its Id and display Name, so it can later
 * be resolved by Id.
 */
namespace GalvaRia.Widgets.QuoteRangeList;

/// <summary>
/// 行情板块清单（<see cref="QuoteRangeListWidget"/>）持久化配置。
/// </summary>
public sealed class QuoteRangeListPersistentConfig
{
    public List<QuoteRangeSnapshot> Ranges { get; set; } = [];
}

/// <summary>单条快照（<see cref="QuoteRange"/> 的可序列化投影）。</summary>
public sealed class QuoteRangeSnapshot
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
