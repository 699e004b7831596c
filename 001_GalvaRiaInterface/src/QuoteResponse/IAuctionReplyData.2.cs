/*
 * Auction reply with one field dictionary per row in data, plus data_ex for extra fields.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义集合竞价返回数据中行情数据的访问方式。
/// </summary>
public interface IAuctionReplyData
{
    List<Dictionary<QuoteField, FieldValue>> data { get; }

    Dictionary<QuoteField, FieldValue> data_ex { get; }
}
