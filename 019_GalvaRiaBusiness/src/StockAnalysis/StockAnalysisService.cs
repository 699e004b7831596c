/*
 * Reads stock analysis data for domestic stocks from HTTP endpoints and from a quote core, and
 * turns JSON text or candle rows into model records. Each public fetch first checks the security
 * with Validate, then gets text through HttpHelper (ReadAsync for single-response endpoints, a
 * paging loop for holding funds) and hands it to an internal static parser that throws
 * FormatException when the status or shape is wrong. Financial history comes instead from the
 * quote core's financial candle request, using FinancialFields as the column list, with bad or
 * non-finite values dropped. StockFinancialSeriesBuilder then turns those periods into a dated
 * series for one field with a year-over-year percentage, which a snapshot figure can override.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.Model.StockAnalysis;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.StockAnalysis
{
    public sealed class StockAnalysisService : IStockAnalysisService
    {
        /// <summary>
        /// Serves both as the column list sent with the financial candle request and as the list
        /// GetFinancialHistoryAsync walks when copying values; date_time is skipped there because
        /// it becomes the period's key.
        /// </summary>
        private static readonly QuoteField[] FinancialFields =
        [
            QuoteFields.date_time, QuoteFields.ZYYWSR, QuoteFields.ZYYWLR,
            QuoteFields.JLR, QuoteFields.zxjlr, QuoteFields.ZCZJ, QuoteFields.FZHJ,
            QuoteFields.total_shareholders_equity, QuoteFields.JYJE,
            QuoteFields.TZXJLJE, QuoteFields.CZXJLJE
        ];

        /// <summary>
        /// Used only by GetFinancialHistoryAsync; the HTTP-based reads go through static helpers
        /// and never touch it.
        /// </summary>
        private IQuoteDataCore core;

        public StockAnalysisService(IQuoteDataCore quote)
        {
            core = quote;
        }

        public async Task<IReadOnlyList<StockHoldingFund>> GetHoldingFundsAsync(
            Security security, CancellationToken cancellationToken = default)
        {
            Validate(security);
            List<StockHoldingFund> funds = [];
            // The exchange-traded list ("inner") is read completely before the other ("outer");
            // both go into one result list, and each fund carries the flag it was read with.
            foreach (bool exchangeTraded in new[] { true, false })
            {
                int received = 0;
                int? expected = null;
                // Duplicate detection restarts for each list, so one code may appear once in each
                // list but never twice within the same list.
                HashSet<string> codes = new(StringComparer.Ordinal);
                // Each list may take at most 100 pages; reaching page 100 without the running
                // count matching the total throws.
                for (int page = 1; page <= 100; page++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    HttpRequestResult response = await HttpHelper.GetAsync(
                        HttpEndpoints.Resolve(
                            UrlType.StockHoldingFundsUrl,
                            Uri.EscapeDataString(MarketEx.GetOldIdOrNewMarket(security.Market)),
                            Uri.EscapeDataString(security.Code.ToString()),
                            exchangeTraded ? "inner" : "outer",
                            page),
                        "application/x-www-form-urlencoded", 10000,
                        cancellationToken: cancellationToken,
                        maxResponseBytes: 2097152).ConfigureAwait(false);
                    if (!response.IsSuccess)
                        throw new InvalidOperationException("持股基金读取失败，请重试");
                    var parsed = ParseHoldingFundPage(response.GetString(), exchangeTraded);
                    // The first page's total is pinned, and any later page reporting a different
                    // total means the list changed during the read; totals above 10000 are refused
                    // outright. Because && binds tighter than ||, the size check applies on every
                    // page, including the first.
                    if (expected != null && expected != parsed.Total ||
                        parsed.Total > 10000)
                        throw new InvalidOperationException("持股基金名单发生变化或超出读取范围，请重试");
                    expected = parsed.Total;
                    foreach (StockHoldingFund fund in parsed.Funds)
                    {
                        if (!codes.Add(fund.Code))
                            throw new InvalidOperationException("持股基金分页重复，请重试");
                        funds.Add(fund);
                    }
                    received += parsed.Funds.Count;
                    // Normal exit: a total of 45 served as pages of 20, 20 and 5 gives received
                    // 20, 40, 45 and stops after page 3. A total of 0, including the statuses that
                    // ParseHoldingFundPage maps to an empty list, ends on page 1 with received 0.
                    if (received == parsed.Total) break;
                    // An empty page before the total is reached, a count that overshoots, or the
                    // page cap all mean the list cannot be completed, so the whole read fails
                    // rather than returning a partial list.
                    if (parsed.Funds.Count == 0 || received > parsed.Total || page == 100)
                        throw new InvalidOperationException("持股基金名单未完整返回，请重试");
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            return funds;
        }

        /// <summary>
        /// Parses one page and returns the server's total for the whole list together with only
        /// this page's rows.
        /// </summary>
        internal static (int Total, IReadOnlyList<StockHoldingFund> Funds)
            ParseHoldingFundPage(string json, bool exchangeTraded)
        {
            var root = JsonHelper.ParseObject(json) ?? throw new FormatException("持股基金响应不是有效对象");
            string status = root["status_code"]?.ToString();
            // Two specific status values are read as an empty list with total 0 instead of an
            // error.
            if (status is "-10002" or "-1002") return (0, Array.Empty<StockHoldingFund>());
            // A page holding more rows than the whole list's total is rejected as inconsistent.
            if (status != "0" || root["data"] is not System.Text.Json.Nodes.JsonArray rows ||
                !int.TryParse(root["total"]?.ToString(), out int total) || total < 0 ||
                rows.Count > total)
                throw new FormatException("持股基金接口未返回有效名单");
            List<StockHoldingFund> funds = new();
            foreach (var node in rows)
            {
                string code = node?["trade_code"]?.ToString();
                string name = node?["name"]?.ToString();
                // Code and name are required on every row, while the three numeric fields become
                // null when Number cannot parse them.
                if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
                    throw new FormatException("持股基金名单缺少代码或名称");
                funds.Add(new StockHoldingFund(
                    code, name, exchangeTraded, Number(node?["quote"]),
                    Number(node?["hold_change"]), Number(node?["scale_rate"])));
            }
            return (total, funds);
        }

        public async Task<StockFinancialSnapshot> GetFinancialSnapshotAsync(
            Security security, CancellationToken cancellationToken = default) =>
            ParseFinancialSnapshot(await ReadAsync(UrlType.StockFinancialSnapshotUrl, security, cancellationToken).ConfigureAwait(false));

        public async Task<IReadOnlyList<StockFinancialInsight>> GetFinancialInsightsAsync(
            Security security, CancellationToken cancellationToken = default) =>
            ParseFinancialInsights(await ReadAsync(UrlType.StockFinancialInsightsUrl, security, cancellationToken).ConfigureAwait(false));

        /// <summary>
        /// The requested code is passed on so ParseLimitUp can reject a response that describes
        /// another security.
        /// </summary>
        public async Task<StockLimitUpSnapshot> GetLimitUpAsync(
            Security security, CancellationToken cancellationToken = default) =>
            ParseLimitUp(await ReadAsync(UrlType.StockLimitUpGeneUrl, security, cancellationToken).ConfigureAwait(false), security.Code.ToString());

        public async Task<IReadOnlyList<StockFinancialPeriod>> GetFinancialHistoryAsync(
            Security security, CancellationToken cancellationToken = default)
        {
            Validate(security);
            // WaitAsync lets the token end the wait, but the token is not handed to
            // RequestCandleV2 itself.
            ICandleReplyData reply = await core.RequestCandleV2(
                    security, Periods.candle_financial, "0", "0",
                    FinancialFields, new RightArgs())
                .WaitAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (reply?.data == null) throw new InvalidOperationException("财务报告期行情暂不可用");
            List<StockFinancialPeriod> periods = new();
            foreach (Dictionary<QuoteField, FieldValue> row in reply.data)
            {
                // Rows without a usable date are skipped; the date may arrive as a DateTime or as
                // text that ParseDate handles.
                if (!row.TryGetValue(QuoteFields.date_time, out var dateValue) ||
                    dateValue.IsBad) continue;
                var date = dateValue.value is DateTime dateTime
                    ? DateOnly.FromDateTime(dateTime)
                    : ParseDate(dateValue.ValueAsString());
                if (date is not { } reportDate) continue;
                Dictionary<QuoteField, double> values = new();
                foreach (QuoteField field in FinancialFields)
                {
                    if (field == QuoteFields.date_time ||
                        !row.TryGetValue(field, out var value) || value.IsBad) continue;
                    double number = value.ValueAsDouble();
                    // Non-finite numbers and the two extreme values double.MinValue and
                    // -float.MaxValue are left out, so a field absent from the period's dictionary
                    // simply means no value and never reaches the series.
                    if (double.IsFinite(number) && number != double.MinValue &&
                        number != -(double)float.MaxValue) values[field] = number;
                }
                periods.Add(new StockFinancialPeriod(reportDate, values));
            }
            // DistinctBy keeps the first row seen for each report date in reply order, and the
            // result is sorted oldest first.
            return periods.DistinctBy(period => period.ReportDate)
                .OrderBy(period => period.ReportDate).ToArray();
        }

        private static void Validate(Security security)
        {
            if (!SupportsSecurity(security))
                throw new ArgumentException("仅支持境内股票", nameof(security));
        }

        /// <summary>
        /// A security is accepted when it is neither null nor bad and its market is one of the
        /// seven listed.
        /// </summary>
        public static bool SupportsSecurity(Security security) =>
            !Security.IsNullOrBad(security) && security.Market.IsOneOf(
                Markets.ShanghaiStockA, Markets.ShenzhenStockA,
                Markets.ShanghaiRisk, Markets.QuitArrange,
                Markets.ShanghaiCDR, Markets.ShenzhenCDR, Markets.USTM);

        /// <summary>
        /// Shared single-request fetch for the snapshot, insights and limit-up endpoints, with
        /// responses capped at 2097152 bytes (2 MiB).
        /// </summary>
        private static async Task<string> ReadAsync(
            UrlType endpoint, Security security, CancellationToken token)
        {
            Validate(security);
            HttpRequestResult response = await HttpHelper.GetAsync(
                HttpEndpoints.Resolve(endpoint, Uri.EscapeDataString(security.Code.ToString())),
                "application/x-www-form-urlencoded", 10000,
                cancellationToken: token, maxResponseBytes: 2097152).ConfigureAwait(false);
            // Cancellation is checked before success, so a cancelled call reports cancellation
            // rather than the unavailable-service error.
            token.ThrowIfCancellationRequested();
            if (!response.IsSuccess) throw new InvalidOperationException("股票分析服务暂不可用");
            return response.GetString();
        }

        internal static StockFinancialSnapshot ParseFinancialSnapshot(string json)
        {
            var root = JsonHelper.ParseObject(json) ?? throw new FormatException("财务响应不是有效对象");
            // Comparing ToString to "0" accepts the status whether the JSON carries it as a number
            // or as a string.
            if (root["status_code"]?.ToString() != "0" || root["data"] is not System.Text.Json.Nodes.JsonObject data ||
                data["index_list"] is not System.Text.Json.Nodes.JsonArray list)
                throw new FormatException("财务接口未返回有效指标");
            // Metrics without a name are dropped; an unparseable value becomes null and a missing
            // unit becomes an empty string.
            var metrics = list.OfType<System.Text.Json.Nodes.JsonObject>()
                .Where(item => !string.IsNullOrWhiteSpace(item["index_name"]?.ToString()))
                .Select(item => new StockFinancialMetric(
                    item["index_name"].ToString(), Number(item["value"]), item["unit"]?.ToString() ?? string.Empty))
                .ToArray();
            // The report date is null when it is missing or cannot be parsed, which also stops
            // ReportedYearOverYear from matching any date.
            return new StockFinancialSnapshot(
                ParseDate(data["report_data"]?["report"]?.ToString()), metrics);
        }

        internal static IReadOnlyList<StockFinancialInsight> ParseFinancialInsights(string json)
        {
            var root = JsonHelper.ParseObject(json) ?? throw new FormatException("财务解读响应不是有效对象");
            // This endpoint signals success through "code" rather than "status_code".
            if (root["code"]?.ToString() != "0" || root["data"] is not System.Text.Json.Nodes.JsonArray data)
                throw new FormatException("财务解读接口未返回有效数据");
            // Items are mapped first and then filtered, so only entries with an empty or missing
            // module are dropped.
            return data.OfType<System.Text.Json.Nodes.JsonObject>()
                .Select(item => new StockFinancialInsight(
                    item["module"]?.ToString() ?? string.Empty,
                    item["properties"]?.ToString() ?? string.Empty,
                    item["value"]?.ToString() ?? string.Empty))
                .Where(item => item.Module.Length > 0).ToArray();
        }

        internal static StockLimitUpSnapshot ParseLimitUp(string json, string expectedCode)
        {
            var root = JsonHelper.ParseObject(json) ?? throw new FormatException("股性响应不是有效对象");
            if (root["err_code"]?.ToString() != "0" ||
                root["data"] is not System.Text.Json.Nodes.JsonObject data ||
                data["stock_code"]?.ToString() != expectedCode)
                throw new FormatException("股性接口未返回当前证券数据");
            // limitup_data is turned back into text and parsed a second time, so it works whether
            // the server sends a JSON-encoded string or an inline array; missing or empty text
            // means no records.
            string text = data["limitup_data"]?.ToString() ?? string.Empty;
            var rows = text.Length == 0
                ? new System.Text.Json.Nodes.JsonArray()
                : JsonHelper.ParseArray(text) ?? throw new FormatException("股性触板记录格式错误");
            List<StockLimitUpRecord> records = new();
            foreach (var node in rows.OfType<System.Text.Json.Nodes.JsonObject>())
            {
                // Records whose date cannot be parsed are skipped; the rest are returned newest
                // first.
                if (ParseDate(node["date"]?.ToString()) is not { } date) continue;
                records.Add(new StockLimitUpRecord(
                    date, node["desc"]?.ToString() ?? string.Empty,
                    node["reason"]?.ToString() ?? string.Empty));
            }
            // Percent maps the exact text "-1.00" to null, as it does any unparseable value; Count
            // gives null for non-integers and for negative numbers.
            decimal? Percent(string key) => data[key]?.ToString() == "-1.00" ? null : Number(data[key]);
            int? Count(string key) => int.TryParse(data[key]?.ToString(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int value) && value >= 0 ? value : null;
            return new StockLimitUpSnapshot(
                expectedCode, ParseDate(data["updated_at"]?.ToString()), Count("limitup_times"),
                Count("natural_limitup_times"), Count("hit_times"),
                Percent("high_probability"), Percent("average_openincome"),
                Percent("nextday_rise_rate"), Percent("avg_rise_rate"),
                records.OrderByDescending(record => record.Date).ToArray());
        }

        /// <summary>
        /// Uses invariant culture with NumberStyles.Float, so "1.5" and "1.5e3" parse, while
        /// "1,234" fails because thousands separators are not allowed, giving null.
        /// </summary>
        private static decimal? Number(System.Text.Json.Nodes.JsonNode node) =>
            decimal.TryParse(node?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value) ? value : null;

        /// <summary>
        /// Tries the compact eight-digit yyyyMMdd form first, then a general invariant-culture
        /// parse whose time part is discarded; null or unparseable text gives null.
        /// </summary>
        private static DateOnly? ParseDate(string value)
        {
            if (DateOnly.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateOnly parsed)) return parsed;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out DateTime date) ? DateOnly.FromDateTime(date) : null;
        }
    }

    public static class StockFinancialSeriesBuilder
    {
        public static IReadOnlyList<StockFinancialPoint> Build(
            IReadOnlyList<StockFinancialPeriod> periods, QuoteField field,
            int? month, StockFinancialSnapshot snapshot = null)
        {
            // Only quarter-end months are allowed as a filter; null keeps every month.
            if (month is not (null or 3 or 6 or 9 or 12))
                throw new ArgumentOutOfRangeException(nameof(month));
            // Only JLR with no month filter keeps report dates that are not quarter ends.
            bool includeOtherDates = field == QuoteFields.JLR && !month.HasValue;
            Dictionary<DateOnly, double> values = new();
            void Add(QuoteField sourceField)
            {
                foreach (StockFinancialPeriod item in periods)
                {
                    DateOnly date = item.ReportDate;
                    if (month.HasValue && date.Month != month) continue;
                    // A standard date is a calendar quarter end: March 31, June 30, September 30
                    // or December 31.
                    bool standard = date.Month switch
                    {
                        3 or 12 when date.Day == 31 => true,
                        6 or 9 when date.Day == 30 => true,
                        _ => false
                    };
                    if ((includeOtherDates || standard) &&
                        item.Values.TryGetValue(sourceField, out double value))
                        values[date] = value;
                }
            }
            Add(field);
            // zxjlr is added after JLR, so on a shared date its value overwrites JLR's, and it
            // also fills dates JLR lacks.
            if (field == QuoteFields.JLR) Add(QuoteFields.zxjlr);
            // Year-over-year compares against the same date one year earlier: 120 against 100
            // gives (120 - 100) / 100 * 100 = 20, and -25 against -50 gives 25 / 50 * 100 = 50,
            // since dividing by the absolute prior keeps the sign of the change. A missing or zero
            // prior gives 0.
            return values.OrderBy(pair => pair.Key).Select(pair =>
            {
                double? reported = ReportedYearOverYear(snapshot, pair.Key, field);
                return new StockFinancialPoint(
                    pair.Key, pair.Value,
                    reported ?? (values.TryGetValue(pair.Key.AddYears(-1), out double prior) && prior != 0
                        ? (pair.Value - prior) / Math.Abs(prior) * 100.0
                        : 0));
            }).ToArray();
        }

        /// <summary>
        /// A reported figure overrides the computed one only for ZYYWSR (revenue), only on the
        /// snapshot's own report date, and only from the metric named 总营收同比 with unit %.
        /// </summary>
        private static double? ReportedYearOverYear(
            StockFinancialSnapshot snapshot, DateOnly date, QuoteField field)
        {
            // A null snapshot yields a null ReportDate, which never equals a date, so no override
            // applies.
            if (snapshot?.ReportDate != date ||
                field != QuoteFields.ZYYWSR) return null;
            // The first matching metric wins, and a metric with a null value falls back to the
            // computed percentage.
            decimal? value = snapshot.Metrics.FirstOrDefault(item =>
                item.Name == "总营收同比" && item.Unit == "%")?.Value;
            return value.HasValue ? (double?)value.Value : null;
        }
    }
}
