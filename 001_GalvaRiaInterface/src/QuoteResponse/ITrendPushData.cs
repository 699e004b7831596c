/*
 * Trend push data: a settable security plus a settable item list.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

public interface ITrendPushData
{
    Security FullCode { get; set; }
    List<TrendPushDataItemV2> data { get; set; }
}
