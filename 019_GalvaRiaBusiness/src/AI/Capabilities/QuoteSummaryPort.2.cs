/*
 * Fetches a realtime quote summary for one security by asking the shared quote cache for ten
 * fields and mapping the reply into a QuoteSummarySnapshot. Any failure other than cancellation is
 * logged and returns null, as does a reply with no data for the security, so callers read null as
 * "no summary". Cancellation is checked before and after the request, because the request itself
 * takes no token. Two helpers convert field values and tolerate missing keys and mixed numeric
 * types.
 */
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// 行情摘要端口实现：委托给共享行情缓存 IQuoteDataCore.RequestRealtimeV2。
/// </summary>
public sealed class QuoteSummaryPort : IQuoteSummaryPort
{
    private readonly IQuoteDataCore _quoteDataCore;

    public QuoteSummaryPort(IQuoteDataCore quoteDataCore)
    {
        _quoteDataCore = quoteDataCore;
    }

    public async Task<QuoteSummarySnapshot?> GetSummaryAsync(Security security, CancellationToken cancellationToken = default)
    {
        // Checked first so a call that is already cancelled makes no request.
        cancellationToken.ThrowIfCancellationRequested();

        // 摘要字段集：名称、最新价、涨跌额、涨跌幅、成交量、持仓、当日高低开、昨收。
        var fields = new List<QuoteField>(10)
        {
            QuoteFields.security_name,
            QuoteFields.latest,
            QuoteFields.rise_amount,
            QuoteFields.rise_percentage,
            QuoteFields.transaction_volume,
            QuoteFields.position,
            QuoteFields.high,
            QuoteFields.low,
            QuoteFields.open,
            QuoteFields.prev_close,
        };

        IRealTimeReplyData? response;
        try
        {
            // RequestRealtimeV2 is not given the token, so a cancel during this await is only
            // noticed by the check after it.
            response = await _quoteDataCore.RequestRealtimeV2(security, fields).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation is not logged and turned into null like the other failures.
            throw;
        }
        catch (Exception ex)
        {
            // 门面端口：拿不到摘要就退回无摘要门面，不阻断对话。
            GalvaRia.Logging.LogHelper.Quote.LogWarn(
                $"[QuoteSummaryPort] summary unavailable: security={security.Code}, market={security.Market}, error={ex.Message}");
            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // A reply with no data map, or one with no entry for this security, gives null just as a
        // failed request does.
        if (response?.data is null
            || !response.data.TryGetValue(security, out var values))
        {
            return null;
        }

        return new QuoteSummarySnapshot(
            SecurityName: GetString(values, QuoteFields.security_name),
            Latest: GetDouble(values, QuoteFields.latest),
            RiseAmount: GetDouble(values, QuoteFields.rise_amount),
            RisePercentage: GetDouble(values, QuoteFields.rise_percentage),
            Open: GetDouble(values, QuoteFields.open),
            High: GetDouble(values, QuoteFields.high),
            Low: GetDouble(values, QuoteFields.low),
            TransactionVolume: GetDouble(values, QuoteFields.transaction_volume),
            Position: GetDouble(values, QuoteFields.position),
            PrevClose: GetDouble(values, QuoteFields.prev_close));
    }

    private static string? GetString(Dictionary<QuoteField, object> values, QuoteField field)
    {
        if (!values.TryGetValue(field, out var value))
        {
            return null;
        }

        // A key that is present with a null value also gives null. Any other object becomes text
        // through ToString.
        return value?.ToString();
    }

    private static double? GetDouble(Dictionary<QuoteField, object> values, QuoteField field)
    {
        if (!values.TryGetValue(field, out var value) || value is null)
        {
            return null;
        }

        // For example, a decimal 12.5 becomes 12.5 and the string "3.2" parses to 3.2. Text like
        // "--" fails to parse and gives null instead of throwing.
        return value switch
        {
            double d => d,
            float f => f,
            decimal dec => (double)dec,
            _ => double.TryParse(value.ToString(), out var parsed) ? parsed : (double?)null
        };
    }
}
