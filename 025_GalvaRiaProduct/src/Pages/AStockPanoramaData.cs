/*
 * Fetches one trading day's A-share market panorama statistics over HTTP and turns the JSON
 * replies into breadth, limit-pool, strength-trend and limit-statistics models. Each async method
 * builds its request through ReadAsync, passing the date as a yyyyMMdd key, and hands the raw text
 * to a parser. The parsers check the payload's update time against the requested day and throw
 * FormatException when the structure or values are invalid. The shared helpers Text, Number and
 * Count turn a missing or non-numeric field into an empty string or null, and the Parse methods
 * can also be called directly on a JSON string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages
{
    internal static class AStockPanoramaData
    {
        /// <summary>
        /// Index ranges into the 63-entry distribution array, contiguous from 0 to 62 with no gaps.
        /// Each range is summed into one bucket, and BucketLabels names the buckets by position,
        /// with (31, 31) as the single middle slot.
        /// </summary>
        private static readonly (int Start, int End)[] BucketRanges =
        {
            (0, 20), (21, 23), (24, 25), (26, 27), (28, 30),
            (31, 31), (32, 34), (35, 36), (37, 38), (39, 41), (42, 62)
        };
        /// <summary>
        /// Labels match BucketRanges by index, so both arrays must keep the same length and order.
        /// </summary>
        internal static readonly string[] BucketLabels =
        {
            ">10", "7~10", "5~7", "3~5", "0~3", "平",
            "0~3", "3~5", "5~7", "7~10", ">10"
        };
        private const string PoolScope = "HS,GEM2STAR";
        /// <summary>
        /// Sent unchanged as the field list; continue_num, 330324 and 330333 are also the sort keys
        /// that PoolAsync chooses between.
        /// </summary>
        private const string PoolFields = "10,19,48,55,9001,9002,9003,199112,133970,133971,330323,330325,330324,330329,330333,330334,3475914,1968584,3541450,continue_num";

        internal static async Task<PanoramaBreadth> BreadthAsync(DateTime date, CancellationToken token)
            => ParseBreadth(await ReadAsync(UrlType.MarketBreadthDistributionUrl, token, Key(date)), date);

        internal static PanoramaBreadth ParseBreadth(string json, DateTime date)
        {
            using var document = JsonHelper.ParseDocument(json);
            var result = Success(document.RootElement).GetProperty("result");
            var distribution = result.GetProperty("distribution").EnumerateArray().Select(value =>
            {
                // A single negative or non-integer entry fails the whole parse rather than being
                // skipped.
                if (!value.TryGetInt32(out var count) || count < 0) throw new FormatException("涨跌分布包含无效计数");
                return count;
            }).ToArray();
            // Exactly 63 entries are required because the last range ends at index 62; a shorter
            // array would otherwise be summed short without any error.
            if (distribution.Length != 63) throw new FormatException("涨跌分布档位不完整");
            var timestamp = Timestamp(result, "last_update_time", "yyyy-MM-dd HH:mm:ss", date);
            // For example, range (21, 23) skips 21 entries and takes 3, summing indexes 21, 22 and
            // 23.
            var buckets = BucketRanges.Select(range =>
                distribution.Skip(range.Start).Take(range.End - range.Start + 1).Sum()).ToArray();
            // Count gives null when limit_up or limit_down is absent or is not a whole
            // non-negative number.
            return new PanoramaBreadth(buckets, timestamp,
                Count(result, "limit_up"), Count(result, "limit_down"));
        }

        internal static async Task<PanoramaLimitPool> PoolAsync(string strategy, DateTime date, CancellationToken token)
        {
            // Only these four strategy names are accepted; any other value throws before any
            // request is made.
            if (strategy is not ("limit_up_pool" or "open_limit_up_pool" or "limit_down_pool" or "connect_limit_pool"))
                throw new ArgumentOutOfRangeException(nameof(strategy));
            var all = new List<PanoramaLimitStock>();
            var expected = 0;
            // Pages hold 100 rows and there are at most 100 pages, so a pool larger than 10,000
            // rows ends in the exception after the loop.
            for (var page = 1; page <= 100; page++)
            {
                // The connect pool is ordered by continue_num with flag 0, and the other pools by
                // their field id with flag 1.
                var order = strategy == "connect_limit_pool" ? "continue_num" :
                    strategy == "limit_down_pool" ? "330333" : "330324";
                var pageResult = ParsePool(await ReadAsync(UrlType.MarketLimitPoolUrl, token,
                    strategy, PoolScope, Key(date), PoolFields, order,
                    strategy != "connect_limit_pool" ? 1 : 0, 100, page));
                // The total reported by the latest page replaces the previous one.
                expected = pageResult.Total;
                var before = all.Count;
                // Stocks whose Security is already in the list are skipped, so overlapping pages
                // do not double count.
                all.AddRange(pageResult.Stocks.Where(stock => all.All(existing => existing.Security != stock.Security)));
                if (all.Count >= expected) return new PanoramaLimitPool(all, expected);
                // A page that is empty or adds nothing new ends the loop with an error instead of
                // requesting further pages.
                if (pageResult.Stocks.Count == 0 || all.Count == before) throw new FormatException("股票池分页未完整返回");
            }
            throw new FormatException("股票池分页超出合理范围");
        }

        internal static PanoramaLimitPool ParsePool(string json)
        {
            using var document = JsonHelper.ParseDocument(json);
            var data = Success(document.RootElement).GetProperty("data");
            var rows = data.GetProperty("data");
            var stocks = new List<PanoramaLimitStock>();
            foreach (var row in rows.EnumerateArray())
            {
                var code = Text(row, "code");
                // The old market id is mapped through MarketEx.ParseFromOldID, and an invalid
                // security aborts the whole page.
                var security = new Security(MarketEx.ParseFromOldID(Text(row, "market_id")), code);
                if (!Security.IsGood(security)) throw new FormatException("股票池包含无效证券");
                var boardCount = Count(row, "continue_num");
                var boardText = Text(row, "high_days");
                // When high_days is empty, a continue_num of 3 gives "3连板"; a count of 1, a null
                // count or any other case gives "首板".
                if (boardText.Length == 0 && boardCount is > 1) boardText = $"{boardCount}连板";
                else if (boardText.Length == 0) boardText = "首板";
                var limitedTime = Text(row, "first_limit_up_time");
                // Rows without a first limit-up time, such as those in the limit-down pool, fall
                // back to the first limit-down time.
                if (limitedTime.Length == 0) limitedTime = Text(row, "first_limit_down_time");
                var conceptsText = Text(row, "concept_tag");
                // concept_tag is split on newlines, each entry is trimmed, empty and repeated
                // entries are dropped, and the first six are kept in order.
                var concepts = conceptsText.Length == 0 ? [] :
                    conceptsText.Split(['\n'], StringSplitOptions.RemoveEmptyEntries)
                        .Select(concept => concept.Trim()).Where(concept => concept.Length > 0)
                        .Distinct().Take(6).ToArray();
                var limitUpTime = FormatLimitTime(limitedTime);
                var limitDownTime = FormatLimitTime(Text(row, "last_limit_down_time"));
                stocks.Add(new PanoramaLimitStock(security, Text(row, "name"), Number(row, "change_rate"), boardText,
                    Text(row, "reason_type"), limitUpTime, limitDownTime, boardCount, Count(row, "open_num"), concepts));
            }
            // The total comes from data.page.total, or falls back to the row count when page is
            // absent or total is not a valid count.
            var total = data.TryGetProperty("page", out var page) ? Count(page, "total") ?? stocks.Count : stocks.Count;
            if (total < stocks.Count) throw new FormatException("股票池总数无效");
            return new PanoramaLimitPool(stocks, total);
        }

        internal static async Task<PanoramaStrength> StrengthAsync(DateTime date, CancellationToken token)
            => ParseStrength(await ReadAsync(UrlType.MarketStrengthTrendUrl, token, Key(date)), date);

        internal static PanoramaStrength ParseStrength(string json, DateTime date)
        {
            using var document = JsonHelper.ParseDocument(json);
            var data = Success(document.RootElement).GetProperty("data");
            var timestamp = Timestamp(data, "update_time", "yyyyMMddHHmm", date);
            var keys = data.GetProperty("key_list").EnumerateArray().Select(value => value.GetString() ?? "").ToArray();
            var times = data.GetProperty("time").EnumerateArray().Select(value => value.GetString() ?? "").ToArray();
            var rows = data.GetProperty("info").EnumerateArray().ToArray();
            // Each time entry must line up with exactly one info row.
            if (times.Length != rows.Length) throw new FormatException("强弱分时时间与数值不匹配");
            return new PanoramaStrength(Series("zt"), Series("fyzzt"), Series("dt"), timestamp);

            IReadOnlyList<PanoramaPoint> Series(string key)
            {
                var index = Array.IndexOf(keys, key);
                if (index < 0) throw new FormatException("强弱分时缺少序列");
                var points = new List<PanoramaPoint>();
                for (var i = 0; i < times.Length; i++)
                {
                    // Every time must be in hh:mm form, and every row must be an array with one
                    // cell per key in key_list.
                    if (!TimeSpan.TryParseExact(times[i], @"hh\:mm", CultureInfo.InvariantCulture, out var time)
                        || rows[i].ValueKind != JsonValueKind.Array || rows[i].GetArrayLength() != keys.Length)
                        throw new FormatException("强弱分时格式无效");
                    // A non-numeric cell yields null, which passes the negative check and is
                    // stored as is.
                    var value = Numeric(rows[i][index]);
                    if (value < 0) throw new FormatException("强弱分时计数无效");
                    // The point time is the requested day plus the clock time, so "09:30" becomes
                    // 09:30 on that date.
                    points.Add(new PanoramaPoint(date.Date + time, value));
                }
                return points;
            }
        }

        internal static async Task<PanoramaLimitStatistics> LimitStatisticsAsync(DateTime date, CancellationToken token)
        {
            using var document = JsonHelper.ParseDocument(
                await ReadAsync(UrlType.MarketLimitStatisticsUrl, token, Key(date)));
            var root = document.RootElement;
            // Here the update time is read from the root object, and no status_code check is made.
            var timestamp = Timestamp(root, "update_time", "yyyyMMddHHmm", date);
            var data = root.GetProperty("data");
            var filling = Number(data, "jrfb");
            // The filling rate must be a fraction from 0 to 1; a missing value is null, which
            // passes this check.
            if (filling is < 0 or > 1) throw new FormatException("封板率无效");
            return new PanoramaLimitStatistics(filling,
                Count(data, "jrztgs"), Count(data, "jrdtgs"), timestamp);
        }

        internal static async Task<string> ReadAsync(UrlType type, CancellationToken token,
            params object[] args)
        {
            // Resolve fills the URL template for the given UrlType with args in the order the
            // callers pass them.
            var result = await HttpHelper.GetAsync(HttpEndpoints.Resolve(type, args),
                "application/x-www-form-urlencoded", 12000, null, null, token, 4 * 1024 * 1024, true, false).ConfigureAwait(false);
            // Checking again after the request stops a cancelled call before its reply is parsed.
            token.ThrowIfCancellationRequested();
            // Transport failure is reported as InvalidOperationException, kept apart from the
            // FormatException raised for bad payloads.
            if (!result.IsSuccess) throw new InvalidOperationException("行情统计服务暂不可用");
            return result.GetString();
        }
        internal static JsonElement Success(JsonElement root)
        {
            if (Text(root, "status_code") != "0") throw new FormatException("行情统计服务未返回成功数据");
            return root;
        }
        /// <summary>
        /// A missing or null field becomes an empty string; numbers and other kinds return their
        /// raw JSON text.
        /// </summary>
        internal static string Text(JsonElement row, string key)
            => row.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : string.Empty;
        internal static double? Number(JsonElement row, string key)
            => row.TryGetProperty(key, out var value) ? Numeric(value) : null;
        /// <summary>
        /// Parsing the text of the value with the invariant culture accepts both JSON numbers and
        /// numeric strings such as "12.5", and it rejects NaN and infinities.
        /// </summary>
        private static double? Numeric(JsonElement value)
            => double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : null;
        /// <summary>
        /// Only whole numbers from 0 to int.MaxValue count: 3.0 gives 3, while 2.5 and -1 both give
        /// null.
        /// </summary>
        private static int? Count(JsonElement row, string key)
        {
            var value = Number(row, key);
            return value is >= 0 and <= int.MaxValue && value == Math.Truncate(value.Value)
                ? (int)value.Value : null;
        }
        /// <summary>
        /// Throws when the field is missing, in the wrong format, or on a different day from the
        /// one requested.
        /// </summary>
        private static DateTime Timestamp(JsonElement row, string key, string format, DateTime date)
        {
            if (!DateTime.TryParseExact(Text(row, key), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) || value.Date != date.Date)
                throw new FormatException("行情统计日期不匹配");
            return value;
        }
        private static string FormatLimitTime(string stamp)
        {
            // The upper bound keeps the time within DateTimeOffset's range after the +8 hour
            // shift; zero, non-numeric or out-of-range input shows "--".
            if (!long.TryParse(stamp, out var seconds) || seconds is <= 0 or >= 253402271999)
                return "--";
            // Unix seconds are shown in UTC+8, so 3600 seconds becomes "09:00".
            return DateTimeOffset.FromUnixTimeSeconds(seconds).ToOffset(TimeSpan.FromHours(8))
                .ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        private static string Key(DateTime date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }
}
