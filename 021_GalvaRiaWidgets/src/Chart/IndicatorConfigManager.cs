/*
 * Supplies the lists of chart indicator IDs to offer for a market type: K-line sub-chart lists,
 * intraday trend lists and tick lists, plus helpers that split any ID list into main-chart and
 * sub-chart IDs. All lists are static read-only fields built once when the type loads. The single
 * instance reached through Instance carries no state of its own, so its getters only pick a stored
 * list and copy it. GetTrendIndicators differs in that it puts market-specific IDs in front of a
 * shared list. The two static filter methods can then split one of those results.
 */
using System.Collections.Generic;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 指标配置管理器
/// </summary>
public class IndicatorConfigManager
{
    /// <summary>
    /// Guards the one-time creation in Instance; being static, every thread locks the same object.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Stays null until the first read of Instance creates the instance.
    /// </summary>
    private static IndicatorConfigManager? _manager;
    /// <summary>
    /// Lazily creates the single manager on first read; since it holds no fields, it mainly gives
    /// callers one shared entry point to the list getters.
    /// </summary>
    public static IndicatorConfigManager Instance
    {
        get
        {
            // Fast path: once the instance exists, later reads return it without taking the lock.
            if (_manager == null)
            {
                lock (_lock)
                {
                    // Checked again under the lock because two threads can both see null above;
                    // the second to enter finds the instance already made and reuses it.
                    if (_manager == null)
                    {
                        // Runs at most once, because it only happens inside the lock after the
                        // null check.
                        _manager = new IndicatorConfigManager();
                    }
                }
            }
            // Every read after the first returns this same object.
            return _manager;
        }
    }

    /// <summary>
    /// Private, so Instance is the only way to obtain a manager.
    /// </summary>
    private IndicatorConfigManager()
    {
    }

    #region K线指标配置

    /// <summary>
    /// Futures-type list: the same entries as the SHSZ list plus the position, basis, VIX and
    /// commodity IDs, with the WuXianPu ID placed after OBV rather than after 9Zhuan. Callers
    /// receive entries in exactly this order, so reordering here changes what they see.
    /// </summary>
    private static readonly List<string> _futuresCandleIndicators = new()
    {
        IndicatorIds.CandleIndicatorId,
        IndicatorIds.CandlePositionIndicatorId,
        IndicatorIds.CandleVolumeIndicatorId,
        IndicatorIds.CandleAmountIndicatorId,
        IndicatorIds.CandleBasisIndicatorId,
        IndicatorIds.CandleVIXIndicatorId,
        IndicatorIds.CandleMaIndicatorId,
        IndicatorIds.CandleMacdIndicatorId,
        IndicatorIds.CandleKdjIndicatorId,
        IndicatorIds.CandleBollIndicatorId,
        IndicatorIds.Candle9ZhuanIndicatorId,
        IndicatorIds.CandleCommodityIndicatorId,
        IndicatorIds.CandleBbiIndicatorId,
        IndicatorIds.CandleDkxIndicatorId,
        IndicatorIds.CandleRsiIndicatorId,
        IndicatorIds.CandleBiasIndicatorId,
        IndicatorIds.CandleExpmaIndicatorId,
        IndicatorIds.CandleWrIndicatorId,
        IndicatorIds.CandleAsiIndicatorId,
        IndicatorIds.CandleVrIndicatorId,
        IndicatorIds.CandleCciIndicatorId,
        IndicatorIds.CandleEneIndicatorId,
        IndicatorIds.CandleDmiIndicatorId,
        IndicatorIds.CandleKDIndicatorId,
        IndicatorIds.CandleMTMIndicatorId,
        IndicatorIds.CandlePSYIndicatorId,
        IndicatorIds.CandleARBRIndicatorId,
        IndicatorIds.CandleROCIndicatorId,
        IndicatorIds.CandleADTMIndicatorId,
        IndicatorIds.CandleATRIndicatorId,
        IndicatorIds.CandleB3612IndicatorId,
        IndicatorIds.CandleCRIndicatorId,
        IndicatorIds.CandleDBCDIndicatorId,
        IndicatorIds.CandleDDIIndicatorId,
        IndicatorIds.CandleMIIndicatorId,
        IndicatorIds.CandleMICDIndicatorId,
        IndicatorIds.CandleQHLSRIndicatorId,
        IndicatorIds.CandleRCIndicatorId,
        IndicatorIds.CandleRCCDIndicatorId,
        IndicatorIds.CandleSRDMIndicatorId,
        IndicatorIds.CandleZDZBIndicatorId,
        IndicatorIds.CandleShortLineIndicatorId,
        IndicatorIds.CandleLongLineIndicatorId,
        IndicatorIds.CandleDMAIndicatorId,
        IndicatorIds.CandleMainSarIndicatorId,
        IndicatorIds.CandleBBIViceIndicatorId,
        IndicatorIds.CandleDPOIndicatorId,
        IndicatorIds.CandleTRIXIndicatorId,
        IndicatorIds.CandleOBVIndicatorId,
        IndicatorIds.CandleWuXianPuIndicatorId,
        IndicatorIds.CandleCDPIndicatorId,
        IndicatorIds.CandleENVIndicatorId,
        IndicatorIds.CandleHCLIndicatorId,
        IndicatorIds.CandlePUBUIndicatorId,
        IndicatorIds.CandleMIKEIndicatorId,
        IndicatorIds.CandleMASSIndicatorId,
        IndicatorIds.CandleMFIIndicatorId,
        IndicatorIds.CandlePRICEOSCIndicatorId,
        IndicatorIds.CandleSLOWKDIndicatorId,
        IndicatorIds.CandleSRMIIndicatorId,
        IndicatorIds.CandleZLJCIndicatorId,
        IndicatorIds.CandleZLMMIndicatorId,
        IndicatorIds.CandleADIndicatorId,
        IndicatorIds.CandleMVIndicatorId,
        IndicatorIds.CandlePVTIndicatorId,
        IndicatorIds.CandleVOSCIndicatorId,
        IndicatorIds.CandleVROCIndicatorId,
        IndicatorIds.CandleVRSIIndicatorId,
        IndicatorIds.CandleWADIndicatorId,
        IndicatorIds.CandleWVADIndicatorId,
        IndicatorIds.CandleBBIBOLLIndicatorId,
        IndicatorIds.CandleSPIndicatorId,
         IndicatorIds.CandleZLJEIndicatorId
    };

