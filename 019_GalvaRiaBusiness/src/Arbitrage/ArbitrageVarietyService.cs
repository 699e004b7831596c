/*
 * Singleton that caches, per block id, the securities of a block and the variety names taken from
 * those securities' legs. GetBlockSecuritiesAsync fills the security cache through a request
 * serialized by a one-slot semaphore. GetVarietiesAsync builds name/type pairs from the cached
 * securities' leg code models. GetSecuritiesByVarietyAsync reads the name's type from those pairs
 * and keeps securities having a leg on that exchange type. Empty or failed fetches are not cached,
 * so a later call tries again. ClearCache empties both caches.
 */
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Business.SecurityRequests;

namespace GalvaRia.Business.Arbitrage
{
    public sealed class ArbitrageVarietyService
    {
        /// <summary>
        /// Lazy gives one instance created on first access; the private constructor below keeps
        /// others from being made.
        /// </summary>
        private static readonly Lazy<ArbitrageVarietyService> _lazy =
            new Lazy<ArbitrageVarietyService>(() => new ArbitrageVarietyService());

        /// <summary>
        /// Name of the first entry in every non-empty variety list; it stands for no filter and
        /// carries an empty code.
        /// </summary>
        public const string AllVarietiesName = "全部";

        /// <summary>
        /// Serializes remote fetches across callers. The dictionary locks only guard the maps
        /// themselves, since a lock cannot be held across an await.
        /// </summary>
        private readonly SemaphoreSlim _requestGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keyed by block id. Cached lists are handed to callers as they are, not copied.
        /// </summary>
        private readonly Dictionary<int, List<Security>> _blockSecurities = new Dictionary<int, List<Security>>();
        private readonly Dictionary<int, List<KeyValuePair<string, string>>> _blockVarieties = new Dictionary<int, List<KeyValuePair<string, string>>>();

        private ArbitrageVarietyService()
        {
        }

        public static ArbitrageVarietyService Instance => _lazy.Value;

        public async Task<IReadOnlyList<Security>> GetBlockSecuritiesAsync(Block block)
        {
            // A null or bad block yields an empty array and is never cached.
            if (block == null || block.IsBad)
                return Array.Empty<Security>();

            lock (_blockSecurities)
            {
                if (_blockSecurities.TryGetValue(block.id, out List<Security> securities))
                    return securities;
            }

            await _requestGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Second check after the gate is acquired, because another caller may have filled
                // the cache while this one waited.
                lock (_blockSecurities)
                {
                    if (_blockSecurities.TryGetValue(block.id, out List<Security> securities))
                        return securities;
                }

                GalvaRia.Interface.QuoteResponse.ISortedCollectionData result = await BlockSecurityRequestManager.GetSortSecuritiesByBlockid(
                    block,
                    new SortArgs(0, 0, SortOrder.None, QuoteFields.full_code),
                    null).ConfigureAwait(false);

                List<Security> securities2 = result?.securities ?? new List<Security>();
                // An empty result is not stored, so the next call repeats the request.
                if (securities2.Count == 0)
                {
                    LogHelper.Quote.LogInfo($"ArbitrageVarietyService: 套利板块 {block.name}({block.id}) 返回空列表，本次不缓存。");
                    return Array.Empty<Security>();
                }

                lock (_blockSecurities)
                {
                    _blockSecurities[block.id] = securities2;
                }

                return securities2;
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into an empty list; the finally block still
                // releases the gate.
                LogHelper.Quote.LogError($"ArbitrageVarietyService.GetBlockSecuritiesAsync Error: block={block.name}({block.id}), ex={ex}");
                return Array.Empty<Security>();
            }
            finally
            {
                _requestGate.Release();
            }
        }

        public async Task<IReadOnlyList<string>> GetVarietyNamesAsync(Block block)
        {
            IReadOnlyList<KeyValuePair<string, string>> varieties = await GetVarietiesAsync(block).ConfigureAwait(false);
            return varieties.Select(item => item.Key).ToList();
        }

        public async Task<List<Security>> GetSecuritiesByVarietyAsync(Block block, string varietyName)
        {
            IReadOnlyList<Security> all = await GetBlockSecuritiesAsync(block).ConfigureAwait(false);
            // A blank name or the all-varieties name returns a copy of the whole block.
            if (string.IsNullOrWhiteSpace(varietyName) || string.Equals(varietyName, AllVarietiesName, StringComparison.Ordinal))
                return all.ToList();

            IReadOnlyList<KeyValuePair<string, string>> varieties = await GetVarietiesAsync(block).ConfigureAwait(false);
            // When no pair matches, FirstOrDefault yields a default pair whose Value is null, so
            // an unknown name also falls back to the full list.
            string varietyCode = varieties.FirstOrDefault(item => string.Equals(item.Key, varietyName, StringComparison.Ordinal)).Value ?? string.Empty;
            if (string.IsNullOrEmpty(varietyCode))
                return all.ToList();

            // The stored type is looked up as a variety code. When it is not found, the code
            // itself is compared, matching the fallback in GetLegExchangeTypes.
            string exchangeType = VarietyManager.VarietyInfos.TryGetValue(varietyCode, out VarietyInfo varietyInfo)
                ? varietyInfo.ExchangeType
                : varietyCode;

            // Average-price legs count here. A security is kept when any one of its legs has the
            // chosen exchange type.
            return all.Where(security =>
                    GetLegExchangeTypes(security, includeAvgPriceLeg: true)
                        .Contains(exchangeType))
                .ToList();
        }

