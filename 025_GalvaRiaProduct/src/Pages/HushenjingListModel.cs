/*
 * Turns a navigation section id and its sub-tab label into a list specification: which blocks,
 * board types, sort fields and column sets the page loads, or an unavailable message. It also
 * holds the text formatting the list titles and percentages share. Other helpers read a board's
 * securities page by page, compute day-over-day percentages from close prices, and rank sectors
 * for the rotation board. The rotation path runs DailyPercents per sector, then BuildRotation (or
 * BuildRotationRanks from ready-made daily lists), then FilterRotation and RotationStatusText.
 * Every member is static and keeps no state between calls.
 */
using System.Globalization;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Product.Pages;

public static class HushenjingListModel
{
    /// <summary>
    /// Placeholder text for any value that is absent or cannot be shown.
    /// </summary>
    public const string Missing = "--";
    public const int DefaultRotationDays = 10;
    public const int RotationTopCount = 10;
    public const int CatalogPageSize = 200;
    /// <summary>
    /// Caps ReadCatalogAsync at 50 pages, which is 10,000 securities at the default page size.
    /// </summary>
    private const int CatalogMaxPages = 50;

    public static readonly IReadOnlyList<string> StockColumns = Array.AsReadOnly(["代码", "名称", "涨幅%", "现价", "涨跌", "1分钟涨速"]);
    public static readonly IReadOnlyList<string> IndexColumns = Array.AsReadOnly(["代码", "名称", "现价", "涨幅%", "5日涨幅%", "10日涨幅%", "20日涨幅%", "涨跌", "成交额"]);
    public static readonly IReadOnlyList<string> SectorColumns = Array.AsReadOnly(["板块名称", "涨幅%", "涨停家数", "年初至今"]);
    public static readonly IReadOnlyList<string> ConstituentColumns = Array.AsReadOnly(["代码", "名称", "涨幅%", "现价"]);
    public static readonly IReadOnlyList<string> ListedIpoColumns = Array.AsReadOnly(["代码", "名称", "涨幅%", "现价", "首日涨幅%", "上市至今涨幅", "所属行业", "换手%"]);
    public static readonly IReadOnlyList<string> PendingIpoColumns = Array.AsReadOnly(["代码", "名称", "申购日", "申购代码", "发行价", "发行市盈率", "行业市盈率", "所属行业", "申购限额(万股)"]);
    /// <summary>
    /// These three choices line up by index with RotationSpanOptions.
    /// </summary>
    public static readonly int[] RotationDayChoices = [5, 10, 20];
    public static readonly IReadOnlyList<string> RotationSpanOptions = Array.AsReadOnly(["5日榜", "10日榜", "20日榜"]);
    public static readonly IReadOnlyList<string> RotationMetricOptions = Array.AsReadOnly(["涨幅", "5日涨幅", "涨跌比", "涨停家数", "主力净额", "成交额"]);
    /// <summary>
    /// These fields line up by index with RotationMetricOptions: six labels, six field names.
    /// </summary>
    public static readonly IReadOnlyList<string> RotationMetricFields = Array.AsReadOnly(["zf", "zf5", "numRatio", "riseLimCnt", "zljlr", "cjje"]);
    public static readonly IReadOnlyList<string> RotationSideOptions = Array.AsReadOnly(["前10名", "后10名"]);
    /// <summary>
    /// Keys are the sector-kind labels and are matched with ordinal comparison, so any other
    /// spelling falls through to null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Block> SectorKindBlocks = new Dictionary<string, Block>(StringComparer.Ordinal)
    {
        ["同花顺指数"] = Blocks.jalsavan_hszs_bk,
        ["行业指数"] = Blocks.hy_index_bk,
        ["概念指数"] = Blocks.gn_index_bk,
        ["大盘风向"] = Blocks.dp_fx_bk,
        ["地域指数"] = Blocks.dy_index_bk
    };
    private static readonly Block AllAShares = new(50854, "沪深京A股");
    private static readonly Block BeijingAShares = new(51851, "北证A股");

    /// <summary>
    /// The default stock list sorts by rise percentage, descending, with the stock column set.
    /// </summary>
    private static HushenjingTableSpec Stocks(Block block, board_type type = board_type.selfstock_type) =>
        new(block, type, QuoteFields.rise_percentage, SortOrder.Descending, StockColumns);

    private static HushenjingListSpec Single(HushenjingTableSpec table) =>
        new(HushenjingListLayout.Single, table, null, null);