    /// <summary>
    /// Returned for "SHSZ"; it has the same entries in the same order as _basicCandleIndicators,
    /// but it is a separate list, so editing one leaves the other unchanged.
    /// </summary>
    private static readonly List<string> _shszCandleIndicators = new()
    {
        IndicatorIds.CandleIndicatorId,
        IndicatorIds.CandleVolumeIndicatorId,
        IndicatorIds.CandleAmountIndicatorId,
        IndicatorIds.CandleMaIndicatorId,
        IndicatorIds.CandleMacdIndicatorId,
        IndicatorIds.CandleKdjIndicatorId,
        IndicatorIds.CandleBollIndicatorId,
        IndicatorIds.Candle9ZhuanIndicatorId,
        IndicatorIds.CandleWuXianPuIndicatorId,
        IndicatorIds.CandleBbiIndicatorId,
        IndicatorIds.CandleDkxIndicatorId,
        IndicatorIds.CandleRsiIndicatorId,
        IndicatorIds.CandleBiasIndicatorId,
        IndicatorIds.CandleExpmaIndicatorId,
        IndicatorIds.CandleWrIndicatorId,
        IndicatorIds.CandleAsiIndicatorId,
        IndicatorIds.CandleVrIndicatorId,
        IndicatorIds.CandleCciIndicatorId,
        IndicatorIds.CandleEneIndicatorId,
        IndicatorIds.CandleDmiIndicatorId,
        IndicatorIds.CandleKDIndicatorId,
        IndicatorIds.CandleMTMIndicatorId,
        IndicatorIds.CandlePSYIndicatorId,
        IndicatorIds.CandleARBRIndicatorId,
        IndicatorIds.CandleROCIndicatorId,
        IndicatorIds.CandleADTMIndicatorId,
        IndicatorIds.CandleATRIndicatorId,
        IndicatorIds.CandleB3612IndicatorId,
        IndicatorIds.CandleCRIndicatorId,
        IndicatorIds.CandleDBCDIndicatorId,
        IndicatorIds.CandleDDIIndicatorId,
        IndicatorIds.CandleMIIndicatorId,
        IndicatorIds.CandleMICDIndicatorId,
        IndicatorIds.CandleQHLSRIndicatorId,
        IndicatorIds.CandleRCIndicatorId,
        IndicatorIds.CandleRCCDIndicatorId,
        IndicatorIds.CandleSRDMIndicatorId,
        IndicatorIds.CandleZDZBIndicatorId,
        IndicatorIds.CandleShortLineIndicatorId,
        IndicatorIds.CandleLongLineIndicatorId,
        IndicatorIds.CandleDMAIndicatorId,
        IndicatorIds.CandleMainSarIndicatorId,
        IndicatorIds.CandleBBIViceIndicatorId,
        IndicatorIds.CandleDPOIndicatorId,
        IndicatorIds.CandleTRIXIndicatorId,
        IndicatorIds.CandleOBVIndicatorId,
        IndicatorIds.CandleCDPIndicatorId,
        IndicatorIds.CandleENVIndicatorId,
        IndicatorIds.CandleHCLIndicatorId,
        IndicatorIds.CandlePUBUIndicatorId,
        IndicatorIds.CandleMIKEIndicatorId,
        IndicatorIds.CandleMASSIndicatorId,
        IndicatorIds.CandleMFIIndicatorId,
        IndicatorIds.CandlePRICEOSCIndicatorId,
        IndicatorIds.CandleSLOWKDIndicatorId,
        IndicatorIds.CandleSRMIIndicatorId,
        IndicatorIds.CandleZLJCIndicatorId,
        IndicatorIds.CandleZLMMIndicatorId,
        IndicatorIds.CandleADIndicatorId,
        IndicatorIds.CandleMVIndicatorId,
        IndicatorIds.CandlePVTIndicatorId,
        IndicatorIds.CandleVOSCIndicatorId,
        IndicatorIds.CandleVROCIndicatorId,
        IndicatorIds.CandleVRSIIndicatorId,
        IndicatorIds.CandleWADIndicatorId,
        IndicatorIds.CandleWVADIndicatorId,
        IndicatorIds.CandleBBIBOLLIndicatorId,
        IndicatorIds.CandleSPIndicatorId,
        IndicatorIds.CandleZLJEIndicatorId
    };

