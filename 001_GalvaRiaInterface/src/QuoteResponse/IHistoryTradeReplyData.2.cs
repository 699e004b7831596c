/*
 * History trade reply: trade items plus a settable Security named Code.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义历史成交返回数据中的行数据与请求标的访问方式。
/// </summary>
public interface IHistoryTradeReplyData
{
    List<TradeHistroyDataItem> data { get; }

    Security Code { get; set; }
}
