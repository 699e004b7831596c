/*
 * GetSnapshot calls the cache's Read with the user-activity flag and RefreshAsync as the loader,
 * and shapes whatever OverviewData is cached into a snapshot. RefreshAsync lists every option with
 * a resolvable underlying, requests option quotes and underlying quotes in two parallel calls, and
 * folds them into per-filter-market totals and per-underlying rows. The cached value keeps raw
 * reference prices, not changes. GetSnapshot resolves the change with the current rise/fall mode
 * at read time and passes that mode into the presentation revision. The caller echoes that
 * revision back and gets only state flags while it still matches.
 */
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Business.Options;

/// <summary>
/// Read-only data of the option market overview page: per option exchange and per underlying,
/// the volume, open interest, turnover, put/call ratios and the underlying's change. Options are
/// taken from the local code table (OptionSecurityCatalog); quotes come from IQuoteDataCore. The
/// data is kept by OptionOverviewSnapshotCache, refreshed in the background only while the user
/// is active.
/// </summary>
public sealed class OptionMarketOverviewDataService
{
    /// <summary>
    /// Requested for every distinct option contract; Sum reads exactly these four from each
    /// contract's row.
    /// </summary>
    private static readonly QuoteField[] OptionFields =
    [
        QuoteFields.transaction_volume,
        QuoteFields.position,
        QuoteFields.transaction_amount,
        QuoteFields.pre_posistion
    ];

    /// <summary>
    /// Requested once per distinct underlying. The name labels the row (the code is used when it is
    /// blank), latest is shown as is, and the three reference prices feed
    /// OptionOverviewPriceChange.
    /// </summary>
    private static readonly QuoteField[] UnderlyingFields =
    [
        QuoteFields.security_name,
        QuoteFields.latest,
        QuoteFields.prev_close,
        QuoteFields.pre_settlement,
        QuoteFields.open
    ];

    /// <summary>
    /// Shared by all GetSnapshot calls on this instance; each Read is handed the activity flag and
    /// RefreshAsync as the way to rebuild.
    /// </summary>
    private readonly OptionOverviewSnapshotCache<OverviewData> _cache = new();

    public OptionMarketOverviewDataService()
    {
    }

    /// <summary>
    /// Returns the cached overview at once. When the caller already holds the current
    /// presentation revision, only the state is returned (Unchanged true, no rows).
    /// </summary>
    public object GetSnapshot(Func<bool> isUserActivityRecently, long revision)
    {
        // The delegate is invoked once per call, before the cache is read.
        ArgumentNullException.ThrowIfNull(isUserActivityRecently);
        var read = _cache.Read(isUserActivityRecently(), RefreshAsync);
        // The mode is read on each call, not stored with the data. It is passed to both
        // PresentationRevision and BuildUnderlyings, so the returned revision and the change
        // columns reflect it as well as the cache revision.
        var mode = RiseType.ShowRiseType;
        var presentationRevision = OptionOverviewPriceChange.PresentationRevision(read.Revision, mode);
        // Unchanged also needs cached data. For example, with data cached and presentation
        // revision 7: a caller sending 7 gets null UpdatedAt, Exchanges and Underlyings, while a
        // caller sending 6 gets all three filled.
        var unchanged = read.Value is not null && revision == presentationRevision;
        // The state fields (refreshing, stale, next refresh delay, error, mode name) are sent on
        // every call, so the page can show progress even without rows.
        return new OptionMarketOverviewSnapshot(
            presentationRevision,
            unchanged,
            read.IsRefreshing,
            read.IsStale,
            read.NextRefreshMs,
            read.Error,
            OptionOverviewPriceChange.ModeName(mode),
            unchanged ? null : read.Value?.UpdatedAt,
            unchanged || read.Value is null ? null : read.Value.Exchanges,
            unchanged || read.Value is null ? null : BuildUnderlyings(read.Value, mode));
    }

    /// <summary>
    /// True when the security is an option or an option's underlying in the local code table.
    /// </summary>
    public async Task<bool> IsKnownNavigationSecurityAsync(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        // Fast path: the security is itself an option contract, found in the metadata cache or the
        // code table.
        if (OptionSecurityCatalog.TryGetOptionMetadata(security, out _))
        {
            return true;
        }

        // Otherwise it counts only if some listed option names it as underlying; this scans the
        // full option list on every call.
        return (await LoadOptionsAsync().ConfigureAwait(false))
            .Any(item => item.TargetSecurity.Equals(security));
    }

