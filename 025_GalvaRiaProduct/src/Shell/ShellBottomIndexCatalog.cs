/*
 * Builds the JSON configuration for a bottom quote strip: a row of popular indices plus named
 * categories of index items, each resolved against an in-memory list of instruments. The list
 * comes from the code database. When that data lacks the USHI "科创综指" entry, the quote service is
 * asked for the Shanghai index list and names, which are appended. The local functions Find,
 * FindRequired and Dedupe then turn fixed name/code/market triples into items. An unresolved
 * popular entry throws, while an unresolved category entry is dropped.
 */
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System.Text.Json;

namespace GalvaRia.Product.Shell;

internal static class ShellBottomIndexCatalog
{
    public static async Task<string> CreateConfigAsync(CancellationToken cancellationToken)
    {
        // QueryAll runs on the thread pool. Rows with a blank market or code are skipped so every
        // instrument has a usable key, and null display codes or names become empty strings.
        var instruments = await Task.Run(() => CodeDB.QueryAll()
            .Where(model => !string.IsNullOrWhiteSpace(model.MarketCode)
                         && !string.IsNullOrWhiteSpace(model.Code))
            .Select(model => new Instrument(
                model.MarketCode,
                model.Code,
                model.DisplayCode ?? string.Empty,
                model.Name ?? string.Empty))
            .ToList(), cancellationToken);
        // The quote service is only contacted when this index is absent locally; otherwise no
        // network request is made.
        if (!instruments.Any(item => item.Market == "USHI" && item.Name == "科创综指"))
        {
            var quote = ServiceLocator.GetService<IQuoteDataCore>();
            // WaitAsync lets cancellation end the wait without relying on the request itself
            // observing the token.
            ISortedCollectionData? shanghaiIndex = await quote
                .RequestMarketSecurityListV2(Markets.ShanghaiIndex, 0, 0, QuoteFields.full_code, SortOrder.Ascending)

                .WaitAsync(cancellationToken);
            // A missing or empty list fails the whole build rather than producing a strip without
            // a required popular index.
            if (shanghaiIndex?.securities is null or { Count: 0 })
            {
                throw new InvalidOperationException("底栏指数目录未返回有效证券列表，等待行情恢复后重试。");
            }

            // Names are requested in batches of at most 200, e.g. 450 securities give requests of
            // 200, 200 and 50.
            foreach (Security[] chunk in shanghaiIndex.securities.Chunk(200))
            {
                IRealTimeReplyData? details = await quote
                    .RequestRealtimeV2(chunk, [QuoteFields.security_name])
                    .WaitAsync(cancellationToken);
                if (details?.data is null)
                {
                    throw new InvalidOperationException("底栏指数目录未返回有效证券名称，等待行情恢复后重试。");
                }

                // A security whose reply lacks a name field is skipped and never added to the
                // list.
                foreach (var (security, values) in details.data)
                {
                    if (!values.TryGetValue(QuoteFields.security_name, out object? rawName))
                    {
                        continue;
                    }

                    string name = new FieldValue(rawName).ValueAsString();
                    // Display code is left empty, so these entries are matched only by name or by
                    // raw code; duplicates of database rows are collapsed later by Find.
                    instruments.Add(new Instrument(security.Market.ToString(), security.Code.ToString(), string.Empty, name));
                }
            }
        }
        // Checked here because the fallback branch, and its awaits, may have been skipped
        // entirely.
        cancellationToken.ThrowIfCancellationRequested();

        // These four items are also spliced at the head of the A-share category, where Dedupe
        // keeps them ahead of any later duplicate.
        Item[] popular =
        [
            FindRequired("上证指数", "000001", "USHI", "沪指"),
            FindRequired("深证成指", "399001", "USZI", "深指"),
            FindRequired("创业板指", "399006", "USZI", "创指"),
            FindRequired("科创综指", "000680", "USHI", "科创综指")
        ];
        // Entries without a market, such as "北证50", match in any market; "东京日经平均指数" matches by
        // name alone.
        Category[] categories =
        [
            new Category("国内期货指数", Dedupe(
                Find("工业品", "850100", "UCFI"),
                Find("能源", "850101", "UCFI"),
                Find("化工", "850102", "UCFI"),
                Find("有色金属", "850103", "UCFI"),
                Find("黑色产业", "850104", "UCFI"),
                Find("煤炭", "850105", "UCFI"),
                Find("同花顺商品", "850001", "UCFI"),
                Find("期货通商品", "850002", "UCFI"))),
            new Category("沪深A股指数", Dedupe([
                .. popular,
                Find("科创50", "000688", "USHI"),
                Find("北证50", "899050"),
                Find("中小100", "399005", "USZI"),
                Find("沪深300", "000300", "USHI"),
                Find("上证50", "000016", "USHI"),
                Find("中证500", "000905", "USHI")]), Tag: "A股指数"),
            new Category("股指期货", Dedupe(
                Find("沪深300期货", "IF9999", "UIFF"),
                Find("上证50期货", "IH9999", "UIFF"),
                Find("中证500期货", "IC9999", "UIFF"),
                Find("富时A50期指", "CN0W", "UCMN"))),
            new Category("港股及亚太指数", Dedupe(
                Find("恒生指数", "HSI", "UHKI"),
                Find("台湾加权指数", "TWII", "UFII"),
                Find("日经225指数", "N225", "UFII"),
                Find("东京日经平均指数"),
                Find("韩国综合指数", "KS11", "UFII"))),
            new Category("美洲指数", Dedupe(
                Find("道琼斯工业指数", "DJI", "UFII"),
                Find("纳斯达克综合指数", "IXIC", "UFII"),
                Find("标准普尔500指数", "SPX", "UFII"),
                Find("美国证交所综合指数", "XAX", "UFII"),
                Find("纽约证交所综合指数", "NYA", "UFII"),
                Find("圣保罗IBOVESPA指数", "BVSP", "UFII"),
                Find("墨西哥MXX指数", "MXX", "UFII"))),
            new Category("欧洲指数", Dedupe(
                Find("伦敦金融时报100指数", "FTSE", "UFII"),
                Find("法国巴黎CAC40指数", "FCHI", "UFII"),
                Find("德国法兰克福DAX指数", "GDAXI", "UFII"))),
            new Category("我的自选", [], "WatchList", "自选股")
        ];
        return JsonHelper.SerializeObjectByModel(new
        {
            Status = "QuoteStrip",
            isExpand = true,
            popular,
            category = categories
        });

        // Matches by name, display code or raw code within the market if given, counting each
        // (Market, Code) once; anything other than exactly one match returns null, e.g. name
        // hitting one row and code another. Security is market plus code, e.g. "USHI" + "000001"
        // gives "USHI000001".
        Item? Find(string name,
                   string? displayCode = null,
                   string? market = null,
                   string? shortName = null) => instruments
            .Where(item => (market is null || item.Market == market) &&
                           (item.Name == name ||
                            (displayCode is not null && (item.DisplayCode == displayCode || item.Code == displayCode))))
            .DistinctBy(item => (item.Market, item.Code))
            .ToArray() is [var instrument]
            ? new Item(instrument.Market + instrument.Code, name, shortName, displayCode)
            : null;

        Item FindRequired(string name, string displayCode, string market, string shortName) =>
            Find(name, displayCode, market, shortName)
            ?? throw new InvalidOperationException($"底栏默认指数未能在证券数据中唯一解析：{name}（{displayCode}）。");

        // Drops null results and keeps the first item per Security key.
        static Item[] Dedupe(params Item?[] items) =>
            [.. items.OfType<Item>().DistinctBy(item => item.Security)];
    }

    /// <summary>
    /// Security is the concatenated market and code key used for de-duplication.
    /// </summary>
    private sealed record Item(
        string Security,
        string Name,
        string? ShortName = null,
        string? DisplayCode = null);

    private sealed record Category(
        string Name,
        Item[] Items,
        string? Source = null,
        string? Tag = null);

    /// <summary>
    /// Working row for lookups; DisplayCode and Name are never null.
    /// </summary>
    private sealed record Instrument(string Market, string Code, string DisplayCode, string Name);
}
