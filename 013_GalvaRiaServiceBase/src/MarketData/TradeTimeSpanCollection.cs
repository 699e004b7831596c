/*
 * A list of TradeDateSpan, built either from alternating start/end strings or from a single span.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.ServiceBase.MarketData;

/// <summary>
/// TradeDateSpan的List，方便初始化
/// </summary>
public class TradeTimeSpanCollection : List<TradeDateSpan>
{
    /// <param name="date_time_strings"></param>
    /// <exception cref="Exception"></exception>
    public TradeTimeSpanCollection(params string[] date_time_strings)
    {
        // Strings are consumed as start/end pairs. An odd count throws on the last pair, and zero
        // strings give an empty list.
        for (int i = 0; i < date_time_strings.Length; i += 2)
            this.Add(new TradeDateSpan(date_time_strings[i], date_time_strings[i + 1]));
    }

    public TradeTimeSpanCollection(TradeDateSpan trade)
    {
        this.Add(trade);
    }
}
