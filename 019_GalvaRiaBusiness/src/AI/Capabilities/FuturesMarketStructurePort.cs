/*
 * Spot/basis makes two HTTP calls in order: first the source list for the contract, then the trend
 * of one selected source, whose rows become date-sorted points trimmed to the newest maxPoints. A
 * failed or unusable source list ends in an Unavailable envelope, while a failed trend still
 * returns the selected source's own figures as a Partial envelope. Cancellation is rethrown from
 * both calls; other errors are logged and turned into those statuses. Warehouse receipts make no
 * call at all.
 */
using System.Globalization;
using GalvaRia.Http;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Spot/basis and warehouse receipts of one domestic futures contract. Spot and basis come from
/// the basis service the candle basis attachment reads (the contract's spot sources, then the
/// chosen source's trend). The warehouse receipt endpoint is known only by address, with no reply
/// format, so receipts are reported unavailable rather than guessed.
/// </summary>
public sealed class FuturesMarketStructurePort : IFuturesMarketStructurePort
{
    private const string Source = "futures_market_structure";

    public Task<QuoteDataEnvelope<FuturesWarehouseReceiptSummary, FuturesWarehouseReceiptPoint>> GetWarehouseReceiptsAsync(
        Security security,
        int maxPoints,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The receipt summary carries only the contract code; every figure is null and both counts
        // are zero.
        var summary = new FuturesWarehouseReceiptSummary(
            security.Code.ToString()!, string.Empty, null, null, null, null, null, null, null, null, 0, 0, null);
        return Task.FromResult(new QuoteDataEnvelope<FuturesWarehouseReceiptSummary, FuturesWarehouseReceiptPoint>(
            Context(security, null),
            DateTimeOffset.Now,
            QuoteDataStatuses.Unavailable,
            Source,
            summary,
            Array.Empty<FuturesWarehouseReceiptPoint>(),
            ["receiptCount"],
            ["仓单数据源暂不可用"]));
    }

    public async Task<QuoteDataEnvelope<FuturesSpotBasisSummary, FuturesSpotBasisPoint>> GetSpotBasisAsync(
        Security security,
        long? spotIndexId,
        int maxPoints,
        CancellationToken cancellationToken = default)
    {
        var contract = security.Code.ToString() ?? string.Empty;
        // Resolved before any call so the address can be reported in the unavailable summary as
        // well as the full one.
        var sourceUrl = HttpEndpoints.Resolve(UrlType.PositionBasisFieldUrl, contract);
        List<BasisItem> sources;
        try
        {
            // The list reply is read without an explicit encoding, unlike the GBK trend below.
            var json = await HttpHelper.GetStringAsync(sourceUrl, "application/x-www-form-urlencoded", 4000, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var reply = JsonHelper.DeserializeObjectByString<BasisReply>(json);
            // Only code 0 with a data list counts; any other code or a missing list leaves no
            // sources, which the selection below reports as unavailable.
            sources = reply?.code == 0 && reply.data is not null ? reply.data : [];
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a cancelled caller does not receive an Unavailable envelope instead.
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(FuturesMarketStructurePort)}] spot sources unavailable, contract={contract}, error={ex}");
            sources = [];
        }

        // Without an id the upstream default source ("Y") is used, as the candle attachment does.
        var selected = spotIndexId is { } id
            ? sources.FirstOrDefault(item => item.spotIndexId == id)
            : sources.FirstOrDefault(item => string.Equals(item.defaultValue, "Y", StringComparison.OrdinalIgnoreCase));
        // Reached with no sources, with an id that matches none, or with no source flagged as
        // default; the warning tells an empty list apart from an unmatched id.
        if (selected is null)
        {
            return SpotBasisUnavailable(security, spotIndexId, sourceUrl,
                sources.Count == 0 ? "现货与基差数据暂不可用" : $"没有找到现货指数 {spotIndexId}");
        }

        // The trend is fetched for the selected row's own id, which equals the requested id when
        // one was given.
        var historyUrl = HttpEndpoints.Resolve(UrlType.BasisDataQueryUrl, contract, selected.spotIndexId);
        var warnings = new List<string>();
        var missing = new List<string>();
        List<BasisItem> history = [];
        try
        {
            // The trend reply is GBK encoded, unlike the source list.
            var json = await HttpHelper.GetStringAsync(historyUrl, "application/x-www-form-urlencoded", 4000, EncodingHelper.GbkEncoding, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var reply = JsonHelper.DeserializeObjectByString<BasisReply>(json);
            if (reply?.code == 0 && reply.data is not null)
            {
                history = reply.data;
            }
            else
            {
                // A non-zero code or missing list is not an error: the method goes on with no
                // points and marks history missing, which makes the envelope Partial.
                missing.Add("history");
                warnings.Add("基差历史暂不可用");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(FuturesMarketStructurePort)}] basis history unavailable, contract={contract}, error={ex}");
            missing.Add("history");
            warnings.Add("基差历史暂不可用");
        }

        // A later row with the same date replaces an earlier one; points run oldest first.
        var points = new SortedDictionary<DateTime, FuturesSpotBasisPoint>();
        foreach (var item in history)
        {
            // Rows whose date is not in the service's form are skipped, so they count in neither
            // total.
            if (!TryParseDate(item.tranDate, out var date))
                continue;
            points[date] = new FuturesSpotBasisPoint(
                date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                item.futuresPrice,
                item.futuresConvertPrice,
                item.closePrice,
                item.settlePrice,
                item.closeBasisValue,
                item.settleBasisValue,
                item.closeBasisRate,
                item.settleBasisRate);
        }

