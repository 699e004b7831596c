/*
 * Holds a market's initialisation values, fixed in the constructor behind get-only properties.
 */
using System;

namespace GalvaRia.Interface.Quote
{
    /// <summary>
    /// 市场初始化信息
    /// </summary>
    public sealed class QuoteMarketInitializationInfo
    {
        public QuoteMarketInitializationInfo(string market, string timeIndexDay, string rawMessage)
        {
            // Market and TimeIndexDay throw ArgumentNullException on null, while a null raw
            // message is stored as empty.
            Market = market ?? throw new ArgumentNullException(nameof(market));
            TimeIndexDay = timeIndexDay ?? throw new ArgumentNullException(nameof(timeIndexDay));
            RawMessage = rawMessage ?? string.Empty;
        }

        public string Market { get; }

        public string TimeIndexDay { get; }

        public string RawMessage { get; }
    }
}