    /// <summary>
    /// The spec has no tables, only the message naming the requested sub-tab.
    /// </summary>
    private static HushenjingListSpec Unavailable(string name) =>
        new(HushenjingListLayout.Unavailable, null, null, $"当前客户端暂未接入“{name}”，暂不支持查看");

    /// <summary>板块指数类型子分类的证券列表。</summary>
    public static Block? SectorKindBlock(string? kind)
    {
        return kind is not null && SectorKindBlocks.TryGetValue(kind, out Block? block) ? block : null;
    }

    /// <summary>
    /// A null tertiary is treated as an empty string. Unknown section ids and unknown sub-tab
    /// labels both end in Unavailable with that label.
    /// </summary>
    public static HushenjingListSpec Resolve(string sectionId, string tertiary, string? sectorKind = null)
    {
        string current = tertiary ?? string.Empty;

        switch (sectionId)
        {
            case "hs.panorama":
                return new HushenjingListSpec(HushenjingListLayout.Panorama, null, null, null);
            case "hs.index":
                {
                    Block? block = current switch
                    {
                        "沪深指数" => Blocks.sh_sz_index,
                        "上证系列指数" => Blocks.shxl_index,
                        "中证系列指数" => Blocks.zzxl_index,
                        "深证系列指数" => Blocks.szxl_index,
                        "北证系列指数" => Blocks.bjxl_index,
                        _ => null
                    };
                    return block is null
                        ? Unavailable(current)
                        : Single(new HushenjingTableSpec(block, board_type.index_type, QuoteFields.full_code, SortOrder.Ascending, IndexColumns));
                }
            // Unless the sub-tab is the rotation view, the sector list uses the block for
            // sectorKind, or the default index block when the kind is null or unknown. Its second
            // table holds constituents from local_securities.
            case "hs.sector":
                if (HushenjingNavModel.IsSectorRotation(sectionId, current))
                {
                    return new HushenjingListSpec(
                        HushenjingListLayout.Rotation,
                        null,
                        new HushenjingTableSpec(Blocks.local_securities, board_type.selfstock_type, QuoteFields.rise_percentage, SortOrder.Descending, ConstituentColumns),
                        null);
                }
                {
                    Block block = SectorKindBlock(sectorKind) ?? Blocks.jalsavan_hszs_bk;
                    return new HushenjingListSpec(
                        HushenjingListLayout.SectorSplit,
                        new HushenjingTableSpec(block, board_type.Industry_block_type, QuoteFields.rise_percentage, SortOrder.Descending, SectorColumns),
                        new HushenjingTableSpec(Blocks.local_securities, board_type.selfstock_type, QuoteFields.rise_percentage, SortOrder.Descending, ConstituentColumns),
                        null);
                }
            // Outside the subscription sub-tab, the split shows listed IPOs newest listing first
            // beside pending ones ordered by subscription date.
            case "hs.ipo":
                if (current == "新股申购")
                {
                    return new HushenjingListSpec(HushenjingListLayout.IpoSubscription, null, null, null);
                }
                return new HushenjingListSpec(
                    HushenjingListLayout.IpoSplit,
                    new HushenjingTableSpec(Blocks.local_securities, board_type.ipo, QuoteFields.SSRQ, SortOrder.Descending, ListedIpoColumns),
                    new HushenjingTableSpec(Blocks.local_securities, board_type.xgsg, QuoteFields.SGR, SortOrder.Ascending, PendingIpoColumns),
                    null);
            case "hs.connect":
                return current switch
                {
                    "沪股通" => Single(Stocks(Blocks.sh_through, board_type.hsgt_type)),
                    "深股通" => Single(Stocks(Blocks.sz_hk, board_type.hsgt_type)),
                    "港股通-沪市" => Single(Stocks(Blocks.HongkongConnectShanghai, board_type.notsuspend)),
                    "港股通-深市" => Single(Stocks(Blocks.HongkongConnectShenzhen, board_type.notsuspend)),
                    "陆股通ETF" => Single(Stocks(Blocks.LGTETF, board_type.fund)),
                    "港股通信托基金" => Single(Stocks(Blocks.LGTXTJJ, board_type.notsuspend)),
                    "沪股通十大成交股" => Single(Stocks(Blocks.HGT_Trans_Vol_Top10, board_type.HGT_Trans_Vol_Top10)),
                    "深股通十大成交股" => Single(Stocks(Blocks.SGT_Trans_Vol_Top10, board_type.HGT_Trans_Vol_Top10)),
                    _ => Unavailable(current)
                };
            case "hs.cdr":
                {
                    Block? block = current switch
                    {
                        "沪深CDR" => Blocks.cdr_all,
                        "科创板CDR" => Blocks.KCB_CDR,
                        "沪伦通CDR" => Blocks.cdr_sh_ld,
                        _ => null
                    };
                    return block is null ? Unavailable(current) : Single(Stocks(block, board_type.CDR_type));
                }
            // The futures list ignores the sub-tab and sorts by code ascending.
            case "hs.futures":
                return Single(new HushenjingTableSpec(Blocks.index_futures, board_type.index_futures, QuoteFields.full_code, SortOrder.Ascending, StockColumns));
            case "hs.all-a":
                {
                    Block? block = current switch
                    {
                        "全部A股" => AllAShares,
                        "沪深A股" => Blocks.sh_sz_a,
                        "北证A股" => BeijingAShares,
                        "沪市A股" => Blocks.sh_a,
                        "深市A股" => Blocks.sz_a,
                        "创业板" => Blocks.cyb,
                        "科创板" => Blocks.KCB,
                        "风险警示" => Blocks.sh_t,
                        "退市整理" => Blocks.sz_t,
                        _ => null
                    };
                    return block is null ? Unavailable(current) : Single(Stocks(block));
                }
            case "hs.all-b":
                {
                    Block? block = current switch
                    {
                        "全部B股" => Blocks.sh_sz_b,
                        "沪市B股" => Blocks.sh_b,
                        "深市B股" => Blocks.sz_b,
                        _ => null
                    };
                    return block is null ? Unavailable(current) : Single(Stocks(block));
                }
            case "hs.fund":
                {
                    Block? block = current switch
                    {
                        "ETF基金" => Blocks.etf_fund,
                        "沪深封闭基金" => Blocks.sh_sz_close_fund,
                        "上海封闭基金" => Blocks.sh_close_fund,
                        "深圳封闭基金" => Blocks.sz_close_fund,
                        "LOFs板块" => Blocks.lofs_fund,
                        "T+0基金" => Blocks.t_zero_fund,
                        _ => null
                    };
                    return block is null ? Unavailable(current) : Single(Stocks(block, board_type.fund));
                }
            case "hs.reits":
                {
                    Block? block = current switch
                    {
                        "沪深REITs" => Blocks.reits_hs,
                        "上证REITs" => Blocks.reits_h,
                        "深证REITs" => Blocks.reits_s,
                        _ => null
                    };
                    return block is null ? Unavailable(current) : Single(Stocks(block, board_type.notsuspendKzzCustom));
                }
            default:
                return Unavailable(current);
        }
    }

