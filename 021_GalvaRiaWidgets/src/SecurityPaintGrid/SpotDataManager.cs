/*
 * Process-wide cache of futures basis data, loaded once from an HTTP endpoint and used to look up
 * a convert price per contract. RequestBasisDataAsync fills a map from home security type to the
 * basis entry flagged as default, and GetFuturesConvertPrice reads through a second per-contract
 * cache built from that map. A time-change handler, subscribed in the constructor, clears both
 * caches and reloads once more than an hour has passed since its baseline.
 */
using System.Text.Json;
using GalvaRia.Business.BasisAndSpot;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    public class SpotDataManager
    {
        /// <summary>
        /// Lazy creates the single instance on first access to Instance, and the time-change
        /// subscription is made at that moment.
        /// </summary>
        private static readonly Lazy<SpotDataManager> _instance = new(() => new());
        public static SpotDataManager Instance => _instance.Value;

        /// <summary>
        /// Keyed by home security type rather than by contract, so contracts of one type share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, BasisData> _cachedBasisData = new();
        /// <summary>
        /// Keyed by contract. It is cleared with the basis cache, so a price stays until the
        /// next forced refresh.
        /// </summary>
        private readonly Dictionary<string, double> _cachedFuturesConvertPriceData = new();
        /// <summary>
        /// MinValue marks that no time event has arrived yet.
        /// </summary>
        private DateTime _lastDateTime = DateTime.MinValue;

        private SpotDataManager()
        {
            DateTimeService.DataTimeChange += DateTimeService_DataTimeChange;
        }

        /// <summary>
        /// 如果时间变化一个小时，强制更新
        /// </summary>
        private void DateTimeService_DataTimeChange(DateTime dateTime)
        {
            // The first event only sets the baseline. With a baseline of 9:00, the first event
            // later than 10:00 triggers the refresh.
            if (_lastDateTime == DateTime.MinValue)
                _lastDateTime = dateTime;

            if (dateTime - _lastDateTime > TimeSpan.FromHours(1))
            {
                _cachedBasisData.Clear();
                _cachedFuturesConvertPriceData.Clear();
                // The baseline moves to this event, and the refetch that follows is started
                // without being awaited; because the cache was just cleared, it will fetch.
                _lastDateTime = dateTime;

                // 刷新数据
                RequestBasisDataAsync();
            }
        }

        public async Task RequestBasisDataAsync()
        {
            try
            {
                // A non-empty cache means data is already loaded, so every call after a successful
                // load returns at once until the hourly clear.
                if (_cachedBasisData.Count != 0)
                    return;

                var json = await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.GetMainContractSpotPrice));

                if (json == null)
                    return;

                var response = JsonHelper.DeserializeObjectByString<ApiResponse>(json);

                // Only a response with Code 0 and a Data list is used; anything else leaves the
                // cache as it was.
                if (response is { Code: 0, Data: not null })
                {
                    foreach (var item in response.Data)
                    {
                        // 品种过滤
                        var contract = item.Contract;

                        if (string.IsNullOrEmpty(contract))
                            continue;

                        var homeSecurityType = FuturesKindTypeClass.GetHomeSecurityTypeStr(contract);

                        // Takes the first basis entry whose DefaultValue is "Y"; a later item that
                        // maps to the same home type overwrites the earlier entry.
                        foreach (var basisData in item.BasisContractList ?? [])
                        {
                            if (basisData.DefaultValue == "Y")
                            {
                                _cachedBasisData[homeSecurityType] = basisData;
                                break;
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure while fetching or parsing is reported and not rethrown, and the
                // cache keeps whatever it already held.
                APMException.AddQuoteExceptionAndLocal(e, "Error fetching basis data for contract: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the cached per-contract price if there is one; otherwise derives the price from
        /// the type's basis entry and stores it. With no basis entry it returns NaN without
        /// caching, so a later call can succeed once the data loads.
        /// </summary>
        public double GetFuturesConvertPrice(string contract)
        {
            if (_cachedFuturesConvertPriceData.TryGetValue(contract, out var cachedPrice))
                return cachedPrice;

            var homeSecurityType = FuturesKindTypeClass.GetHomeSecurityTypeStr(contract);

            if (_cachedBasisData.TryGetValue(homeSecurityType, out var result) && result is not null)
            {
                var convertPrice = result.FuturesConvertPrice.ValueAsDouble();
                _cachedFuturesConvertPriceData[contract] = convertPrice;
                return convertPrice;
            }

            return double.NaN;
        }
    }
}