        private async Task<IReadOnlyList<KeyValuePair<string, string>>> GetVarietiesAsync(Block block)
        {
            if (block == null || block.IsBad)
                return Array.Empty<KeyValuePair<string, string>>();

            // This path takes no semaphore. Concurrent first calls may each build a list, and the
            // last one stored stays in the cache.
            lock (_blockVarieties)
            {
                if (_blockVarieties.TryGetValue(block.id, out List<KeyValuePair<string, string>> varieties))
                    return varieties;
            }

            IReadOnlyList<Security> securities = await GetBlockSecuritiesAsync(block).ConfigureAwait(false);
            // No securities means an empty result that is not cached.
            if (securities.Count == 0)
                return Array.Empty<KeyValuePair<string, string>>();

            // VarietyInfos is read below, so initialization is awaited first.
            await VarietyManager
                .InitVariety()
                .ConfigureAwait(false);

            List<KeyValuePair<string, string>> varietyNames = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(AllVarietiesName, string.Empty)
            };
            // Seeding the set with the all-varieties name stops a real variety with that name from
            // being listed twice.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal)
            {
                AllVarietiesName
            };

            foreach (Security security in securities)
            {
                // Average-price legs are excluded. A security with such a leg yields no legs at
                // all, so it adds no names.
                foreach (string legVarietyCode in GetLegVarietyCodes(security, includeAvgPriceLeg: false))
                {
                    if (!VarietyManager.VarietyInfos.TryGetValue(legVarietyCode, out VarietyInfo varietyInfo))
                        continue;
                    // Duplicate names are skipped, so the first type seen for a name wins. Order
                    // follows the securities, then their legs.
                    if (string.IsNullOrWhiteSpace(varietyInfo.Name) || !seen.Add(varietyInfo.Name))
                        continue;

                    varietyNames.Add(new KeyValuePair<string, string>(varietyInfo.Name, varietyInfo.Type));
                }
            }

            lock (_blockVarieties)
            {
                _blockVarieties[block.id] = varietyNames;
            }

            return varietyNames;
        }

        private static IEnumerable<string> GetLegVarietyCodes(Security security, bool includeAvgPriceLeg)
        {
            return GetLegCodeModels(security, includeAvgPriceLeg)
                .Select(leg => leg.VarietyCode);
        }

        private static IEnumerable<string> GetLegExchangeTypes(Security security, bool includeAvgPriceLeg)
        {
            foreach (CodeModel leg in GetLegCodeModels(security, includeAvgPriceLeg))
            {
                // An unknown leg code is returned unchanged as its own exchange type.
                yield return VarietyManager.VarietyInfos.TryGetValue(leg.VarietyCode, out VarietyInfo varietyInfo)
                    ? varietyInfo.ExchangeType
                    : leg.VarietyCode;
            }
        }

        /// <summary>
        /// All or nothing. The leg list is returned only when Subject splits into at least two
        /// codes and every code resolves to a model with a variety code. For example, "A,B" with
        /// both codes known gives two models; "A" alone, or "A,X" with X unknown, gives an empty
        /// list.
        /// </summary>
        private static List<CodeModel> GetLegCodeModels(Security security, bool includeAvgPriceLeg)
        {
            List<CodeModel> result = new List<CodeModel>();
            try
            {
                CodeModel codeModel = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);
                if (codeModel == null || string.IsNullOrEmpty(codeModel.Subject))
                    return result;

                string[] legCodes = codeModel.Subject.Split(',');
                // A single code is not treated as a combination.
                if (legCodes.Length <= 1)
                    return result;

                List<CodeModel> legCodeModels = new List<CodeModel>(legCodes.Length);
                foreach (string legCode in legCodes)
                {
                    CodeModel legCodeModel = CodeDBManager.GetCodeModelByCode(legCode);
                    if (legCodeModel == null || string.IsNullOrWhiteSpace(legCodeModel.VarietyCode))
                        return result;

                    // A Dalian average-price futures leg drops the whole security, not only that
                    // leg.
                    if (!includeAvgPriceLeg
                        && string.Equals(legCodeModel.MarketCode, Markets.DaLianAvgFutures.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        return result;
                    }

                    legCodeModels.Add(legCodeModel);
                }

                return legCodeModels;
            }
            catch (Exception ex)
            {
                // Errors are logged and an empty list is returned, so one bad security does not
                // stop the callers' loops.
                LogHelper.Quote.LogError($"ArbitrageVarietyService.GetLegCodeModels Error: security={security.Market}:{security.Code}, ex={ex}");
                return result;
            }
        }

        public void ClearCache()
        {
            lock (_blockSecurities)
            {
                // The two locks are taken one after the other. A fetch already running may store
                // its result again after the clear.
                _blockSecurities.Clear();
            }

            lock (_blockVarieties)
            {
                _blockVarieties.Clear();
            }

            LogHelper.Quote.LogInfo("ArbitrageVarietyService: 已清空套利板块合约与品种缓存。");
        }
    }
}
