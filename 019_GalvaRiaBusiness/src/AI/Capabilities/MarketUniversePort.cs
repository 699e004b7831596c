/*
 * Turns a universe name (watchlist, main contracts, options, bonds, forex, "all" or a product
 * class) into a list of security snapshots, then filters it by keyword and exchange, can rank it
 * with a server-side sort, removes duplicates and caps its size. Every public entry point goes
 * through ResolveUniverseCoreAsync. That method either reads the local code database or calls
 * ResolveLiveMarketUniverseAsync, which in turn can fall back to per-market requests and to a
 * realtime name lookup. Two concurrent dictionaries hold results for 30 seconds and are shared by
 * all callers of an instance. The live and local paths log failures and return empty lists, while
 * cancellation inside the live paths is rethrown.
 */
using System.Collections.Concurrent;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.AI.Capabilities;

public sealed class MarketUniversePort : IMarketUniversePort
{
    /// <summary>
    /// An entry older than this is rebuilt on the next request. Expired entries are never removed;
    /// they are overwritten when the same key is stored again.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// These markets are fetched in one live request. When no ranking is asked for, that request is
    /// ordered by option_expire_day.
    /// </summary>
    private static readonly IReadOnlyList<Market> OptionMarkets =
    [
        Markets.DLOption,
        Markets.DLSOption,
        Markets.SHANGFOption,
        Markets.SHOption,
        Markets.ZZOption,
        Markets.ZZSOption,
        Markets.IndexOption,
        Markets.SHENFOption,
        Markets.GZOption
    ];
    /// <summary>
    /// Besides the bond universe, "all" uses this list to check that each bond market showed up,
    /// and to retry bonds on their own if one did not.
    /// </summary>
    private static readonly IReadOnlyList<Market> BondMarkets =
    [
        Markets.ShanghaiBond,
        Markets.ShenzhenBond
    ];
    private static readonly IReadOnlyList<Market> ForexMarkets =
    [
        Markets.BasicForeignExchange,
        Markets.ReverseForeignExchange,
        Markets.CrossForeignExchange
    ];
    /// <summary>
    /// The five live markets of "all": the bond markets followed by the forex markets. The rest of
    /// "all" comes from the local catalog.
    /// </summary>
    private static readonly IReadOnlyList<Market> AdditionalAllMarkets =
        BondMarkets.Concat(ForexMarkets).ToArray();

    private readonly IWatchListService _watchListService;
    private readonly IQuoteDataCore _quoteDataCore;
    /// <summary>
    /// Final results keyed by every argument of the core call. Keys compare ignoring case, so a
    /// keyword differing only in case reuses an entry. The universe text is not trimmed before it
    /// enters the key. The cached array itself is returned to callers.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime Created, IReadOnlyList<MarketSecuritySnapshot> Securities)> _marketUniverseCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Live list responses keyed by universe name, requested size, sort field and order. Reads hand
    /// back a fresh List, so callers may change what they get.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime Created, IReadOnlyList<MarketSecuritySnapshot> Securities)> _liveMarketCatalogCache =
        new(StringComparer.OrdinalIgnoreCase);

    public MarketUniversePort(IWatchListService watchListService,
        IQuoteDataCore quoteDataCore)
    {
        _watchListService = watchListService;
        _quoteDataCore = quoteDataCore;
    }