    /// <summary>
    /// Fallback list for any market type not named in GetCandleIndicators, null included, since the
    /// switch's discard branch also matches null.
    /// </summary>
    private static readonly List<string> _basicCandleIndicators = new()
    {
        IndicatorIds.CandleIndicatorId,
        IndicatorIds.CandleVolumeIndicatorId,
        IndicatorIds.CandleAmountIndicatorId,
        IndicatorIds.CandleMaIndicatorId,
        IndicatorIds.CandleMacdIndicatorId,
        IndicatorIds.CandleKdjIndicatorId,
        IndicatorIds.CandleBollIndicatorId,
        IndicatorIds.Candle9ZhuanIndicatorId,
        IndicatorIds.CandleWuXianPuIndicatorId,
        IndicatorIds.CandleBbiIndicatorId,
        IndicatorIds.CandleDkxIndicatorId,
        IndicatorIds.CandleRsiIndicatorId,
        IndicatorIds.CandleBiasIndicatorId,
        IndicatorIds.CandleExpmaIndicatorId,
        IndicatorIds.CandleWrIndicatorId,
        IndicatorIds.CandleAsiIndicatorId,
        IndicatorIds.CandleVrIndicatorId,
        IndicatorIds.CandleCciIndicatorId,
        IndicatorIds.CandleEneIndicatorId,
        IndicatorIds.CandleDmiIndicatorId,
        IndicatorIds.CandleKDIndicatorId,
        IndicatorIds.CandleMTMIndicatorId,
        IndicatorIds.CandlePSYIndicatorId,
        IndicatorIds.CandleARBRIndicatorId,
        IndicatorIds.CandleROCIndicatorId,
        IndicatorIds.CandleADTMIndicatorId,
        IndicatorIds.CandleATRIndicatorId,
        IndicatorIds.CandleB3612IndicatorId,
        IndicatorIds.CandleCRIndicatorId,
        IndicatorIds.CandleDBCDIndicatorId,
        IndicatorIds.CandleDDIIndicatorId,
        IndicatorIds.CandleMIIndicatorId,
        IndicatorIds.CandleMICDIndicatorId,
        IndicatorIds.CandleQHLSRIndicatorId,
        IndicatorIds.CandleRCIndicatorId,
        IndicatorIds.CandleRCCDIndicatorId,
        IndicatorIds.CandleSRDMIndicatorId,
        IndicatorIds.CandleZDZBIndicatorId,
        IndicatorIds.CandleShortLineIndicatorId,
        IndicatorIds.CandleLongLineIndicatorId,
        IndicatorIds.CandleDMAIndicatorId,
        IndicatorIds.CandleMainSarIndicatorId,
        IndicatorIds.CandleBBIViceIndicatorId,
        IndicatorIds.CandleDPOIndicatorId,
        IndicatorIds.CandleTRIXIndicatorId,
        IndicatorIds.CandleOBVIndicatorId,
        IndicatorIds.CandleCDPIndicatorId,
        IndicatorIds.CandleENVIndicatorId,
        IndicatorIds.CandleHCLIndicatorId,
        IndicatorIds.CandlePUBUIndicatorId,
        IndicatorIds.CandleMIKEIndicatorId,
        IndicatorIds.CandleMASSIndicatorId,
        IndicatorIds.CandleMFIIndicatorId,
        IndicatorIds.CandlePRICEOSCIndicatorId,
        IndicatorIds.CandleSLOWKDIndicatorId,
        IndicatorIds.CandleSRMIIndicatorId,
        IndicatorIds.CandleZLJCIndicatorId,
        IndicatorIds.CandleZLMMIndicatorId,
        IndicatorIds.CandleADIndicatorId,
        IndicatorIds.CandleMVIndicatorId,
        IndicatorIds.CandlePVTIndicatorId,
        IndicatorIds.CandleVOSCIndicatorId,
        IndicatorIds.CandleVROCIndicatorId,
        IndicatorIds.CandleVRSIIndicatorId,
        IndicatorIds.CandleWADIndicatorId,
        IndicatorIds.CandleWVADIndicatorId,
        IndicatorIds.CandleBBIBOLLIndicatorId,
        IndicatorIds.CandleSPIndicatorId,
        IndicatorIds.CandleZLJEIndicatorId
    };

