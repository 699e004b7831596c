using System;
using System.Collections.Generic;

namespace GalvaRia.Model.Indicator;

/// <summary>
/// 指标目录快照。
/// </summary>
public sealed record IndicatorCatalogSnapshot(
    long Version,
    IReadOnlyList<IndicatorCatalogItem> Items,
    DateTimeOffset CreatedAt)
{
    /// <summary>普通指标快捷入口设置。</summary>
    public IReadOnlyList<string> ShortcutIndicatorIds { get; init; } = Array.Empty<string>();

    /// <summary>指标左侧树结构层。</summary>
    public IndicatorCustomGroupLayout CustomIndicatorGroups { get; init; } = IndicatorCustomGroupLayout.Empty;
}
