/*
 * Combines three sources into one ranked keyboard search: code models from the database key
 * lookup, entries from a market catalog that this class owns and disposes, and the command items
 * in Actions. SearchAsync starts the database lookup and the catalog fetch together, then filters,
 * ranks and truncates the results on a pool thread. A blank keyword goes to GetHistoryAsync
 * instead. That method delegates to a futures provider when no recommendation markets were given.
 * Otherwise it asks each market for its top securities by transaction amount, then fetches their
 * names in one realtime request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Model;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.CompositeControl.KeyboardElf;

/// <summary>
/// Searches indexed code models, the cached market catalog and the available commands.
/// Recommendations come from one capped request per configured market, ordered by turnover.
/// </summary>
public sealed class AllMarketKeyboardElfDataProvider : IKeyboardElfDataProvider, IKeyboardElfCommandDataProvider, System.IDisposable
{
    // Recommendations are one capped request per configured market, merged.
    // Empty falls back to the futures recommendations.
    private readonly IReadOnlyList<Market> _recommendationMarkets;
    /// <summary>
    /// Used only when no recommendation markets were supplied; GetHistoryAsync then returns its
    /// results unchanged.
    /// </summary>
    private readonly FuturesKeyboardElfDataProvider _recommendations = new();

    /// <summary>
    /// Every entry is copied into each search's candidates without filtering, leaving order and
    /// cut-off to the ranker; GetCommands returns this list as is.
    /// </summary>
    internal IReadOnlyList<KeyboardElfItem> Actions { get; set; } = [];

    public AllMarketKeyboardElfDataProvider(IReadOnlyList<Market>? recommendationMarkets = null)
    {
        // ToArray copies the caller's list, so later changes to it do not alter the markets; null
        // becomes an empty array, which selects the futures fallback.
        _recommendationMarkets = recommendationMarkets?.ToArray() ?? System.Array.Empty<Market>();
    }
    /// <summary>
    /// Field initializers run before the constructor body, so the quote service must already be
    /// registered with the service locator when an instance is created.
    /// </summary>
    private readonly KeyboardElfMarketCatalog _catalog = new(ServiceLocator.GetService<Interface.Quote.IQuoteDataCore>());

    public async Task<List<KeyboardElfItem>> SearchAsync(string keyword, int maxCount = 20)
    {
        if (string.IsNullOrWhiteSpace(keyword))
            return await GetHistoryAsync(maxCount);

        // Both tasks start before the await, so the database lookup and the catalog load overlap;
        // the .Result reads below do not block because WhenAll has completed.
        var indexedMatchesTask = CodeDBManager.GetAllMarketCodeModelsByKeyAsync(keyword.Trim());
        var indexedNameCatalogTask = _catalog.GetAsync();
        await Task.WhenAll(indexedMatchesTask, indexedNameCatalogTask);

        return await Task.Run(() =>
        {
            // Catalog entries pass when the keyword is a case-insensitive substring of code text,
            // name, pinyin or full pinyin, and are copied into fresh items.
            var liveNameCatches = indexedNameCatalogTask.Result
                .Where(item => Matches(item, keyword.Trim()))
                .Select(item => new KeyboardElfItem(item.Security, item.Name, item.Pinyin)
                {
                    DisplayCode = item.DisplayCode,
                    AllPinyin = item.AllPinyin,
                    IsCurrentNameVerified = item.IsCurrentNameVerified
                });

            var commandMatches = Actions.Select(item => new KeyboardElfItem
            {
                Kind = item.Kind,
                ActionId = item.ActionId,
                Name = item.Name,
                Pinyin = item.Pinyin,
                AllPinyin = item.AllPinyin
            });

            // The three sources are concatenated without deduplication; only the first maxCount
            // items after ranking are kept.
            return KeyboardElfSearchRanker.Rank(
                indexedMatchesTask.Result.Select(KeyboardElfPresentation.CreateFromCodeModel)
                    .Concat(liveNameCatches)
                    .Concat(commandMatches),
                keyword.Trim())
                .Take(maxCount)
                .ToList();
        });
    }

    public async Task<List<KeyboardElfItem>> GetHistoryAsync(int maxCount = 10)
    {
        if (_recommendationMarkets.Count == 0)
            return await _recommendations.GetHistoryAsync(maxCount);

        if (maxCount <= 0)
            return new List<KeyboardElfItem>();

        var quotes = ServiceLocator.GetService<Interface.Quote.IQuoteDataCore>();
        // Ceiling division ensures the combined requests cover maxCount; with maxCount 10 and 3
        // markets, (10 + 2) / 3 = 4 each, 12 requested, cut to 10 below.
        int perMarket = (maxCount + _recommendationMarkets.Count - 1) / _recommendationMarkets.Count;
        var lists = await Task.WhenAll(_recommendationMarkets.Select(market =>
            quotes.RequestMarketSecurityListV2(market, 0, perMarket, QuoteFields.transaction_amount, SortOrder.Descending)));

        // Lists are merged in market order rather than re-sorted by turnover; rejected and
        // duplicate securities can leave fewer than maxCount.
        var securities = lists.SelectMany(list => list.securities)
            .Where(Security.IsGood)
            .Distinct()
            .Take(maxCount)
            .ToList();
        var names = await quotes.RequestRealtimeV2(securities, [QuoteFields.security_name]);
        return securities.Select(security =>
        {
            // A missing row or name field falls back to the security code as the raw name.
            var raw = names.data.TryGetValue(security, out var row) &&
                row.TryGetValue(QuoteFields.security_name, out var value)
                ? value.ValueAsString()
                : security.Code.ToString();
            var (displayName, pinyin) = KeyboardElfPresentation.ResolveNameSpelling(raw);
            var recommendation = KeyboardElfPresentation.CreateFromSecurity(
                security,
                raw,
                displayName);
            recommendation.AllPinyin = pinyin;
            return recommendation;
        }).ToList();
    }

    IReadOnlyList<KeyboardElfItem> IKeyboardElfCommandDataProvider.GetCommands()
    {
        return Actions;
    }

    public void Dispose()
    {
        _catalog.Dispose();
    }

    private static bool Matches(KeyboardElfItem item, string keyword) =>
        item.CodeText.Contains(keyword, System.StringComparison.OrdinalIgnoreCase) ||
        item.Name.Contains(keyword, System.StringComparison.OrdinalIgnoreCase) ||
        item.Pinyin.Contains(keyword, System.StringComparison.OrdinalIgnoreCase) ||
        item.AllPinyin.Contains(keyword, System.StringComparison.OrdinalIgnoreCase);
}
