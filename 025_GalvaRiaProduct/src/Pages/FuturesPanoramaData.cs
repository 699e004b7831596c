/*
 * Builds the data for a futures panorama page: domestic main contracts ordered by industry,
 * overseas quotes and commodity index rows, plus a four-day history of capital flow. LoadAsync
 * starts the index and overseas quote requests first, then waits for the industry map and the
 * main-contract list. It then requests domestic quotes and builds one Contract per variety. When a
 * callback is given and the other requests are still running, it can publish a domestic-first
 * snapshot. Every reply is kept in a local per-security map, and entries from `live` fill only
 * securities that got no reply. LoadFlowHistoryAsync picks the four previous trading days from a
 * calendar endpoint and sums each security's closing flow through a cache the caller shares.
 */
using System.Text.Json;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Util;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace GalvaRia.Product.Pages;

static internal class FuturesPanoramaData
{
    /// <summary>
    /// Compose pairs IndexNames[i] with the i-th security built from IndexCodes, so both arrays
    /// must keep the same length and order.
    /// </summary>
    internal static readonly string[] IndexNames = ["期货通商品指数", "贵金属指数", "有色金属指数", "黑色系指数", "能源指数", "化工指数", "农产品指数"];
    private static readonly string[] IndexCodes = ["850002", "850300", "850103", "850104", "850101", "850102", "850200"];
    /// <summary>
    /// Each tuple gives the market and code that form the Security, a display name, the text stored
    /// in Overseas.Link ("—" when there is none) and the Financial flag. Compose reads Foreign[i]
    /// by position, so this order is also the order of the overseas rows.
    /// </summary>
    private static readonly (string Market, string Code, string Name, string Sector, bool Financial)[] Foreign =
    [("UCMN", "@SI0W", "纽约银", "沪银", false), ("UCMN", "@GC0W", "纽约金", "沪金", false), ("UCMN", "@PA0W", "钯金", "—", false), ("UCMN", "@PL0W", "铂金", "—", false), ("UCMS", "BRN0W", "布伦特原油", "原油", false), ("UCMN", "03CAD", "LME铜", "沪铜", false), ("UCMN", "FEF0W", "TSI铁矿石", "铁矿石", false), ("UCMN", "GWM0W", "英国天然气", "—", false), ("UCMN", "NK0W", "日经225", "—", true), ("UCTF", "YM0Y", "迷你道琼斯", "—", true), ("UCMN", "CN0W", "富时A50", "股指", true), ("UCMN", "TWN0W", "FTSE台湾", "—", true), ("UCTF", "ZN0W", "十年美债", "国债", true)];
    /// <summary>
    /// Keys are variety codes matched without regard to case. Each value is the spot security used
    /// for the basis and for the "现货指数" request. IsStockIndex checks the same keys.
    /// </summary>
    private static readonly Dictionary<string, Security> SpotIndices = new(StringComparer.OrdinalIgnoreCase) { ["IF"] = new("USHI", "000300"), ["IH"] = new("USHI", "000016"), ["IC"] = new("USHI", "000905"), ["IM"] = new("USHI", "000852") };
    /// <summary>
    /// LoadAsync requests a security in the index or overseas section only when at least one field
    /// from that section's array is missing from `live`.
    /// </summary>
    internal static readonly QuoteField[] IndexQuoteFields = [QuoteFields.latest, QuoteFields.rise_amount, QuoteFields.rise_percentage];
    internal static readonly QuoteField[] ForeignQuoteFields = [QuoteFields.latest, QuoteFields.futures_rise_percentage];
    internal static readonly QuoteField[] DomesticQuoteFields = [QuoteFields.latest, QuoteFields.pre_settlement, QuoteFields.futures_rise_percentage, QuoteFields.position_increase_daily];

    internal static bool IsStockIndex(Contract contract) => SpotIndices.ContainsKey(contract.Variety);