    /// <summary>
    /// A blank name or a null or negative count shows the placeholder; for example, name "X" and
    /// count 25 give "X  板块个股共有 25 只".
    /// </summary>
    public static string ConstituentTitle(string? sectorName = null, int? count = null) =>
        $"{(string.IsNullOrWhiteSpace(sectorName) ? Missing : sectorName)}  板块个股共有 {(count is >= 0 ? count.Value.ToString(CultureInfo.InvariantCulture) : Missing)} 只";

    public static string IpoTitle(bool listed, int? count = null) =>

        $"{(listed ? "已上市股票" : "未上市股票")} {(count is >= 0 ? count.Value.ToString(CultureInfo.InvariantCulture) : Missing)} 只";

    public static string FormatPercent(double? value)
    {
        // The three-part format signs positives and keeps zero unsigned: 1.234 gives "+1.23%",
        // -0.5 gives "-0.50%", and NaN, infinity or null give the placeholder.
        return value is { } number && !double.IsNaN(number) && !double.IsInfinity(number)
            ? $"{number.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture)}%"
            : Missing;
    }

    /// <summary>
    /// Returns the percent change from the previous year's close; for example, last 11 and baseline
    /// 10 give 10. A missing or NaN input, or a baseline of zero or below, gives null, which avoids
    /// a division by zero.
    /// </summary>
    public static double? YearToDate(double? last, double? previousYearClose)
    {
        if (last is not { } close || previousYearClose is not { } baseline)
        {
            return null;
        }
        if (double.IsNaN(close) || double.IsNaN(baseline) || baseline <= 0)
        {
            return null;
        }
        return (close / baseline - 1) * 100;
    }

