/*
 * Finds the code to send with a trade order for a security and caches it by code string. For
 * markets where IsProOrderOption is true, it asks the quote service for original_code and falls
 * back to CodeDBManager when the result is empty; all other securities use their own code. The
 * first call made more than four hours after the last clear empties the whole cache.
 */
using System.Collections.Concurrent;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.Business.SecurityRequests;
using Interface.Quote;

/// <summary>
/// 交易下单代码辅助类，提供期权原始代码等缓存查询方法
/// </summary>
public static class TradeOrderCodeHelper
{
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(4);
    private static readonly ConcurrentDictionary<string, string> CachedOrderCodes = new();
    /// <summary>
    /// The four-hour window is measured from type initialization, and after that from each clear.
    /// </summary>
    private static DateTime _cacheRefreshTime = DateTime.Now;

    /// <summary>
    /// 异步获取交易下单所需的代码
    /// </summary>
    public static async Task<string> GetOrderCodeAsync(Security security)
    {
        // A null security yields an empty string and is never cached.
        if (security == null)
        {
            return string.Empty;
        }

        var code = security.Code.ToString();

        // 缓存过期则清空缓存
        if (DateTime.Now - _cacheRefreshTime > CacheLifetime)
        {
            _cacheRefreshTime = DateTime.Now;
            CachedOrderCodes.Clear();
        }
        // 使用缓存值
        if (CachedOrderCodes.TryGetValue(code, out var cachedCode))
        {
            return cachedCode;
        }
        var orderCode = code;
        var iquotedata = ServiceLocator
            .GetService<IQuoteDataCore>();
        // PRO期权才需要获取original_code
        if (security.Market.IsProOrderOption())
        {
            var realData = await iquotedata.RequestRealtimeV2(
                security, [QuoteFields.original_code]);

            if (realData.data.Count > 0)
            {
                realData.data[security].TryGetValue(
                    QuoteFields.original_code, out var originCodeObj);
                // A missing or null original_code keeps the security's own code.
                orderCode = originCodeObj?.ToString() ?? orderCode;
            }

            // 查询失败则从数据库查询原始代码
            if (string.IsNullOrEmpty(orderCode))
            {
                orderCode = await CodeDBManager
                    .AsyncGetOptionCodeByKey(security, false);
            }
        }

        // 缓存结果（ConcurrentDictionary 线程安全，无需锁）
        CachedOrderCodes.TryAdd(code, orderCode);

        return orderCode;
    }
}