        // Keeps the newest maxPoints: with 10 points and maxPoints 3 it skips 7 and returns the
        // last three; maxPoints 0 or below skips all, and a cap above the count skips none.
        var details = points.Values.Skip(Math.Max(0, points.Count - Math.Max(0, maxPoints))).ToArray();
        // Prices come from the selected source row, not from the trend, so they are present even
        // when the history failed; the trade date is rewritten to yyyy-MM-dd when it parses and
        // passed through raw otherwise. Every source is listed with its default flag, and the
        // totals give points before and after the cap.
        var summary = new FuturesSpotBasisSummary(
            selected.contract ?? contract,
            selected.name ?? string.Empty,
            selected.varietyName ?? string.Empty,
            selected.spotIndexId,
            selected.spotIndexName ?? string.Empty,
            selected.dataSource ?? string.Empty,
            selected.spotUpdTime ?? string.Empty,
            TryParseDate(selected.tranDate, out var tradeDate) ? tradeDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : selected.tranDate ?? string.Empty,
            selected.futuresPrice,
            selected.futuresConvertPrice,
            selected.closePrice,
            selected.settlePrice,
            selected.closeBasisValue,
            selected.settleBasisValue,
            selected.closeBasisRate,
            selected.settleBasisRate,
            sources.Select(item => new FuturesBasisSourceSnapshot(
                item.spotIndexId,
                item.spotIndexName ?? string.Empty,
                item.dataSource ?? string.Empty,
                string.Equals(item.defaultValue, "Y", StringComparison.OrdinalIgnoreCase))).ToArray(),
            points.Count,
            details.Length,
            sourceUrl,
            historyUrl);
        // Complete only when the trend was read; a failed trend yields Partial with "history"
        // missing.
        return new QuoteDataEnvelope<FuturesSpotBasisSummary, FuturesSpotBasisPoint>(
            Context(security, selected.name),
            DateTimeOffset.Now,
            missing.Count == 0 ? QuoteDataStatuses.Complete : QuoteDataStatuses.Partial,
            Source,
            summary,
            details,
            missing,
            warnings);
    }

    private static QuoteDataEnvelope<FuturesSpotBasisSummary, FuturesSpotBasisPoint> SpotBasisUnavailable(
        Security security,
        long? spotIndexId,
        string sourceUrl,
        string warning)
    {
        var contract = security.Code.ToString() ?? string.Empty;
        // Echoes the requested id, or 0 when none was given; the history address is empty because
        // no trend was requested.
        var summary = new FuturesSpotBasisSummary(
            contract, string.Empty, string.Empty, spotIndexId ?? 0, string.Empty, string.Empty, string.Empty, string.Empty,
            null, null, null, null, null, null, null, null,
            Array.Empty<FuturesBasisSourceSnapshot>(), 0, 0, sourceUrl, string.Empty);
        // Reports the spot price as the missing part, whichever of the two warnings applies.
        return new QuoteDataEnvelope<FuturesSpotBasisSummary, FuturesSpotBasisPoint>(
            Context(security, null),
            DateTimeOffset.Now,
            QuoteDataStatuses.Unavailable,
            Source,
            summary,
            Array.Empty<FuturesSpotBasisPoint>(),
            ["spotPrice"],
            [warning]);
    }

    /// <summary>
    /// The name may be null, as in the unavailable paths; the null-forgiving operator passes it on
    /// as null.
    /// </summary>
    private static QuoteSecurityContext Context(Security security, string? name) =>
        new(security.Code.ToString()!, security.Market.ToString(), name!);

    /// <summary>
    /// The basis service writes dates as "yyyy.MM.dd"; other forms are skipped.
    /// </summary>
    private static bool TryParseDate(string? text, out DateTime date) =>
        DateTime.TryParseExact(text, "yyyy.MM.dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Shared shape of both replies, with property names kept as the service sends them; code 0 is
    /// the only value treated as success.
    /// </summary>
    private sealed class BasisReply
    {
        public int code { get; set; }
        public List<BasisItem>? data { get; set; }
    }

    /// <summary>
    /// One row of the source list or of the trend, named as the service sends it. futuresPrice is
    /// the raw spot price and futuresConvertPrice the spot price converted to the contract.
    /// </summary>
    private sealed class BasisItem
    {
        public string? spotIndexName { get; set; }
        public string? varietyName { get; set; }
        public string? name { get; set; }
        public string? contract { get; set; }
        public string? dataSource { get; set; }
        public string? spotUpdTime { get; set; }
        public string? tranDate { get; set; }
        public long spotIndexId { get; set; }
        public decimal? futuresPrice { get; set; }
        public decimal? futuresConvertPrice { get; set; }
        public decimal? closePrice { get; set; }
        public decimal? settlePrice { get; set; }
        public decimal? closeBasisValue { get; set; }
        public decimal? settleBasisValue { get; set; }
        public decimal? closeBasisRate { get; set; }
        public decimal? settleBasisRate { get; set; }
        /// <summary>
        /// "Y" marks the default source and is compared ignoring case.
        /// </summary>
        public string? defaultValue { get; set; }
    }
}
