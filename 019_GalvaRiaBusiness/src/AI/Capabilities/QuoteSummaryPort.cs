/*
 * Requests real-time quote fields for one security or a batch and maps each reply into a summary
 * snapshot. Both entry points build the requested field set per security and send each security's
 * raw field map through MapSnapshot. MapSnapshot reads numbers leniently, fills in missing change
 * figures from a chosen reference price, and derives the price-limit status. A request failure
 * other than cancellation is logged and becomes an empty result, not an exception.
 */
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.AI.Capabilities;

public sealed class QuoteSummaryPort : IQuoteSummaryPort
{
    private readonly IQuoteDataCore _quoteDataCore;

    public QuoteSummaryPort(IQuoteDataCore quoteDataCore)
    {
        _quoteDataCore = quoteDataCore;
    }

    /// <summary>
    /// Returns null when the request fails, the reply has no data, or the security is absent from
    /// it. Cancellation is checked before and after the await because the request call itself is
    /// not given the token.
    /// </summary>
    public async Task<QuoteSummarySnapshot?> GetSummaryAsync(Security security, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IRealTimeReplyData? response;
        try
        {
            response = await _quoteDataCore.RequestRealtimeV2(security, SummaryFields(security)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown here so that the general catch below does not turn cancellation into a
            // logged null.
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[QuoteSummaryPort] summary unavailable: security={security.Code}, market={security.Market}, error={ex.Message}");
            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (response?.data == null || !response.data.TryGetValue(security, out var values))
        {
            return null;
        }

        return MapSnapshot(security, values);
    }

    public async Task<IReadOnlyDictionary<Security, QuoteSummarySnapshot>> GetSummariesAsync(
        IReadOnlyCollection<Security> securities,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (securities.Count == 0)
        {
            return new Dictionary<Security, QuoteSummarySnapshot>();
        }

        // The fields are merged into a set because each security's display strategy can pick
        // different change fields. One batched request then covers the union, and any duplicates
        // collapse.
        var fields = new HashSet<QuoteField>();
        foreach (var security in securities)
        {
            fields.UnionWith(SummaryFields(security));
        }

        IRealTimeReplyData? response;
        try
        {
            response = await _quoteDataCore.RequestRealtimeV2(securities, fields).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[QuoteSummaryPort] batch summary unavailable: count={securities.Count}, error={ex.Message}");
            return new Dictionary<Security, QuoteSummarySnapshot>();
        }

        cancellationToken.ThrowIfCancellationRequested();
        var snapshots = new Dictionary<Security, QuoteSummarySnapshot>();
        if (response?.data == null)
        {
            return snapshots;
        }

        // Securities missing from the reply are left out, so the result can have fewer entries
        // than were requested.
        foreach (var security in securities)
        {
            if (response.data.TryGetValue(security, out var values))
            {
                snapshots[security] = MapSnapshot(security, values);
            }
        }

        return snapshots;
    }

    private static List<QuoteField> SummaryFields(Security security)
    {
        // The display strategy decides which rise-amount and rise-percentage fields are requested.
        // MapSnapshot derives the same strategy so that it reads those same fields back.
        var displayStrategy = RiseFallReferenceResolver.GetDisplayStrategy(security);
        return
        [
            QuoteFields.security_name,
            QuoteFields.date_time,
            QuoteFields.latest,
            RiseFallReferenceResolver.GetRiseAmountField(displayStrategy),
            RiseFallReferenceResolver.GetRisePercentageField(displayStrategy),
            QuoteFields.transaction_volume,
            QuoteFields.transaction_amount,
            QuoteFields.position,
            QuoteFields.high,
            QuoteFields.low,
            QuoteFields.open,
            QuoteFields.upperlim,
            QuoteFields.lowerlim,
            QuoteFields.prev_close,
            QuoteFields.pre_settlement
        ];
    }

    private static QuoteSummarySnapshot MapSnapshot(Security security, Dictionary<QuoteField, object?> values)
    {
        var displayStrategy = RiseFallReferenceResolver.GetDisplayStrategy(security);
        var riseAmountField = RiseFallReferenceResolver.GetRiseAmountField(displayStrategy);
        var riseFallPercentageField = RiseFallReferenceResolver.GetRisePercentageField(displayStrategy);
        var latest = GetDouble(values, QuoteFields.latest);
        var open = GetDouble(values, QuoteFields.open);
        var upperLimit = GetDouble(values, QuoteFields.upperlim);
        var lowerLimit = GetDouble(values, QuoteFields.lowerlim);
        var prevClose = GetDouble(values, QuoteFields.prev_close);
        var preSettlement = GetDouble(values, QuoteFields.pre_settlement);
        var previousCloseReference = QuoteChangeReferenceMapper.ToReferencePrice(prevClose);
        var preSettlementReference = QuoteChangeReferenceMapper.ToReferencePrice(preSettlement);
        var openReference = QuoteChangeReferenceMapper.ToReferencePrice(open);
        // The resolver chooses among the previous-close, pre-settlement and open candidates
        // according to the display strategy. It returns both which kind was used and its price.
        var referenceKind = RiseFallReferenceResolver.GetReferenceKind(
            previousCloseReference,
            preSettlementReference,
            openReference,
            displayStrategy);
        var referencePrice = RiseFallReferenceResolver.GetReferencePrice(
            previousCloseReference,
            preSettlementReference,
            openReference,
            displayStrategy);
        // A NaN reference means no candidate was usable. Converting it to null stops change and
        // percent from being calculated against it.
        var resolvedReference = double.IsNaN(referencePrice) ? null : (double?)referencePrice;
        // Values supplied in the reply take precedence, and calculation is only a fallback. For
        // example, latest 10.5 against reference 10.0 gives change 0.5, and percent 0.5 / 10.0 *
        // 100 = 5.
        var change = GetDouble(values, riseAmountField) ?? CalculateChangeAmount(latest, resolvedReference);
        var changePercent = GetDouble(values, riseFallPercentageField) ?? CalculateChangePercent(change, resolvedReference);
        var name = GetString(values, QuoteFields.security_name);

        return new QuoteSummarySnapshot(
            name,
            latest,
            change,
            changePercent,
            open,
            GetDouble(values, QuoteFields.high),
            GetDouble(values, QuoteFields.low),
            GetDouble(values, QuoteFields.transaction_volume),
            GetDouble(values, QuoteFields.position),
            prevClose,
            double.IsNaN(preSettlementReference) ? null : preSettlementReference,
            resolvedReference,
            QuoteChangeReferenceMapper.ToWireName(referenceKind),
            QuoteEffectiveTimeParser.Parse(values),
            upperLimit,
            lowerLimit,
            QuotePriceLimitStatusResolver.Resolve(security, latest, upperLimit, lowerLimit),
            GetDouble(values, QuoteFields.transaction_amount));
    }

    private static double? CalculateChangeAmount(double? lastPrice, double? referencePrice)
    {
        return lastPrice.HasValue && referencePrice.HasValue ? lastPrice.Value - referencePrice.Value : null;
    }

    private static double? CalculateChangePercent(double? changeAmount, double? referencePrice)
    {
        // A reference of zero or below yields null instead of dividing. Example: change -0.3
        // against reference 6.0 gives -5.
        return changeAmount.HasValue && referencePrice is > 0 ? changeAmount.Value / referencePrice.Value * 100 : null;
    }

    private static string? GetString(Dictionary<QuoteField, object?> values, QuoteField field)
    {
        // A missing key and a stored null both give null. Any other value is returned as its
        // ToString text.
        return values.TryGetValue(field, out var raw) ? raw?.ToString() : null;
    }

    private static double? GetDouble(Dictionary<QuoteField, object?> values, QuoteField field)
    {
        if (!values.TryGetValue(field, out var raw) || raw == null)
        {
            return null;
        }

        if (raw is double value) return value;
        if (raw is float floatValue) return floatValue;
        if (raw is decimal decimalValue) return (double)decimalValue;
        // Other types fall back to parsing their text with the current culture, since no format
        // provider is given. Text that cannot be parsed gives null.
        return double.TryParse(raw.ToString(), out var parsed) ? parsed : null;
    }
}