    /// <summary>
    /// A maxCount of zero or less means no limit. A positive count is clamped to 1..500, so 800
    /// yields at most 500.
    /// </summary>
    public async Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveUniverseAsync(string universe,
        int maxCount,
        string keyword,
        string exchange,
        CancellationToken cancellationToken = default)
    {
        return await ResolveUniverseCoreAsync(universe, maxCount, keyword, exchange, null, SortOrder.Ascending, cancellationToken,
                allowUnbounded: maxCount <= 0)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Looks up a single code in the local code database. It returns null for blank input, for an
    /// unknown code, and for any failure such as a market string that cannot be parsed.
    /// Cancellation is checked only before the lookup.
    /// </summary>
    public Task<MarketSecuritySnapshot> ResolveSecurityAliasAsync(string code, string market,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(market))
        {
            return Task.FromResult<MarketSecuritySnapshot>(null);
        }
        try
        {
            var codeModel = CodeDBManager.GetCodeModel(code.Trim(), Market.Parse(market.Trim()));
            return Task.FromResult(codeModel is null ? null : CreateMarketSecurityInfo(codeModel));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MarketUniversePort] security alias unavailable: market={market} code={code} {ex}");
            return Task.FromResult<MarketSecuritySnapshot>(null);
        }
    }

    /// <summary>
    /// allowUnbounded is always true here, so a positive maxCount is taken exactly and never
    /// clamped. For example, 1000 yields up to 1000 items, and zero or less yields all of them.
    /// </summary>
    public async Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveOptionUniverseAsync(int maxCount, string exchange,
        CancellationToken cancellationToken = default)
    {
        return await ResolveUniverseCoreAsync("options", maxCount, null, exchange, null, SortOrder.Ascending,
                cancellationToken, allowUnbounded: true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Throws before any lookup if the metric is not supported. allowUnbounded stays false, so
    /// maxCount is clamped to 1..500 and a maxCount of 0 returns a single item.
    /// </summary>
    public async Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveRankedUniverseAsync(string universe,
        int maxCount, string sortMetric, bool ascending, string keyword, string exchange,
        CancellationToken cancellationToken = default)
    {
        var sortField = ResolveRankSortField(sortMetric);
        return await ResolveUniverseCoreAsync(universe, maxCount, keyword, exchange, sortField,
                ascending ? SortOrder.Ascending : SortOrder.Descending, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveUniverseCoreAsync(string universe,
        int maxCount,
        string keyword,
        string exchange,
        QuoteField sortField,
        SortOrder sortOrder,
        CancellationToken cancellationToken,
        bool allowUnbounded = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Null parts, such as a missing keyword or sort field, show up as empty segments in the
        // key.
        var cacheKey = $"{universe}|{maxCount}|{keyword}|{exchange}|{sortField?.FieldID}|{sortOrder}|{allowUnbounded}";
        if (_marketUniverseCache.TryGetValue(cacheKey, out var cachedSecurities)
            && DateTime.Now - cachedSecurities.Created < CacheTtl)
        {
            return cachedSecurities.Securities;
        }

        // A null universe means "main". Lowercasing leaves the Chinese aliases unchanged.
        var normalized = (universe ?? "main").Trim().ToLowerInvariant();
        List<MarketSecuritySnapshot> items;
        // Bond and "all" lists are already ranked by their live requests, so the local sort is
        // skipped for them. Options and forex switch it back on only when the live list came back
        // empty and the local catalog was used. Every other universe is ranked after filtering.
        var rankLocally = !(IsBondUniverse(normalized) || normalized == "all");
        if (normalized is "watchlist" or "watch" or "自选")
        {
            // A failed watchlist query gives an empty universe, not an exception.
            var queryResult = await _watchListService.QueryAsync().ConfigureAwait(false);
            items = queryResult.IsSuccess
                ? queryResult.Securities.Select(CreateMarketSecurityInfo).Where(item => item is not null).Cast<MarketSecuritySnapshot>().ToList()
                : [];
        }
        else if (normalized is "main" or "maincontract" or "主力")
        {
            var securities = await MainContractClass.Getinstance().GetCacheMainContractSecutiry().ConfigureAwait(false);
            items = securities.Select(CreateMarketSecurityInfo).Where(item => item is not null).Cast<MarketSecuritySnapshot>().ToList();
        }
        else if (IsOptionUniverse(normalized))
        {
            items = await ResolveLiveMarketUniverseAsync("options", OptionMarkets, maxCount, sortField, sortOrder,
                    QuoteFields.option_expire_day, false, cancellationToken)
                .ConfigureAwait(false);
            // When the live option list is empty, the local Option and StockOption product classes
            // are used instead. Those are then ranked by SortLiveMarketSnapshotsAsync if a sort
            // field was given.
            rankLocally = items.Count == 0;
            if (items.Count == 0)
            {
                items = ResolveLocalUniverse(normalized);
            }
        }
        else if (IsBondUniverse(normalized))
        {
            items = await ResolveLiveMarketUniverseAsync("bonds", BondMarkets, maxCount, sortField, sortOrder,
                    QuoteFields.zero, true, cancellationToken)
                .ConfigureAwait(false);
        }
        else if (IsForexUniverse(normalized))
        {
            items = await ResolveLiveMarketUniverseAsync("forex", ForexMarkets, maxCount, sortField, sortOrder,
                    QuoteFields.zero, false, cancellationToken)
                .ConfigureAwait(false);
            rankLocally = items.Count == 0;
            if (items.Count == 0)
            {
                items = ResolveLocalUniverse(normalized);
            }
        }
        else if (normalized == "all")
        {
            items = await ResolveLiveMarketUniverseAsync("bond-forex", AdditionalAllMarkets, maxCount, sortField,
                    sortOrder, QuoteFields.zero, false, cancellationToken)
                .ConfigureAwait(false);
            // If the combined bond/forex request dropped any bond market, bonds are requested
            // again on their own with per-market fallback turned on. The extra items are appended,
            // and the list is ranked again only when sorting and something was added.
            if (BondMarkets.Any(market => !items.Any(item => item.Security.Market.Equals(market))))
            {
                var missingBondSnapshots = await ResolveLiveMarketUniverseAsync("bonds", BondMarkets, maxCount,
                        sortField, sortOrder, QuoteFields.zero, true, cancellationToken)
                    .ConfigureAwait(false);
                items.AddRange(missingBondSnapshots);
                if (sortField is not null && missingBondSnapshots.Count > 0)
                {
                    items = await SortLiveMarketSnapshotsAsync(items, maxCount, sortField, sortOrder, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            // Local catalog entries go after the live ones. Because deduplication keeps the first
            // occurrence, the live snapshot of a security, with its live name, wins over the local
            // one.
            items.AddRange(ResolveLocalUniverse(normalized));
        }
        else
        {
            items = ResolveLocalUniverse(normalized);
        }

        // For "all" or "stock", a keyword that is not an exact code of any item is also tried as a
        // US equity symbol. Matches are added before the keyword filter and pass it, since their
        // code equals the keyword.
        if (normalized is "all" or "stock"
            && !string.IsNullOrWhiteSpace(keyword)
            && !items.Any(item => string.Equals(item.Security.Code.ToString(), keyword.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            items.AddRange(await ResolveUnlistedEquitySymbolAsync(keyword.Trim(), cancellationToken).ConfigureAwait(false));
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var normalizedKeyword = keyword.Trim();
            // Case-insensitive substring match against code, name, variety code, display code and
            // trade code.
            items = items.Where(item => MatchesKeyword(item, normalizedKeyword)).ToList();
        }

        if (!string.IsNullOrWhiteSpace(exchange))
        {
            var normalizedExchange = exchange.Trim();
            // Matches the exchange text as a substring of either the snapshot's market code or the
            // market's string form.
            items = items.Where(item => ContainsIgnoreCase(item.MarketCode, normalizedExchange)
                                        || ContainsIgnoreCase(item.Security.Market.ToString(), normalizedExchange))
                .ToList();
        }

        // Ranking sends every remaining security to the server and keeps only those it returns in
        // order. Anything the server omits is dropped, and at most Clamp(maxCount, 1, 500) remain.
        if (sortField is not null && rankLocally)
        {
            items = await SortLiveMarketSnapshotsAsync(items, maxCount, sortField, sortOrder, cancellationToken)
                .ConfigureAwait(false);
        }

        // Securities are compared by their string form, ignoring case, and the first snapshot of
        // each is kept.
        var distinct = items
            .GroupBy(item => item.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());
        // Without a sort field, main contracts come first, then items by product class, then by
        // code. With a sort field, the order built above is kept.
        var ordered = sortField is null
            ? distinct.OrderByDescending(item => item.IsMainContract)
                .ThenBy(item => item.ProductClass, StringComparer.Ordinal)
                .ThenBy(item => item.Security.Code.ToString(), StringComparer.OrdinalIgnoreCase)
            : distinct;
        // Examples: ResolveUniverseAsync with 0 takes everything; ResolveRankedUniverseAsync with
        // 0 takes 1; ResolveOptionUniverseAsync with 1000 takes 1000.
        var result = (allowUnbounded && maxCount <= 0
                ? ordered
                : ordered.Take(allowUnbounded ? maxCount : Clamp(maxCount, 1, 500))).ToArray();
        // Empty results are cached too, so an empty answer repeats for up to 30 seconds.
        _marketUniverseCache[cacheKey] = (DateTime.Now, result);
        return result;
    }

    private async Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveUnlistedEquitySymbolAsync(string symbol,
        CancellationToken cancellationToken)
    {
        Market[] markets;
        // The shape of the symbol picks the candidate markets. Six ASCII digits starting with "92"
        // go to USTM, and one to five uppercase ASCII letters go to the four US exchanges; for
        // example, "ABCD" becomes four candidate securities. Lowercase input matches neither rule
        // and returns nothing.
        if (symbol.Length == 6 && symbol.StartsWith("92", StringComparison.Ordinal) && symbol.All(char.IsAsciiDigit))
        {
            markets = [Markets.USTM];
        }
        else if (symbol.Length is >= 1 and <= 5 && symbol.All(char.IsAsciiLetterUpper))
        {
            markets =
            [
                Markets.UsaNasdaqQ,
                Markets.UsaNasdaqS,
                Markets.UsaNyse,
                Markets.UsaAmes
            ];
        }
        else
        {
            return [];
        }

        var candidates = markets
            .Select(market => new Security(market, symbol))
            .ToArray();
        try
        {
            var response = await _quoteDataCore
                .RequestRealtimeV2(candidates, [QuoteFields.security_name])
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            if (response is null)
            {
                return [];
            }
            // Keeps only rows for the candidates that carry a name. It drops snapshots whose name
            // equals the symbol ignoring case, and labels the rest as stocks.
            return response.data
                .Where(row => candidates.Contains(row.Key) && row.Value.ContainsKey(
                    QuoteFields.security_name))
                .Select(row => CreateLiveMarketSecurityInfo(row.Key, row.Value))
                .OfType<MarketSecuritySnapshot>()
                .Where(item => !string.Equals(item.Name, symbol, StringComparison.OrdinalIgnoreCase))
                .Select(item => item with { ProductClass = "Stock", ProductClassDisplayName = "股票" })
                .ToArray();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogHelper.Quote.LogWarn("[MarketUniversePort] exact equity lookup unavailable: " + ex.GetType().Name);
            return [];
        }
    }

    /// <summary>
    /// Unknown names map to no product class, which makes the local universe empty. "stock",
    /// "fund", "证券" and "基金" all map to Stock.
    /// </summary>
    private static ProductClass[] ResolveProductClasses(string normalizedUniverse)
    {
        return normalizedUniverse switch
        {
            "futures" or "future" or "期货" => [ProductClass.Futures],
            "options" or "option" or "期权" => [ProductClass.Option, ProductClass.StockOption],
            "stockoption" or "stock_option" or "股票期权" => [ProductClass.StockOption],
            "套利" or "arbitrage" => [ProductClass.Arbitrage],
            "证券" or "基金" or "fund" or "stock" => [ProductClass.Stock],
            _ => Array.Empty<ProductClass>()
        };
    }

    private static bool IsOptionUniverse(string normalizedUniverse)
    {
        return normalizedUniverse is "options" or "option" or "期权";
    }

    private static bool IsBondUniverse(string normalizedUniverse)
    {
        return normalizedUniverse is "bond" or "bonds" or "债券";
    }

    private static bool IsForexUniverse(string normalizedUniverse)
    {
        return normalizedUniverse is "forex" or "fx" or "foreignexchange" or "foreign_exchange" or "外汇";
    }

    /// <summary>
    /// "all" reads the whole catalog. Forex also adds catalog entries by forex market code, and any
    /// duplicates this creates are removed later by the core deduplication.
    /// </summary>
    private static List<MarketSecuritySnapshot> ResolveLocalUniverse(string normalizedUniverse)
    {
        try
        {
            var securities = normalizedUniverse == "all"
                ? CodeDBManager.GetAllCatalogCodeModels()
                : ResolveProductClasses(normalizedUniverse)
                    .SelectMany(CodeDBManager.GetCodeModelsByProductClass);
            if (IsForexUniverse(normalizedUniverse))
            {
                securities = securities.Concat(CodeDB.QueryByMarketCodes(
                    ForexMarkets.Select(market => market.ToString()).ToList()));
            }
            return securities.Select(CreateMarketSecurityInfo).Where(item => item is not null).Cast<MarketSecuritySnapshot>().ToList();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MarketUniversePort] local universe unavailable: universe={normalizedUniverse} {ex}");
            return [];
        }
    }

    private static MarketSecuritySnapshot CreateMarketSecurityInfo(CodeModel codeModel) =>
        MarketSecuritySnapshotFactory.Create(codeModel);

    private static MarketSecuritySnapshot CreateMarketSecurityInfo(Security security) =>
        MarketSecuritySnapshotFactory.Create(security);

    /// <summary>
    /// Makes one multi-market list request. Without a sort field it asks for size -1 ordered
    /// ascending by defaultSortField; with one it asks for Clamp(maxCount, 1, 500) in the requested
    /// order. Because the key uses -1 when unsorted, every unsorted call for a universe shares one
    /// entry whatever its maxCount.
    /// </summary>
    private async Task<List<MarketSecuritySnapshot>> ResolveLiveMarketUniverseAsync(string universeName,
        IReadOnlyList<Market> markets, int maxCount, QuoteField sortField, SortOrder sortOrder,
        QuoteField defaultSortField, bool fallbackToIndividualMarkets, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var hasSortField = sortField is not null;
            var cacheKey = $"{universeName}|{(hasSortField ? Clamp(maxCount, 1, 500) : -1)}|{sortField?.FieldID}|{sortOrder}";
            if (_liveMarketCatalogCache.TryGetValue(cacheKey, out var cachedMarketCatalog)
                && DateTime.Now - cachedMarketCatalog.Created < CacheTtl)
            {
                return cachedMarketCatalog.Securities.ToList();
            }
            var response = await _quoteDataCore
                .RequestMarketsSecurityListV2Async(markets.ToList(), 0,
                    hasSortField ? Clamp(maxCount, 1, 500) : -1, sortField ?? defaultSortField,
                    hasSortField ? sortOrder : SortOrder.Ascending)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // A null or bad response is treated as an empty list. For bonds this sends every
            // market into the individual fallback.
            var secDic = response is null || response.IsBad
                ? new Dictionary<Security, Dictionary<QuoteField, object>>()
                : response.AsSecurityDic();
            var result = secDic
                .Where(row => IsExpectedLiveSecurity(universeName, row.Key))
                .Select(row => CreateLiveMarketSecurityInfo(row.Key, row.Value))
                .Where(item => item is not null)
                .Cast<MarketSecuritySnapshot>()
                .ToList();
            // The fallback is used only when the caller enables it, which only the bond requests
            // do. Markets with no item left after filtering are requested one by one, merged,
            // deduplicated and ranked again when sorting.
            var missingMarkets = fallbackToIndividualMarkets
                ? markets.Where(market => !result.Any(item => item.Security.Market.Equals(market))).ToList()
                : [];
            if (missingMarkets.Count > 0)
            {
                var fallbackItems = await ResolveIndividualMarketUniverseAsync(universeName, missingMarkets,
                        maxCount, sortField, sortOrder, cancellationToken)
                    .ConfigureAwait(false);
                result.AddRange(fallbackItems);
                result = result
                    .GroupBy(item => item.Security.ToString(), StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();
                if (sortField is not null)
                {
                    result = await SortLiveMarketSnapshotsAsync(result, maxCount, sortField, sortOrder, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            var securities = result.ToArray();
            // The result is stored even when empty. The caller gets a separate List copy.
            _liveMarketCatalogCache[cacheKey] = (DateTime.Now, securities);
            return securities.ToList();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(
                $"[MarketUniversePort] live market universe unavailable: universe={universeName} markets={markets.Count} {ex}");
            return [];
        }
    }

    private async Task<List<MarketSecuritySnapshot>> ResolveIndividualMarketUniverseAsync(string universeName,
        IReadOnlyList<Market> markets, int maxCount, QuoteField sortField, SortOrder sortOrder,
        CancellationToken cancellationToken)
    {
        var securities = new List<Security>();
        foreach (var market in markets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Bond universes always ask for count 0 ordered by name ascending, whatever sort
                // was requested. Other universes use the sort field with a clamped count. A
                // failing market is logged and skipped while the loop goes on.
                var pricedMarketList = universeName is "bonds" or "bond-forex";
                var response = await _quoteDataCore.RequestMarketSecurityListV2(market, 0,
                        pricedMarketList || sortField is null ? 0 : Clamp(maxCount, 1, 500),
                        pricedMarketList ? QuoteFields.security_name : sortField ?? QuoteFields.security_name,
                        pricedMarketList || sortField is null ? SortOrder.Ascending : sortOrder)
                    .ConfigureAwait(false);
                if (response?.securities is not null)
                {
                    securities.AddRange(response.securities
                        .Where(security => IsExpectedLiveSecurity(universeName, security)));
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[MarketUniversePort] individual market universe unavailable: market={market} {ex}");
            }
        }
        var items = securities
            .Distinct()
            .Select(CreateMarketSecurityInfo)
            .Where(item => item is not null)
            .Cast<MarketSecuritySnapshot>()
            .ToList();
        // Unsorted lists get live names from a realtime request. Sorted lists come back without
        // them, and their callers rank them afterwards.
        return sortField is null
            ? await FillLiveMarketNamesAsync(items, cancellationToken).ConfigureAwait(false)
            : items;
    }

    private static bool IsExpectedLiveSecurity(string universeName, Security security)
    {
        // Bond codes must be six digits. Shanghai bonds must start with 0 or 1 and Shenzhen bonds
        // with 1; for example, code "012345" is kept on ShanghaiBond and dropped on ShenzhenBond.
        // Securities outside bond markets, and other universes, always pass.
        if (universeName is "bonds" or "bond-forex"
            && security.Market.IsOneofBonds())
        {
            var code = security.Code.ToString();
            if (code.Length != 6 || !code.All(char.IsDigit))
            {
                return false;
            }
            return security.Market.Equals(Markets.ShanghaiBond)
                ? code[0] is '0' or '1'
                : security.Market.Equals(Markets.ShenzhenBond) && code[0] == '1';
        }
        return true;
    }

    private async Task<List<MarketSecuritySnapshot>> SortLiveMarketSnapshotsAsync(IReadOnlyList<MarketSecuritySnapshot> snapshots,
        int maxCount, QuoteField sortField, SortOrder sortOrder, CancellationToken cancellationToken)
    {
        if (snapshots.Count == 0)
        {
            return [];
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The server returns the securities in ranked order, capped at Clamp(maxCount, 1, 500).
        // They are matched back to snapshots by string key, securities with no snapshot are
        // skipped, and a null response gives an empty list.
        var sorted = await _quoteDataCore.RequestSortedSecuritiesV2(snapshots.Select(item => item.Security),
                new SortArgs(0, Clamp(maxCount, 1, 500), sortOrder, sortField))
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var snapshotBySecurity = snapshots
            .GroupBy(item => item.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        return (sorted?.securities ?? [])
            .Select(security => snapshotBySecurity.GetValueOrDefault(security.ToString()))
            .Where(item => item is not null)
            .ToList();
    }

    private async Task<List<MarketSecuritySnapshot>> FillLiveMarketNamesAsync(List<MarketSecuritySnapshot> snapshots,
        CancellationToken cancellationToken)
    {
        if (snapshots.Count == 0)
        {
            return snapshots;
        }
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var response = await _quoteDataCore
                .RequestRealtimeV2(snapshots.Select(item => item.Security),
                    [QuoteFields.security_name])
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Replaces snapshots in place when a live name arrives. Any failure other than
            // cancellation leaves the list as it was.
            for (var index = 0; index < snapshots.Count; index++)
            {
                if (response.data.TryGetValue(snapshots[index].Security, out var values))
                {
                    snapshots[index] = CreateLiveMarketSecurityInfo(snapshots[index].Security, values)
                                       ?? snapshots[index];
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MarketUniversePort] live market names unavailable: securities={snapshots.Count} {ex}");
        }
        return snapshots;
    }

    private static MarketSecuritySnapshot CreateLiveMarketSecurityInfo(Security security,
        IReadOnlyDictionary<QuoteField, object> values)
    {
        var info = CreateMarketSecurityInfo(security);
        if (info is null || !values.TryGetValue(QuoteFields.security_name, out var raw) || raw is null)
        {
            return info;
        }
        // FieldValue values are read as strings and other values through ToString. A blank name
        // keeps the snapshot's existing name.
        var name = raw is FieldValue fieldValue ? fieldValue.ValueAsString() : raw.ToString() ?? string.Empty;
        return string.IsNullOrWhiteSpace(name) ? info : info with { Name = name };
    }

    private static QuoteField ResolveRankSortField(string sortMetric)
    {
        // Underscores and hyphens are removed and the text is lowercased, so "Change_Percent"
        // becomes "changepercent" and maps to rise_percentage. Any other value, including null,
        // throws.
        var normalized = sortMetric?
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            "changepercent" or "risepercent" or "risepercentage" or "chg" => QuoteFields.rise_percentage,
            _ => throw new ArgumentOutOfRangeException(nameof(sortMetric), sortMetric, "实时排行暂不支持该服务端排序指标")
        };
    }

    private static bool ContainsIgnoreCase(string source, string value)
    {
        // A null source compares as null >= 0, which is false, so it never matches.
        return source?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal static bool MatchesKeyword(MarketSecuritySnapshot item, string keyword)
    {
        return ContainsIgnoreCase(item.Security.Code.ToString(), keyword)
               || ContainsIgnoreCase(item.Name, keyword)
               || ContainsIgnoreCase(item.VarietyCode, keyword)
               || ContainsIgnoreCase(item.DisplayCode, keyword)
               || ContainsIgnoreCase(item.TradeCode, keyword);
    }

    /// <summary>
    /// Examples: Clamp(0, 1, 500) gives 1 and Clamp(800, 1, 500) gives 500.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        return Math.Max(min, Math.Min(max, value));
    }
}