    /// <summary>
    /// Only the first three leaders are kept, and a blank description is replaced by a fixed
    /// no-introduction text.
    /// </summary>
    public static HushenjingSectorIntro BuildIntro(string? name, double? yearToDate, IEnumerable<HushenjingLeader>? leaders, string? description) =>
        new(
            string.IsNullOrWhiteSpace(name) ? Missing : name.Trim(),
            FormatPercent(yearToDate),
            (leaders ?? Array.Empty<HushenjingLeader>()).Take(3).ToList(),
            string.IsNullOrWhiteSpace(description) ? "暂无板块介绍资料" : description.Trim());

    /// <summary>
    /// A listing date that is missing or not in yyyyMMdd form passes the filter. Otherwise whole
    /// calendar days since listing must reach days: a stock listed 3 days ago fails with days 5 and
    /// passes with days 3.
    /// </summary>
    public static bool PassesNewListingFilter(string? listingDate, DateTime today, int days) =>
        !DateTime.TryParseExact(listingDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime listed) ||
        (today.Date - listed.Date).Days >= days;

    /// <summary>
    /// Reads pages at offsets page*pageSize until one comes back short. Complete is true only when
    /// the end of the board was actually seen. A failed or empty first page returns its own outcome
    /// with no data. A later failure keeps what was read, and is complete only when that page
    /// reported EmptyBoard. With 450 securities and size 200, pages of 200, 200 and 50 finish
    /// complete after the third read.
    /// </summary>
    public static async Task<(BoardProbeOutcome Outcome, IReadOnlyList<Security> Securities, bool Complete)> ReadCatalogAsync(
        Func<int, int, Task<(BoardProbeOutcome, IReadOnlyList<Security>)>> fetchPage,
        int pageSize = CatalogPageSize)
    {
        var all = new List<Security>();
        var seen = new HashSet<Security>();
        for (int page = 0; page < CatalogMaxPages; page++)
        {
            var (outcome, securities) = await fetchPage(page * pageSize, pageSize);
            if (outcome != BoardProbeOutcome.HasData)
            {
                return page == 0
                    ? (outcome, all, false)
                    : (BoardProbeOutcome.HasData, all, outcome == BoardProbeOutcome.EmptyBoard);
            }
            int added = 0;
            foreach (Security security in securities)
            {
                if (seen.Add(security))
                {
                    all.Add(security);
                    added++;
                }
            }
            // A page that adds no unseen security stops the loop as incomplete, so a source that
            // keeps returning the same page cannot run to the page cap.
            if (added == 0)
            {
                return (BoardProbeOutcome.HasData, all, false);
            }
            if (securities.Count < pageSize)
            {
                return (BoardProbeOutcome.HasData, all, true);
            }
        }
        return (BoardProbeOutcome.HasData, all, false);
    }

    /// <summary>
    /// Each entry is the change from the previous usable close; for example, closes 10 then 11 give
    /// 10 for the second day. The first bar gets no entry, and neither does a bar whose previous
    /// close is zero or below.
    /// </summary>
    public static IReadOnlyDictionary<string, double> DailyPercents(IEnumerable<(string Day, double Close)> bars)
    {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        double? previous = null;
        foreach ((string day, double close) in bars)
        {
            if (day is null || double.IsNaN(close))
            {
                // A null day or NaN close resets the chain, so no percentage is computed across
                // the gap.
                previous = null;
                continue;
            }
            if (previous is > 0)
            {
                result[day] = (close / previous.Value - 1) * 100;
            }
            previous = close;
        }
        return result;
    }