    /// <summary>
    /// Scans both option product classes on a pool thread. Per-contract metadata comes from
    /// OptionSecurityCatalog's cache, but this list is rebuilt each call and not kept.
    /// </summary>
    private static Task<List<OptionSecurityMetadata>> LoadOptionsAsync() =>
        Task.Run(() =>
        {
            var result = new List<OptionSecurityMetadata>();
            foreach (var codeModel in CodeDBManager.GetCodeModelsByProductClass(ProductClass.Option)
                         .Concat(CodeDBManager.GetCodeModelsByProductClass(ProductClass.StockOption)))
            {
                // A row without a code or market code cannot form a Security, so it is skipped.
                if (string.IsNullOrEmpty(codeModel?.Code) || string.IsNullOrEmpty(codeModel.MarketCode))
                {
                    continue;
                }

                var option = new Security(codeModel.MarketCode, new Code(codeModel.Code));
                // Options whose underlying does not resolve are dropped, so every returned item
                // has a good TargetSecurity to group by.
                if (OptionSecurityCatalog.TryGetOptionMetadata(option, out var metadata)
                    && Security.IsGood(metadata.TargetSecurity))
                {
                    result.Add(metadata);
                }
            }

            return result;
        });

    private static async Task<OverviewData> RefreshAsync(Action<OverviewData> publish)
    {
        var options = await LoadOptionsAsync().ConfigureAwait(false);
        var quoteService = ServiceLocator.GetService<IQuoteDataCore>();
        // Both requests run at once; Distinct keeps an underlying from being asked for once per
        // option on it.
        var optionTask = quoteService.RequestRealtimeV2(options.Select(item => item.OptionSecurity).Distinct(), OptionFields);
        var underlyingTask = quoteService.RequestRealtimeV2(options.Select(item => item.TargetSecurity).Distinct(), UnderlyingFields);
        await Task.WhenAll(optionTask, underlyingTask).ConfigureAwait(false);
        // A null reply leaves its row map null, and the ?. lookups below then leave fields null
        // instead of throwing.
        var optionRows = optionTask.Result?.data;
        var underlyingRows = underlyingTask.Result?.data;

        var exchanges = new List<OptionMarketOverviewTotals>();
        // One row per filter market, so options on the virtual energy exchange total apart from
        // SHOption. Ordinal sorting of the key text keeps the row order stable between refreshes.
        foreach (var group in options.GroupBy(item => item.FilterMarket).OrderBy(group => group.Key.ToString(), StringComparer.Ordinal))
        {
            exchanges.Add(ToTotals(group.Key.ToString(), string.Empty, Sum(group, optionRows)));
        }

        var underlyings = new List<UnderlyingData>();
        // One row per underlying; its ExchangeMarket is taken from the group's first option.
        foreach (var group in options.GroupBy(item => item.TargetSecurity).OrderBy(group => group.Key.ToString(), StringComparer.Ordinal))
        {
            Dictionary<QuoteField, object>? fields = null;
            // A missing underlying quote leaves fields null, so the name falls back to the code.
            underlyingRows?.TryGetValue(group.Key, out fields);
            var name = OptionQuoteFieldReader.ReadFieldString(fields, QuoteFields.security_name);
            // Only reference prices are stored here, each passed through NonNegative; the change
            // is worked out later in BuildUnderlyings.
            underlyings.Add(new UnderlyingData(
                group.Key,
                group.First().FilterMarket.ToString(),
                ToTotals(group.Key.Market.ToString(), string.IsNullOrEmpty(name) ? group.Key.Code.ToString() : name, Sum(group, optionRows)),
                OptionQuoteFieldReader.TryGetDouble(fields, QuoteFields.latest),
                new OptionOverviewPriceChange(
                    group.Key.Market,
                    OptionOverviewTotals.NonNegative(OptionQuoteFieldReader.TryGetDouble(fields, QuoteFields.prev_close)),
                    OptionOverviewTotals.NonNegative(OptionQuoteFieldReader.TryGetDouble(fields, QuoteFields.pre_settlement)),
                    OptionOverviewTotals.NonNegative(OptionQuoteFieldReader.TryGetDouble(fields, QuoteFields.open)))));
        }

        // Local time of this build, not a quote timestamp.
        return new OverviewData(DateTimeOffset.Now, exchanges, underlyings);
    }

