/*
 * Price-volume table reply exposing its rows as field-to-value dictionaries.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义分价表返回数据中的行数据集合。
/// </summary>
public interface IPriceVolumeStatusReplyData
{
    List<Dictionary<QuoteField, FieldValue>> data { get; }
}
