/*
 * Supplies futures search results and default recommendations to the keyboard shortcut elf.
 * SearchAsync first ranks the code database's key lookup and, only when that finds nothing, scans
 * a cached pool of futures models for substring matches. A blank keyword goes to GetHistoryAsync,
 * which lists main contracts first, naming them through a name map keyed "Market:Code", then fills
 * the list from the pool ordered by product class priority and code. Both stages feed
 * AddRecommendation, which normalizes items, drops duplicates by item key and enforces maxCount.
 * The pool is a static list shared by all instances, built once under CacheLock.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.CompositeControl.KeyboardElf;

// 期货专属的快捷键精灵数据提供者实现
public class FuturesKeyboardElfDataProvider : IKeyboardElfDataProvider
{
    /// <summary>
    /// 异步执行快捷键精灵搜索
    /// </summary>
    /// <param name="keyword">搜索关键字</param>
    /// <param name="maxCount">最大结果数</param>
    public async Task<List<KeyboardElfItem>> SearchAsync(string keyword, int maxCount = 20)
    {
        // A null, empty or whitespace keyword yields recommendations rather than an empty list,
        // and passes this method's maxCount (default 20) instead of GetHistoryAsync's default of
        // 10.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return await GetHistoryAsync(maxCount);
        }

        var normalizedKeyword = keyword.Trim();

        // The database lookup is capped at maxCount before ranking, and Take(maxCount) keeps the
        // ranked result within the same cap.
        var exactMatches = KeyboardElfSearchRanker.Rank(
            (await CodeDBManager.GetCodeModelByKeyAsync(normalizedKeyword, maxCount))
                .Select(ConvertToKeyboardElfItem),
            normalizedKeyword)
            .Take(maxCount)
            .ToList();

        // The full pool scan runs only when the key lookup returned nothing; Task.Run moves that
        // filtering and ranking off the calling thread.
        if (exactMatches.Count == 0)
        {
            List<CodeModel>? searchUniverse = await GetSearchUniverseAsync();

            exactMatches = await Task.Run(() => KeyboardElfSearchRanker
                .Rank(searchUniverse
                    .Where(codeModel => IsMatch(codeModel, normalizedKeyword))
                    .Select(ConvertToKeyboardElfItem)
                    .ToList(), normalizedKeyword)
                .Take(maxCount)
                .ToList());
        }

        return exactMatches;
    }

    /// <summary>
    /// 获取默认推荐列表（主力合约优先）
    /// </summary>
    /// <param name="maxCount"></param>
    public async Task<List<KeyboardElfItem>> GetHistoryAsync(int maxCount = 10)
    {
        var recommendations = new List<KeyboardElfItem>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The map is built once before the loop, so each main contract's preferred name is a
        // single dictionary lookup rather than a repeated scan.
        Dictionary<string, string> mainContractNameMap = await BuildMainContractDisplayNameMapAsync();

        foreach (var mainContract in await MainContractClass.Getinstance().GetCacheMainContractSecutiry())
        {
            // When no entry exists, preferredName stays null and ConvertSecurityToKeyboardElfItem
            // falls back to the database name.
            mainContractNameMap.TryGetValue(BuildSecurityKey(mainContract), out var preferredName);
            AddRecommendation(recommendations, seenKeys, ConvertSecurityToKeyboardElfItem(mainContract, preferredName), maxCount);
            // Returning here skips loading the search pool when main contracts alone fill the
            // list.
            if (recommendations.Count >= maxCount)
            {
                return recommendations;
            }
        }

        List<CodeModel>? searchUniverse = await GetSearchUniverseAsync();
        // Pool models that duplicate a main contract already added are rejected by seenKeys, so
        // the result can hold fewer than maxCount items when the pool is small.
        foreach (var codeModel in OrderRecommendationUniverse(searchUniverse))
        {
            AddRecommendation(recommendations, seenKeys, ConvertToKeyboardElfItem(codeModel), maxCount);
            if (recommendations.Count >= maxCount)
            {
                break;
            }
        }

        return recommendations;
    }

    /// <summary>
    /// 获取搜索数据池
    /// </summary>
    private static async Task<List<CodeModel>> GetSearchUniverseAsync()
    {
        // This fast path reads the field without the lock; the second null check inside the lock
        // means only the first caller to get the lock builds the pool.
        if (_cachedModels is not null)
        {
            return _cachedModels;
        }

        return await Task.Run(() =>
        {
            lock (CacheLock)
            {
                if (_cachedModels is null)
                {
                    // Grouping by "MarketCode:Code" keeps the first model per key, so a code found
                    // in several classes keeps the one from the earliest class in this
                    // concatenation order.
                    _cachedModels =
                        CodeDBManager.GetCodeModelsByProductClass(ProductClass.期货)
                            .Concat(CodeDBManager.GetCodeModelsByProductClass(ProductClass.上金所期货))
                            .Concat(CodeDBManager.GetCodeModelsByProductClass(ProductClass.国外期货))
                            .Concat(CodeDBManager.GetCodeModelsByProductClass(ProductClass.虚拟期货))
                            .GroupBy(item => item.MarketCode + ":" + item.Code)
                            .Select(group => group.First())
                            .ToList();
                }

                return _cachedModels;
            }
        });
    }

    /// <summary>
    /// 判断是否匹配搜索关键字
    /// </summary>
    /// <param name="codeModel"></param>
    /// <param name="keyword"></param>
    private static bool IsMatch(CodeModel codeModel, string keyword)
    {
        // Matches when the keyword occurs anywhere in any of the five fields, ignoring case, so
        // "ag" also matches a field containing "AG".
        return ContainsIgnoreCase(codeModel.DisplayCode, keyword)
            || ContainsIgnoreCase(codeModel.Code, keyword)
            || ContainsIgnoreCase(codeModel.Name, keyword)
            || ContainsIgnoreCase(codeModel.Pinyin, keyword)
            || ContainsIgnoreCase(codeModel.AllPinyin, keyword);
    }

    /// <summary>
    /// 忽略大小写包含判断
    /// </summary>
    /// <param name="source"></param>
    /// <param name="keyword"></param>
    private static bool ContainsIgnoreCase(string source, string keyword)
    {
        // Null or blank fields never match, so a missing Name or Pinyin never reaches Contains.
        return !string.IsNullOrWhiteSpace(source) && source.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 将CodeModel转换为KeyboardElfItem
    /// </summary>
    /// <param name="cm"></param>
    private static KeyboardElfItem ConvertToKeyboardElfItem(CodeModel cm)
    {
        return KeyboardElfPresentation.CreateFromCodeModel(cm);
    }

    /// <summary>
    /// 将Security转换为KeyboardElfItem
    /// 主要用于处理主力合约等只有Security模型的情况
    /// </summary>
    /// <param name="security"></param>
    private static KeyboardElfItem ConvertSecurityToKeyboardElfItem(Security security, string? preferredName = null)
    {
        // The full database record is preferred for display; without one, the item is built from
        // the Security using its code text.
        var codeModel = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);
        var recommendation = codeModel is null
            ? KeyboardElfPresentation.CreateFromSecurity(security, security.Code.ToString())
            : ConvertToKeyboardElfItem(codeModel);

        // A preferred name equal to the code, ignoring case, adds nothing, so it falls through to
        // the database name; if that also fails, the item keeps the name its builder set.
        if (!string.IsNullOrWhiteSpace(preferredName) &&
            !string.Equals(preferredName, security.Code.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            recommendation.Name = preferredName;
            return recommendation;
        }

        var resolvedName = CodeDBManager.GetSecurityName(security.Code.ToString(), security.Market);
        if (!string.IsNullOrWhiteSpace(resolvedName) &&
            !string.Equals(resolvedName, security.Code.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            recommendation.Name = resolvedName;
        }

        return recommendation;
    }

    /// <summary>
    /// 排序规则：按品种类别优先级，再按代码
    /// </summary>
    /// <param name="models"></param>
    private static IEnumerable<CodeModel> OrderRecommendationUniverse(IEnumerable<CodeModel> models)
    {
        // The secondary key falls back to Code only when DisplayCode is null, not when it is
        // empty.
        return models
            .OrderBy(GetRecommendationPriority)
            .ThenBy(item => item.DisplayCode ?? item.Code, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 按品种类别获取推荐优先级，数值越小越靠前
    /// </summary>
    /// <param name="codeModel"></param>
    private static int GetRecommendationPriority(CodeModel codeModel)
    {
        // 上金所期货 and 国外期货 share priority 1, so the code alone orders them; 3 is never returned for
        // pool models, which come only from these four classes.
        return codeModel.ProductClass switch
        {
            ProductClass.期货 => 0,
            ProductClass.上金所期货 => 1,
            ProductClass.国外期货 => 1,
            ProductClass.虚拟期货 => 2,
            _ => 3
        };
    }

    /// <summary>
    /// 添加推荐项
    /// </summary>
    /// <param name="recommendations"></param>
    /// <param name="seenKeys"></param>
    /// <param name="item"></param>
    /// <param name="maxCount"></param>
    private static void AddRecommendation(
        List<KeyboardElfItem> recommendations,
        HashSet<string> seenKeys,
        KeyboardElfItem item,
        int maxCount)
    {
        if (recommendations.Count >= maxCount)
        {
            return;
        }

        // The item is normalized before its key is built, so the stored item and its key agree.
        var normalizedItem = KeyboardElfPresentation.Normalize(item);
        var key = KeyboardElfPresentation.BuildItemKey(normalizedItem);
        // Items with a blank key are dropped, and for a repeated key, compared ignoring case, the
        // first item wins, so a main contract beats the same code from the pool.
        if (string.IsNullOrWhiteSpace(key) || !seenKeys.Add(key))
        {
            return;
        }

        recommendations.Add(normalizedItem);
    }

    /// <summary>
    /// 构建主力合约名称映射字典
    /// </summary>
    private static async Task<Dictionary<string, string>> BuildMainContractDisplayNameMapAsync()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each pair maps a display name to a Security; the loop inverts it into a Security key to
        // name map.
        foreach (var pair in await MainContractClass.Getinstance().GetMainContractNameDic())
        {
            var key = BuildSecurityKey(pair.Value);
            // When several names point to the same security, only the first one is kept.
            if (string.IsNullOrWhiteSpace(key) || result.ContainsKey(key))
            {
                continue;
            }

            result[key] = pair.Key;
        }

        return result;
    }

    /// <summary>
    /// 构建Security的唯一Key
    /// </summary>
    /// <param name="security"></param>
    private static string BuildSecurityKey(Security security)
    {
        // The same key format is used to build the name map and to look it up in GetHistoryAsync,
        // so both must stay in step.
        return $"{security.Market}:{security.Code}";
    }

    // 缓存 - 使用代码模型作为数据源
    private static readonly object CacheLock = new();
    /// <summary>
    /// This field stays null until the first GetSearchUniverseAsync call, and nothing in this class
    /// resets it, so the pool lasts for the life of the process.
    /// </summary>
    private static List<CodeModel>? _cachedModels;
}
