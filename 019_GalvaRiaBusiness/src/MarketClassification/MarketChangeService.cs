/*
 * Fetches one day's market-change feed over HTTP and turns it into at most 30 events, newest
 * first. GetAsync builds the URL from the date as yyyyMMdd. On a failed response it logs and
 * returns an empty list; otherwise it passes the parsed JSON array to Parse. Parse walks rows,
 * then each row's info entries, then each entry's stock list.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.MarketClassification;

public sealed class MarketChangeService : IMarketChangeService
{
    /// <summary>
    /// A stock-list entry whose marketId equals this value is read as the event's sector, not as a
    /// stock.
    /// </summary>
    private const string SectorMarketId = "48";

    public async Task<IReadOnlyList<MarketChangeItem>> GetAsync(DateTime date, CancellationToken cancellationToken = default)
    {
        HttpRequestResult response = await HttpHelper.GetAsync(
            HttpEndpoints.Resolve(UrlType.MarketChangeDataUrl, date.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)),
            "application/x-www-form-urlencoded",
            8000,
            null,
            null,
            cancellationToken,
            1048576,
            true,
            false).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        if (!response.IsSuccess)
        {
            LogHelper.Quote.LogWarn($"[MarketChange] 异动文件读取失败: {response.StatusCode}");
            return [];
        }

        return Parse(JsonHelper.ParseArray(response.GetString()), date.Date);
    }

    internal static IReadOnlyList<MarketChangeItem> Parse(JsonArray? rows, DateTime date)
    {
        List<MarketChangeItem> items = [];

        // A null array or non-object elements are skipped, so malformed input yields fewer items.
        foreach (JsonObject rowNode in rows?.OfType<JsonObject>() ?? [])
        {
            foreach (JsonObject infoNode in (rowNode["info"] as JsonArray)?.OfType<JsonObject>() ?? [])
            {
                string title = Text(infoNode["title"]);
                // Time is read in UTC+8, so the day check compares against the UTC+8 calendar
                // date.
                if (title.Length == 0 || !TryReadTime(infoNode, out DateTime time) || time.Date != date.Date)
                    continue;

                MarketChangeSector? eventSector = null;
                List<MarketChangeStock> stocks = [];

                foreach (JsonObject stockNode in (infoNode["stocklist"] as JsonArray)?.OfType<JsonObject>() ?? [])
                {
                    string code = Text(stockNode["stockCode"]);
                    // Codes with any character other than ASCII letters or digits, such as a dot
                    // or a space, are dropped.
                    if (code.Length == 0 || !code.All(char.IsAsciiLetterOrDigit)) continue;

                    string name = Text(stockNode["stockName"]);
                    double? changeRate = ParseRate(Text(stockNode["dzf"]));
                    string marketId = Text(stockNode["marketId"]);
                    Market market = MarketEx.ParseFromOldID(marketId);
                    var instrument = Market.IsNullOrBad(market) ? null : new Security(market, code);

                    if (marketId == SectorMarketId)
                    {
                        // Only the first sector entry counts; later ones in the same list are
                        // ignored.
                        eventSector ??= new MarketChangeSector(name.Length == 0 ? code : name, changeRate) { Instrument = instrument };
                        continue;
                    }

                    // Duplicates are judged by both code and instrument, so the same code under
                    // two markets is kept twice.
                    if (stocks.Any(stock => stock.Code == code && stock.Instrument == instrument)) continue;
                    stocks.Add(new MarketChangeStock(code, name.Length == 0 ? code : name, changeRate) { Instrument = instrument });
                }

                // If the list gave no sector, a title like "X板块..." yields sector "X" with no
                // rate; a title that starts with the marker yields none.
                eventSector ??= SectorFromTitle(title) is { Length: > 0 } sector ? new MarketChangeSector(sector, null) : null;
                items.Add(new MarketChangeItem(time, title, eventSector, stocks));
            }
        }

        // Sorting happens after every row is gathered, so the 30 kept are the newest across the
        // whole feed, not per row.
        return items.OrderByDescending(item => item.Time).Take(30).ToArray();
    }

    private static bool TryReadTime(JsonObject infoNode, out DateTime time)
    {
        // "time" wins; "ctime" is tried only when "time" is missing, non-numeric or outside the
        // accepted range.
        foreach (string key in new[] { "time", "ctime" })
        {
            if (long.TryParse(Text(infoNode[key]), NumberStyles.Integer, CultureInfo.InvariantCulture, out long seconds) &&
                seconds is >= 0 and <= 253402271999)
            {
                time = DateTimeOffset.FromUnixTimeSeconds(seconds).ToOffset(TimeSpan.FromHours(8)).DateTime;
                return true;
            }
        }

        time = default;
        return false;
    }

    private static double? ParseRate(string text)
    {
        // "3.25%" gives 3.25 and "-1.5%" gives -1.5; text without a trailing percent sign, or just
        // "%", gives null.
        return text.Length != 0 && text.EndsWith('%') &&
            double.TryParse(text.AsSpan(0, text.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double rate)
            ? rate
            : null;
    }

    private static string SectorFromTitle(string title)
    {
        int index = title.IndexOf("板块", StringComparison.Ordinal);
        return index > 0 ? title[..index].Trim() : string.Empty;
    }

    private static string Text(JsonNode? node) => node?.ToString().Trim() ?? string.Empty;
}
