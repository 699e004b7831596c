/*
 * Transaction detail reply: an error code, detail items and a settable requesting security.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义成交明细返回数据中的条目集合与请求证券访问方式。
/// </summary>
public interface ITransactionDetailReplyData
{
    int ErrorCode { get; }

    List<TransactionDetailReplyItem> data { get; }

    Security code { get; set; }
}