    /// <summary>
    /// Returns the final snapshot with supplements and basis applied. publishDomestic, if given, is
    /// awaited at most once with an earlier snapshot. Cancellation of `token` propagates, and a
    /// failed domestic request also propagates.
    /// </summary>
    internal static async Task<Snapshot> LoadAsync(
        IQuoteDataCore quote,
        IReadOnlyDictionary<(Security Security, QuoteField Field), double> live,
        Func<Snapshot, Task>? publishDomestic,
        CancellationToken token)
    {
        var indices = IndexCodes.Select(code => new Security(Markets.CommodityIndex, code)).ToArray();
        var foreign = Foreign.Select(item => new Security(item.Market, item.Code)).ToArray();
        // If every field is already in `live`, the array is empty and RequestQuotesAsync returns
        // null without calling the quote service. These two tasks run alongside the industry and
        // main-contract loads that follow.
        var indexQuotes = RequestSupplementAsync(quote, indices.Where(security => IndexQuoteFields.Any(field => !live.ContainsKey((security, field)))).ToArray(), IndexQuoteFields, "指数", token);
        var foreignQuotes = RequestSupplementAsync(quote, foreign.Where(security => ForeignQuoteFields.Any(field => !live.ContainsKey((security, field)))).ToArray(), ForeignQuoteFields, "外盘", token);
        var industryTask = FuturesIndustryClassService.Instance.GetIndustryVarietyDicAsync();
        var mainTask = MainContractClass.Getinstance().GetCacheMainContractSecutiry();
        // WaitAsync only stops waiting on cancellation. The two loads keep running.
        await Task.WhenAll(industryTask, mainTask).WaitAsync(token).ConfigureAwait(false);
        var varieties = new Dictionary<string, (string Industry, int Order)>(StringComparer.OrdinalIgnoreCase);
        // Order is a running counter: each new variety takes the dictionary's size at insertion.
        // TryAdd keeps the first industry for a code listed twice, and skipping the duplicate
        // leaves the counter unchanged. Example: A=[cu,al], B=[al,rb] gives cu 0, al 1, rb 2, with
        // al staying in A.
        foreach (var (industry, codes) in await industryTask.ConfigureAwait(false))
            foreach (var code in codes) varieties.TryAdd(code, (industry, varieties.Count));
        // Keeps good China-futures main contracts outside DaLianAvgFutures, maps each to its
        // variety and drops varieties missing from the industry map. It sorts by industry order
        // and keeps the first contract per variety. OrderBy is stable, so ties keep source order.
        var contractsByVariety = await Task.Run(() => mainTask.Result.Where(static security => Security.IsGood(security) && security.Market.IsOnlyChinaFutures() && security.Market != Markets.DaLianAvgFutures).Select(security => (Security: security, Variety: MainContractClass.Getinstance().GetQuoteVarietyCode(security.Code.ToString(), security.Market))).Where(row => varieties.ContainsKey(row.Variety)).OrderBy(row => varieties[row.Variety].Order).DistinctBy(row => row.Variety, StringComparer.OrdinalIgnoreCase).ToArray(), token).ConfigureAwait(false);
        var rows = contractsByVariety.Select(static row => row.Security).ToArray();
        // Only stock-index varieties present among the rows produce a spot security. Distinct
        // avoids requesting the same spot security twice.
        var stockIndices = contractsByVariety.Select(static row => SpotIndices.GetValueOrDefault(row.Variety)).OfType<Security>().Distinct().ToArray();
        token.ThrowIfCancellationRequested();
        var indexTask = RequestSupplementAsync(quote, stockIndices, [QuoteFields.latest, QuoteFields.date_time], "现货指数", token);
        // These supplements are not awaited until the domestic rows are built.
        // RequestSupplementAsync turns non-cancellation failures into null, so this only faults
        // through cancellation.
        var supplements = Task.WhenAll(indexQuotes, foreignQuotes, indexTask);
        // Unlike the supplements, this call is not wrapped, so a failed domestic request ends
        // LoadAsync with the exception.
        var domestic = await RequestQuotesAsync(quote, rows, [QuoteFields.latest, QuoteFields.pre_settlement, QuoteFields.futures_rise_percentage, QuoteFields.BLOCK_ACCER, QuoteFields.position_increase_daily, QuoteFields.transaction_amount, QuoteFields.date_time, QuoteFields.CapitalDeposit, QuoteFields.CapitalFlow], token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // Holds the last reply per security. Apply replaces a security's whole field map, so a
        // later reply for the same security overwrites the earlier one instead of merging with it.
        var fieldsBySecurity = new Dictionary<Security, Dictionary<QuoteField, object?>>();

        void Apply(IRealTimeReplyData? reply)
        {
            if (reply == null) return;
            foreach (var item in reply.data)
                fieldsBySecurity[item.Key] = item.Value;
        }

        // Null when the security has no entry in any applied reply.
        double? Number(Security security, QuoteField field) =>
            fieldsBySecurity.TryGetValue(security, out var values) ? PanoramaMarketSource.Number(values, field) : null;

        // Missing numbers are shown as "--". MergeSupplementQuotes and WithLiveQuotes treat that
        // text as "no value".
        string DisplayPrice(Security security, QuoteField field) =>
            Number(security, field) is { } value ? CodeDecimalHelper.FormatDisplayPrice(security, value) : "--";

        Apply(domestic);
        var contracts = await Task.Run(() => contractsByVariety.Select(row =>
        {
            token.ThrowIfCancellationRequested();
            var (security, variety) = row;
            var normalCode = security.Code.ToString();
            var model = CodeDBManager.GetCodeModel(normalCode, security.Market);
            // The prefix is the code's leading letters. For example "rb2510" gives "rb", whose
            // continuous code "rb9999" is looked up as written, then in lower case, then in upper
            // case. If none is found, BadSecurity is used.
            var prefix = new string(normalCode.TakeWhile(char.IsLetter).ToArray());
            // This exchange label is passed into Contract.Exchange, and the industry name goes
            // into Contract.Sector.
            var sector = QuerySupport.GetExchange_F(normalCode, security.Market) switch { Exchange_F.SHFE => "上期所", Exchange_F.DCE => "大商所", Exchange_F.CZCE => "郑商所", Exchange_F.CFFEX => "中金所", Exchange_F.GFEX => "广期所", Exchange_F.INE => "上能源", _ => security.Market.ToString() };
            var continuousCode = prefix + "9999";
            var continuousModel = CodeDBManager.GetCodeModel(continuousCode, security.Market) ?? CodeDBManager.GetCodeModel(continuousCode.ToLowerInvariant(), security.Market) ?? CodeDBManager.GetCodeModel(continuousCode.ToUpperInvariant(), security.Market);
            var continuous = continuousModel == null ? Security.BadSecurity : new Security(security.Market, continuousModel.Code);
            // Without a positive previous settlement the rise percentage is left null, and
            // WithLiveQuotes applies the same rule later.
            var hasSettlement = Number(security, QuoteFields.pre_settlement) is > 0;
            var percent = !hasSettlement ? null : Number(security, QuoteFields.futures_rise_percentage);
            var industry = varieties[variety].Industry;
            // Negative turnover or deposit values become null. Basis starts as "--" and is filled
            // only by WithSpotBasis in the final snapshot.
            return new Contract(security, continuous, variety, model?.Name ?? normalCode, model?.DisplayCode ?? normalCode, model?.Pinyin ?? string.Empty, sector, industry, DisplayPrice(security, QuoteFields.latest), percent,
                Number(security, QuoteFields.BLOCK_ACCER), Number(security, QuoteFields.position_increase_daily), Number(security, QuoteFields.transaction_amount) is >= 0 and var amount ? amount : null, Number(security, QuoteFields.CapitalDeposit) is >= 0 and var deposit ? deposit : null,
                Number(security, QuoteFields.CapitalFlow), "--", hasSettlement);
        }).ToArray(), token).ConfigureAwait(false);
        // Takes the newest quote time among rows that have a turnover, accepting only values in
        // (0, uint.MaxValue]. Max over nullable doubles yields null when none qualify, so
        // turnoverAt stays null.
        var turnoverTime = contracts.Where(static row => row.Amount != null).Select(row => Number(row.Security, QuoteFields.date_time)).Where(static time => time is > 0 and <= uint.MaxValue).Max();
        var turnoverAt = turnoverTime is { } seconds ? TimeHelper.FromLegacyUnixSeconds((long)seconds) : (DateTime?)null;
        // Captured by Compose and set once, the first time any overseas row carries data. A second
        // Compose keeps that first time.
        DateTime? overseasUpdatedAt = null;

        // The early publish applies only the index and overseas replies that have already
        // succeeded. Spot indices are not applied and no basis is computed yet, so rows may show
        // "--".
        if (publishDomestic != null && !supplements.IsCompleted)
        {
            if (indexQuotes.IsCompletedSuccessfully) Apply(indexQuotes.Result);
            if (foreignQuotes.IsCompletedSuccessfully) Apply(foreignQuotes.Result);
            await publishDomestic(Compose(contracts)).ConfigureAwait(false);
        }

        // Null replies from failed or skipped requests are ignored by Apply.
        foreach (var reply in await supplements.ConfigureAwait(false)) Apply(reply);
        token.ThrowIfCancellationRequested();
        return Compose(contracts.Select(row => WithSpotBasis(row, SpotIndices, Number)).ToArray());

        static Contract WithSpotBasis(Contract row, Dictionary<string, Security> spotIndices, Func<Security, QuoteField, double?> readNumber)
        {
            // A basis is computed only for stock-index varieties whose contract and spot quote
            // both have a positive time within 60 units of each other and both have a positive
            // latest price. Otherwise the row is returned unchanged with "--".
            if (!spotIndices.TryGetValue(row.Variety, out var index) || readNumber(row.Security, QuoteFields.date_time) is not { } rowTime || rowTime <= 0 || readNumber(index, QuoteFields.date_time) is not { } indexTime || indexTime <= 0 || Math.Abs(rowTime - indexTime) > 60 || readNumber(row.Security, QuoteFields.latest) is not { } latest || latest <= 0 || readNumber(index, QuoteFields.latest) is not { } spot || spot <= 0) return row;
            var spread = latest - spot;
            // Example: latest 3850.4 and spot 3842.2 give a spread of 8.2, shown as "升水 8.2". A
            // negative spread shows its absolute value after "贴水", and exact equality shows "平水".
            return row with { Basis = spread > 0 ? $"升水 {spread:0.##}" : spread < 0 ? $"贴水 {-spread:0.##}" : "平水" };
        }

        Snapshot Compose(Contract[] rows)
        {
            // Trend is left empty here. MergeSupplementQuotes keeps a previous non-empty trend
            // when the incoming one is empty.
            var indexRows = indices.Select((security, i) => new Index(security, IndexNames[i], DisplayPrice(security, QuoteFields.latest), DisplayPrice(security, QuoteFields.rise_amount), Number(security, QuoteFields.rise_percentage), [])).ToArray();
            var overseasRows = foreign.Select((security, i) => new Overseas(security, Foreign[i].Name, Foreign[i].Sector, Foreign[i].Financial, DisplayPrice(security, QuoteFields.latest), Number(security, QuoteFields.futures_rise_percentage))).ToArray();

            if (overseasRows.Any(row => row.Price != "--" || row.Percent != null))
            {
                overseasUpdatedAt ??= DateTimeService.ServerTime;
            }
            var snapshot = new Snapshot(rows, overseasRows, indexRows, turnoverAt, overseasUpdatedAt);
            // Live values are read only for securities with no reply. For the others `read`
            // returns null, so WithLiveQuotes keeps the reply-based values.
            return WithLiveQuotes(snapshot, (security, field) => !fieldsBySecurity.ContainsKey(security) ? LiveNumber(live, security, field) : null);
        }
    }

    /// <summary>
    /// Carries earlier overseas and index values into a newer snapshot wherever the newer one shows
    /// "--" or null, matching rows by Security. Contracts are taken from `incoming` as they are.
    /// ToDictionary requires each security to appear once per section in `previous`.
    /// </summary>
    internal static Snapshot MergeSupplementQuotes(Snapshot incoming, Snapshot? previous)
    {
        if (previous == null) return incoming;
        var overseasBySecurity = previous.Overseas.ToDictionary(static row => row.Security);
        var indexBySecurity = previous.Indices.ToDictionary(static row => row.Security);
        var snapshot = incoming with
        {
            Overseas = incoming.Overseas.Select(row => overseasBySecurity.TryGetValue(row.Security, out var old)
                ? row with { Price = row.Price == "--" ? old.Price : row.Price, Percent = row.Percent ?? old.Percent }
                : row).ToArray(),
            Indices = incoming.Indices.Select(row => indexBySecurity.TryGetValue(row.Security, out var old)
                ? row with { Price = row.Price == "--" ? old.Price : row.Price, Change = row.Change == "--" ? old.Change : row.Change, Percent = row.Percent ?? old.Percent, Trend = row.Trend.Count == 0 ? old.Trend : row.Trend }
                : row).ToArray()
        };
        // Keeps the later of the two times, and a null on either side yields the other. Example:
        // previous 10:00 and incoming 09:59 keep 10:00.
        return snapshot with
        {
            OverseasUpdatedAt = previous.OverseasUpdatedAt is { } old && (incoming.OverseasUpdatedAt is not { } next || old > next) ? old : incoming.OverseasUpdatedAt
        };
    }

    /// <summary>
    /// Overlays numbers from `read` on a snapshot. A null read keeps the row's existing text or
    /// value. For contracts only price, percentage, position and the settlement flag change, and
    /// Speed, Amount, Deposit, Flow and Basis stay as they were.
    /// </summary>
    internal static Snapshot WithLiveQuotes(Snapshot snapshot, Func<Security, QuoteField, double?> read)
    {
        string decimalPrice(Security security, QuoteField field, string fallback) => read(security, field) is { } value ? CodeDecimalHelper.FormatDisplayPrice(security, value) : fallback;
        var contracts = snapshot.Contracts.Select(row =>
        {
            // A pre_settlement reading re-decides the flag, and with no reading the row's previous
            // flag stands. A percentage is cleared whenever the flag is false, even if one is
            // read.
            var hasSettlement = read(row.Security, QuoteFields.pre_settlement) is { } settlement ? settlement > 0 : row.HasSettlement;
            return row with { Price = decimalPrice(row.Security, QuoteFields.latest, row.Price), Percent = !hasSettlement ? null : read(row.Security, QuoteFields.futures_rise_percentage) ?? row.Percent, Position = read(row.Security, QuoteFields.position_increase_daily) ?? row.Position, HasSettlement = hasSettlement };
        }).ToArray();
        var overseas = snapshot.Overseas.Select(row => row with { Price = decimalPrice(row.Security, QuoteFields.latest, row.Price), Percent = read(row.Security, QuoteFields.futures_rise_percentage) ?? row.Percent }).ToArray();
        var indices = snapshot.Indices.Select(row => row with { Price = decimalPrice(row.Security, QuoteFields.latest, row.Price), Change = decimalPrice(row.Security, QuoteFields.rise_amount, row.Change), Percent = read(row.Security, QuoteFields.rise_percentage) ?? row.Percent }).ToArray();
        return snapshot with { Contracts = contracts, Overseas = overseas, Indices = indices };
    }

    /// <summary>
    /// Null when `live` has no entry for the security and field pair.
    /// </summary>
    internal static double? LiveNumber(IReadOnlyDictionary<(Security Security, QuoteField Field), double> live, Security security, QuoteField field) =>
        live.TryGetValue((security, field), out var value) ? value : null;

    internal sealed record Contract(Security Security, Security Continuous, string Variety, string Name, string Code, string Pinyin, string Exchange, string Sector, string Price, double? Percent, double? Speed, double? Position, double? Amount, double? Deposit, double? Flow, string Basis, bool HasSettlement);
    /// <summary>
    /// Link holds the Sector text from the Foreign table.
    /// </summary>
    internal sealed record Overseas(Security Security, string Name, string Link, bool Financial, string Price, double? Percent);
    internal sealed record Index(Security Security, string Name, string Price, string Change, double? Percent, IReadOnlyList<PanoramaPoint> Trend);
    internal sealed record Snapshot(Contract[] Contracts, Overseas[] Overseas, Index[] Indices, DateTime? TurnoverAt, DateTime? OverseasUpdatedAt);

    /// <summary>
    /// Matches requires the same calendar date, the same night flag and the same securities in the
    /// same order. A reordered list therefore counts as a different history.
    /// </summary>
    internal sealed record FlowHistory(DateTime SnapshotDate, bool NightSession, Security[] Securities, IReadOnlyDictionary<Security, double?> Totals)
    {
        internal bool Matches(DateTime at, IEnumerable<Security> securities) =>
            SnapshotDate == at.Date && NightSession == IsNight(at) && Securities.SequenceEqual(securities);
    }

    /// <summary>
    /// An empty list returns null without a request.
    /// </summary>
    private static async Task<IRealTimeReplyData?> RequestQuotesAsync(IQuoteDataCore quote, Security[] securities, QuoteField[] fields, CancellationToken token) =>
        securities.Length == 0 ? null : await quote.RequestRealtimeV2(securities, fields).WaitAsync(token).ConfigureAwait(false);

    /// <summary>
    /// Cancellation through `token` is rethrown. Any other failure is logged with only the
    /// exception type and yields null, so that section's rows show "--".
    /// </summary>
    private static async Task<IRealTimeReplyData?> RequestSupplementAsync(IQuoteDataCore quote, Security[] securities, QuoteField[] fields, string section, CancellationToken token)
    {
        try { return await RequestQuotesAsync(quote, securities, fields, token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception e) { LogHelper.Quote.LogWarn("[FuturesPanorama] " + section + "报价读取失败: " + e.GetType().Name); return null; }
    }

    /// <summary>
    /// From 20:00 on the time counts as night, and LoadFlowHistoryAsync then treats it as belonging
    /// to the next day.
    /// </summary>
    private static bool IsNight(DateTime at) => at.Hour >= 20;

    /// <summary>
    /// Returns flow totals over the four trading days before the observed day, all within a
    /// 45-second deadline linked to `token`. A security whose day values cannot all be read is left
    /// out of Totals rather than stored as null.
    /// </summary>
    internal static async Task<FlowHistory> LoadFlowHistoryAsync(IQuoteDataCore quote, DateTime at, Security[] securities, ConcurrentDictionary<(Security Security, DateTime Date), double> closingFlows, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        // Example: 21:30 on the 14th is observed as the 15th, and that day's month is fetched.
        var observedDay = at.Date.AddDays(IsNight(at) ? 1 : 0);
        var month = new DateTime(observedDay.Year, observedDay.Month, 1);
        var dates = await ReadTradingMonthAsync(month, deadline.Token).ConfigureAwait(false);
        // If the month holds fewer than four dates before the observed day, for example when
        // observing the 3rd, the previous month's dates are added too.
        if (dates.Count(date => date < observedDay) < 4) dates.AddRange(await ReadTradingMonthAsync(month.AddMonths(-1), deadline.Token).ConfigureAwait(false));
        var previous = dates.Where(date => date < observedDay).Distinct().OrderDescending().Take(4).ToArray();
        // Exactly four earlier dates are required, otherwise the whole load fails.
        if (previous.Length != 4) throw new InvalidOperationException("历史资金交易日不可用");
        var expected = securities.ToHashSet();
        // Drops cached flows for securities no longer requested or dates outside the chosen four,
        // so the shared cache holds only what this history can use.
        foreach (var key in closingFlows.Keys) if (!expected.Contains(key.Security) || !previous.Contains(key.Date)) closingFlows.TryRemove(key, out _);
        var totals = new ConcurrentDictionary<Security, double?>();
        // At most six securities are read at once. Each one checks the cache per date before
        // requesting.
        await Parallel.ForEachAsync(securities, new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = deadline.Token }, async (security, cancellation) =>
        {
            var sum = 0.0;
            foreach (var date in previous)
            {
                cancellation.ThrowIfCancellationRequested();
                if (!closingFlows.TryGetValue((security, date), out var value))
                {
                    // One unreadable day abandons this security's total. Days already read stay
                    // cached for the next call.
                    if (await ReadClosingFlowAsync(quote, security, date, cancellation).ConfigureAwait(false) is not { } read) return;
                    value = read;
                    closingFlows.TryAdd((security, date), value);
                }
                sum += value;
            }
            totals[security] = sum;
        }).ConfigureAwait(false);
        // Logs how many securities received a total and which four dates were used.
        LogHelper.Quote.LogInfo($"[FuturesPanorama] 五日资金历史覆盖 {totals.Count}/{securities.Length}，历史交易日 {string.Join(",", previous.Select(date => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)))}");
        // Stores at.Date rather than the observed day, matching what FlowHistory.Matches compares
        // against.
        return new(at.Date, IsNight(at), securities, totals);
    }

    private static async Task<List<DateTime>> ReadTradingMonthAsync(DateTime month, CancellationToken token)
    {
        // The month is passed as year plus two-digit month.
        var result = JsonHelper.ParseObject(await HttpHelper.GetStringAsync(HttpEndpoints.Resolve(UrlType.TradeCalendarUrl, month.Year, month.ToString("MM", CultureInfo.InvariantCulture)), "application/x-www-form-urlencoded", cancellationToken: token).ConfigureAwait(false));
        // A non-"0" errorcode or an unparsable "result" means no dates, and the load then throws.
        var holidays = result?["errorcode"]?.ToString() == "0" ? JsonHelper.ParseArray(result["result"]?.ToString()) : null;
        if (holidays == null) throw new InvalidOperationException("期货交易日历不可用");
        var dates = new List<DateTime>();
        // Entries that are not integers or fall outside the month's day count are skipped.
        foreach (var item in holidays)
            if (int.TryParse(item?.ToString(), out var day) && day >= 1 && day <= DateTime.DaysInMonth(month.Year, month.Month))
                dates.Add(new DateTime(month.Year, month.Month, day));
        return dates;
    }

    private static async Task<double?> ReadClosingFlowAsync(IQuoteDataCore quote, Security security, DateTime date, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            var response = await quote.RequestTrendV2(security, date.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), [QuoteFields.latest, QuoteFields.date_time, QuoteFields.CapitalFlow]).ConfigureAwait(false);
            // Uses the latest point on that date whose CapitalFlow is present, not bad and finite,
            // giving null when no point qualifies. Other failures return null unless the token was
            // cancelled.
            var point = response.SelectMany(reply => reply.data).Where(point => point.date_time.Date == date.Date && point.field_values.TryGetValue(QuoteFields.CapitalFlow, out var value) && !value.IsBad && double.IsFinite(value.ValueAsDouble())).MaxBy(point => point.date_time);
            return point?.field_values[QuoteFields.CapitalFlow].ValueAsDouble();
        }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }
    }

    internal static async Task<IReadOnlyList<PanoramaPoint>> ReadTrendAsync(IQuoteDataCore quote, Security security, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            // A bad or non-finite latest value keeps its time slot with a null value. Points are
            // ordered by time, and failures other than cancellation give an empty trend.
            var response = await quote.RequestTrendV2(security, "0", [QuoteFields.latest, QuoteFields.date_time]).WaitAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return response.SelectMany(static reply => reply.data).OrderBy(static point => point.date_time).Select(static point =>
            {
                double? value = point.field_values.TryGetValue(QuoteFields.latest, out var fieldValue) && !fieldValue.IsBad ? fieldValue.ValueAsDouble() : null;
                return new PanoramaPoint(point.date_time, value is { } number && double.IsFinite(number) ? number : null);
            }).ToArray();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception e) { LogHelper.Quote.LogWarn("[FuturesPanorama] 指数缩略走势读取失败: " + e.GetType().Name); return []; }
    }
}
