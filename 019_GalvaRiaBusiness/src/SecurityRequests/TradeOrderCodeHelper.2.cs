/*
 * Maps a security to the code used when placing an order and caches the result by security code.
 * Securities whose market IsProOrderOption rejects map to their own code. For those it accepts,
 * the realtime original_code field is requested first, and CodeDBManager's option-code lookup is
 * used when that yields an empty string. The whole cache is cleared once it is older than
 * CacheLifetime, checked on each call.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.SecurityRequests
{
    public static class TradeOrderCodeHelper
    {
        /// <summary>
        /// 缓存有效期，过期后重新查询
        /// </summary>
        private static readonly TimeSpan CacheLifetime = new(4, 0, 0);

        /// <summary>
        /// 缓存已解析的委托代码，避免重复请求行情代码
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> CachedOrderCodes = new();
        private static DateTime _cacheRefreshTime = DateTime.Now;

        /// <summary>
        /// 获取委托下单使用的合约代码。
        /// 普通合约直接返回 code，期权合约按合约信息转换为委托代码。
        /// </summary>
        public static async Task<string> GetOrderCodeAsync(Security? security)
        {
            // A null security gives an empty string and is not cached.
            if (security == null)
            {
                return string.Empty;
            }

            string code = security.Code.ToString();
            // Expiry is checked lazily: the first call more than four hours after the last clear
            // resets the clock and empties the whole cache before the lookup.
            if (DateTime.Now - _cacheRefreshTime > CacheLifetime)
            {
                _cacheRefreshTime = DateTime.Now;
                CachedOrderCodes.Clear();
            }

            if (CachedOrderCodes.TryGetValue(code, out var cachedCode))
            {
                return cachedCode;
            }

            string orderCode = code;
            IQuoteDataCore quoteDataService = ServiceLocator.GetService<IQuoteDataCore>();
            if (security.Market.IsProOrderOption())
            {
                var data = await quoteDataService.RequestRealtimeV2(security, new QuoteField[] { GalvaRia.ServiceBase.MarketData.QuoteFields.original_code });
                if (data.data.Any())
                {
                    data.data[security].TryGetValue(GalvaRia.ServiceBase.MarketData.QuoteFields.original_code, out object? order_code);
                    // A missing or null original_code leaves the security's own code in place.
                    orderCode = order_code?.ToString() ?? orderCode;
                }

                if (string.IsNullOrEmpty(orderCode))
                {
                    orderCode = await CodeDBManager.AsyncGetOptionCodeByKey(security, false);
                }
            }

            // TryAdd keeps the first stored value when concurrent calls resolve the same code, but
            // each caller still returns the code it resolved itself.
            _ = CachedOrderCodes.TryAdd(code, orderCode);
            return orderCode;
        }
    }
}
