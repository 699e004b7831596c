/*
 * Holds every security row for one market, keyed by code with ordinal comparison, so lookups are
 * exact and case-sensitive. Rows are added only through GetOrCreateRow; TryGetRow never creates
 * one.
 */
using App.QuoteAdapters;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCenter.Protocols;

/// <summary>数据集的存储单元。
/// <para>外层：<see cref="DataPool"/> <c>_dataPoolByMarket[Market]</c> = 本实例 → 该市场下所有证券</para>
/// <para>本实例内：<c>Rows[code]</c> = 单个证券的<see cref="App.QuoteAdapters.QuoteRow"/></para>
/// </summary>
public class DataPoolItem
{
    /// <summary>整个市场所有证券的数据行，Key为证券代码
    /// 不可改为 <c>IReadOnlyDictionary</c>：<see cref="DataPool"/> 写入路径用 <see cref="GetOrCreateRow"/> 需要可变访问。</summary>
    internal Dictionary<string, App.QuoteAdapters.QuoteRow> Rows { get; } = new Dictionary<string, App.QuoteAdapters.QuoteRow>(StringComparer.Ordinal);

    /// <summary>
    /// Nothing is synchronised here; DataPool's lock guards both lookup and creation.
    /// </summary>
    internal bool TryGetRow(string code, out App.QuoteAdapters.QuoteRow? row) => Rows.TryGetValue(code, out row);

    internal App.QuoteAdapters.QuoteRow GetOrCreateRow(string code)
    {
        if (!Rows.TryGetValue(code, out var row))
        {
            row = new App.QuoteAdapters.QuoteRow();
            Rows[code] = row;
        }
        return row;
    }
}
