/*
 * A single shared instance that fetches and caches commodity spot data for futures securities.
 * EnsureDataAsync drives the flow: it loads a per-user file of selected spot index ids once,
 * fetches the list of spot indexes per variety once, picks the selected id (a saved choice or the
 * first index of the variety) and then fetches the price list for that security, id and period.
 * The getters only read these caches and return empty results on a miss, so callers await
 * EnsureDataAsync first. UpdateSelectedSpotId changes the choice, drops that security's cached
 * prices and writes the file. Two semaphores serialize the two kinds of fetch, and each fetch
 * checks its cache again after entering its semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart.Features.CandleCommodity;

/// <summary>
/// 商品现货指标数据管理器
/// 负责请求后台现货基础数据和现货价格数据，并按品种+品名+周期缓存
/// </summary>
internal sealed class CandleCommodityDataManager : ICandleCommodityIndicatorDataProvider
{
    /// <summary>
    /// Number of price points asked for in each price request. It is passed into the URL as the
    /// count.
    /// </summary>
    private const int DefaultRequestCount = 5000;
    /// <summary>
    /// The Lazy default mode creates exactly one instance, on first access, even when several
    /// threads ask for it at once.
    /// </summary>
    private static readonly Lazy<CandleCommodityDataManager> _instance =
        new(() => new CandleCommodityDataManager());

    public static CandleCommodityDataManager Instance => _instance.Value;

    /// <summary>
    /// Each gate lets one caller in at a time. Basic-info fetches and price fetches have separate
    /// gates, so one kind never waits on the other.
    /// </summary>
    private readonly SemaphoreSlim _basicInfoGate = new(1, 1);
    private readonly SemaphoreSlim _priceGate = new(1, 1);
    /// <summary>
    /// Maps each variety to its spot indexes. Keys ignore case, so variety strings from
    /// GetHomeSecurityTypeStr match whatever case the server uses. Only GetSpotBasicItemListAsync
    /// fills it and ClearCache leaves it alone, so once it holds data it is not fetched again.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<SpotIndexItem>> _spotBasicInfoListDic =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds price responses keyed by BuildPriceCacheKey. The default comparer is case-sensitive,
    /// unlike the variety map.
    /// </summary>
    private readonly ConcurrentDictionary<string, SpotPriceListResp?> _spotPriceMap = new();

    /// <summary>参数中选中的指标id缓存（证券 -> 选中id）</summary>
    private readonly ConcurrentDictionary<string, string> _localSecurityToSelectIdMap =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Stays empty until EnsureConfigPath resolves the per-user path. After that the same path is
    /// reused.
    /// </summary>
    private string _localConfigPath = string.Empty;
    private bool _configLoaded;

    private CandleCommodityDataManager()
    {
    }


    private void EnsureConfigPath()
    {
        if (!string.IsNullOrEmpty(_localConfigPath))
        {
            return;
        }

        _localConfigPath = AppPaths.GetCommodityDataIndicatorConfigPath(
            CurrentUserStorageIdentity.Require(nameof(CandleCommodityDataManager)));
    }

    private void LoadConfigIfNeeded()
    {
        if (_configLoaded)
        {
            return;
        }

        // The flag is set before the file is read, so a missing, empty or unreadable file is not
        // tried again and later calls simply use defaults.
        _configLoaded = true;
        EnsureConfigPath();

        try
        {
            if (!File.Exists(_localConfigPath))
            {
                return;
            }

            var json = File.ReadAllText(_localConfigPath);
            var map = JsonHelper.DeserializeObjectByString<Dictionary<string, string>>(json);
            if (map == null)
            {
                return;
            }

            foreach (var kvp in map)
            {
                // Empty entries are skipped so they cannot hide the default lookup in
                // GetSelectedSpotId.
                if (!string.IsNullOrEmpty(kvp.Key) && !string.IsNullOrEmpty(kvp.Value))
                {
                    _localSecurityToSelectIdMap[kvp.Key] = kvp.Value;
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CandleCommodityDataManager] LoadConfig failed: {ex}");
        }
    }

    private void SaveConfig()
    {
        try
        {
            EnsureConfigPath();
            var dir = Path.GetDirectoryName(_localConfigPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The concurrent map is copied into a plain Dictionary snapshot before it is
            // serialized.
            var map = new Dictionary<string, string>(_localSecurityToSelectIdMap);
            JsonHelper.SaveJsonFile(map, _localConfigPath);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CandleCommodityDataManager] SaveConfig failed: {ex}");
        }
    }

    /// <summary>
    /// 确保商品品种指标所需的数据已就绪（加载品种基础信息 + 品名价格数据）
    /// </summary>
    public async Task EnsureDataAsync(Security? security, int periodType, CancellationToken cancellationToken = default)
    {
        // GetPeriodType returns -1 for intraday or unmapped periods, so those calls stop here.
        if (!Security.IsGood(security) || periodType < 0)
        {
            return;
        }

        LoadConfigIfNeeded();

        // Basic info must be loaded before the spot id is resolved, because the default id comes
        // from it. Without it the id would be empty and the price request would be skipped.
        await GetSpotBasicItemListAsync(cancellationToken).ConfigureAwait(false);
        var spotId = GetSelectedSpotId(security);
        LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] Init: code={security!.Code}, periodType={periodType}, spotId={spotId}, basicInfoCount={_spotBasicInfoListDic.Count}");
        await RequestCommodityDataAsync(security, spotId, periodType, DefaultRequestCount, cancellationToken).ConfigureAwait(false);
    }

    private async Task GetSpotBasicItemListAsync(CancellationToken cancellationToken)
    {
        // This fast path avoids the gate. The check is repeated inside because another caller may
        // have filled the map while this one waited.
        if (_spotBasicInfoListDic.Count > 0)
        {
            return;
        }

        // The wait sits outside the try, so the finally only releases a gate this call actually
        // holds. A cancelled wait throws to the caller.
        await _basicInfoGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_spotBasicInfoListDic.Count > 0)
            {
                return;
            }

            string url = HttpEndpoints.Resolve(UrlType.CommodityVarietyInfoListUrl);
            LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] GetSpotBasicItemList 发起: url={url}");

            var jsonString = await HttpHelper.GetStringAsync(url, "application/x-www-form-urlencoded", 4000, null, null, null, default)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                LogHelper.Quote.LogInfo("[CandleCommodityDataManager] GetSpotBasicItemList 响应为空");
                return;
            }

            var response = JsonHelper.DeserializeObjectByString<SpotInfoResp>(jsonString);
            // A code of 0 together with a non-null data list is treated as success. Anything else
            // leaves the map empty, so the next call retries.
            if (response == null || response.code != 0 || response.data == null)
            {
                LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] GetSpotBasicItemList 响应无效: code={response?.code}, hasData={response?.data != null}");
                return;
            }

            foreach (var item in response.data)
            {
                // Entries without a variety or an index list are dropped. A repeated variety
                // overwrites the earlier entry.
                if (!string.IsNullOrEmpty(item.variety) && item.spotIndex != null)
                {
                    _spotBasicInfoListDic[item.variety] = item.spotIndex;
                }
            }

            LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] GetSpotBasicItemList 成功: count={_spotBasicInfoListDic.Count}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CandleCommodityDataManager] GetSpotBasicItemListAsync failed: {ex}");
        }
        finally
        {
            _basicInfoGate.Release();
        }
    }

    private async Task RequestCommodityDataAsync(Security security, string spotId, int periodType, int count,
        CancellationToken cancellationToken)
    {
        if (!Security.IsGood(security) || string.IsNullOrEmpty(spotId))
        {
            LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] Request 跳过: security valid={Security.IsGood(security)}, spotId={spotId}");
            return;
        }

        // Turns the contract code into its variety key, the same form the basic-info map is keyed
        // by.
        var resolvedCode = FuturesKindTypeClass.GetHomeSecurityTypeStr(security!.Code.ToString()!);
        if (!_spotBasicInfoListDic.ContainsKey(resolvedCode))
        {
            LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] Request 跳过: code={resolvedCode} 不在 basicInfoList 中 (keys: {string.Join(",", _spotBasicInfoListDic.Keys)})");
            return;
        }

        var cacheKey = BuildPriceCacheKey(security, spotId, periodType);
        // A cached null counts as a miss.
        if (_spotPriceMap.TryGetValue(cacheKey, out var cached) && cached != null)
        {
            LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] Request 命中缓存: key={cacheKey}");
            return;
        }

        // As in the basic-info fetch, waiting before the try keeps Release matched to a gate that
        // was actually acquired.
        await _priceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_spotPriceMap.TryGetValue(cacheKey, out cached) && cached != null)
            {
                return;
            }

            string url = HttpEndpoints.Resolve(UrlType.CommodityPriceListUrl,resolvedCode, spotId, count, periodType);
            LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] Request 发起: url={url}");

            // The price response body is decoded as GBK.
            var jsonString = await HttpHelper.GetStringAsync(url, "application/x-www-form-urlencoded", 4000, EncodingHelper.GbkEncoding, null, null, default)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] Request 响应为空");
                return;
            }

            var response = JsonHelper.DeserializeObjectByString<SpotPriceListResp>(jsonString);
            // Empty results are not cached, so a later EnsureDataAsync asks again.
            if (response?.data == null || response.data.Count == 0)
            {
                LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] Request 响应无数据: code={response?.code}, dataCount={response?.data?.Count}");
                return;
            }

            _spotPriceMap[cacheKey] = response;
            LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] Request 成功: key={cacheKey}, dataCount={response.data.Count}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CandleCommodityDataManager] RequestCommodityDataAsync failed: {ex}");
        }
        finally
        {
            _priceGate.Release();
        }
    }

    private static string BuildPriceCacheKey(Security security, string spotId, int periodType)
    {
        // For example, code "X1", spot id "42" and period 5 give "X1_42_5". UpdateSelectedSpotId
        // relies on the "code_" prefix to find every entry for one security.
        return security.Code!.ToString()! + "_" + spotId + "_" + periodType.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 获取某证券所在品种当前选中的现货指数ID
    /// </summary>
    public string GetSelectedSpotId(Security? security)
    {
        if (!Security.IsGood(security))
        {
            return string.Empty;
        }

        LoadConfigIfNeeded();
        var code = security!.Code!.ToString()!;

        // A saved choice, or a default picked earlier, takes precedence over the first index of
        // the variety.
        if (_localSecurityToSelectIdMap.TryGetValue(code, out var selectedId)
            && !string.IsNullOrEmpty(selectedId))
        {
            return selectedId;
        }

        var resolvedCode = FuturesKindTypeClass.GetHomeSecurityTypeStr(code);
        var defaultId = GetDefaultSpotIndexId(resolvedCode);
        if (!string.IsNullOrEmpty(defaultId))
        {
            // The default is remembered in memory so later calls return the same id. It is written
            // to disk only the next time SaveConfig runs.
            _localSecurityToSelectIdMap[code] = defaultId;
        }

        // Returns empty when basic info is not loaded yet or the variety is unknown. Nothing is
        // stored in that case, so a call after loading can still pick a default.
        return defaultId;
    }

    private string GetDefaultSpotIndexId(string kind)
    {
        if (string.IsNullOrEmpty(kind))
        {
            return string.Empty;
        }

        if (!_spotBasicInfoListDic.TryGetValue(kind, out var spotList) || spotList == null || spotList.Count <= 0)
        {
            return string.Empty;
        }

        // The first index listed for the variety is the default.
        return spotList[0].spotIndexId;
    }

    /// <summary>
    /// 获取某证券所在品种的现货指数列表
    /// </summary>
    public IReadOnlyList<CandleCommoditySpotItem> GetSpotIndexList(Security? security)
    {
        if (!Security.IsGood(security))
        {
            return Array.Empty<CandleCommoditySpotItem>();
        }

        var resolvedCode = FuturesKindTypeClass.GetHomeSecurityTypeStr(security!.Code!.ToString()!);
        // Before basic info has loaded, this returns an empty list.
        if (!_spotBasicInfoListDic.TryGetValue(resolvedCode, out var spotList) || spotList == null)
        {
            return Array.Empty<CandleCommoditySpotItem>();
        }

        // Each private response item is copied into the public item type.
        var list = new List<CandleCommoditySpotItem>(spotList.Count);
        foreach (var spot in spotList)
        {
            list.Add(new CandleCommoditySpotItem
            {
                SpotIndexId = spot.spotIndexId,
                DataSource = spot.dataSource,
                Measure = spot.measure,
                Unit = spot.unit
            });
        }

        return list;
    }

    /// <summary>
    /// 更新参数中选中的品名，并清除该证券相关的品价数据
    /// </summary>
    public void UpdateSelectedSpotId(Security? security, string spotId)
    {
        if (!Security.IsGood(security) || string.IsNullOrEmpty(spotId))
        {
            return;
        }

        LoadConfigIfNeeded();
        var code = security!.Code!.ToString()!;
        _localSecurityToSelectIdMap[code] = spotId;

        // 移除该证券相关的所有品价缓存
        foreach (var key in new List<string>(_spotPriceMap.Keys))
        {
            if (key.StartsWith(code + "_", StringComparison.Ordinal))
            {
                _spotPriceMap.TryRemove(key, out _);
            }
        }

        // Writes the whole map, including defaults picked by GetSelectedSpotId for other
        // securities.
        SaveConfig();
    }

    /// <summary>
    /// 获取指定证券+周期的现货价格（转换后）
    /// </summary>
    public IReadOnlyDictionary<DateTime, double> GetSpotPrices(Security? security, int periodType)
    {
        if (!Security.IsGood(security))
        {
            return new Dictionary<DateTime, double>();
        }

        // Resolves the id the same way EnsureDataAsync does, so the cache key matches the one the
        // fetch stored.
        var selectId = GetSelectedSpotId(security);
        if (string.IsNullOrEmpty(selectId))
        {
            return new Dictionary<DateTime, double>();
        }

        var cacheKey = BuildPriceCacheKey(security!, selectId, periodType);
        if (!_spotPriceMap.TryGetValue(cacheKey, out var resp) || resp?.data == null)
        {
            LogHelper.Quote.LogInfo($"[CandleCommodityDataManager] GetSpotPrices 未命中: key={cacheKey}, hasKey={_spotPriceMap.ContainsKey(cacheKey)}, keysInCache={string.Join(",", _spotPriceMap.Keys)}");
            return new Dictionary<DateTime, double>();
        }

        var dict = new Dictionary<DateTime, double>();
        foreach (var item in resp.data)
        {
            // Parses an eight-digit year-month-day string as midnight of that day. Unparsable
            // dates are skipped, and only the first item for each date is kept.
            if (DateTime.TryParseExact(item.tranDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                && !dict.ContainsKey(date))
            {
                var val = FieldValueExtension.ValueAsDouble(item.convertPrice);
                dict[date] = val;
            }
        }

        return dict;
    }

    /// <summary>
    /// 获取当前选中品名的计量单位
    /// </summary>
    public string GetDisplayUnit(Security? security, string spotId)
    {
        if (!Security.IsGood(security) || string.IsNullOrEmpty(spotId))
        {
            return string.Empty;
        }

        var resolvedCode = FuturesKindTypeClass.GetHomeSecurityTypeStr(security!.Code!.ToString()!);
        // Finds the id by linear search in the variety's list. A null unit becomes empty.
        if (_spotBasicInfoListDic.TryGetValue(resolvedCode, out var spotList) && spotList != null)
        {
            foreach (var spot in spotList)
            {
                if (spot.spotIndexId == spotId)
                {
                    return spot.unit ?? string.Empty;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// 将当前周期转换为商品数据API的 period 编码
    /// </summary>
    public int GetPeriodType(Period? period)
    {
        // Only periods of a day or longer map to an API code. Everything else returns -1, which
        // EnsureDataAsync rejects.
        if (period == null || !period.IsOverDay)
        {
            return -1;
        }

        return period.PeriodType switch
        {
            PeriodTypes.Day => 5,
            PeriodTypes.ThreeDay => 6,
            PeriodTypes.Week => 7,
            PeriodTypes.Month => 8,
            PeriodTypes.HalfOneYear => 9,
            _ => -1
        };
    }

    /// <summary>
    /// 清除所有已缓存价格数据
    /// </summary>
    public void ClearCache()
    {
        // Only prices are cleared. Basic info and the selected ids stay.
        _spotPriceMap.Clear();
    }

    #region 响应模型

    private sealed class PriceItem
    {
        public string tranDate { get; set; } = string.Empty;
        public string convertPrice { get; set; } = string.Empty;
    }

    private sealed class SpotPriceListResp
    {
        public int code { get; set; }

        public string? msg { get; set; }

        public List<PriceItem>? data { get; set; }
    }

    private sealed class SpotIndexItem
    {
        public string spotIndexId { get; set; } = string.Empty;
        public string dataSource { get; set; } = string.Empty;
        public string measure { get; set; } = string.Empty;
        public string unit { get; set; } = string.Empty;
    }

    private sealed class SpotBasicInfoList
    {
        public string variety { get; set; } = string.Empty;

        public List<SpotIndexItem>? spotIndex { get; set; }
    }

    /// <summary>
    /// The basic-info response is a list of varieties, each with its own spot index list.
    /// SpotPriceListResp carries one price list for a single index and period.
    /// </summary>
    private sealed class SpotInfoResp
    {
        public int code { get; set; }

        public string? msg { get; set; }

        public List<SpotBasicInfoList>? data { get; set; }
    }

    #endregion
}
