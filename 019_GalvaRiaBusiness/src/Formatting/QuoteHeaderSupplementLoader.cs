using GalvaRia.Model;

namespace GalvaRia.Business.Formatting;

/// <summary>
/// 为一个证券加载表头补充字段的值；结果的 RefreshAfter 之前不再重复加载。
/// </summary>
public delegate Task<QuoteHeaderSupplement> QuoteHeaderSupplementLoader(
    Security security,
    IReadOnlyList<QuoteHeaderField> fields,
    CancellationToken cancellationToken);