    /// <summary>
    /// K线无成交量的指标（特殊市场）
    /// </summary>
    private static readonly List<string> _basicCandleWithoutVolume = new()
    {
        IndicatorIds.CandleIndicatorId,
        IndicatorIds.CandleMaIndicatorId,
        IndicatorIds.CandleMacdIndicatorId,
        IndicatorIds.CandleKdjIndicatorId,
        IndicatorIds.CandleBollIndicatorId,
        IndicatorIds.Candle9ZhuanIndicatorId,
        IndicatorIds.CandleBbiIndicatorId,
        IndicatorIds.CandleDkxIndicatorId,
        IndicatorIds.CandleRsiIndicatorId,
        IndicatorIds.CandleBiasIndicatorId,
        IndicatorIds.CandleExpmaIndicatorId,
        IndicatorIds.CandleWrIndicatorId,
        IndicatorIds.CandleAsiIndicatorId,
        IndicatorIds.CandleVrIndicatorId,
        IndicatorIds.CandleCciIndicatorId,
        IndicatorIds.CandleEneIndicatorId,
        IndicatorIds.CandleDmiIndicatorId,
        IndicatorIds.CandleKDIndicatorId,
        IndicatorIds.CandleMTMIndicatorId,
        IndicatorIds.CandlePSYIndicatorId,
        IndicatorIds.CandleARBRIndicatorId,
        IndicatorIds.CandleROCIndicatorId,
        IndicatorIds.CandleADTMIndicatorId,
        IndicatorIds.CandleATRIndicatorId,
        IndicatorIds.CandleB3612IndicatorId,
        IndicatorIds.CandleCRIndicatorId,
        IndicatorIds.CandleDBCDIndicatorId,
        IndicatorIds.CandleDDIIndicatorId,
        IndicatorIds.CandleMIIndicatorId,
        IndicatorIds.CandleMICDIndicatorId,
        IndicatorIds.CandleQHLSRIndicatorId,
        IndicatorIds.CandleRCIndicatorId,
        IndicatorIds.CandleRCCDIndicatorId,
        IndicatorIds.CandleSRDMIndicatorId,
        IndicatorIds.CandleZDZBIndicatorId,
        IndicatorIds.CandleShortLineIndicatorId,
        IndicatorIds.CandleLongLineIndicatorId,
        IndicatorIds.CandleOBVIndicatorId,
        IndicatorIds.CandleMainSarIndicatorId,
        IndicatorIds.CandleBBIViceIndicatorId,
        IndicatorIds.CandleDPOIndicatorId,
        IndicatorIds.CandleTRIXIndicatorId,
        IndicatorIds.CandleCDPIndicatorId,
        IndicatorIds.CandleENVIndicatorId,
        IndicatorIds.CandleHCLIndicatorId,
        IndicatorIds.CandlePUBUIndicatorId,
        IndicatorIds.CandleMIKEIndicatorId,
        IndicatorIds.CandleMASSIndicatorId,
        IndicatorIds.CandleMFIIndicatorId,
        IndicatorIds.CandlePRICEOSCIndicatorId,
        IndicatorIds.CandleSLOWKDIndicatorId,
        IndicatorIds.CandleSRMIIndicatorId,
        IndicatorIds.CandleZLJCIndicatorId,
        IndicatorIds.CandleZLMMIndicatorId,
        IndicatorIds.CandleADIndicatorId,
        IndicatorIds.CandleMVIndicatorId,
        IndicatorIds.CandlePVTIndicatorId,
        IndicatorIds.CandleVOSCIndicatorId,
        IndicatorIds.CandleVROCIndicatorId,
        IndicatorIds.CandleVRSIIndicatorId,
        IndicatorIds.CandleWADIndicatorId,
        IndicatorIds.CandleWVADIndicatorId,
        IndicatorIds.CandleBBIBOLLIndicatorId,
        IndicatorIds.CandleSPIndicatorId,
        IndicatorIds.CandleZLJEIndicatorId
    };

