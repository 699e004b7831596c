using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义异动返回数据中的条目集合与附加行情字段。
/// </summary>
public interface IUnusualEventReplyData
{
    /// <summary>
    /// One entry per unusual event.
    /// </summary>
    List<UnusualEventReplyDataItem> data { get; }

    /// <summary>
    /// 该列具体含义参照 MarketField （0x0220）
    /// </summary>
    Dictionary<QuoteField, FieldValue> data_ex { get; }
}
