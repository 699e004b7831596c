/*
 * Keeps a process-wide map from variety code to VarietyInfo, filled from one web request that
 * returns futures, option and arbitrage variety lists. InitVariety makes callers take turns
 * through an async lock and runs InitAllVariety, which skips the request while the last successful
 * futures load is under an hour old. A time-change handler, registered in the static constructor,
 * also calls InitAllVariety once reported time moves more than ten minutes. Each list is converted
 * entry by entry, filtered by an allowed exchange set, and stored under a key whose casing and
 * prefix depend on exchange and product class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.FuturesWeb;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Instruments;

/// <summary>
/// 期货品种变量管理类
/// </summary>
public class VarietyManager
{

    /// <summary>
    /// 期货品种信息字典集合，key:品种编码 ,暂只用于前端界面展示时用到
    /// </summary>
    public static ConcurrentDictionary<string, VarietyInfo> VarietyInfos { get; private set; } = new();
    /// <summary>
    /// Freshness window for InitAllVariety: a successful futures load within the last hour is
    /// treated as current.
    /// </summary>
    private static TimeSpan VARIETYINTERVAL = new TimeSpan(1,0,0);

    private static readonly AsyncLock _initAsyncLock = new AsyncLock();

    /// <summary>
    /// Time of the last successful load for each product class. Only the Futures entry is ever
    /// read; the Option and Arbitrage entries are written by their own init methods.
    /// </summary>
    private static readonly ConcurrentDictionary<ProductClass, DateTime> DataInited = new ConcurrentDictionary<ProductClass, DateTime>();



    static VarietyManager()
    {
        // Subscribing here attaches the refresh handler the first time any static member of
        // VarietyManager is touched.
        DateTimeService.DataTimeChange += DateTimeService_DataTimeChange;
    }

    /// <summary>
    /// 初始化品种信息
    /// </summary>
    /// <returns></returns>
    public static async Task<bool> InitVariety()
    {
        try
        {
            // The async lock makes concurrent InitVariety callers wait, so only one runs the
            // freshness check and request at a time. A later caller then sees the new timestamp
            // and returns without requesting again.
            using (await _initAsyncLock.LockAsync())
            {

                bool res = await InitAllVariety().ConfigureAwait(false);
                return res;
            }
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "VarietyManager.Init", "VarietyManager.Init exception：" + ex);
            return false;
        }
    }

    private async static Task<bool> InitAllVariety()
    {
        // GetValueOrDefault returns DateTime.MinValue when no futures load has happened, and the
        // pattern still matches it. The difference from now is then far over one hour, so the
        // first call always requests.
        if (DataInited.GetValueOrDefault(ProductClass.Futures) is DateTime lastDate && DateTime.Now - lastDate < VARIETYINTERVAL)
        {
            return true;
        }
        try
        {
            LogHelper.Trade.LogInfo($"Begin RequestVariety...");
            if (await RequestAllVariety().ConfigureAwait(false))
            {
                // The timestamp is set only when the request reports success, so a failed attempt
                // is retried on the next call instead of waiting out the hour.
                DataInited[ProductClass.Futures] = DateTime.Now;
                return true;
            }
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "VarietyManager.InitAllVariety", "InitAllVariety exception：" + ex);
        }
        finally
        {
            LogHelper.Trade.LogInfo($"End RequestVariety");
        }
        return false;
    }
    /// <summary>
    /// 请求品种信息
    /// </summary>
    /// <returns></returns>
    private static async Task<bool> RequestAllVariety()
    {
        try
        {
            string resultJson = await FuturesWebDataHelper.GetFuturesDataAsStringAsync(HttpEndpoints.Resolve(UrlType.VarietyInfoUrl),
                FuturesDataType.AllVarietyInfo);
            if (string.IsNullOrEmpty(resultJson))
            {
                return false;
            }
            HuntGoldResponse? resResult = JsonHelper.DeserializeObjectByString<HuntGoldResponse>(resultJson);
            // Only a code of "0" counts as success. A null result or any other code is logged, and
            // nothing is written to the cache.
            if (resResult == null || resResult.code != "0")
            {
                LogHelper.Trade.LogError($"Request variety error,code：{resResult?.code},msg：{resResult?.msg}");
                return false;
            }
            // If data is null, nothing is loaded and the method still returns true. Otherwise the
            // three conversions run in turn and their return values are ignored, so a null or
            // empty list is only logged.
            if (resResult.data != null)
            {
                InitFuturesVariety(resResult.data.trade_contract);
                InitOptionVariety(resResult.data.option);
                InitArbitrageVariety(resResult.data.arbitrage);
            }

            return true;

        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "VarietyManager.RequestVarietyDetail", "Request varietyV2 Exception：" + ex);
            return false;
        }
    }

    /// <summary>
    /// Exchanges whose futures entries are kept; entries with any other or unparseable market_code
    /// are skipped.
    /// </summary>
    private static readonly HashSet<Exchange_F> MarketFutSet = new HashSet<Exchange_F>
    {
        Exchange_F.SHFE,
        Exchange_F.INE,
        Exchange_F.CZCE,
        Exchange_F.DCE,
        Exchange_F.CFFEX,
        Exchange_F.GFEX
    };


    /// <summary>
    /// Same exchanges as the futures set, applied to option entries.
    /// </summary>
    private static readonly HashSet<Exchange_F> MarketOptionSet = new HashSet<Exchange_F>
    {
        Exchange_F.SHFE,
        Exchange_F.INE,
        Exchange_F.CZCE,
        Exchange_F.DCE,
        Exchange_F.CFFEX,
        Exchange_F.GFEX
    };

    /// <summary>
    /// Arbitrage excludes CFFEX, unlike the futures and option sets.
    /// </summary>
    private static readonly HashSet<Exchange_F> MarketArbitrageSet = new HashSet<Exchange_F>
    {
        Exchange_F.INE,
        Exchange_F.DCE,
        Exchange_F.GFEX,
        Exchange_F.SHFE,
        Exchange_F.CZCE
    };
    /// <summary>
    /// 初始化期货品种
    /// </summary>
    private static bool InitFuturesVariety(List<HuntGoldVariety> huntGoldVarietys)
    {
        try
        {
            // An empty or null list is thrown as an exception so that the outer catch logs it and
            // the method returns false.
            if (huntGoldVarietys == null || huntGoldVarietys.Count==0)
            {
                throw new Exception("获取期货品种数据为空");
            }
            foreach (var data in huntGoldVarietys)
            {
                // Each entry has its own try block, so a malformed record is logged and skipped
                // while the rest of the list still loads.
                try
                {
                    // Enum.TryParse is case-sensitive in this overload, so market_code must match
                    // an Exchange_F member name exactly.
                    if (!Enum.TryParse<Exchange_F>(data.market_code, out var market) || !MarketFutSet.Contains(market))
                        continue;
                    VarietyInfo varietyInfo = new VarietyInfo()
                    {
                        Market = market,
                        MarketId = data.market_id,
                        Name = data.variety_name,
                        Type = data.variety_code,
                        ExchangeType = data.exchange_variety,
                        TradeUnit = data.trade_amount,
                        BidUnit = data.price_coefficient,
                        PriceUnit = data.price_unit,
                        UnitName = data.trade_unit.Replace("/手", ""),
                        PriceStep = data.min_change
                    };
                    // The key casing follows the exchange: CZCE and CFFEX codes are
                    // upper-case, all others lower-case. Lookups through GetVarietyCode must use
                    // the same convention.
                    varietyInfo.Type = (varietyInfo.Market == Exchange_F.CZCE || varietyInfo.Market == Exchange_F.CFFEX) ? varietyInfo.Type.ToUpper() : varietyInfo.Type.ToLower();
                    if (data.trade_time != null && data.trade_time.Count > 0)
                    {
                        varietyInfo.TradeTimeList = new List<TradeTimeSpan>();
                        foreach (var tradeTime in data.trade_time)
                        {
                            TradeTimeSpan span = new TradeTimeSpan();
                            // begin and close are read as HHmmss by fixed positions, so "213000"
                            // gives 21:30:00. A string shorter than six characters throws, and the
                            // whole entry is dropped.
                            span.StartTime = new TimeSpan(tradeTime.begin.Substring(0, 2).ToInt(), tradeTime.begin.Substring(2, 2).ToInt(), tradeTime.begin.Substring(4, 2).ToInt());
                            span.EndTime = new TimeSpan(tradeTime.close.Substring(0, 2).ToInt(), tradeTime.close.Substring(2, 2).ToInt(), tradeTime.close.Substring(4, 2).ToInt());
                            span.IsNight = tradeTime.type.Trim() == "2";
                            varietyInfo.TradeTimeList.Add(span);
                        }
                        // A variety counts as night-trading when any of its sessions has type "2".
                        varietyInfo.IsNightTrading = data.trade_time.Exists(x => x.type == "2");
                    }
                    // The indexer replaces an existing entry with the same key, so a refresh
                    // updates futures varieties in place; entries missing from a newer response
                    // stay in the map.
                    VarietyInfos[varietyInfo.Type] = (varietyInfo);
                }
                catch (Exception ex)
                {
                    APMException.AddTradeExceptionAndLocal(ex, "VarietyManager.RequestVarietyDetail", "convert to varietyinfo Exception：" + ex);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "VarietyManager.InitFuturesVariety", "InitFuturesVariety exception：" + ex);
        }
        finally
        {
            LogHelper.Trade.LogInfo($"End RequestVariety");
        }
        return false;
    }

    /// <summary>
    /// 初始化套利品种
    /// </summary>
    /// <param name="arbitrages"></param>
    private static bool InitArbitrageVariety(List< ArbitrageVarietyModel> arbitrages)
    {
        try
        {

            if (arbitrages == null || arbitrages.Count==0)
            {
                throw new Exception("获取套利品种数据为空");
            }
            foreach (var data in arbitrages)
            {
                try
                {
                    if (!Enum.TryParse<Exchange_F>(data.market_code, out var market) || !MarketArbitrageSet.Contains(market))
                        continue;
                    VarietyInfo varietyInfo = new VarietyInfo()
                    {
                        Market = market,
                        MarketId = data.market_id,
                        Name = data.variety_name,
                        Type = data.variety_code,
                        ExchangeType = data.exchange_variety,
                        TradeUnit = data.trade_amount,
                        BidUnit = data.price_coefficient,
                        PriceUnit = data.price_unit,
                        UnitName = data.trading_unit.Replace("/手", ""),
                        PriceStep = data.min_change,
                        ProductClass = ProductClass.Arbitrage
                    };
                    // Arbitrage codes are not case-normalised the way futures codes are. Only the
                    // part after the space is adjusted, and only for some exchanges.
                    ChangeVarietyInfoType(varietyInfo);
                
                    if (data.trade_time != null && data.trade_time.Count > 0)
                    {
                        varietyInfo.TradeTimeList = new List<TradeTimeSpan>();
                        foreach (var tradeTime in data.trade_time)
                        {
                            TradeTimeSpan span = new TradeTimeSpan();
                            span.StartTime = new TimeSpan(tradeTime.begin.Substring(0, 2).ToInt(0), tradeTime.begin.Substring(2, 2).ToInt(0), tradeTime.begin.Substring(4, 2).ToInt(0));
                            span.EndTime = new TimeSpan(tradeTime.close.Substring(0, 2).ToInt(0), tradeTime.close.Substring(2, 2).ToInt(0), tradeTime.close.Substring(4, 2).ToInt(0));
                            span.IsNight = tradeTime.type.Trim() == "2";
                            varietyInfo.TradeTimeList.Add(span);
                        }
                        varietyInfo.IsNightTrading = data.trade_time.Exists(x => x.type == "2");
                    }
                    VarietyInfos[varietyInfo.Type] = (varietyInfo);
                }
                catch (Exception ex)
                {
                    APMException.AddTradeExceptionAndLocal(ex, "VarietyManager.InitArbitrageVariety", "convert to ArbitrageVariety Exception：" + ex);
                }
            }
            DataInited[ProductClass.Arbitrage] = DateTime.Now;
            return true;
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "VarietyManager.InitArbitrageVariety", ex.ToString());
        }
        return false;
    }

    private static void ChangeVarietyInfoType(VarietyInfo varietyInfo)
    {
        // 上期所套利品种特殊处理 S D价差
        if (varietyInfo.Market == Exchange_F.INE
            || varietyInfo.Market == Exchange_F.SHFE
            || varietyInfo.Market == Exchange_F.GFEX
            || varietyInfo.Market == Exchange_F.DCE)
        {
            // Splits on a single space, so "AB CD&EF" becomes "AB cd&ef". Parts after the second
            // are dropped. CZCE codes are not in this exchange list and keep the casing they
            // arrived with.
            var types = varietyInfo.Type.Split(" ");
            if (types.Count() > 1)
            {
                varietyInfo.Type = types[0] + " " + types[1].ToLower();
            }
        }
    }

    /// <summary>
    /// 初始化期权品种
    /// </summary>
    private static bool InitOptionVariety(List<HuntGoldOptionVariety> options)
    {
        try
        {
            if (options == null || options.Count==0)
            {
                throw new Exception("获取期权品种数据为空");
            }
            foreach (var data in options)
            {
                try
                {
                    if (!Enum.TryParse<Exchange_F>(data.market_code, out var market) || !MarketOptionSet.Contains(market))
                        continue;
                    // Non-CFFEX option codes carry a trailing "O" that is stripped, so the
                    // base variety code matches the futures key.
                    if (market != Exchange_F.CFFEX && data.variety_code.EndsWith("O"))
                    {
                        data.variety_code = data.variety_code.Substring(0, data.variety_code.Length - 1);
                    }
                    // Example: a DCE code "xyO" becomes "xy" and then the key "-xy"; a CZCE code
                    // "XYO" becomes "-XY"; a CFFEX code keeps any trailing O and is upper-cased.
                    data.variety_code = (market == Exchange_F.CZCE || market == Exchange_F.CFFEX) ? data.variety_code.ToUpper() : data.variety_code.ToLower();
                    // The "-" prefix keeps option keys apart from futures keys for the same base
                    // code.
                    string varietyType = "-" + data.variety_code;
                    // An option key that already exists is skipped, so on a later refresh, option
                    // entries already loaded stay as they were rather than being replaced.
                    if (VarietyInfos.ContainsKey(varietyType)) continue;
                    // UnitName accepts a null or empty trade_unit here, and a missing
                    // price_coefficient falls back to a bid unit of 1.
                    VarietyInfo varietyInfo = new VarietyInfo()
                    {
                        Market = market,
                        MarketId = data.market_id,
                        Name = data.variety_name,
                        Type = varietyType,
                        ExchangeType = data.exchange_variety,
                        TradeUnit = data.trade_amount,
                        UnitName = !string.IsNullOrEmpty(data.trade_unit) ? data.trade_unit.Replace("/手", "") : "",
                        BidUnit = (int)(data.price_coefficient ?? 1),
                        PriceUnit = data.price_unit,
                        PriceStep = data.min_change,
                        ProductClass = ProductClass.Option
                    };
                    if (data.trade_time != null && data.trade_time.Count > 0)
                    {
                        varietyInfo.TradeTimeList = new List<TradeTimeSpan>();
                        foreach (var tradeTime in data.trade_time)
                        {
                            string dataFormat = "HHmmss";
                            TradeTimeSpan span = new TradeTimeSpan();
                            // DateTime.ParseExact rejects hour 24 in HHmmss, so "240000" is mapped
                            // directly to a 24-hour TimeSpan marking the end of the day. Other
                            // values, such as "093000", parse to 09:30:00.
                            if (tradeTime.begin.Equals("240000"))
                            {
                                span.StartTime = new TimeSpan(24, 0, 0);
                            }
                            else
                            {
                                DateTime beginTime = DateTime.ParseExact(tradeTime.begin, dataFormat, System.Globalization.CultureInfo.InvariantCulture);
                                span.StartTime = new TimeSpan(beginTime.Hour, beginTime.Minute, beginTime.Second);
                            }

                            if (tradeTime.close.Equals("240000"))
                            {
                                span.EndTime = new TimeSpan(24, 0, 0);
                            }
                            else
                            {
                                DateTime dt = DateTime.ParseExact(tradeTime.close, dataFormat, System.Globalization.CultureInfo.InvariantCulture);
                                span.EndTime = new TimeSpan(dt.Hour, dt.Minute, dt.Second);
                            }
                            span.IsNight = tradeTime.type.Trim() == "2";
                            varietyInfo.TradeTimeList.Add(span);
                        }
                        varietyInfo.IsNightTrading = data.trade_time.Exists(x => x.type == "2");
                    }
                    VarietyInfos[varietyInfo.Type] = (varietyInfo);
                }
                catch (Exception ex)
                {
                    APMException.AddTradeExceptionAndLocal(ex, "VarietyManager.RequestOptionVariety", "convert to Optionvariety Exception：" + ex);
                }
            }
            DataInited[ProductClass.Option] = DateTime.Now;
            return true;

        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "VarietyManager.RequestOptionVariety", $"InitOptionVariety exception：" + ex);
        }
        finally
        {
            LogHelper.Trade.LogInfo($"End InitOptionVariety");
        }
        return false;
    }

    static DateTime _lastDateTime = DateTime.MinValue;
    private static void DateTimeService_DataTimeChange(DateTime dateTime)
    {
        try
        {
            // The first reported time only sets the starting point. No refresh happens until a
            // later time is more than ten minutes past it.
            if (_lastDateTime == DateTime.MinValue)
            {
                _lastDateTime = dateTime;
            }
            if ((dateTime - _lastDateTime) > new TimeSpan(0, 10, 0))
            {
                _lastDateTime=dateTime;
                // Each trigger moves the starting point forward. The call is not awaited, so the
                // log line is written before the refresh finishes. InitAllVariety still applies
                // its one-hour check: with a last successful load at 08:30, a trigger at 09:11
                // returns without requesting.
                InitAllVariety();
                LogHelper.Quote.LogInfo("refresh futures variety");
            }

        }
        catch (Exception ex)
        {
            APMException.AddQuoteExceptionAndLocal(ex, "VarietyManager.DateTimeService_DataTimeChange", "");
        }
    }
    /// <summary>
    /// 获取对应大类的交易单位数量
    /// </summary>
    /// <param name="code">品种编码</param>
    /// <returns></returns>
    public static double GetTradeUnit(Code_F code)
    {
        // Stock options take their unit from the code's own model before any lookup, so they need
        // no VarietyInfos entry. Otherwise an unknown variety gives 0.
        if (code.IsStockOption() && code.CodeModel != null)
        {
            return code.CodeModel.TradeAmount;
        }
        VarietyInfos.TryGetValue(code.GetVarietyCode(), out var info);
        return info?.TradeUnit ?? 0;
    }

    /// <summary>
    /// 获取对应大类的交易单位数量
    /// </summary>
    /// <param name="code">品种编码</param>
    /// <returns></returns>
    public static double GetTradeCoefficient(Code_F code)
    {
        // Returns trade unit times bid unit, multiplied as decimals: a TradeUnit of 10 and a
        // BidUnit of 5 give 50. Unlike GetTradeUnit, a stock option returns its TradeAmount only
        // when its variety is found, and any missing variety gives 0.
        VarietyInfos.TryGetValue(code.GetVarietyCode(), out var info);
        if (info != null)
        {
            // 个股期权 交易单位为TradeAmount
            if (code.IsStockOption() && code.CodeModel != null)
            {
                return code.CodeModel.TradeAmount;
            }
            if (info != null)
            {
                return (double)(info.TradeUnit.ToDecimal() * info.BidUnit.ToDecimal());
            }
        }
        return 0;
    }
}
