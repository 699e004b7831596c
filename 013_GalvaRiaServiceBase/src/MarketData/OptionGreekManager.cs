/*
 * Keeps a static cache of option Greek values (delta, gamma, rho, theta, vega) keyed by Code_F and
 * refreshes it from clock ticks raised by DateTimeService. SubGreek stores each account's option
 * list and resets the refresh timestamp. On a tick at least 10 seconds after the last refresh, the
 * distinct codes across all accounts are mapped to Security objects and requested from
 * IQuoteDataCore. The replies are written into the cache, then GreekUpdated is raised with that
 * batch. Both TryGetOptionGreekValue overloads only read the cache and never start a request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.ServiceBase.MarketData
{
    /// <summary>
    /// 期权希腊值管理
    /// </summary>
    public class OptionGreekManager
    {
        /// <summary>
        /// 期权扩展数据字段列表
        /// </summary>
        private static readonly List<QuoteField> _optionExtDataTypeFields;

        /// <summary>
        /// 希腊值更新
        /// </summary>
        public static event Action<Dictionary<Code_F, Dictionary<string, double>>> GreekUpdated;

        /// <summary>
        /// Each value maps the labels from _greekFieldNames to numbers; a refresh replaces a code's
        /// whole dictionary instead of merging into it.
        /// </summary>
        private static ConcurrentDictionary<Code_F, Dictionary<string, double>> _dicOptionExtraValue;
        /// <summary>
        /// MinValue makes the next tick's difference far larger than 10 seconds, so that tick
        /// always refreshes.
        /// </summary>
        private static DateTime _optionExtraValueUpdateDt = DateTime.MinValue;

        /// <summary>
        /// One list per account; the refresh set is the union of the latest list stored for every
        /// account.
        /// </summary>
        private static ConcurrentDictionary<BrokerAccount, List<Code_F>> _dicOptionCodeList;  //期权列表


        /// <summary>
        /// 希腊字母字段名映射
        /// </summary>
        private static readonly Dictionary<QuoteField, string> _greekFieldNames;


        static OptionGreekManager()
        {
            // These labels become the keys in each per-code dictionary; a requested field with no
            // entry here is left out of the results.
            _greekFieldNames = new Dictionary<QuoteField, string>
            {
                { QuoteFields.delta, "Delta" },
                { QuoteFields.gamma, "Gamma" },
                { QuoteFields.rho, "Rho" },
                { QuoteFields.theta, "Theta" },
                { QuoteFields.vega, "Vega" }
            };
            _optionExtDataTypeFields = new List<QuoteField>
            {
                QuoteFields.delta,
                QuoteFields.gamma,
                QuoteFields.rho,
                QuoteFields.theta,
                QuoteFields.vega
            };
            _dicOptionExtraValue = new ConcurrentDictionary<Code_F, Dictionary<string, double>>();
            _dicOptionCodeList = new ConcurrentDictionary<BrokerAccount, List<Code_F>>();
            // Refreshes happen only when this event fires, so without ticks the cache stays empty.
            DateTimeService.DataTimeChange += DateTimeService_DataTimeChange;//更新期权希腊值
        }
        /// <summary>
        /// 订阅指标数据
        /// </summary>
        /// <param name="account"></param>
        /// <param name="optionList"></param>
        public static void SubGreek(BrokerAccount account, List<Code_F> optionList)
        {
            // Replaces the account's list rather than appending, so codes left out here are no
            // longer requested for this account.
            _dicOptionCodeList[account] = optionList;
            // Lets the new list be fetched on the very next tick instead of waiting up to 10
            // seconds.
            _optionExtraValueUpdateDt = DateTime.MinValue;
        }


        /// <summary>
        /// 根据Code_F从外部缓存获取期权的希腊值（已经被更新到缓存的数据）
        /// TryGetOptionGreekValue
        /// </summary>
        /// <param name="codeList"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryGetOptionGreekValue(List<Code_F> codeList, out Dictionary<Code_F, Dictionary<string, double>> result)
        {
            // Found codes are still returned when the method returns false; an empty codeList
            // returns true with an empty result.
            result = new Dictionary<Code_F, Dictionary<string, double>>();
            List<Code_F> errorCodeList = new List<Code_F>();
            foreach (Code_F code in codeList)
            {
                Dictionary<string, double> dic;
                if (_dicOptionExtraValue.TryGetValue(code, out dic))
                {
                    result[code] = dic;
                }
                else
                {
                    errorCodeList.Add(code);
                }
            }
            return !errorCodeList.Any();
        }

        /// <summary>
        /// 根据Code_F从外部缓存获取期权的希腊值（已经被更新到缓存的数据）
        /// TryGetOptionGreekValue
        /// </summary>
        /// <param name="code"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryGetOptionGreekValue(Code_F code, out Dictionary<string, double> result)
        {
            // On a miss the caller gets an empty dictionary, not null; on a hit it gets the cached
            // dictionary object itself.
            result = new Dictionary<string, double>();
            if (_dicOptionExtraValue.TryGetValue(code, out Dictionary<string, double> dic))
            {
                result = dic;
                return true;
            }
            return false;
        }

        /// <summary>
        /// 获取期权扩展数据(会更新到缓存)
        /// </summary>
        private static async Task<Dictionary<Code_F, Dictionary<string, double>>> RequestOptionExtraValue(List<Code_F> codeList)
        {
            Dictionary<Security, Code_F> securityToCode = new Dictionary<Security, Code_F>();
            foreach (Code_F code in codeList)
            {
                // Codes that cannot be mapped are skipped, so they get no values in this refresh.
                if (SecurityData.QuerySupport.GetJALSAVANMarketCode(code, out string jalsavanCode, out string jalsaVanMarket))
                {
                    Security security = new Security(jalsavanCode, jalsaVanMarket);
                    // If two codes map to the same Security, the later one overwrites the earlier,
                    // and only it receives values.
                    securityToCode[security] = code;
                    continue;
                }
            }
            Dictionary<Code_F, Dictionary<string, double>> result = new Dictionary<Code_F, Dictionary<string, double>>();
            // This early return skips the stale-entry cleanup below, so the cache keeps its
            // previous contents.
            if (securityToCode.Count == 0) return result;
            try
            {
                var quoteCore = ServiceLocator.GetService<IQuoteDataCore>();
                if (quoteCore == null) return result;

                var reply = await quoteCore.RequestOptionArg(securityToCode.Keys, _optionExtDataTypeFields);
                // A null or empty reply also leaves the cache untouched and yields an empty
                // result.
                if (reply?.data == null || reply.data.Count == 0) return result;

                // 从每个 security 的字段字典中提取希腊值
                foreach (var kvp in reply.data)
                {
                    if (securityToCode.TryGetValue(kvp.Key, out var code))
                    {
                        var dic = new Dictionary<string, double>();
                        foreach (var field in _optionExtDataTypeFields)
                        {
                            if (_greekFieldNames.TryGetValue(field, out var fieldName))
                            {
                                // Missing fields and NaN both come back as 0, so a stored 0 may
                                // mean no data.
                                dic[fieldName] = GetValueInDic(kvp.Value, field);
                            }
                        }
                        result[code] = dic;
                        _dicOptionExtraValue[code] = dic;
                    }
                }
                // Entries not returned by this reply are dropped from the cache.
                foreach (var staleCode in _dicOptionExtraValue.Keys.Where(key => !result.ContainsKey(key)).ToList())
                {
                    // The key list is copied with ToList before any removal. This also drops codes
                    // that are no longer subscribed by any account.
                    _dicOptionExtraValue.TryRemove(staleCode, out _);
                }
            }
            catch (Exception ex)
            {
                // Entries written before the exception stay in the cache, and the partial result
                // is still returned.
                LogHelper.Quote.LogError("RequestOptionExtraValue error: " + ex.ToString());
            }
            return result;
        }
        /// <summary>
        /// 从字段字典中获取数值
        /// </summary>
        private static double GetValueInDic(Dictionary<QuoteField, object> dic, QuoteField field)
        {
            double value = 0;
            if (dic.TryGetValue(field, out var obj))
            {
                double temp = obj.ValueAsDouble();
                if (!double.IsNaN(temp)) { return temp; }
                else return value;
            }
            return value;
        }

        /// <summary>
        /// 每隔10秒更新一次希腊值，并通知所有订阅者
        /// </summary>
        /// <param name="dt"></param>
        private static async void DateTimeService_DataTimeChange(DateTime dt)
        {
            try
            {
                // Example: last refresh at 10:00:00; a tick at 10:00:07 gives 7 seconds and
                // returns, while a tick at 10:00:10 refreshes.
                TimeSpan ts = dt - _optionExtraValueUpdateDt;
                if (ts < new TimeSpan(0, 0, 10)) return;
                // The timestamp is set before awaiting the request, so ticks that arrive while a
                // slow request runs do not start another one within 10 seconds.
                _optionExtraValueUpdateDt = dt;
                Dictionary<Code_F, Dictionary<string, double>> data = await RequestOptionExtraValue(_dicOptionCodeList.Values.SelectMany(codeList => codeList).Distinct().ToList());
                // Subscribers receive only the codes fetched in this refresh, which can be an
                // empty dictionary.
                GreekUpdated?.Invoke(data);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("OptionGreekManager.DateTimeService_DataTimeChange error: " + ex);
            }
        }
    }
}