    #endregion

    #region 分时指标配置

    /// <summary>
    /// Shared tail of every trend list; GetTrendIndicators appends all 31 entries after the
    /// market-specific leading IDs. Only the first two are trend IDs, and the rest reuse K-line
    /// indicator IDs, so any change here reaches every market type at once.
    /// </summary>
    private static readonly List<string> _trendBaseIndicators = new()
    {
        IndicatorIds.Trend9ZhuanIndicatorId,
        IndicatorIds.TrendAverageIndicatorId,
        IndicatorIds.CandleMacdIndicatorId,
        IndicatorIds.CandleRsiIndicatorId,
        IndicatorIds.CandleKDIndicatorId,
        IndicatorIds.CandleKdjIndicatorId,
        IndicatorIds.CandleWrIndicatorId,
        IndicatorIds.CandleMTMIndicatorId,
        IndicatorIds.CandleDmiIndicatorId,
        IndicatorIds.CandleBiasIndicatorId,
        IndicatorIds.CandlePSYIndicatorId,
        IndicatorIds.CandleARBRIndicatorId,
        IndicatorIds.CandleROCIndicatorId,
        IndicatorIds.CandleADTMIndicatorId,
        IndicatorIds.CandleAsiIndicatorId,
        IndicatorIds.CandleATRIndicatorId,
        IndicatorIds.CandleB3612IndicatorId,
        IndicatorIds.CandleCRIndicatorId,
        IndicatorIds.CandleDBCDIndicatorId,
        IndicatorIds.CandleDDIIndicatorId,
        IndicatorIds.CandleDMAIndicatorId,
        IndicatorIds.CandleMIIndicatorId,
        IndicatorIds.CandleQHLSRIndicatorId,
        IndicatorIds.CandleRCIndicatorId,
        IndicatorIds.CandleRCCDIndicatorId,
        IndicatorIds.CandleSRDMIndicatorId,
        IndicatorIds.CandleZDZBIndicatorId,
        IndicatorIds.CandleCciIndicatorId,
        IndicatorIds.CandleLongLineIndicatorId,
        IndicatorIds.CandleShortLineIndicatorId,
        IndicatorIds.CandleMICDIndicatorId
    };

    /// <summary>
    /// Only two entries, the same for all markets, since GetTickIndicators takes no market type.
    /// </summary>
    private static readonly List<string> _tickIndicators = new()
    {
        IndicatorIds.TickIndicatorId,
        IndicatorIds.TickVolumeIndicatorId
    };

    #endregion

