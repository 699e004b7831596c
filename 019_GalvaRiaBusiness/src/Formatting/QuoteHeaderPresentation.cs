namespace GalvaRia.Business.Formatting;

/// <summary>
/// 契约自有的完整表头声明:字段固定且有序,可选补充源和固定列数。
/// </summary>
/// <param name="Fields">该契约按阅读行铺排的字段。</param>
/// <param name="FixedColumns">可选固定列数;null 表示由显示宽度决定。</param>
/// <param name="LoadSupplement">与字段总线分离的 Business 加载器。</param>
public sealed record QuoteHeaderPresentation(
    IReadOnlyList<QuoteHeaderField> Fields,
    int? FixedColumns = null,
    QuoteHeaderSupplementLoader? LoadSupplement = null);