    public static HushenjingRotationBoard BuildRotation(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> dailyPercents,
        int days = DefaultRotationDays,
        int top = RotationTopCount,
        bool ascending = false)
    {
        // Dates are ordered by ordinal string comparison. A date counts as complete only when
        // every sector has a non-NaN value for it, and the window is the last max(1, days)
        // complete dates.
        var allDates = dailyPercents.Values.SelectMany(values => values.Keys).Distinct(StringComparer.Ordinal).OrderBy(day => day, StringComparer.Ordinal).ToList();
        var complete = allDates.Where(day => dailyPercents.Values.All(values => values.TryGetValue(day, out double value) && !double.IsNaN(value))).ToList();
        var dates = complete.TakeLast(Math.Max(1, days)).ToList();
        // 窗口起始日之后、因部分板块缺少数据而未参与排名的交易日。
        var excluded = allDates
            .Where(day => !complete.Contains(day) && (dates.Count == 0 || string.CompareOrdinal(day, dates[0]) > 0))
            .ToList();
        var columns = new List<IReadOnlyList<string>>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string date in dates)
        {
            var daily = dailyPercents
                .Where(kv => kv.Value.TryGetValue(date, out double value) && !double.IsNaN(value))
                .Select(kv => (Sector: kv.Key, Percent: kv.Value[date]));
            // Each column ranks the sectors by that day's percent, with names breaking ties, and
            // keeps the top max(1, top) names. ascending picks the weakest instead.
            var rows = (ascending ? daily.OrderBy(row => row.Percent) : daily.OrderByDescending(row => row.Percent)).ThenBy(row => row.Sector, StringComparer.Ordinal).Take(Math.Max(1, top)).Select(row => row.Sector).ToList();
            columns.Add(rows);
            foreach (string sector in rows)
            {
                counts[sector] = counts.GetValueOrDefault(sector) + 1;
            }
        }
        // Sectors are ranked by how many columns they appear in, then by name, with ranks starting
        // at 1. For example, a sector in all 3 columns ranks above one in 2.
        var ranks = counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Select((kv, index) => new HushenjingRotationRank(index + 1, kv.Key, kv.Value)).ToList();
        return new HushenjingRotationBoard(ranks, dates, columns, excluded);
    }

    public static HushenjingRotationBoard BuildRotationRanks(
        IReadOnlyDictionary<string, IReadOnlyList<string>> dailyRanks,
        int days)
    {
        // The columns are the supplied daily lists for the last max(1, days) days. A name counts
        // once per day even if it is listed twice, and nothing is marked as excluded.
        string[] dates = dailyRanks.Keys.OrderBy(day => day, StringComparer.Ordinal).TakeLast(Math.Max(1, days)).ToArray();
        IReadOnlyList<string>[] columns = dates.Select(day => dailyRanks[day]).ToArray();
        var ranks = columns.SelectMany(column => column.Distinct(StringComparer.Ordinal)).GroupBy(name => name, StringComparer.Ordinal).OrderByDescending(group => group.Count()).ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select((group, index) => new HushenjingRotationRank(index + 1, group.Key, group.Count())).ToArray();
        return new HushenjingRotationBoard(ranks, dates, columns);
    }

    public static HushenjingRotationBoard FilterRotation(HushenjingRotationBoard board, string? filter, IReadOnlyDictionary<string, Security>? sectors = null)
    {
        if (string.IsNullOrEmpty(filter))
        {
            return board;
        }
        // A name matches on a case-insensitive substring of the name itself, or of its security
        // code when the name is found in sectors.
        bool matches(string name) => name.Contains(filter, StringComparison.OrdinalIgnoreCase) || sectors?.TryGetValue(name, out Security? security) == true && security.Code.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase);
        // Matching ranks keep their original numbers. Non-matching names in the columns become
        // empty strings rather than being removed, so rows stay aligned across dates.
        return board with
        {
            Ranks = board.Ranks.Where(rank => matches(rank.Sector)).ToArray(),
            Columns = board.Columns.Select(column => column.Select(name => matches(name) ? name : string.Empty).ToArray()).ToArray()
        };
    }

    public static string RotationStatusText(HushenjingRotationBoard board, bool ascending, int failed, int total, bool catalogComplete = true, string metric = "涨幅")
    {
        // The heading reports the window length and the top or bottom count. The notes after it
        // add failed reads, an incomplete catalog, excluded dates, and an explanation when there
        // are no dates or no ranks.
        var text = $"板块轮动（近{board.Dates.Count}日{metric}{(ascending ? "后" : "前")}{RotationTopCount}名，按上榜频次排名）";
        if (failed > 0) text += $"；{total} 个板块中 {failed} 个历史数据读取失败，排名不完整，可点击重试";
        if (!catalogComplete) text += "；板块目录未完整读取，排名不完整，可点击重试";
        if (board.Excluded.Count > 0) text += $"；{board.Excluded.Count} 个日期因部分板块缺少历史数据未参与排名";
        if (board.Dates.Count == 0) text += board.Excluded.Count > 0 ? "；各板块历史数据缺失或交易日不重合，当前无可选交易日，请重试" : "；未返回可排名的板块历史数据，当前无可选交易日，请重试";
        else if (board.Ranks.Count == 0) text += "；当前日期范围未返回板块排名数据，请重试";
        return text;
    }

    public static IReadOnlyList<Security> FilterSecurities(
        IEnumerable<Security> securities,
        IReadOnlyList<IReadOnlySet<Security>> filters)
    {
        // A security is kept only if it is in every filter set, so an empty filter list keeps all
        // of them. Input order is preserved and duplicates are dropped.
        return securities.Where(security => filters.All(members => members.Contains(security))).Distinct().ToList();
    }
}
