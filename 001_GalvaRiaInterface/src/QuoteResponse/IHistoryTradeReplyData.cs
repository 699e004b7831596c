/*
 * Trade history reply: a settable Security plus a list of trade items.
 */
using GalvaRia.Model;
using System.Diagnostics.CodeAnalysis;

namespace GalvaRia.Interface.QuoteResponse;

[SuppressMessage("ReSharper", "InconsistentNaming")]
public interface IHistoryTradeReplyData
{
    Security Code { get; set; }
    List<TradeHistroyDataItem> data { get; }
}
