/*
 * Keyword search over quote contracts, plus a recent-search history kept per scope. SearchAsync
 * trims the keyword, or returns history when it is blank. It gets a contract list from
 * GetSearchContractsAsync and matches each contract's code, name and two pinyin forms by prefix or
 * substring, stopping at a fixed candidate cap. It sorts those candidates, appends keyword hits
 * from the code table, then drops disallowed product classes and turns what is left into items
 * through BuildItem. The allowed-class and match-mode delegates are called again on every search.
 * The filtered contract list is cached under a lock and reused only while the same set instance
 * comes back. History calls go to the shared RecentSearchStore under this provider's scope id.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.KeyboardElf;

/// <summary>
/// 行情品种搜索数据提供器，从行情品种数据库搜索品种代码、名称
/// </summary>
public sealed class QuoteContractDataProvider : IKeyboardElfDataProvider, IKeyboardElfHistoryDataProvider
{
    /// <summary>
    /// The primary scan breaks once this many candidates are gathered, so contracts later in list
    /// order are never checked. Code-table hits appended afterwards do not count toward this cap.
    /// </summary>
    private const int PrimarySearchCap = 100;

    /// <summary>
    /// 主力/连续合约的代码标记（9999、8888、7777、6666），
    /// 补充搜索结果时排除含有这些标记的代码。
    /// </summary>
    private static readonly string[] InvalidMainContractMarkers =
    [
        "9999", "8888", "7777", "6666"
    ];

    /// <summary>
    /// Called on each search and history read. A null set turns off product-class filtering
    /// everywhere, and it also makes searches use the quote contract list instead of the cache.
    /// </summary>
    private readonly Func<ISet<ProductClass>> _allowedProductClassesProvider;
    /// <summary>
    /// True selects substring matching and false selects prefix matching; a null argument falls
    /// back to prefix matching.
    /// </summary>
    private readonly Func<bool> _isAllMatchProvider;
    private readonly RecentSearchStore _recentSearchStore = RecentSearchStore.Shared;
    /// <summary>
    /// Key that partitions the shared recent-search store, so providers built with different ids
    /// keep separate histories.
    /// </summary>
    private readonly Guid _recentSearchScopeId;
    /// <summary>
    /// Guards the two cache fields, which are read and written as a pair so a cached list is only
    /// returned for the set it was built from.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Compared by reference, not by contents, so a delegate that builds a new set on every call
    /// forces a rebuild on every search.
    /// </summary>
    private ISet<ProductClass>? _cachedAllowedProductClasses;
    private List<ContractInfo>? _cachedFilteredContracts;

    public QuoteContractDataProvider(Func<ISet<ProductClass>> allowedProductClassesProvider, Func<bool>? isAllMatchProvider, Guid recentSearchScopeId)
    {
        _allowedProductClassesProvider = allowedProductClassesProvider ?? throw new ArgumentNullException(nameof(allowedProductClassesProvider));
        _isAllMatchProvider = isAllMatchProvider ?? (() => false);
        _recentSearchScopeId = recentSearchScopeId;
    }

    public async Task<List<KeyboardElfItem>> SearchAsync(string? keyword, int maxCount = 20)
    {
        // A null or blank keyword returns recent history with the same maxCount, not search
        // results.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return await GetHistoryAsync(maxCount).ConfigureAwait(false);
        }

        var text = keyword.Trim();

        // 1. 从合约数据库搜索
        var contracts = await GetSearchContractsAsync().ConfigureAwait(false);
        // With no contracts the code-table step is skipped as well, so the result is empty even if
        // the code table would have hits.
        if (contracts is null || contracts.Count == 0)
        {
            return [];
        }

        var allMatch = _isAllMatchProvider();
        var allowed = _allowedProductClassesProvider();
        var candidates = new List<(string Code, ContractInfo Contract)>();
        // This case-insensitive set is shared by both stages, so a code-table hit whose display
        // code equals an earlier candidate code, ignoring case, is dropped.
        var seenCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var contract in contracts)
        {
            if (candidates.Count >= PrimarySearchCap)
            {
                break;
            }

            if (contract is null)
            {
                continue;
            }

            var contractCode = contract.Symbol ?? string.Empty;
            var contractName = contract.ContractName ?? string.Empty;
            var model = TryGetCodeModel(contract, contractCode);
            // Pinyin comes from the code model when one is found; otherwise it is computed from
            // the contract name.
            var pinyin = model?.Pinyin ?? PinYinClass.GetFirstSpell(contractName);
            var allPinyin = model?.AllPinyin ?? PinYinClass.GetAllSpell(contractName);

            static bool MatchesSearchText(string? source, string text, bool allMatch)
            {
                if (string.IsNullOrWhiteSpace(source))
                {
                    return false;
                }

                return allMatch
                    ? source.Contains(text, StringComparison.OrdinalIgnoreCase)
                    : source.StartsWith(text, StringComparison.OrdinalIgnoreCase);
            }

            // Any one of the four fields is enough. Example: for keyword "ab" in prefix mode, code
            // "ab2505" matches but "xab" does not; in substring mode both match.
            if (MatchesSearchText(contractCode, text, allMatch)
                || MatchesSearchText(contractName, text, allMatch)
                || MatchesSearchText(pinyin, text, allMatch)
                || MatchesSearchText(allPinyin, text, allMatch))
            {
                var code = GetResultCode(contract);
                // Blank result codes are dropped, and for a repeated code only the first contract
                // is kept.
                if (!string.IsNullOrWhiteSpace(code) && seenCodes.Add(code))
                {
                    candidates.Add((code, contract));
                }
            }
            else if (text.Length > 1
                && contract.Exchange == Exchange_F.DCE
                && contract.ProductClass == ProductClass.Futures
                && !string.IsNullOrWhiteSpace(contract.DisplayCode)
                && contract.DisplayCode.Contains(text, StringComparison.OrdinalIgnoreCase)
                && seenCodes.Add(contract.DisplayCode))
            {
                candidates.Add((contract.DisplayCode, contract));
            }
        }

        // The sort runs before code-table hits are appended, so those hits stay after all primary
        // candidates, in the order the code table returned them.
        candidates.Sort((a, b) => string.Compare(a.Code, b.Code, StringComparison.OrdinalIgnoreCase));
        // 2. 从代码表按关键字补充期货合约
        var stockNameTableResults = await SelectFromStockNameTableAsync(text).ConfigureAwait(false);
        foreach (var (dcode, model) in stockNameTableResults)
        {
            if (seenCodes.Add(dcode))
            {
                candidates.Add((dcode, ConvertCodeModelToContractInfo(model)));
            }
        }

        List<KeyboardElfItem> results = new();
        // maxCount limits the results left after the class filter, so disallowed candidates take
        // no slots; a maxCount of zero or less gives an empty list.
        foreach (var (code, contract) in candidates)
        {
            if (results.Count >= maxCount)
            {
                break;
            }

            if (contract is null)
            {
                continue;
            }

            // A null allowed set skips this filter.
            if (allowed is not null && !allowed.Contains(contract.ProductClass))
            {
                continue;
            }

            results.Add(BuildItem(contract, code));
        }

        return results;
    }

    /// <summary>
    /// Reads twice maxCount entries from the store to leave room for entries the class filter
    /// drops. Example: maxCount 10 reads up to 20 and keeps the first 10 that pass. The work is
    /// synchronous, and the result is wrapped in a completed task.
    /// </summary>
    public Task<List<KeyboardElfItem>> GetHistoryAsync(int maxCount = 10)
    {
        var allowed = _allowedProductClassesProvider();
        List<KeyboardElfItem> history = new();
        foreach (var item in _recentSearchStore.GetRecent(_recentSearchScopeId, maxCount * 2))
        {
            if (history.Count >= maxCount)
            {
                break;
            }

            if (item is null)
            {
                continue;
            }

            if (allowed is null || allowed.Contains(item.ProductClass))
            {
                history.Add(item);
            }
        }

        return Task.FromResult(history);
    }

    public void Remember(KeyboardElfItem item)
    {
        // Null items are ignored, so nothing is written for them.
        if (item is not null)
        {
            _recentSearchStore.Remember(_recentSearchScopeId, item, 20);
        }
    }

    /// <summary>
    /// A null item returns false without touching the store.
    /// </summary>
    public Task<bool> RemoveHistoryAsync(KeyboardElfItem item)
        => Task.FromResult(item is not null && _recentSearchStore.Remove(_recentSearchScopeId, item));

    /// <summary>
    /// 取得搜索用的合约列表：未限定品种类别时使用行情合约缓存，
    /// 否则从本地 CodeModel 按允许的品种类别转换，并按允许集合缓存结果。
    /// </summary>
    private async Task<List<ContractInfo>?> GetSearchContractsAsync()
    {
        var allowed = _allowedProductClassesProvider();
        // With no class restriction, the quote-derived contract list is returned directly, with no
        // variety load and no caching.
        if (allowed is null)
        {
            return QuerySupport.ContractInfosFromQuotes;
        }

        // 先尝试加载行情品种表
        await VarietyManager.InitVariety().ConfigureAwait(false);

        lock (_cacheLock)
        {
            // The cache is a hit only when the delegate returned the same set instance that the
            // cached list was built from.
            if (_cachedFilteredContracts is not null && ReferenceEquals(_cachedAllowedProductClasses, allowed))
            {
                return _cachedFilteredContracts;
            }
        }

        // 按 Symbol 去除重复项，保留首个匹配项
        var filteredContracts = allowed
            .SelectMany(pc => CodeDBManager.GetCodeModelsByProductClass(pc))
            .Where(model => model is not null && allowed.Contains(model.ProductClass))
            .Select(ConvertCodeModelToContractInfo)
            .Where(c => c is not null && !string.IsNullOrWhiteSpace(c.Symbol))
            .GroupBy(c => c!.Symbol!, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        // The list is built outside the lock. If two searches race here, both build it and the
        // later write stays cached.
        lock (_cacheLock)
        {
            _cachedAllowedProductClasses = allowed;
            _cachedFilteredContracts = filteredContracts;
        }

        return filteredContracts;
    }

    /// <summary>
    /// 按关键字从代码表查询，排除主力/连续合约标记，只保留国内期货市场的代码。
    /// </summary>
    private static async Task<List<(string DisplayCode, CodeModel Model)>> SelectFromStockNameTableAsync(string key)
    {
        // Asks the code table for at most 30 hits for the key.
        var results = await CodeDBManager.GetCodeModelByKeyAsync(key, 30).ConfigureAwait(false);

        List<(string DisplayCode, CodeModel Model)> matched = [];
        foreach (var model in results)
        {
            if (model is null) continue;

            var code = model.Code ?? string.Empty;
            if (string.IsNullOrEmpty(code)) continue;

            bool invalidMainContract = false;
            foreach (var marker in InvalidMainContractMarkers)
            {
                // Ordinal containment anywhere in the code. Example: a code "ab8888" is skipped.
                if (code.Contains(marker, StringComparison.Ordinal))
                { invalidMainContract = true;break; }
            }
            if (invalidMainContract) continue;

            var marketType = Market.Parse(model.MarketCode);
            if (!marketType.IsHomeFutures()) continue;

            // This display code becomes the dedupe key checked against primary candidates in
            // SearchAsync.
            string displayCode = new Code_F(code, marketType).DisplayCode;
            matched.Add((displayCode, model));
        }
        return matched;
    }

    /// <summary>
    /// The returned code is both the dedupe key and the code shown on the item. Example: a DCE
    /// futures contract with a null DisplayCode falls back to its Symbol.
    /// </summary>
    private static string GetResultCode(ContractInfo contract)
    {
        // DCE 期货优先使用 DisplayCode，其他优先使用 Symbol，
        // 为空时回退到另一个。
        if (contract.Exchange == Exchange_F.DCE && contract.ProductClass == ProductClass.Futures)
        {
            return contract.DisplayCode ?? contract.Symbol ?? string.Empty;
        }

        return contract.Symbol ?? contract.DisplayCode ?? string.Empty;
    }

    private static KeyboardElfItem BuildItem(ContractInfo info, string resultCode)
    {
        // The code model is looked up again here because only the contract and its code reach this
        // method.
        var codeModel = TryGetCodeModel(info, resultCode);

        var item = KeyboardElfPresentation.CreateFromSecurity(
            CreateSearchResultSecurity(info, resultCode, codeModel),
            name: info.ContractName ?? info.Symbol ?? resultCode,
            pinyin: string.Empty,
            displayCode: resultCode);

        item.ProductClass = info.ProductClass;

        var displayName = item.Name ?? string.Empty;
        // Pinyin is filled after creation from the item's Name, or taken from the code model when
        // one exists, so the empty pinyin passed above is always replaced.
        item.Pinyin = codeModel?.Pinyin ?? PinYinClass.GetFirstSpell(displayName);
        item.AllPinyin = codeModel?.AllPinyin ?? PinYinClass.GetAllSpell(displayName);

        return KeyboardElfPresentation.Normalize(item);
    }

    private static GalvaRia.Model.Security CreateSearchResultSecurity(ContractInfo info, string resultCode, CodeModel? codeModel)
    {
        // The code model's market and code are preferred. Otherwise the contract's market code is
        // parsed and paired with Symbol, then Code, then the result code.
        if (codeModel is not null && !string.IsNullOrWhiteSpace(codeModel.MarketCode) && !string.IsNullOrWhiteSpace(codeModel.Code))
        {
            return new Security(codeModel.MarketCode, codeModel.Code);
        }

        return new Security(Market.Parse(info.MarketCode), info.Symbol ?? info.Code ?? resultCode);
    }

    private static CodeModel? TryGetCodeModel(ContractInfo info, string fallbackCode)
    {
        // The lookup code is Symbol, then Code, then the caller's fallback; if all are blank, no
        // lookup is made.
        var code = info.Symbol ?? info.Code ?? fallbackCode;
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        var codeModel = CodeDBManager.GetCodeModel(code, info.Exchange);
        if (codeModel is not null)
        {
            return codeModel;
        }

        // Retries with DisplayCode only when it differs from the code already tried, ignoring
        // case.
        if (!string.IsNullOrWhiteSpace(info.DisplayCode) && !string.Equals(info.DisplayCode, code, StringComparison.OrdinalIgnoreCase))
        {
            return CodeDBManager.GetCodeModel(info.DisplayCode, info.Exchange);
        }

        return null;
    }

    /// <summary>
    /// The model's own ProductClass is passed along, so the converted contract keeps the model's
    /// class.
    /// </summary>
    private static ContractInfo ConvertCodeModelToContractInfo(CodeModel model)
        => QuerySupport.ConvertCodelModelToContractInfo(model, model.ProductClass);
}
