/*
 * Fetches candle data from the quote service and reshapes it into three kinds of snapshot:
 * close/high/low series for indicator work, bar lists for charting, and a checked daily history
 * for research. GetCandleBarsAsync keeps a short-lived cache keyed by its arguments and shared by
 * all callers of the same instance, so repeat calls within the TTL return the stored list,
 * including a stored null. Bar parsing goes through ReadFieldDouble and ReadFieldString, which
 * report a missing field as NaN or an empty string. Request end times come from
 * NormalizeCandleDate when the caller gives a date and from BuildEndTime otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.AI.Capabilities.Ports;

public sealed class MarketDataQueryPort : IMarketDataQueryPort
{
    /// <summary>
    /// Entries older than this are fetched again; the age is measured with local DateTime.Now both
    /// when an entry is stored and when it is read.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);

    private readonly IQuoteDataCore _quoteDataCore;

    /// <summary>
    /// 同一工具调用内多个指标共用同一份 K 线数据时的短 TTL 缓存。
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime StoredAt, IReadOnlyList<CandleBarSnapshot>? Bars)> _candleBarsCache
        = new(StringComparer.OrdinalIgnoreCase);

    public MarketDataQueryPort(IQuoteDataCore quoteDataCore)
    {
        _quoteDataCore = quoteDataCore;
    }

    public async Task<CandleSeriesSnapshot?> GetCandleSeriesAsync(Security security, string period, int count, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var request = new List<QuoteField>(4)
        {
            QuoteFields.high,
            QuoteFields.low,
            QuoteFields.close,
            QuoteFields.date_time
        };

        var internalPeriod = PeriodParser.Parse(period);
        // At least 10 bars are requested even for a smaller count, and the result is not trimmed
        // back to count. The end time is the current time, formatted for the period.
        var reply = await _quoteDataCore.RequestCandleV2(
            security,
            internalPeriod,
            Math.Max(10, count),
            BuildEndTime(internalPeriod),
            request,
            new RightArgs()).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        if (reply?.data is null || reply.data.Count == 0)
        {
            return null;
        }

        // Each of the three lists drops its own missing values independently. If some bars lack a
        // high or low, the lists differ in length and positions no longer pair up bar by bar.
        var closes = reply.data
            .Select(item => item.TryGetValue(QuoteFields.close, out var value) ? value.ValueAsDouble() : double.NaN)
            .Where(value => !double.IsNaN(value))
            .ToList();
        var highs = reply.data
            .Select(item => item.TryGetValue( QuoteFields.high, out var value) ? value.ValueAsDouble() : double.NaN)
            .Where(value => !double.IsNaN(value))
            .ToList();
        var lows = reply.data
            .Select(item => item.TryGetValue(QuoteFields.low, out var value) ? value.ValueAsDouble() : double.NaN)
            .Where(value => !double.IsNaN(value))
            .ToList();

        // Only a missing close series makes the result null; empty highs or lows still produce a
        // snapshot.
        if (closes.Count == 0)
        {
            return null;
        }

        return new CandleSeriesSnapshot(closes, highs, lows);
    }

    public async Task<IReadOnlyList<CandleBarSnapshot>?> GetCandleBarsAsync(Security security, string period, int count, string? startDate, string? endDate, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The key uses the raw period and date text, so the same date written in two ways is
        // cached twice.
        string cacheKey = $"{security}|{period}|{count}|{startDate}|{endDate}";
        if (_candleBarsCache.TryGetValue(cacheKey, out var cached) &&
            DateTime.Now - cached.StoredAt < CacheTtl)
        {
            return cached.Bars;
        }

        var fields = new List<QuoteField>(7)
        {
            QuoteFields.date_time,
            QuoteFields.open,
            QuoteFields.high,
            QuoteFields.low,
            QuoteFields.close,
            QuoteFields.transaction_volume,
            QuoteFields.position
        };

        var internalPeriod = PeriodParser.Parse(period);
        // The end is normally filled, from the caller's date or from the current time, so the
        // choice of branch below mostly depends on whether a start date was given.
        string normalizedEnd = NormalizeCandleDate(endDate) ?? BuildEndTime(internalPeriod);
        string? normalizedStart = NormalizeCandleDate(startDate);

        // 显式筛选区间时按起止日期请求 K 线；否则按 count 回溯最新数据。
        var reply = !string.IsNullOrWhiteSpace(normalizedStart) && !string.IsNullOrWhiteSpace(normalizedEnd)
            ? await _quoteDataCore.RequestCandleV2(
                security,
                internalPeriod,
                normalizedStart,
                normalizedEnd,
                fields,
                new RightArgs()).ConfigureAwait(false)
            : await _quoteDataCore.RequestCandleV2(
                security,
                internalPeriod,
                Math.Max(1, count),
                normalizedEnd,
                fields,
                new RightArgs()).ConfigureAwait(false);

        cancellationToken.ThrowIfCancellationRequested();

        if (reply?.data is null || reply.data.Count == 0)
        {
            // 缓存空结果，避免同一工具调用内短时间重复请求
            _candleBarsCache[cacheKey] = (DateTime.Now, null);
            return null;
        }

        // Bars without a close are dropped here.
        var bars = reply.data
            .Select(ParseCandleBar)
            .Where(item => item != null)
            .Cast<CandleBarSnapshot>()
            .ToArray();
        // Both branches then keep only the last Clamp(count, 1, 500) bars in reply order. Count 0
        // keeps 1 and count 800 keeps 500, so a date range with more bars than count is cut to its
        // latest count bars.
        var ordered = bars.TakeLast(Clamp(count, 1, 500)).ToArray();

        // A list that is empty after parsing is stored and returned as null, the same as an empty
        // reply.
        IReadOnlyList<CandleBarSnapshot>? result = ordered.Length == 0 ? null : ordered;
        _candleBarsCache[cacheKey] = (DateTime.Now, result);
        return result;
    }

    /// <summary>
    /// Up to 500 daily bars ending at asOf, forward-adjusted or raw as requested. A bar without a
    /// readable date is dropped and counted as invalid. A kept bar is valid for calculation only
    /// when open, high, low and close are all positive and open and close lie within low..high; it
    /// is complete when volume and amount are both present. The trading calendar is not checked,
    /// so coverage is "unknown".
    /// </summary>
    public async Task<ResearchCandleSnapshot> GetResearchCandleSnapshotAsync(Security security, DateTimeOffset asOf, ResearchPriceAdjustment adjustment, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var fields = new List<QuoteField>(7)
        {
            QuoteFields.date_time,
            QuoteFields.open,
            QuoteFields.high,
            QuoteFields.low,
            QuoteFields.close,
            QuoteFields.transaction_volume,
            QuoteFields.transaction_amount
        };
        // Forward adjustment is requested only for ResearchPriceAdjustment.Forward; every other
        // value requests unadjusted prices. The end date is the calendar date of asOf in its own
        // offset.
        var reply = await _quoteDataCore.RequestCandleV2(
            security,
            PeriodParser.Parse("day"),
            500,
            asOf.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            fields,
            new RightArgs { Status = adjustment == ResearchPriceAdjustment.Forward ? RightStatus.Forward : RightStatus.Exclude }).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        var bars = new List<ResearchBar>();
        var invalidBarCount = 0;
        // A null reply gives an empty bar list with zero invalid bars, not an exception.
        foreach (var item in reply?.data ?? [])
        {
            var bar = ParseResearchBar(item);
            if (bar == null)
            {
                invalidBarCount++;
                continue;
            }

            bars.Add(bar);
        }

        // Dates are yyyy-MM-dd text at this point, so an ordinal sort is chronological. Sorting
        // happens before the snapshot id is computed, so the id sees the bars in date order.
        var ordered = bars.OrderBy(bar => bar.Date, StringComparer.Ordinal).TakeLast(500).ToArray();
        var canonicalSecurityId = security.ToString()!;
        // The snapshot carries the requested asOf and the local time it was built, and its
        // invalid-bar count is capped at 500.
        return new ResearchCandleSnapshot(
            canonicalSecurityId,
            EquityTechnicalFacts.ComputeMarketSnapshotId(canonicalSecurityId, asOf, adjustment, ordered),
            asOf,
            DateTimeOffset.Now,
            adjustment,
            "request_contract",
            ordered,
            Math.Min(invalidBarCount, 500),
            "unknown",
            "share",
            "CNY");
    }

    private static ResearchBar? ParseResearchBar(Dictionary<QuoteField, FieldValue> item)
    {
        // Three date layouts are accepted. A minute-stamped value keeps only its date after
        // reformatting, so two bars from the same day would get equal Date strings.
        if (!DateTime.TryParseExact(ReadFieldString(item, QuoteFields.date_time), ["yyyyMMdd", "yyyy-MM-dd", "yyyyMMddHHmm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return null;
        }

        // Missing fields (NaN) and infinities become null, so they count as absent rather than as
        // numbers.
        double? Read(QuoteField field)
        {
            double value = ReadFieldDouble(item, field);
            return double.IsFinite(value) ? value : null;
        }

        double? open = Read(QuoteFields.open);
        double? high = Read(QuoteFields.high);
        double? low = Read(QuoteFields.low);
        double? close = Read(QuoteFields.close);
        double? volume = Read(QuoteFields.transaction_volume);
        double? amount = Read(QuoteFields.transaction_amount);
        List<string> issues = [];
        // Lifted comparisons with a null operand are false, so any missing price makes the bar
        // invalid. Open 10, high 11, low 9.5 and close 10.8 pass, while a close of 11.2 with high
        // 11 fails.
        bool validPrices = open > 0 && high > 0 && low > 0 && close > 0
            && low <= high && open >= low && open <= high && close >= low && close <= high;
        if (!validPrices)
        {
            issues.Add("invalid_price");
        }
        if (volume is null)
        {
            issues.Add("missing_volume");
        }
        if (amount is null)
        {
            issues.Add("missing_amount");
        }

        // An invalid bar is still kept; callers see validPrices, the completeness flag and the
        // issue codes instead.
        return new ResearchBar(
            date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            open,
            high,
            low,
            close,
            volume,
            amount,
            volume.HasValue && amount.HasValue,
            validPrices,
            issues);
    }

    private static CandleBarSnapshot? ParseCandleBar(Dictionary<QuoteField, FieldValue> item)
    {
        // 收盘价是画蜡烛图（K 线图）的必要字段，缺失则跳过该 K 线
        double close = ReadFieldDouble(item, QuoteFields.close);
        if (double.IsNaN(close))
        {
            return null;
        }

        // Only NaN counts as missing here, and a missing date becomes an empty string.
        string dateTime = ReadFieldString(item, QuoteFields.date_time);
        double open = ReadFieldDouble(item, QuoteFields.open);
        double high = ReadFieldDouble(item, QuoteFields.high);
        double low = ReadFieldDouble(item, QuoteFields.low);
        double volume = ReadFieldDouble(item, QuoteFields.transaction_volume);
        double position = ReadFieldDouble(item, QuoteFields.position);

        // A missing open, high or low falls back to the close, which gives a flat bar; a missing
        // volume or position stays null.
        return new CandleBarSnapshot(
            string.IsNullOrWhiteSpace(dateTime) ? string.Empty : dateTime,
            double.IsNaN(open) ? close : open,
            double.IsNaN(high) ? close : high,
            double.IsNaN(low) ? close : low,
            close,
            double.IsNaN(volume) ? null : volume,
            double.IsNaN(position) ? null : position);
    }

    private static double ReadFieldDouble(Dictionary<QuoteField, FieldValue> item, QuoteField field)
    {
        return item.TryGetValue(field, out var value) ? value.ValueAsDouble() : double.NaN;
    }

    private static string ReadFieldString(Dictionary<QuoteField, FieldValue> item, QuoteField field)
    {
        return item.TryGetValue(field, out var value) ? value.ValueAsString() : string.Empty;
    }

    /// <summary>
    /// 将可识别的日期规整为行情接口要求的 yyyyMMdd，无法解析时去掉分隔符后返回，空值返回 null。
    /// </summary>
    private static string? NormalizeCandleDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string text = value.Trim();
        // Parsing uses the invariant culture, so a slash-separated date with month and day is read
        // month first.
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            return parsed.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        // Text that cannot be parsed is passed on with dashes and slashes removed. Text made only
        // of separators ends up empty, and the caller then treats a start date like that as not
        // given.
        return text.Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("/", string.Empty, StringComparison.Ordinal);
    }

    private static string BuildEndTime(Period period)
    {
        DateTime now = DateTime.Now;
        // Second periods take the end as Unix seconds counted in UTC, while minute and longer
        // periods use local clock text.
        if (period.IsSecond)
        {
            long unix = (long)(now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            return unix.ToString(CultureInfo.InvariantCulture);
        }
        if (period.IsMinute)
        {
            return now.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
        }
        return now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }

    private static int Clamp(int value, int min, int max)
    {
        // If min is greater than max, min is returned.
        return Math.Max(min, Math.Min(max, value));
    }
}
