/*
 * Serves the "RequestCandleDataAsync" host request. HandleAsync first validates the JSON strictly
 * through TryRead, which rejects unknown or duplicate keys at every level. TryRead builds a
 * Security, Period, adjustment, deduplicated field list and DshCandleRange, and HandleAsync passes
 * these to the candle source. Rows that come back are normalized and wrapped with DshHostApi.Ok.
 * Exceptions are turned into fixed error strings, so callers always receive an envelope rather
 * than a thrown error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using Models = GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class DshHostCandleApi : IDshHostRequestApi
{
    internal const int MaxBars = 1000;
    private const string Invalid = "host_candle_invalid_request";
    private const string Unsupported = "host_candle_unsupported_combination";
    private const string UnsupportedField = "host_candle_unsupported_field";
    private const string Limit = "host_candle_limit_exceeded";
    private readonly IDshCandleSource source;
    public DshHostCandleApi(IDshCandleSource source) => this.source = source;
    public string Name => "RequestCandleDataAsync";
    public bool IsAvailable() => source.IsAvailable;

    public async Task<object> HandleAsync(JsonElement parameters, CancellationToken token)
    {
        // Validation comes before the availability check, so a malformed request reports its
        // validation error even when the source is down.
        if (!TryRead(parameters, out var wireSecurity, out var security, out var period, out var adjustment, out var range, out var fields, out var error))
            return DshHostApi.Fail(error);
        if (!source.IsAvailable) return DshHostApi.Fail("host_candle_unavailable");
        try
        {
            var data = await source.RequestAsync(security!, period!, adjustment, range!, fields, token);
            return DshHostApi.Ok(DshWireResponseFactory.NormalizeCandleRows(wireSecurity, period!, adjustment, data));
        }
        catch (OperationCanceledException) { return DshHostApi.Fail("host_candle_cancelled"); }
        catch (DshCandleLimitException) { return DshHostApi.Fail(Limit); }
        catch (GalvaRiaException ex) when (ex.IsTimeout) { return DshHostApi.Fail("host_candle_timeout"); }
        catch (GalvaRiaException ex) when (ex.IsCancelled) { return DshHostApi.Fail("host_candle_cancelled"); }
        catch (GalvaRiaException ex) when (ex.IsUnsupported) { return DshHostApi.Fail(Unsupported); }
        catch (GalvaRiaException) { return DshHostApi.Fail("host_candle_request_failed"); }
        catch { return DshHostApi.Fail("host_candle_request_failed"); }
    }

    /// <summary>
    /// Period codes not listed here are rejected. A missing "period" defaults to 0, which is not
    /// listed, so a period is required in practice.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, Period> PeriodMap = new Dictionary<int, Period>
    { [5]=Periods.day,[11]=Periods.week,[12]=Periods.month,[15]=Periods.one_min,[16]=Periods.five_min,[17]=Periods.fifteen_min,[18]=Periods.thirty_min,[19]=Periods.sixty_min };
    /// <summary>
    /// Markets that accept ranges with an endTime. Matching is ordinal, so case must match exactly.
    /// </summary>
    internal static readonly IReadOnlySet<string> RangeMarkets = new HashSet<string>(StringComparer.Ordinal)
    { "USHA","USHB","USHT","USZA","USZB","USZP","USHI","USZI","USTI","USHJ","USZJ","USHD","USZD","UCFS","UCFD","UCFZ","UDEF","UIFF","UGFF","USGG","UCFI","UCFX","USOO","UZOO","UCFT","UDLO","UCFL","UZCO","UGFO","UIFB" };

    private static bool TryRead(JsonElement parameters, out DshRealtimeSecurity? wireSecurity, out Security? security, out Period? period, out RightStatus adjustment, out DshCandleRange? range, out List<QuoteField> fields, out string error)
    {
        wireSecurity = null; security = null; period = null; adjustment = RightStatus.Exclude; range = null;
        fields = new List<QuoteField>(); error = Invalid;
        // A max of 1 means exactly one security. Two securities yield
        // "host_candle_limit_exceeded"; an empty array yields the invalid error.
        if (!HasOnly(parameters, "securities", "fields", "period", "adjustType", "timeRange") ||
            !DshHostApi.TryReadProperty(parameters, "securities", out var secs) ||
            !DshHostApi.TryReadSecurities(secs, 1, "host_candle", out var securities, out error)) return false;
        wireSecurity = securities[0];
        error = Invalid;
        // The market must be exactly four non-whitespace characters and resolve to an instrument
        // type. That type is used later to block price adjustment for futures and options.
        if (!HasOnly(secs[0], "market", "code") || wireSecurity.Market.Length != 4 ||
            wireSecurity.Market.Any(char.IsWhiteSpace) ||
            !GalvaRia.Interface.Capabilities.CapabilityMarketInstrumentTypes.TryResolve(wireSecurity.Market, out var instrument) ||
            !IsCandleCode(wireSecurity)) return false;
        security = new Security(wireSecurity.Market, wireSecurity.Code);
        // A missing adjustType defaults to 0; 0, 1 and 2 map to Exclude, Forward and Backward. Any
        // other value is invalid.
        if (Security.IsNullOrBad(security) || !DshHostApi.TryReadOptionalInt(parameters, "period", 0, out var periodCode) ||
            !PeriodMap.TryGetValue(periodCode, out var mapped) ||
            !DshHostApi.TryReadOptionalInt(parameters, "adjustType", 0, out var adjustCode) || adjustCode is < 0 or > 2) return false;
        period = mapped; adjustment = adjustCode switch { 0 => RightStatus.Exclude, 1 => RightStatus.Forward, _ => RightStatus.Backward };
        if (!DshHostApi.TryReadProperty(parameters, "fields", out var fieldArray) || fieldArray.ValueKind != JsonValueKind.Array || fieldArray.GetArrayLength() == 0) return false;
        if (fieldArray.GetArrayLength() > 32) { error = Limit; return false; }
        foreach (var element in fieldArray.EnumerateArray())
        {
            // IDs must be positive uint32 numbers, and ID 10 is rejected with its own error.
            // Duplicates are dropped while keeping first-seen order, so [1,2,1] becomes [1,2].
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetUInt32(out var id) || id == 0) return false;
            if (id == 10) { error = UnsupportedField; return false; }
            if (!fields.Any(item => item.FieldID == id)) fields.Add(new QuoteField(id, string.Empty, Models.FieldDataType.Text, 1));
        }
        if (!DshHostApi.TryReadProperty(parameters, "timeRange", out var rangeElement) || !TryReadRange(rangeElement, security, period, out range, out error)) return false;
        // This runs after the range is read, so range errors take precedence. Adjusted data is
        // refused for futures, options and the UCVI and UCFI markets.
        if (adjustment != RightStatus.Exclude && (instrument == "future" || instrument == "option" || security.Market.ToString() is "UCVI" or "UCFI")) { error = Unsupported; return false; }
        return true;
    }

    private static bool IsCandleCode(DshRealtimeSecurity security)
    {
        // An '@' prefix is accepted only for UCMN, compared case-insensitively, and must be
        // followed by at least one ASCII letter or digit. TryReadString already guarantees the
        // code is non-empty.
        if (security.Code[0] == '@')
            return security.Market.Equals("UCMN",StringComparison.OrdinalIgnoreCase) && security.Code.Length > 1 && security.Code.Skip(1).All(char.IsAsciiLetterOrDigit);
        return security.Code.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_');
    }

    private static bool TryReadRange(JsonElement input, Security? security, Period? period, out DshCandleRange? range, out string error)
    {
        range = null; error = Invalid;
        if (!HasOnly(input, "offset", "toLatest", "beginTime", "endTime", "tradeDate")) return false;
        var hasOffset = input.TryGetProperty("offset", out var offsetElement);
        var hasLatest = input.TryGetProperty("toLatest", out var latestElement);
        var hasBegin = input.TryGetProperty("beginTime", out var beginElement);
        var hasEnd = input.TryGetProperty("endTime", out var endElement);
        var hasDate = input.TryGetProperty("tradeDate", out var tradeDateElement);
        var offset = 0; var toLatest = false; long begin = 0, end = 0;
        var tradeDate = default(DateTime);
        // Shape errors come first and report Invalid. Next come offset above MaxBars (Limit) and
        // begin after end (Invalid). Unsupported combinations are checked last.
        if (hasOffset && (offsetElement.ValueKind != JsonValueKind.Number || !offsetElement.TryGetInt32(out offset) || offset <= 0) ||
            hasLatest && latestElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
            hasBegin && !TryUnix(beginElement, out begin) || hasEnd && !TryUnix(endElement, out end) ||
            hasDate && (tradeDateElement.ValueKind != JsonValueKind.Number || !tradeDateElement.TryGetInt32(out var yyyymmdd) ||
                        !TimeHelper.TryParseCompactDate(yyyymmdd.ToString(CultureInfo.InvariantCulture), out tradeDate))) return false;
        if (hasOffset && offset > MaxBars) { error = Limit; return false; }
        if (hasBegin && hasEnd && begin > end) return false;
        if (hasLatest) toLatest = latestElement.GetBoolean();
        // Only three shapes pass: offset with toLatest true, offset with endTime (toLatest absent
        // or false), or beginTime with endTime. A tradeDate always fails.
        error = Unsupported;
        if (hasDate) return false;
        if (hasOffset && hasBegin) return false;
        if (toLatest && (hasBegin || hasEnd)) return false;
        if (!hasOffset && hasLatest) return false;
        if (hasOffset && !toLatest && !hasEnd) return false;
        if (!hasOffset && (!hasBegin || !hasEnd)) return false;
        if (hasEnd)
        {
            // Boundaries must be exact. For a minute period, 1700000040 passes because it divides
            // by 60, while 1700000000 leaves 20 and fails. Longer periods need midnight after
            // legacy conversion.
            if (!RangeMarkets.Contains(security!.Market.ToString()) || !HasExactBoundary(end, period!) || (hasBegin && !HasExactBoundary(begin, period!))) return false;
        }
        // With toLatest the end is sent as "0" rather than an encoded time. Count-based ranges
        // carry no start time.
        range = new DshCandleRange(hasOffset ? offset : null, hasBegin ? EncodeTime(begin, period!) : null, toLatest ? "0" : EncodeTime(end, period!));
        return true;
    }
    private static bool TryUnix(JsonElement value, out long seconds)
    {
        seconds = 0;
        // Accepts only positive whole numbers that fit in Int64 and do not exceed the fixed upper
        // bound.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out seconds) && seconds > 0 && seconds <= 5869555199L;
    }
    private static bool HasExactBoundary(long seconds, Period period) => period.IsMinute ? seconds % 60 == 0 : TimeHelper.FromLegacyUnixSeconds(seconds).TimeOfDay == TimeSpan.Zero;
    /// <summary>
    /// Minute periods use the Garvitia time encoding. Longer periods use an eight-digit yyyyMMdd
    /// string.
    /// </summary>
    private static string EncodeTime(long seconds, Period period)
    {
        var date = TimeHelper.FromLegacyUnixSeconds(seconds);
        return period.IsMinute ? GarvitiaTimeCodec.ToGarvitiaTime(date).ToString(CultureInfo.InvariantCulture)
            : date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Absent keys are allowed. Comparing the distinct count with the total count rejects an object
    /// that repeats a property name, which JsonElement would otherwise accept silently.
    /// </summary>
    private static bool HasOnly(JsonElement obj, params string[] allowed) => obj.ValueKind is JsonValueKind.Object &&
        obj.EnumerateObject().All(property => allowed.Contains(property.Name, StringComparer.Ordinal)) &&
        obj.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() == obj.EnumerateObject().Count();
}

/// <summary>
/// Thrown by DshCandleData.Project when a reply has too many bars; HandleAsync turns it into the
/// Limit error.
/// </summary>
internal sealed class DshCandleLimitException : Exception
{
    public DshCandleLimitException() { }
}
