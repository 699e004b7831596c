/*
 * Trend reply: a list of items plus a settable data_ex field dictionary.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义异动挂牌返回数据的行集合与扩展行情字段。
/// </summary>
public interface ITrendReplyData
{
    List<TrendReplyDataItem> data { get; }

    Dictionary<QuoteField, FieldValue> data_ex { get; set; }
}