    /// <summary>
    /// Each option hands Add its four values and a kind: call for C, put for P, empty otherwise.
    /// The call/put columns and ratios are kept inside OptionOverviewTotals.
    /// </summary>
    private static OptionOverviewTotals Sum(
        IEnumerable<OptionSecurityMetadata> options,
        IReadOnlyDictionary<Security, Dictionary<QuoteField, object>>? rows)
    {
        var totals = new OptionOverviewTotals();
        foreach (var option in options)
        {
            Dictionary<QuoteField, object>? fields = null;
            rows?.TryGetValue(option.OptionSecurity, out fields);
            totals.Add(
                OptionQuoteFieldReader.TryGetDouble(fields, QuoteFields.transaction_volume),
                OptionQuoteFieldReader.TryGetDouble(fields, QuoteFields.position),
                OptionQuoteFieldReader.TryGetDouble(fields, QuoteFields.transaction_amount),
                OptionQuoteFieldReader.TryGetDouble(fields, QuoteFields.pre_posistion),
                option.OptionKind switch { "C" => "call", "P" => "put", _ => string.Empty });
        }

        return totals;
    }

    /// <summary>
    /// Copies the accumulator into the record the snapshot exposes. Exchange rows pass an empty
    /// name; underlying rows pass the underlying's market and name.
    /// </summary>
    private static OptionMarketOverviewTotals ToTotals(string market, string name, OptionOverviewTotals totals) =>
        new(market, name, totals.Count, totals.Volume, totals.OpenInterest, totals.Turnover,
            totals.OpenInterestChange, totals.CallVolume, totals.PutVolume, totals.CallOpenInterest,
            totals.PutOpenInterest, totals.VolumePcr, totals.OpenInterestPcr);

    /// <summary>
    /// Resolve turns each row's latest price and stored reference prices into a change plus the
    /// reference it was measured against, for the mode given.
    /// </summary>
    private static IReadOnlyList<OptionMarketOverviewUnderlying> BuildUnderlyings(OverviewData data, RiseFallModeType mode) =>
        data.Underlyings.Select(item =>
        {
            var (change, reference) = item.PriceChange.Resolve(item.Latest, mode);
            return new OptionMarketOverviewUnderlying(
                item.Security.Market.ToString(),
                item.Security.Code.ToString(),
                item.ExchangeMarket,
                item.Latest,
                change,
                reference,
                item.Totals);
        }).ToList();

    /// <summary>
    /// Holds raw reference prices rather than changes, so one cached value serves any rise/fall
    /// mode.
    /// </summary>
    private sealed record OverviewData(
        DateTimeOffset UpdatedAt,
        IReadOnlyList<OptionMarketOverviewTotals> Exchanges,
        IReadOnlyList<UnderlyingData> Underlyings);

    /// <summary>
    /// ExchangeMarket is filter-market text, which may differ from Security.Market for energy
    /// exchange underlyings.
    /// </summary>
    private sealed record UnderlyingData(
        Security Security,
        string ExchangeMarket,
        OptionMarketOverviewTotals Totals,
        double? Latest,
        OptionOverviewPriceChange PriceChange);
}

/// <summary>
/// UpdatedAt, Exchanges and Underlyings are null when Unchanged is true and also while nothing is
/// cached.
/// </summary>
public sealed record OptionMarketOverviewSnapshot(
    long Revision,
    bool Unchanged,
    bool IsRefreshing,
    bool IsStale,
    int NextRefreshMs,
    string? Error,
    string RiseFallMode,
    DateTimeOffset? UpdatedAt,
    IReadOnlyList<OptionMarketOverviewTotals>? Exchanges,
    IReadOnlyList<OptionMarketOverviewUnderlying>? Underlyings);

public sealed record OptionMarketOverviewTotals(
    string Market,
    string Name,
    int Count,
    double Volume,
    double OpenInterest,
    double Turnover,
    double OpenInterestChange,
    double CallVolume,
    double PutVolume,
    double CallOpenInterest,
    double PutOpenInterest,
    double? VolumePcr,
    double? OpenInterestPcr);

/// <summary>
/// Change and ChangeReference come from OptionOverviewPriceChange.Resolve for the mode in use.
/// </summary>
public sealed record OptionMarketOverviewUnderlying(
    string Market,
    string Code,
    string ExchangeMarket,
    double? Latest,
    double? Change,
    string? ChangeReference,
    OptionMarketOverviewTotals Totals);
