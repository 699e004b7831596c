/*
 * Builds lists of security snapshots for the three public resolve methods, which all pass through
 * ResolveUniverseCoreAsync. That method first checks a 30-second cache keyed on every argument. On
 * a miss it loads candidates from the watch list, the cached main contracts, a live option quote
 * request or the code database by product class. It then filters them by keyword and exchange, can
 * rank them through the quote service, and removes duplicates before ordering and capping the
 * list. The cache is the only shared mutable state, and callers that hit the same key get back the
 * same array instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.WatchList;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using GalvaRia.Logging;

namespace GalvaRia.Business.AI.Capabilities;

public sealed partial class MarketUniversePort : IMarketUniversePort
{
    /// <summary>
    /// Entries older than this are rebuilt on the next call with the same key, compared against
    /// local time.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
    private readonly IWatchListService _watchListService;
    private readonly IQuoteDataCore _quoteDataCore;
    /// <summary>
    /// Keys are compared case-insensitively, so universe or keyword spellings that differ only in
    /// case share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime CreatedAt, IReadOnlyList<MarketSecuritySnapshot> Results)> _marketUniverseCache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These nine markets are sent together in one live option list request.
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

    public MarketUniversePort(IWatchListService watchListService, IQuoteDataCore quoteDataCore)
    {
        _watchListService = watchListService;
        _quoteDataCore = quoteDataCore;
    }

    public async Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveUniverseAsync(string universe, int maxCount, string keyword, string exchange, CancellationToken cancellationToken = default)
    {
        return await ResolveUniverseCoreAsync(universe, maxCount, keyword, exchange, null, SortOrder.Ascending, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveOptionUniverseAsync(int maxCount, string exchange, CancellationToken cancellationToken = default)
    {
        // The option universe skips the keyword filter and lets a non-positive maxCount return
        // every item.
        return await ResolveUniverseCoreAsync("options", maxCount, null, exchange, null, SortOrder.Ascending, cancellationToken, allowUnbounded: true).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveRankedUniverseAsync(string universe, int maxCount, string sortMetric, bool ascending, string keyword, string exchange, CancellationToken cancellationToken = default)
    {
        // Only change-percentage names are accepted, and anything else throws before any loading,
        // so ranked calls always carry a sort field.
        QuoteField? sortField = ResolveRankSortField(sortMetric);
        return await ResolveUniverseCoreAsync(
            universe,
            maxCount,
            keyword,
            exchange,
            sortField,
            ascending ? SortOrder.Ascending : SortOrder.Descending,
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<MarketSecuritySnapshot>> ResolveUniverseCoreAsync(string universe, int maxCount, string keyword, string exchange, QuoteField? sortField, SortOrder sortOrder, CancellationToken cancellationToken, bool allowUnbounded = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Every argument that can change the result is part of the key, e.g.
        // "main|20||SHFE||Ascending|False" for an unsorted main-contract request.
        string cacheKey = $"{universe}|{maxCount}|{keyword}|{exchange}|{sortField?.FieldID}|{sortOrder}|{allowUnbounded}";
        if (_marketUniverseCache.TryGetValue(cacheKey, out var cached)
            && DateTime.Now - cached.CreatedAt < CacheTtl)
        {
            return cached.Results;
        }

        // A null universe falls back to the main-contract list, and matching on the lowered,
        // trimmed name lets " Watch " hit the watch-list case.
        string normalized = (universe ?? "main").Trim().ToLowerInvariant();
        List<MarketSecuritySnapshot> items;
        bool rankLocally = true;
        switch (normalized)
        {
            case "watchlist":
            case "watch":
            case "自选":
                WatchListQueryResult watchList = await _watchListService.QueryAsync().ConfigureAwait(false);
                // A failed watch-list query yields an empty list rather than an error.
                items = watchList.IsSuccess
                    ? watchList.Securities.Select(CreateMarketSecurityInfo).Where(item => item != null).Cast<MarketSecuritySnapshot>().ToList()
                    : new List<MarketSecuritySnapshot>();
                break;
            case "main":
            case "maincontract":
            case "主力":
                IReadOnlyList<Security> mainContracts = await MainContractClass.Getinstance().GetCacheMainContractSecutiry().ConfigureAwait(false);
                items = mainContracts.Select(CreateMarketSecurityInfo).Where(item => item != null).Cast<MarketSecuritySnapshot>().ToList();
                break;
            case "options":
            case "option":
            case "期权":
                List<MarketSecuritySnapshot> liveOptions = await ResolveLiveOptionUniverseAsync(maxCount, sortField, sortOrder, cancellationToken).ConfigureAwait(false);
                items = liveOptions;
                // A non-empty live list already comes ordered and limited by the server, so local
                // ranking runs only when the code database fallback below is used.
                rankLocally = items.Count == 0;
                if (items.Count == 0)
                {
                    items = ResolveProductClasses(normalized)
                        .SelectMany(CodeDBManager.GetCodeModelsByProductClass)
                        .Select(CreateMarketSecurityInfo)
                        .Where(item => item != null)
                        .Cast<MarketSecuritySnapshot>()
                        .ToList();
                }
                break;
            default:
                items = ResolveProductClasses(normalized)
                    .SelectMany(CodeDBManager.GetCodeModelsByProductClass)
                    .Select(CreateMarketSecurityInfo)
                    .Where(item => item != null)
                    .Cast<MarketSecuritySnapshot>()
                    .ToList();
                break;
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            string value = keyword.Trim();
            items = items
                .Where(item => ContainsIgnoreCase(item.Security.Code.ToString(), value)
                    || ContainsIgnoreCase(item.Name, value)
                    || ContainsIgnoreCase(item.VarietyCode, value)
                    || ContainsIgnoreCase(item.DisplayCode, value))
                .ToList();
        }

        if (!string.IsNullOrWhiteSpace(exchange))
        {
            string value = exchange.Trim();
            items = items
                .Where(item => ContainsIgnoreCase(item.MarketCode, value) || ContainsIgnoreCase(item.Security.Market.ToString(), value))
                .ToList();
        }

        // Lists that carry no server ranking are ranked here; the ranking keeps at most the
        // clamped count.
        if (sortField != null && rankLocally && items.Count > 0)
        {
            // The server returns the ranked securities, keeping at most 1 to 500 of them.
            var sorted = await _quoteDataCore.RequestSortedSecuritiesV2(items.Select(item => item.Security),
                new SortArgs(0, Clamp(maxCount, 1, 500), sortOrder, sortField)).ConfigureAwait(false);
            // Maps each security's string form to its first snapshot, so the server's ranked
            // securities can be turned back into snapshots.
            var bySecurity = items
                .GroupBy(item => item.Security.ToString(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Securities the server returns that are not in the filtered list are dropped, and a
            // null response leaves an empty list.
            items = (sorted?.securities ?? []).Select(security => bySecurity.GetValueOrDefault(security.ToString()))
                .OfType<MarketSecuritySnapshot>().ToList();
        }

        // Duplicates are removed by security, case-insensitively, and the first one seen is kept,
        // so server ranking order survives.
        IEnumerable<MarketSecuritySnapshot> ordered = items
            .GroupBy(item => item.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());
        if (sortField == null)
        {
            // Without a sort field, main contracts come first, then product class names in ordinal
            // order, then codes.
            ordered = ordered
                .OrderByDescending(item => item.IsMainContract)
                .ThenBy(item => item.ProductClass, StringComparer.Ordinal)
                .ThenBy(item => item.Security.Code.ToString(), StringComparer.OrdinalIgnoreCase);
        }

        // If unbounded use is allowed, maxCount 0 or below returns everything and a positive value
        // such as 800 is used as given. Otherwise the count is clamped, so 0 gives 1 item and 800
        // gives 500.
        IEnumerable<MarketSecuritySnapshot> limited = allowUnbounded && maxCount <= 0
            ? ordered
            : ordered.Take(allowUnbounded ? maxCount : Clamp(maxCount, 1, 500));

        IReadOnlyList<MarketSecuritySnapshot> result = limited.ToArray();
        _marketUniverseCache[cacheKey] = (DateTime.Now, result);
        return result;
    }

    /// <summary>
    /// Returns null when the code or market code is blank, so callers can drop unusable database
    /// rows.
    /// </summary>
    private static MarketSecuritySnapshot? CreateMarketSecurityInfo(CodeModel? codeModel)
    {
        if (codeModel == null || string.IsNullOrWhiteSpace(codeModel.Code) || string.IsNullOrWhiteSpace(codeModel.MarketCode))
        {
            return null;
        }

        return CreateMarketSecurityInfo(new Security(codeModel.MarketCode, codeModel.Code), codeModel);
    }

    private static MarketSecuritySnapshot? CreateMarketSecurityInfo(Security? security)
    {
        if (Security.IsNullOrBad(security))
        {
            return null;
        }

        // Looks up database details so watch-list and main-contract securities get names and
        // product classes.
        var codeModel = CodeDBManager.GetCodeModel(security!.Code.ToString(), security.Market);
        return CreateMarketSecurityInfo(security, codeModel);
    }

    /// <summary>
    /// Fields missing from the code model fall back to the security itself. The name and display
    /// code use the code, the market code uses the market's string, and the variety code becomes
    /// empty.
    /// </summary>
    private static MarketSecuritySnapshot? CreateMarketSecurityInfo(Security? security, CodeModel? codeModel)
    {
        if (Security.IsNullOrBad(security))
        {
            return null;
        }

        bool isMainContract = MainContractClass.Getinstance().IsMainContract(security!);
        // With no code model the product class is worked out from the market alone.
        ProductClass productClass = codeModel?.ProductClass ?? ResolveProductClassByMarket(security!.Market);
        return new MarketSecuritySnapshot(
            security!,
            codeModel?.Name ?? security.Code.ToString(),
            codeModel?.MarketCode ?? security.Market.ToString(),
            codeModel?.DisplayCode ?? security.Code.ToString(),
            codeModel?.VarietyCode ?? string.Empty,
            productClass.ToString(),
            productClass.GetEnumDescription(),
            isMainContract);
    }

    private async Task<List<MarketSecuritySnapshot>> ResolveLiveOptionUniverseAsync(int maxCount, QuoteField? sortField, SortOrder sortOrder, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool hasSortField = sortField != null;
            // Without a sort field it passes -1 as the count and sorts by option expiry day
            // ascending. With one, it uses the caller's order and a count clamped to 1 to 500.
            IDataResponseV2? response = await _quoteDataCore.RequestMarketsSecurityListV2Async(
                OptionMarkets.ToList(),
                0,
                hasSortField ? Clamp(maxCount, 1, 500) : -1,
                sortField ?? QuoteFields.option_expire_day,
                hasSortField ? sortOrder : SortOrder.Ascending).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (response == null || response.IsBad)
            {
                return new List<MarketSecuritySnapshot>();
            }

            return response.AsSecurityDic()
                .Select(row => CreateLiveMarketSecurityInfo(row.Key, row.Value))
                .Where(item => item != null)
                .Cast<MarketSecuritySnapshot>()
                .ToList();
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes back to the caller and is never treated as an empty result.
            throw;
        }
        catch (Exception ex)
        {
            // Other failures are logged and return an empty list, which makes the caller fall back
            // to the code database.
            LogHelper.Quote.LogError($"[MarketUniversePort] live option universe unavailable: markets={OptionMarkets.Count} {ex}");
            return new List<MarketSecuritySnapshot>();
        }
    }

    private static MarketSecuritySnapshot? CreateLiveMarketSecurityInfo(Security security, IReadOnlyDictionary<QuoteField, object?> values)
    {
        // The database-based snapshot is the base, and only the name may be replaced by the live
        // value.
        MarketSecuritySnapshot? fallback = CreateMarketSecurityInfo(security);
        if (fallback == null || !values.TryGetValue(QuoteFields.security_name, out object? nameValue) || nameValue == null)
        {
            return fallback;
        }

        // Wrapped field values are read through ValueAsString, and other objects through ToString.
        // A blank result keeps the base name.
        string name = nameValue is FieldValue field
            ? field.ValueAsString()
            : nameValue.ToString() ?? string.Empty;
        return string.IsNullOrWhiteSpace(name)
            ? fallback
            : fallback with { Name = name };
    }

    private static ProductClass ResolveProductClassByMarket(Market market)
    {
        // Stock options are checked first so they are not classed as futures options by the
        // broader option test below.
        if (MarketEx.IsStockOption(market))
        {
            return ProductClass.证券期权;
        }

        return market.IsOption()
            ? ProductClass.期货期权
            : ProductClass.期货;
    }

    private static QuoteField ResolveRankSortField(string sortMetric)
    {
        // Underscores, hyphens and case are removed, so "Change_Percent" and "rise-percentage"
        // both become supported names. A null metric becomes empty and throws.
        string normalized = sortMetric?
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToLowerInvariant() ?? string.Empty;

        return normalized switch
        {
            "changepercent" or "risepercent" or "risepercentage" => QuoteFields.rise_percentage,
            _ => throw new ArgumentOutOfRangeException(nameof(sortMetric), sortMetric, "实时排行暂不支持该服务端排序指标")
        };
    }

    private static bool ContainsIgnoreCase(string? source, string value)
    {
        // A null source gives a null comparison, which is false, so snapshots with missing fields
        // never match.
        return source?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Keeps value within min and max, e.g. Clamp(0, 1, 500) is 1 and Clamp(900, 1, 500) is 500.
    /// </summary>
    private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
}
