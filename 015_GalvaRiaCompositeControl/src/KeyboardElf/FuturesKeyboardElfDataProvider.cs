/*
 * Serves keyboard search and recommendations from futures, index futures, indexes and foreign
 * futures. A process-wide list of these code models is loaded once under a lock and shared by all
 * instances. Search merges that list with the database key lookup, removes duplicates by market
 * and code, and ranks the result. Recommendations put main contracts first, named from the
 * main-contract name map where possible, then fill the remaining slots from the cached list
 * ordered by product class and code. AddRecommendation removes duplicates and enforces the cap in
 * both phases.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.CompositeControl.KeyboardElf
{
    /// <summary>
    /// 基于数据库模型查询数据的数据提供者
    /// </summary>
    public class FuturesKeyboardElfDataProvider : IKeyboardElfDataProvider
    {
        /// <summary>
        /// Static, so the lock and the cached list are shared by every instance; nothing shown
        /// resets _cachedModels once it has been set.
        /// </summary>
        private static readonly object CacheLock = new object();
        private static List<CodeModel> _cachedModels;

        /// <summary>
        /// 模糊搜索，按照模糊匹配的程度排序。 
        /// </summary>
        /// <param name="keyword">查询关键字</param>
        /// <param name="maxCount">最大结果数量</param>
        /// <returns>查询列表</returns>
        public async Task<List<KeyboardElfItem>> SearchAsync(string keyword, int maxCount = 20)
        {
            if (string.IsNullOrWhiteSpace(keyword))
                return await GetHistoryAsync(maxCount);

            var normalizedKeyword = keyword.Trim();
            // Awaited one after the other; unlike the all-market provider, the lookup and the
            // universe load do not overlap.
            var indexedMatches = await CodeDBManager.GetCodeModelByKeyAsync(normalizedKeyword);
            var searchUniverse = await GetSearchUniverseAsync();

            // The key is "MarketCode:Code" compared case-insensitively, and DistinctBy keeps the
            // first occurrence, so a database lookup result wins over the cached entry with the
            // same key.
            return await Task.Run(() => KeyboardElfSearchRanker.Rank(indexedMatches
                .Concat(searchUniverse.Where(item => IsMatch(item, normalizedKeyword)))
                    .DistinctBy(item => $"{item.MarketCode}:{item.Code}", System.StringComparer.OrdinalIgnoreCase)
                    .Select(ConvertToKeyboardElfItem), normalizedKeyword).Take(maxCount).ToList());
        }

        /// <summary>
        /// 获取推荐列表：优先展示主力合约，不足时用期货及指数品种补足。
        /// </summary>
        /// <param name="maxCount">最大数量</param>
        /// <returns>推荐列表</returns>
        public async Task<List<KeyboardElfItem>> GetHistoryAsync(int maxCount = 10)
        {
            var recommendations = new List<KeyboardElfItem>();
            // One key set spans both phases, so a main contract that also appears in the universe
            // is added only once.
            var seenKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var mainContractNameMap = await BuildMainContractDisplayNameMapAsync();
            var mainContracts = await MainContractClass.Getinstance().GetCacheMainContractSecutiry();

            foreach (var mainContract in mainContracts)
            {
                // A missing key leaves preferredName null, and ConvertSecurityToKeyboardElfItem
                // then tries the database name.
                mainContractNameMap.TryGetValue(BuildSecurityKey(mainContract), out var preferredName);
                AddRecommendation(recommendations, seenKeys, ConvertSecurityToKeyboardElfItem(mainContract, preferredName), maxCount);
                if (recommendations.Count >= maxCount)
                    return recommendations;
            }

            // The universe is consulted only when main contracts leave slots free.
            foreach (var codeModel in OrderRecommendationUniverse(await GetSearchUniverseAsync()))
            {
                AddRecommendation(recommendations, seenKeys, ConvertToKeyboardElfItem(codeModel), maxCount);
                if (recommendations.Count >= maxCount)
                    break;
            }

            return recommendations;
        }

        private static async Task<List<CodeModel>> GetSearchUniverseAsync()
        {
            // Lock-free fast path after the first load; every caller receives the same list
            // instance, so callers must not modify it.
            if (_cachedModels != null)
                return _cachedModels;

            return await Task.Run(() =>
            {
                // Two first callers can both pass the null check above; the lock plus ??= ensures
                // the four queries run only once, and the second caller reuses the result.
                lock (CacheLock)
                {
                    // Grouping keeps the first model per "MarketCode:Code" with case-sensitive
                    // keys, whereas search deduplication ignores case.
                    _cachedModels ??= CodeDBManager.GetCodeModelsByProductClass(ProductClass.Futures)
                        .Concat(CodeDBManager.GetCodeModelsByProductClass(ProductClass.IndexFuture))
                        .Concat(CodeDBManager.GetCodeModelsByProductClass(ProductClass.Index))
                        .Concat(CodeDBManager.GetCodeModelsByProductClass(ProductClass.ForeignFuture))
                        .GroupBy(item => $"{item.MarketCode}:{item.Code}")
                        .Select(group => group.First())
                        .ToList();

                    return _cachedModels;
                }
            });
        }

        private static bool IsMatch(CodeModel codeModel, string keyword)
        {
            return ContainsIgnoreCase(codeModel.DisplayCode, keyword) ||
                   ContainsIgnoreCase(codeModel.Code, keyword) ||
                   ContainsIgnoreCase(codeModel.Name, keyword) ||
                   ContainsIgnoreCase(codeModel.Pinyin, keyword) ||
                   ContainsIgnoreCase(codeModel.AllPinyin, keyword);
        }

        private static bool ContainsIgnoreCase(string source, string keyword)
        {
            // Null or blank fields never match; a blank keyword cannot reach this point because
            // SearchAsync redirects it first.
            return !string.IsNullOrWhiteSpace(source) &&
                   source.IndexOf(keyword, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static KeyboardElfItem ConvertToKeyboardElfItem(CodeModel cm)
        {
            return KeyboardElfPresentation.CreateFromCodeModel(cm);
        }

        private static KeyboardElfItem ConvertSecurityToKeyboardElfItem(Security security, string preferredName = null)
        {
            // If no model is found, the item is built from the security with its code as the raw
            // name and an empty display name.
            var codeModel = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);

            var item = codeModel != null
                ? ConvertToKeyboardElfItem(codeModel)
                : KeyboardElfPresentation.CreateFromSecurity(security, security.Code.ToString(), string.Empty);

            // A preferred name is used only when it is non-blank and differs from the code;
            // otherwise the database name gets the same test, and if both fail the item keeps its
            // name from the conversion.
            if (!string.IsNullOrWhiteSpace(preferredName) &&
                !string.Equals(preferredName, security.Code.ToString(), System.StringComparison.OrdinalIgnoreCase))
            {
                item.Name = preferredName;
            }
            else
            {
                var databaseName = CodeDBManager.GetSecurityName(security.Code.ToString(), security.Market);
                if (!string.IsNullOrWhiteSpace(databaseName) &&
                    !string.Equals(databaseName, security.Code.ToString(), System.StringComparison.OrdinalIgnoreCase))
                {
                    item.Name = databaseName;
                }
            }

            return item;
        }

        private static IEnumerable<CodeModel> OrderRecommendationUniverse(IEnumerable<CodeModel> models)
        {
            return models.OrderBy(GetRecommendationPriority)
                .ThenBy(item => item.DisplayCode ?? item.Code, System.StringComparer.OrdinalIgnoreCase);
        }

        private static int GetRecommendationPriority(CodeModel codeModel)
        {
            // Futures come first, index futures and indexes tie, foreign futures come next, and
            // any other class comes last; ties are ordered by code.
            return codeModel.ProductClass switch
            {
                ProductClass.Futures => 0,
                ProductClass.IndexFuture => 1,
                ProductClass.Index => 1,
                ProductClass.ForeignFuture => 2,
                _ => 3
            };
        }

        private static void AddRecommendation(
            List<KeyboardElfItem> recommendations,
            HashSet<string> seenKeys,
            KeyboardElfItem item,
            int maxCount)
        {
            if (recommendations.Count >= maxCount)
                return;

            // Deduplication uses the key of the normalized item; items whose key is blank are
            // dropped, not added.
            var normalizedItem = KeyboardElfPresentation.Normalize(item);
            var itemKey = KeyboardElfPresentation.BuildItemKey(normalizedItem);
            if (string.IsNullOrWhiteSpace(itemKey) || !seenKeys.Add(itemKey))
                return;

            recommendations.Add(normalizedItem);
        }

        private static async Task<Dictionary<string, string>> BuildMainContractDisplayNameMapAsync()
        {
            var result = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // The map goes from name to security and is inverted here; when several names point to
            // the same security, the first one enumerated is kept.
            var mainContractMap = await MainContractClass.Getinstance().GetMainContractNameDic();

            foreach (var item in mainContractMap)
            {
                var key = BuildSecurityKey(item.Value);
                if (!string.IsNullOrWhiteSpace(key) && !result.ContainsKey(key))
                    result[key] = item.Key;
            }

            return result;
        }

        private static string BuildSecurityKey(Security security)
        {
            // This is the same key format GetHistoryAsync uses to look up main contracts, so both
            // sides of the name map agree.
            return $"{security.Market}:{security.Code}";
        }

    }
}
