using GalvaRia.Model;

namespace GalvaRia.Business.Formatting;

/// <summary>
/// 某个补充数据契约完成值确认后的结构化快照。
/// </summary>
/// <param name="Values">补充字段的结构化值。</param>
/// <param name="RefreshAfter">允许刷新的起点。</param>
public sealed record QuoteHeaderSupplement(
    IReadOnlyDictionary<string, object> Values,
    DateTimeOffset RefreshAfter);
