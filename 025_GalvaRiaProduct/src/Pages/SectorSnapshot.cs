/*
 * Gathers data for a sector page: a description text fetched by an HTTP POST, plus names, leader
 * rows, single realtime numbers and per-day series read through IQuoteDataCore. The public methods
 * do not call each other, except that YearToDateAsync uses RealtimeNumberAsync and the "zf" case
 * of DailyRotationValuesAsync uses DailyPercentsAsync. They share no state besides the LatestEnd
 * constant. Day series are keyed by an eight-digit string built from each candle's date_time.
 * Missing, bad or non-finite quote values become null or NaN or are dropped, while the description
 * request throws on a failed response or an unexpected body.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;
internal static class SectorSnapshot
{
    /// <summary>
    /// Passed as the newest setting of the description request and as the end argument of every
    /// candle request.
    /// </summary>
    private const string LatestEnd = "0";
    public static async Task<string> DescriptionAsync(Security security, CancellationToken token)
    {
        // The same market-prefixed string filters the request and later picks the matching row
        // from the response, so both uses must stay identical.
        string code = $"{MarketEx.GetOldIdOrNewMarket(security.Market)}:{security.Code}";
        string body = JsonHelper.SerializeObjectByModelOrThrow(new
        {
            stockList = new { filters = new[] { new { name = "stock_code", value = new[] { code } } } },
            indexInfo = new[] { new { indexId = "F10-ind_decription", period = "SNAPSHOT", newest = LatestEnd } },
            stockListParam = new { trustStatus = 1, pageSize = 0 }
        });
        string cookie = await CookieManager.ForceGetCookie().WaitAsync(token);
        var response = await HttpHelper.PostAsync(HttpEndpoints.Resolve(UrlType.SectorIntroductionUrl), Encoding.UTF8.GetBytes(body), "application/json", 10000, cookie, new Dictionary<string,string>{["Source-Id"]="privotec-block-brief-info",["Platform"]="mac"}, token, 2_097_152, true, true);
        // Checks cancellation again after the POST returns, so a cancelled token stops the method
        // before any parsing.
        token.ThrowIfCancellationRequested();
        if (!response.IsSuccess) throw new InvalidOperationException("板块简介请求失败");
        JsonObject? root = JsonHelper.ParseObject(response.GetString(null));
        // A null root, a status_code other than "0", or a missing data.indexes or data.data array
        // all raise FormatException rather than returning null.
        if (root?["status_code"]?.ToString() != "0" || root["data"]?["indexes"] is not JsonArray indexes || root["data"]?["data"] is not JsonArray rows) throw new FormatException("板块简介未返回成功数据");
        JsonArray? values = rows.OfType<JsonObject>().FirstOrDefault(item => item["code"]?.ToString() == code)?["values"] as JsonArray;
        if (values == null) return null;
        // Each value's idx points into the indexes array. A non-numeric or out-of-range idx is
        // skipped, and the first value whose index_id is the description indicator is returned. If
        // none matches, the method returns null.
        foreach (JsonObject value in values.OfType<JsonObject>())
            if (int.TryParse(value["idx"]?.ToString(), out int index) && index >= 0 && index < indexes.Count && indexes[index]?["index_id"]?.ToString() == "F10-ind_decription") return value["value"]?.ToString();
        return null;
    }
    public static async Task<string> NameAsync(IQuoteDataCore quote, Security security)
    {
        var data = (await quote.RequestRealtimeV2(security, [QuoteFields.security_name]))?.data;
        // Returns null when the response, the security or the name field is absent; otherwise it
        // returns the name converted with invariant culture and trimmed.
        return data != null && data.TryGetValue(security, out var values) && values.TryGetValue(QuoteFields.security_name, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() : null;
    }
    public static async Task<List<HushenjingLeader>> LeadersAsync(IQuoteDataCore quote, IReadOnlyList<Security> top)
    {
        var result = new List<HushenjingLeader>();
        if (top.Count == 0) return result;
        var data = (await quote.RequestRealtimeV2(top, [QuoteFields.security_name, QuoteFields.rise_percentage]))?.data;
        if (data == null) return result;
        // Iterates top rather than the response so the leaders keep the caller's order. Securities
        // absent from the response are skipped, so the result can be shorter than top.
        foreach (Security security in top)
            if (data.TryGetValue(security, out var values))
            {
                string name = values.TryGetValue(QuoteFields.security_name, out var n) ? Convert.ToString(n, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty : string.Empty;
                double? percent = values.TryGetValue(QuoteFields.rise_percentage, out var p) ? ToDouble(p) : null;
                // A blank or missing name falls back to the security code. The percent is null
                // when the field is missing or unparseable.
                result.Add(new HushenjingLeader(name.Length == 0 ? security.Code.ToString() : name, string.Empty, HushenjingListModel.FormatPercent(percent)));
            }
        return result;
    }

    public static async Task<double?> YearToDateAsync(IQuoteDataCore quote, Security security) =>
        await RealtimeNumberAsync(quote, security, QuoteFields.NCZJ);

    public static async Task<double?> RealtimeNumberAsync(IQuoteDataCore quote, Security security, QuoteField field)
    {
        var data = (await quote.RequestRealtimeV2(security, [field]))?.data;
        if (data == null || !data.TryGetValue(security, out var values) || !values.TryGetValue(field, out var value)) return null;
        var fieldValue = new FieldValue(value);
        double number = fieldValue.ValueAsDouble();
        // Bad values and non-finite numbers both become null, so callers never see NaN or
        // infinity.
        return fieldValue.IsBad || !double.IsFinite(number) ? null : number;
    }

    public static async Task<IReadOnlyDictionary<string, double>> DailyPercentsAsync(IQuoteDataCore quote, Security security, int count)
    {
        var data = (await quote.RequestCandleV2(security, Periods.day, count, LatestEnd, [QuoteFields.close, QuoteFields.date_time], new RightArgs()))?.data;
        // A missing close becomes NaN before being passed to DailyPercents. A null response yields
        // an empty dictionary.
        return data == null ? new Dictionary<string, double>() : HushenjingListModel.DailyPercents(data.Select(item => (DateKey(item), item.TryGetValue(QuoteFields.close, out var close) ? close.ValueAsDouble() : double.NaN)));
    }

    public static async Task<IReadOnlyDictionary<string, double>> DailyRotationValuesAsync(IQuoteDataCore quote, Security security, int count, string field)
    {
        if (field == "zf") return await DailyPercentsAsync(quote, security, count);
        // An unsupported field throws before any request is sent.
        QuoteField valueField = field switch
        {
            "zf5" => QuoteFields.close,
            "numRatio" => QuoteFields.rise_count,
            "riseLimCnt" => QuoteFields.m_nflag,
            "zljlr" => QuoteFields.DDE_MONEY,
            "cjje" => QuoteFields.transaction_amount,
            _ => throw new ArgumentException("不支持的轮动指标", nameof(field)),
        };
        QuoteField[] fields = field == "numRatio"
            ? [QuoteFields.date_time, valueField, QuoteFields.fall_count]
            : [QuoteFields.date_time, valueField];
        // Requests extra rows for zf5 because each value needs the close from five rows earlier.
        var data = (await quote.RequestCandleV2(security, Periods.day, field == "zf5" ? count + 4 : count, LatestEnd, fields, new RightArgs()))?.data;
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        if (data == null) return result;
        // Rows without a date key are dropped. Ordinal sorting of eight-digit keys puts the rows
        // in date order, which the zf5 lookback relies on.
        var rows = data.Select(item => (DateKey: DateKey(item), Row: item)).Where(item => item.DateKey != null).OrderBy(item => item.DateKey, StringComparer.Ordinal).ToArray();
        for (int index = 0; index < rows.Length; index++)
        {
            double value = FiniteOrNaN(rows[index].Row, valueField);
            if (field == "zf5")
            {
                // For example, a close of 110 with 100 five rows earlier gives (110/100 - 1) * 100
                // = 10. The first five rows, or a non-positive earlier close, give NaN.
                double previous = index >= 5 ? FiniteOrNaN(rows[index - 5].Row, valueField) : double.NaN;
                value = previous > 0 ? (value / previous - 1) * 100 : double.NaN;
            }
            else if (field == "numRatio")
            {
                double fallCount = FiniteOrNaN(rows[index].Row, QuoteFields.fall_count);
                // For example, 30 rises and 10 falls give 3; 5 rises and 0 falls give positive
                // infinity; 0 and 0 give 0/0 = NaN, which is skipped.
                value = value >= 0 && fallCount >= 0 ? value > 0 && fallCount == 0 ? double.PositiveInfinity : value / fallCount : double.NaN;
            }
            // NaN results are omitted but infinity is kept. A repeated date key keeps the later
            // row's value.
            if (!double.IsNaN(value)) result[rows[index].DateKey!] = value;
        }
        return result;
    }

    /// <summary>
    /// Keeps only the digits of date_time and takes the first eight. A missing field or fewer than
    /// eight digits yields null.
    /// </summary>
    private static string DateKey(IReadOnlyDictionary<QuoteField, FieldValue> item) => item.TryGetValue(QuoteFields.date_time, out var time) ? new string(time.ValueAsString().Where(char.IsDigit).ToArray()) is { Length: >= 8 } digits ? digits[..8] : null : null;

    /// <summary>
    /// 将行情原始值安全转换为 double；无法转换时返回 null。
    /// </summary>
    private static double? ToDouble(object value)
    {
        // A double passes through. Any other IConvertible is formatted and reparsed with invariant
        // culture, so numeric types and numeric strings convert, and unparseable text becomes
        // null.
        return value switch
        {
            null => null,
            double d => d,
            IConvertible convertible => double.TryParse(Convert.ToString(convertible, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double outValue)
                ? outValue
                : null,
            _ => null,
        };
    }

    /// <summary>
    /// A missing key, a bad value or a non-finite number all map to NaN, which callers use as the
    /// skip marker.
    /// </summary>
    internal static double FiniteOrNaN(IReadOnlyDictionary<QuoteField, FieldValue> values, QuoteField key) =>
        values.TryGetValue(key, out var value) && !value.IsBad && double.IsFinite(value.ValueAsDouble()) ? value.ValueAsDouble() : double.NaN;
}
