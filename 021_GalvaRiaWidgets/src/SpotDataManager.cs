/*
 * A process-wide singleton caches basis data per home security type, fetched once from an HTTP
 * endpoint, along with converted prices derived from it per contract. A data-time change event
 * drops both caches and refetches once more than an hour has passed since the last refresh.
 * Converted prices are built lazily from the basis cache and return NaN when no basis exists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalvaRia.Business.BasisAndSpot;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 管理现货和基差数据的缓存和请求
    /// </summary>
    public class SpotDataManager
    {
        /// <summary>
        /// Lazy creates the single instance on first access, so the constructor and its event
        /// subscription run once.
        /// </summary>
        private static readonly Lazy<SpotDataManager> _instance = new Lazy<SpotDataManager>(() => new SpotDataManager());
        
        public static SpotDataManager Instance => _instance.Value;
        
        // 缓存的基差数据
        private readonly Dictionary<string, BasisData> _cachedBasisData = new Dictionary<string, BasisData>();
        
        // 合约基差折合价格缓存
        private readonly Dictionary<string, double> _cachedFuturesConvertPriceData = new Dictionary<string, double>();
        
        // 现货数据请求状态
        private DateTime _lastDateTime = DateTime.MinValue;

        private SpotDataManager()
        {
            DateTimeService.DataTimeChange += DateTimeService_DataTimeChange;
        }

        private void DateTimeService_DataTimeChange(DateTime dateTime)
        {
            // The first event only sets the baseline time; it triggers no refresh.
            if (_lastDateTime == DateTime.MinValue)
            {
                _lastDateTime = dateTime;
            }
            // After more than one hour both caches are cleared first, so the request that follows
            // is not skipped by the non-empty check.
            if (dateTime - _lastDateTime > TimeSpan.FromHours(1))
            {
                _cachedBasisData.Clear();
                _cachedFuturesConvertPriceData.Clear();
                _lastDateTime = dateTime;
                RequestBasisDataAsync();
            }
        }

        /// <summary>
        /// 请求基差数据
        /// </summary>
        public async Task RequestBasisDataAsync()
        {
            try
            {
                // Any cached entry suppresses the request, so a refetch happens only after the
                // caches have been cleared.
                if (_cachedBasisData.Count > 0)
                {
                    return;
                }

                var url = HttpEndpoints.Resolve(UrlType.GetMainContractSpotPrice);
                
                var responseStr = await HttpHelper.GetStringAsync(url, "application/x-www-form-urlencoded", 4000);
                
                if (responseStr == null)
                {
                    return;
                }
                
                var response = JsonHelper.DeserializeObjectByString<ApiResponse>(responseStr);
                
                // Only a response with Code 0 and non-null Data fills the cache; anything else
                // leaves it empty.
                if (response != null && response.Code == 0 && response.Data != null)
                {
                    foreach (var contractData in response.Data)
                    {
                        var contract = contractData.Contract;
                        if (string.IsNullOrEmpty(contract))
                        {
                            continue;
                        }

                        var homeSecurityTypeStr = FuturesKindTypeClass.GetHomeSecurityTypeStr(contract);
                        var basisList = contractData.BasisContractList ?? new List<BasisData>();
                        foreach (var item in basisList)
                        {
                            // Takes the first basis entry flagged "Y" per contract. Contracts
                            // sharing a home type overwrite each other, so the last one wins.
                            if (item.DefaultValue == "Y")
                            {
                                _cachedBasisData[homeSecurityTypeStr] = item;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown; entries added before the failure stay
                // cached.
                APMException.AddQuoteExceptionAndLocal(ex, "Error fetching basis data for contract: " + ex.Message);
            }
        }

        /// <summary>
        /// 获取合约基差折合价格
        /// </summary>
        /// <param name="contract">合约代码</param>
        /// <returns>折合价格</returns>
        public double GetFuturesConvertPrice(string contract)
        {
            // The per-contract cache is checked first; a miss derives the price from the home-type
            // basis and caches it. NaN results are not cached, so later calls retry.
            if (_cachedFuturesConvertPriceData.TryGetValue(contract, out double price))
            {
                return price;
            }
            var homeSecurityTypeStr = FuturesKindTypeClass.GetHomeSecurityTypeStr(contract);
            if (_cachedBasisData.TryGetValue(homeSecurityTypeStr, out var basisData) && basisData != null)
            {
                price = basisData.FuturesConvertPrice.ValueAsDouble();
                _cachedFuturesConvertPriceData[contract] = price;
                return price;
            }
            
            return double.NaN; 
        }

    }
}
