namespace GalvaRia.Product;

/// <summary>
/// 沪深京行情页的展示取值：导航标签文字，以及板块快照里按字段名读出的数值。
/// </summary>
internal static class HushenjingMarketDisplay
{
    /// <summary>导航标题即标签文字；选中项与条目用同一转换，保证 SelectedItem 能在条目中找到。</summary>
    internal static string DisplayLabel(string title) => title;

    /// <summary>按字段名取快照数值；缺少快照、字段或值不是有限数时返回 null（卡片显示 "--"）。</summary>
    internal static double? DecimalOf(IReadOnlyDictionary<string, double>? values, string field) =>
        values is not null && values.TryGetValue(field, out var value) && double.IsFinite(value) ? value : null;
}