    /// <summary>
    /// 根据市场类型获取K线副图指标列表
    /// </summary>
    /// <param name="marketType">市场类型</param>
    /// <returns>指标ID列表</returns>
    public IReadOnlyList<string> GetCandleIndicators(string marketType)
    {
        // Matching is exact and case-sensitive, so "futures" or "Index" fall to the default list.
        // "Exchange" gets the list without the volume, amount, WuXianPu and DMA IDs. Each branch
        // copies the stored list, so a caller that casts the result back to List<string> and edits
        // it cannot change what the next caller receives. Example: "GoldSpot" returns a new list
        // starting with the candle, position and volume IDs.
        return marketType switch
        {
            "Futures" or "IndexFuture" or "GoldSpot" => new List<string>(_futuresCandleIndicators),
            "SHSZ" => new List<string>(_shszCandleIndicators),
            "Exchange" => new List<string>(_basicCandleWithoutVolume),
            _ => new List<string>(_basicCandleIndicators)
        };
    }

    /// <summary>
    /// 根据市场类型获取分时指标列表
    /// </summary>
    /// <param name="marketType">市场类型</param>
    /// <returns>指标ID列表</returns>
    public IReadOnlyList<string> GetTrendIndicators(string marketType)
    {
        // A fresh list per call, so the result belongs to the caller and the static lists stay
        // untouched.
        var indicators = new List<string>();

        // 添加市场特定的基础指标
        switch (marketType)
        {
            // Futures and index futures get three leading entries, so the shared list starts at
            // index 3 for them. Unlike in GetCandleIndicators, "GoldSpot" is not listed here and
            // takes the default branch.
            case "Futures":
            case "IndexFuture":
                indicators.Add(IndicatorIds.TrendVolumeIndicatorId);
                indicators.Add(IndicatorIds.TrendPositionIndicatorId);
                indicators.Add(IndicatorIds.TrendBigVolumeIndicatorId);
                break;

            // Stocks, "Block" and "INDEX" get volume plus yesterday's volume; "INDEX" matches only
            // in upper case.
            case "SHSZ":
            case "Block":
            case "INDEX":
                indicators.Add(IndicatorIds.TrendVolumeIndicatorId);
                indicators.Add(IndicatorIds.TrendYesterdayVolumeIndicatorId);
                break;

            // No volume entry for "Exchange", in line with its candle list; the beat indicator
            // takes its place as the single leading entry.
            case "Exchange":
                indicators.Add(IndicatorIds.TrendBeatIndicatorId);
                break;

            // Any other value, null included, gets the volume entry alone.
            default:
                indicators.Add(IndicatorIds.TrendVolumeIndicatorId);
                break;
        }

        // 添加通用指标
        indicators.AddRange(_trendBaseIndicators);

        // Length is the 31 shared entries plus the prefix: 34 for "Futures", 33 for "SHSZ", 32 for
        // "Exchange" or any unlisted type.
        return indicators;
    }

    /// <summary>
    /// 获取分笔指标列表
    /// </summary>
    /// <returns>指标ID列表</returns>
    public IReadOnlyList<string> GetTickIndicators()
    {
        // Copies the two stored IDs so callers cannot alter the shared list.
        return new List<string>(_tickIndicators);
    }

    /// <summary>
    /// 从指标ID列表中筛选主图指标
    /// </summary>
    /// <param name="indicatorIds">指标ID列表</param>
    /// <returns>主图指标ID列表</returns>
    public static List<string> FilterMainIndicators(IEnumerable<string> indicatorIds)
    {
        // Keeps input order and duplicates; the input is enumerated once, and a null sequence
        // throws when the loop starts.
        var result = new List<string>();
        foreach (var id in indicatorIds)
        {
            // Which IDs count as main-chart ones is decided entirely by
            // IndicatorConfig.IsMainIndicator; nothing in this class records it.
            if (IndicatorConfig.IsMainIndicator(id))
            {
                result.Add(id);
            }
        }
        return result;
    }

    /// <summary>
    /// 从指标ID列表中筛选副图指标
    /// </summary>
    /// <param name="indicatorIds">指标ID列表</param>
    /// <returns>副图指标ID列表</returns>
    public static List<string> FilterViceIndicators(IEnumerable<string> indicatorIds)
    {
        // Mirror of FilterMainIndicators with the test negated, so for the same input and the same
        // IsMainIndicator answers, each ID lands in exactly one of the two results.
        var result = new List<string>();
        foreach (var id in indicatorIds)
        {
            if (!IndicatorConfig.IsMainIndicator(id))
            {
                result.Add(id);
            }
        }
        return result;
    }
}
