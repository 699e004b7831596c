/*
 * Keeps a process-wide cache of parsed trade time spans per security. TrySetTradeTime parses a
 * time string through TradeTimeSpanCollectionHelper.GetTradeTime and stores the result under the
 * security, replacing any earlier entry. GetCurrentSecurityTradeTime later hands back that stored
 * collection. The dictionary is concurrent, so setting and reading from different threads needs no
 * extra locking.
 */
using System;
using System.Collections.Concurrent;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.MarketData
{
    public class SecurityTradeTimeManager
    {
        private readonly static ConcurrentDictionary<Security, TradeTimeSpanCollection> _localSecurityTradeTimeSpanDic = new ConcurrentDictionary<Security, TradeTimeSpanCollection>();

        private SecurityTradeTimeManager()
        {

        }

        /// <summary>
        /// 尝试设置品种交易时间
        /// </summary>
        /// <param name="sec"></param>
        /// <param name="timeString"></param>
        /// <returns></returns>
        public static bool TrySetTradeTime(Security sec, string timeString, ConvertTimeArg convertTimeArg, out TradeTimeSpanCollection tradeTimeSpans, int tradeDate)
        {
            // Assigned first, so every false return still hands back an empty collection,
            // including when GetTradeTime throws inside the try.
            tradeTimeSpans = new TradeTimeSpanCollection();

            if (!Security.IsGood(sec))
                return false;

            if (!Market.IsGood(sec.Market))
                return false;

            if (string.IsNullOrEmpty(timeString))
                return false;

            try
            {
                tradeTimeSpans = TradeTimeSpanCollectionHelper.GetTradeTime(sec.Market, timeString, convertTimeArg);
                _localSecurityTradeTimeSpanDic[(sec)] = tradeTimeSpans;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("[TrySetTradeTime] Get security tradetime fail security is " + (sec).ToString() + ", exception below is " + (ex).ToString());
                return false;
            }
            return true;
        }

        public static TradeTimeSpanCollection GetCurrentSecurityTradeTime(Security sec, int tradeDate)
        {
            if (!Security.IsGood(sec))
                return new TradeTimeSpanCollection();

            // A miss returns a fresh empty collection that is not cached. A hit returns the stored
            // instance itself, so changes made to it are seen by later callers.
            if (!_localSecurityTradeTimeSpanDic.TryGetValue(sec, out var currentTradeTime))
                return new TradeTimeSpanCollection();

            return currentTradeTime;
        }



    }
}
