/*
 * Builds a one-shot option analysis snapshot. It picks an option kind from the client catalog,
 * groups its contracts into month chains, and fetches realtime option quotes, option arguments and
 * underlying quotes in parallel. The results are projected into per-month underlying entries,
 * per-strike option rows and a trade-day calendar for the selected month. GetSnapshotAsync drives
 * the whole path, and the static helpers share no mutable state beyond the dictionaries it passes
 * down. Quote data moves as Security-keyed field maps that are copied before merging, and every
 * date leaves as a yyyyMMdd string.
 */
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Business.TradeDayAndTimeManager;
using GalvaRia.Interface;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.Business.Options;

/// <summary>
/// Holds no instance state; each call to GetSnapshotAsync resolves the catalog, chains and quotes
/// afresh through singletons and the service locator.
/// </summary>
public sealed class OptionAnalysisDataService
{
    /// <summary>
    /// Stamped into every response as ProtocolVersion.
    /// </summary>
    private const string OptionScanProtocolVersion = "1.1";
    /// <summary>
    /// Source label attached to every calendar, whatever its status.
    /// </summary>
    private const string TradeCalendarSource = "trade-day-time";
    /// <summary>
    /// Complete means the returned trade dates reach the requested end date, and partial means they
    /// stop short of it.
    /// </summary>
    private const string CalendarStatusComplete = "complete";
    private const string CalendarStatusPartial = "partial";
    /// <summary>
    /// Used when no expiry, no calendar security or no trade dates could be obtained.
    /// </summary>
    private const string CalendarStatusUnavailable = "unavailable";
    /// <summary>
    /// Used when the latest expiry falls before tomorrow, so no future trade day remains.
    /// </summary>
    private const string CalendarStatusExpired = "expired";
    /// <summary>
    /// Per-contract fields: strike and call/put give row identity, the expiry fields feed
    /// ResolveExpiry, and four price fields form the Latest fallback chain.
    /// </summary>
    private static readonly IReadOnlyList<QuoteField> RealtimeFields = new[]
    {
        QuoteFields.full_code,
        QuoteFields.security_name,
        QuoteFields.option_callput_flag,
        QuoteFields.option_exercise_price,
        QuoteFields.option_expire_day,
        QuoteFields.option_exercise_day,
        QuoteFields.option_left_day,
        QuoteFields.latest,
        QuoteFields.pre_settlement,
        QuoteFields.prev_close,
        QuoteFields.close,
        QuoteFields.transaction_volume,
        QuoteFields.position
    };

    /// <summary>
    /// Fetched through the option-argument channel and overlaid on the realtime fields by
    /// MergeRows.
    /// </summary>
    private static readonly IReadOnlyList<QuoteField> OptionArgumentFields = new[]
    {
        QuoteFields.implied_volatility,
        QuoteFields.history_volatility,
        QuoteFields.theory_price
    };

    /// <summary>
    /// Read by BuildMonths for the underlying price columns and its display name.
    /// </summary>
    private static readonly IReadOnlyList<QuoteField> UnderlyingFields = new[]
    {
        QuoteFields.latest,
        QuoteFields.pre_settlement,
        QuoteFields.prev_close,
        QuoteFields.security_name
    };

    /// <summary>
    /// The result is typed as object because the response record is private to this class. The step
    /// order matters: quotes are merged before rows are built, and the selection is normalised
    /// before the calendar, which filters rows by the selected month.
    /// </summary>
    public async Task<object> GetSnapshotAsync(OptionAnalysisDataQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Throws when the catalog is empty, or when an explicit selector matches no entry.
        var optionKind = await ResolveOptionKindAsync(query);
        // A null market code is parsed as an empty string instead of being passed on as null.
        var market = Market.Parse(optionKind.market_code ?? string.Empty);
        var chainResult = await OptionChainCatalog.BuildAsync(optionKind, market);
        if (chainResult.Chains.Count == 0)
        {
            throw new InvalidOperationException($"期权品种“{optionKind.display_name}”没有可用月份。");
        }

        // For each chain context, collects every security whose mapped context equals it, scanning
        // the whole map once per chain. Months with no contracts are dropped here.
        var monthSources = chainResult.Chains
            .Select(context => new OptionMonthSource(
                context,
                chainResult.ContextBySecurity
                    .Where(pair => pair.Value.Equals(context))
                    .Select(pair => pair.Key)
                    .ToList()))
            .Where(source => source.Options.Count > 0)
            .ToList();
        // Guarantees at least one source, which ResolveMainMonth relies on when it falls back to
        // sources[0].
        if (monthSources.Count == 0)
        {
            throw new InvalidOperationException($"期权品种“{optionKind.display_name}”没有可分析的期权合约。");
        }

        var quoteService = ServiceLocator.GetService<IQuoteDataCore>();
        // Distinct keeps a contract listed under several months from being requested twice.
        var allOptions = monthSources.SelectMany(source => source.Options).Distinct().ToList();
        // The three requests start together and are awaited as a group, so a fault in any one of
        // them surfaces from WhenAll.
        var realtimeTask = quoteService.RequestRealtimeV2(allOptions, RealtimeFields);
        var optionArgumentTask = quoteService.RequestOptionArg(allOptions, OptionArgumentFields);
        var underlyingTask = quoteService.RequestRealtimeV2(
            monthSources.Select(source => source.Context.TargetSecurity).Distinct(),
            UnderlyingFields);
        await Task.WhenAll(realtimeTask, optionArgumentTask, underlyingTask);

        // Null realtime and underlying responses become empty maps. The option-argument response
        // is read without that fallback.
        var quoteRows = CloneRows(realtimeTask.Result?.data);
        MergeRows(quoteRows, optionArgumentTask.Result.data);
        var underlyingRows = CloneRows(underlyingTask.Result?.data);
        // Only a futures kind yields a main contract; every other kind gets BadSecurity.
        var mainSecurity = ResolveMainSecurity(optionKind);
        var mainMonth = ResolveMainMonth(monthSources, mainSecurity);
        var months = BuildMonths(monthSources, underlyingRows, mainMonth);
        var rows = BuildOptionRows(monthSources, quoteRows, chainResult.CodeDbExpiryMap);
        // Month entries can exist while rows are empty, when no contract's quote carried a strike.
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("客户端已取得期权链，但行情未返回有效的行权价数据。");
        }

        var selection = NormalizeSelection(query, mainMonth, months);
        var calendar = await BuildCalendarAsync(selection, rows, monthSources);
        // IsFutures is true only for an is_futures value of "1". DisplayName falls back to
        // link_name and then to empty. History availability is fixed at false.
        return new OptionAnalysisResponse(
            OptionScanProtocolVersion,
            DateTimeOffset.Now,
            new OptionAnalysisKind(
                optionKind.market_code ?? string.Empty,
                optionKind.futures_code ?? string.Empty,
                optionKind.link_code ?? string.Empty,
                optionKind.display_name ?? optionKind.link_name ?? string.Empty,
                string.Equals(optionKind.is_futures, "1", StringComparison.OrdinalIgnoreCase)),
            selection,
            months,
            rows,
            calendar,
            new OptionAnalysisHistoryAvailability(
                false,
                "当前客户端只提供实时期权链；IV/HV 与 PCR 历史序列等待历史数据源接入。"));
    }

    /// <summary>
    /// A query with any selector must match a catalog entry or the call throws. A query with no
    /// selector takes the first catalog entry. A null catalog is treated as empty and ends in the
    /// second exception.
    /// </summary>
    private static async Task<OptionKind> ResolveOptionKindAsync(OptionAnalysisDataQuery query)
    {
        var kinds = await OptionKindClass.Getinstance().GetOptionKindList() ?? new List<OptionKind>();
        var selected = kinds.FirstOrDefault(kind => Matches(query, kind));
        if (selected == null && HasSelector(query))
        {
            throw new InvalidOperationException("客户端期权品种目录中找不到当前导航选择，请刷新码表后重试。");
        }

        selected ??= kinds.FirstOrDefault();
        return selected ?? throw new InvalidOperationException("客户端尚未取得期权品种目录，请稍后重试。");
    }

    /// <summary>
    /// Codes take precedence: if any of market, futures or link code is given, only the codes are
    /// compared and DisplayName is ignored. Blank codes act as wildcards, so a query carrying only
    /// MarketCode matches the first kind in that market. Without codes, a non-blank DisplayName
    /// must equal display_name or link_name, ignoring case.
    /// </summary>
    private static bool Matches(OptionAnalysisDataQuery query, OptionKind kind)
    {
        var hasIdentity = !string.IsNullOrWhiteSpace(query.MarketCode) ||
                          !string.IsNullOrWhiteSpace(query.FuturesCode) ||
                          !string.IsNullOrWhiteSpace(query.LinkCode);
        if (hasIdentity)
        {
            return MatchesWhenSpecified(query.MarketCode, kind.market_code) &&
                   MatchesWhenSpecified(query.FuturesCode, kind.futures_code) &&
                   MatchesWhenSpecified(query.LinkCode, kind.link_code);
        }

        return !string.IsNullOrWhiteSpace(query.DisplayName) &&
               (MatchesWhenSpecified(query.DisplayName, kind.display_name) ||
                MatchesWhenSpecified(query.DisplayName, kind.link_name));
    }

    /// <summary>
    /// Unlike the code check in Matches, this also counts DisplayName, so a name that matches
    /// nothing still throws instead of falling back to the first kind.
    /// </summary>
    private static bool HasSelector(OptionAnalysisDataQuery query) =>
        !string.IsNullOrWhiteSpace(query.MarketCode) ||
        !string.IsNullOrWhiteSpace(query.FuturesCode) ||
        !string.IsNullOrWhiteSpace(query.LinkCode) ||
        !string.IsNullOrWhiteSpace(query.DisplayName);

    /// <summary>
    /// A blank expected value matches any actual value, null included; otherwise the comparison
    /// ignores case.
    /// </summary>
    private static bool MatchesWhenSpecified(string expected, string actual) =>
        string.IsNullOrWhiteSpace(expected) || string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns BadSecurity for non-futures kinds and for futures kinds without a code.
    /// ResolveMainMonth then uses the first source unless some target equals the returned security.
    /// </summary>
    private static Security ResolveMainSecurity(OptionKind optionKind)
    {
        if (!string.Equals(optionKind.is_futures, "1", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(optionKind.futures_code))
        {
            return Security.BadSecurity;
        }

        return MainContractClass.Getinstance().GetMainSecurityByKind(optionKind.futures_code);
    }

    /// <summary>
    /// Rebuilds both the outer map and each inner field map, so MergeRows writes into copies. A
    /// null source yields an empty map.
    /// </summary>
    private static Dictionary<Security, Dictionary<QuoteField, object>> CloneRows(
        IReadOnlyDictionary<Security, Dictionary<QuoteField, object>>? source)
    {
        if (source == null)
        {
            return new Dictionary<Security, Dictionary<QuoteField, object>>();
        }

        return source.ToDictionary(
            pair => pair.Key,
            pair => new Dictionary<QuoteField, object>(pair.Value));
    }

    /// <summary>
    /// Overlays source onto target. A security missing from target gets a copied map; otherwise
    /// each source field overwrites the existing one. Example: {latest:1.2} merged with
    /// {implied_volatility:0.25} becomes {latest:1.2, implied_volatility:0.25}.
    /// </summary>
    private static void MergeRows(
        IDictionary<Security, Dictionary<QuoteField, object>> target,
        IReadOnlyDictionary<Security, Dictionary<QuoteField, object>> source)
    {
        foreach (var (security, fields) in source)
        {
            if (!target.TryGetValue(security, out var existing))
            {
                target[security] = new Dictionary<QuoteField, object>(fields);
                continue;
            }

            foreach (var (field, value) in fields)
            {
                existing[field] = value;
            }
        }
    }

    /// <summary>
    /// Produces one entry per source, in source order. When an underlying row is missing,
    /// TryGetValue leaves a null map, which goes to the nullable field readers.
    /// </summary>
    private static List<OptionAnalysisMonth> BuildMonths(
        IEnumerable<OptionMonthSource> sources,
        IReadOnlyDictionary<Security, Dictionary<QuoteField, object>> underlyingRows,
        string mainMonth)
    {
        var months = new List<OptionAnalysisMonth>();
        foreach (var source in sources)
        {
            underlyingRows.TryGetValue(source.Context.TargetSecurity, out var underlying);
            // Latest is kept even at zero or below, while pre-settlement and previous close must
            // be positive.
            var underlyingLatest = TryGetDouble(underlying, QuoteFields.latest);
            var underlyingPreSettlement = TryGetPositiveDouble(underlying, QuoteFields.pre_settlement);
            var underlyingPrevClose = TryGetPositiveDouble(underlying, QuoteFields.prev_close);
            // An empty quote name falls back to the chain's display name.
            var underlyingName = ReadFieldString(underlying, QuoteFields.security_name);
            // Uses the same key function as the rows and ResolveMainMonth, so the IsMain and Month
            // comparisons line up.
            var monthKey = OptionAnalysisProtocol.GetMonthKey(
                source.Context.MonthKey,
                source.Context.IsSerialOption);
            var tradingParameters = ResolveTradingParameters(source.Context.TargetSecurity);
            months.Add(new OptionAnalysisMonth(
                monthKey,
                source.Context.MonthKey,
                source.Context.TargetSecurity.Market.ToString(),
                source.Context.TargetSecurity.Code.ToString(),
                string.IsNullOrWhiteSpace(underlyingName)
                    ? source.Context.DisplayName
                    : underlyingName,
                source.Context.IsSerialOption,
                string.Equals(monthKey, mainMonth, StringComparison.OrdinalIgnoreCase),
                underlyingLatest,
                underlyingPreSettlement,
                underlyingPrevClose,
                tradingParameters.ContractMultiplier,
                tradingParameters.UnderlyingPriceStep,
                CodeDecimalHelper.ResolveDisplayDigits(source.Context.TargetSecurity)));
        }

        return months;
    }

    /// <summary>
    /// Skips contracts that have no quote row, or whose row has no numeric strike.
    /// </summary>
    private static List<OptionAnalysisRow> BuildOptionRows(
        IEnumerable<OptionMonthSource> sources,
        IReadOnlyDictionary<Security, Dictionary<QuoteField, object>> quoteRows,
        IReadOnlyDictionary<string, string> codeDbExpiryMap)
    {
        var rows = new List<OptionAnalysisRow>();
        foreach (var source in sources)
        {
            foreach (var option in source.Options)
            {
                if (!quoteRows.TryGetValue(option, out var fields))
                {
                    continue;
                }

                var strike = TryGetDouble(fields, QuoteFields.option_exercise_price);
                if (!strike.HasValue)
                {
                    continue;
                }

                // Any flag other than the recognised call markers becomes "put", including an
                // empty one.
                var callPut = IsCallFlag(ReadFieldString(fields, QuoteFields.option_callput_flag))
                    ? "call"
                    : "put";
                // Latest takes the first positive value of latest, pre_settlement, close and
                // prev_close; example: latest 0 and pre_settlement 0.0312 give 0.0312. Volume and
                // open interest default to 0. Historical volatility is not required to be
                // positive, unlike implied volatility and theory price.
                rows.Add(new OptionAnalysisRow(
                    OptionAnalysisProtocol.GetMonthKey(source.Context.MonthKey, source.Context.IsSerialOption),
                    option.Market.ToString(),
                    option.Code.ToString(),
                    callPut,
                    strike.GetValueOrDefault(),
                    ResolveExpiry(fields, option, codeDbExpiryMap),
                    ReadFieldString(fields, QuoteFields.security_name),
                    TryGetPositiveDouble(fields, QuoteFields.latest)
                        ?? TryGetPositiveDouble(fields, QuoteFields.pre_settlement)
                        ?? TryGetPositiveDouble(fields, QuoteFields.close)
                        ?? TryGetPositiveDouble(fields, QuoteFields.prev_close),
                    TryGetPositiveDouble(fields, QuoteFields.option_left_day),
                    TryGetDouble(fields, QuoteFields.transaction_volume) ?? 0,
                    TryGetDouble(fields, QuoteFields.position) ?? 0,
                    TryGetPositiveDouble(fields, QuoteFields.implied_volatility),
                    TryGetDouble(fields, QuoteFields.history_volatility),
                    TryGetPositiveDouble(fields, QuoteFields.theory_price),
                    CodeDecimalHelper.ResolveDisplayDigits(option)));
            }
        }

        // Sorts by month key ignoring case, then by ascending strike, then by type, so "call"
        // comes before "put" at the same strike.
        return rows
            .OrderBy(row => row.Month, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Strike)
            .ThenBy(row => row.CallPut, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// For month, blank becomes "all" and "main" becomes the main month key. Any key not among the
    /// months also becomes the main month; example: " 2406 " trims to "2406" and falls back to main
    /// if no month has that key. Option type keeps only call or put, and moneyness only itm or otm;
    /// anything else becomes "all".
    /// </summary>
    private static OptionAnalysisSelection NormalizeSelection(
        OptionAnalysisDataQuery query,
        string mainMonth,
        IReadOnlyCollection<OptionAnalysisMonth> months)
    {
        var month = NormalizeFilter(query.Month, "all");
        month = string.Equals(month, "main", StringComparison.OrdinalIgnoreCase) ? mainMonth : month;
        if (!string.Equals(month, "all", StringComparison.OrdinalIgnoreCase) &&
            !months.Any(item => string.Equals(item.Month, month, StringComparison.OrdinalIgnoreCase)))
        {
            month = mainMonth;
        }

        var optionType = NormalizeFilter(query.OptionType, "all");
        optionType = optionType is "call" or "put" ? optionType : "all";
        var moneyness = NormalizeFilter(query.Moneyness, "all");
        moneyness = moneyness is "itm" or "otm" ? moneyness : "all";
        return new OptionAnalysisSelection(month, optionType, moneyness);
    }

    /// <summary>
    /// Trims and lower-cases the value; a matched month key is therefore stored lower-cased, and
    /// later comparisons ignore case.
    /// </summary>
    private static string NormalizeFilter(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToLowerInvariant();

    /// <summary>
    /// Takes the first source whose target equals the main security, otherwise the first source;
    /// needs a non-empty list.
    /// </summary>
    private static string ResolveMainMonth(IReadOnlyList<OptionMonthSource> sources, Security mainSecurity)
    {
        var source = sources.FirstOrDefault(item => item.Context.TargetSecurity.Equals(mainSecurity));
        return source != null
            ? OptionAnalysisProtocol.GetMonthKey(source.Context.MonthKey, source.Context.IsSerialOption)
            : OptionAnalysisProtocol.GetMonthKey(sources[0].Context.MonthKey, sources[0].Context.IsSerialOption);
    }

    /// <summary>
    /// Fund targets get multiplier 10000 and step 0.001, and index targets get 100 and 0.01. China
    /// futures take both values from their variety, where a non-positive result becomes null;
    /// example: BidUnit 1 and TradeUnit 10 give a multiplier of 10. Every other target gets nulls.
    /// </summary>
    internal static OptionTradingParameters ResolveTradingParameters(Security targetSecurity)
    {
        if (targetSecurity.Market == Markets.ShanghaiFund ||
            targetSecurity.Market == Markets.ShenzhenFund)
        {
            return new OptionTradingParameters(10000.0, 0.001);
        }

        if (targetSecurity.Market == Markets.ShanghaiIndex ||
            targetSecurity.Market == Markets.ShenzhenIndex)
        {
            return new OptionTradingParameters(100.0, 0.01);
        }

        if (targetSecurity.Market.IsOnlyChinaFutures() &&
            TryResolveFuturesVariety(targetSecurity, out var variety) &&
            variety != null)
        {
            var contractMultiplier = variety.BidUnit * variety.TradeUnit;
            return new OptionTradingParameters(
                contractMultiplier > 0 ? contractMultiplier : null,
                variety.PriceStep > 0 ? variety.PriceStep : null);
        }

        return new OptionTradingParameters(null, null);
    }

    /// <summary>
    /// Derives the variety code from the plain code with no exchange. A blank variety code fails
    /// without a lookup.
    /// </summary>
    private static bool TryResolveFuturesVariety(Security security, out VarietyInfo? variety)
    {
        var futuresCode = new Code_F(security.Code.ToString(), Exchange_F.NONE);
        var varietyCode = futuresCode.GetVarietyCode();
        if (string.IsNullOrWhiteSpace(varietyCode))
        {
            variety = null;
            return false;
        }

        return VarietyManager.VarietyInfos.TryGetValue(varietyCode, out variety);
    }

    /// <summary>
    /// Stock options prefer the expire day and other markets prefer the exercise day. It then tries
    /// the other field, and finally the code-table map keyed by code. The raw text is normalised to
    /// yyyyMMdd, or to empty if it does not parse.
    /// </summary>
    internal static string ResolveExpiry(
        IReadOnlyDictionary<QuoteField, object> fields,
        Security security,
        IReadOnlyDictionary<string, string> codeDbExpiryMap)
    {
        var primaryField = MarketEx.IsStockOption(security.Market)
            ? QuoteFields.option_expire_day
            : QuoteFields.option_exercise_day;
        var secondaryField = primaryField == QuoteFields.option_exercise_day
            ? QuoteFields.option_expire_day
            : QuoteFields.option_exercise_day;
        var raw = ReadFieldString(fields, primaryField);
        raw = string.IsNullOrWhiteSpace(raw) ? ReadFieldString(fields, secondaryField) : raw;
        raw = string.IsNullOrWhiteSpace(raw)
            ? codeDbExpiryMap.GetValueOrDefault(security.Code.ToString()!, string.Empty)
            : raw;
        return NormalizeProtocolDate(raw);
    }

    /// <summary>
    /// The calendar runs from tomorrow (server time) to the latest parseable expiry among the
    /// visible rows. With month "all", that is the farthest month. The trade-date lookup uses the
    /// calendar security of that row's month.
    /// </summary>
    private static async Task<OptionAnalysisCalendar> BuildCalendarAsync(
        OptionAnalysisSelection selection,
        IReadOnlyList<OptionAnalysisRow> rows,
        IReadOnlyList<OptionMonthSource> monthSources)
    {
        var startDate = DateOnly.FromDateTime(DateTimeService.ServerTime.Date).AddDays(1);
        var visibleRows = string.Equals(selection.Month, "all", StringComparison.OrdinalIgnoreCase)
            ? rows
            : rows.Where(row => string.Equals(
                row.Month,
                selection.Month,
                StringComparison.OrdinalIgnoreCase));
        // Wrapping the tuple in a nullable lets FirstOrDefault report "no row" as null instead of
        // a default tuple.
        var request = visibleRows
            .Select(row => (Row: row, Expiry: TryParseProtocolDate(row.Expiry, out var value) ? value : (DateOnly?)null))
            .Where(item => item.Expiry.HasValue)
            .Select(item => (item.Row, Expiry: item.Expiry!.Value))
            .OrderByDescending(item => item.Expiry)
            .Select(item => ((OptionAnalysisRow Row, DateOnly Expiry)?)item)
            .FirstOrDefault();
        if (!request.HasValue)
        {
            return CreateUnavailableCalendar(startDate, "客户端没有取得所选月份的最后交易日。");
        }

        var endDate = request.Value.Expiry;
        // An expiry falling today also counts as expired, because the start date is tomorrow.
        if (endDate < startDate)
        {
            return BuildExpiredCalendar(startDate, endDate);
        }

        var selectedSource = monthSources.FirstOrDefault(source =>
            string.Equals(
                OptionAnalysisProtocol.GetMonthKey(source.Context.MonthKey, source.Context.IsSerialOption),
                request.Value.Row.Month,
                StringComparison.OrdinalIgnoreCase));
        // A month source without a good calendar security cannot be queried, so the requested end
        // date is still reported.
        if (selectedSource == null || !Security.IsGood(selectedSource.Context.CalendarSecurity))
        {
            return CreateUnavailableCalendar(startDate, "客户端没有取得所选月份的交易日历标的。", endDate);
        }

        var result = await TradeCalendarRangeService.Instance.GetTradeDatesAsync(
            selectedSource.Context.CalendarSecurity,
            startDate,
            endDate);
        // The unavailable result is only logged here; BuildCalendarResponse turns it into the
        // unavailable status.
        if (!result.IsAvailable)
        {
            LogHelper.Quote.LogWarn(
                $"[OptionAnalysisDataService] CalendarUnavailable: target={selectedSource.Context.TargetSecurity}, " +
                $"calendarSecurity={selectedSource.Context.CalendarSecurity}, start={startDate:yyyyMMdd}, " +
                $"end={endDate:yyyyMMdd}, message={result.Message}");
        }

        return BuildCalendarResponse(startDate, endDate, result);
    }

    /// <summary>
    /// Reports an empty available end date and no trade dates; the requested end is kept for
    /// display.
    /// </summary>
    internal static OptionAnalysisCalendar BuildExpiredCalendar(DateOnly startDate, DateOnly requestedEndDate)
    {
        return new OptionAnalysisCalendar(
            CalendarStatusExpired,
            TradeCalendarSource,
            FormatProtocolDate(startDate),
            FormatProtocolDate(requestedEndDate),
            string.Empty,
            Array.Empty<string>(),
            "所选期权月份已没有未来交易日。");
    }

    /// <summary>
    /// Marks the calendar complete when the last returned date is at or after the requested end.
    /// The ordinal string comparison orders correctly only when both dates are eight-digit yyyyMMdd
    /// text. Example: last date 20240620 against requested 20240626 gives partial.
    /// </summary>
    internal static OptionAnalysisCalendar BuildCalendarResponse(
        DateOnly startDate,
        DateOnly requestedEndDate,
        TradeCalendarRangeResult result)
    {
        if (!result.IsAvailable)
        {
            return CreateUnavailableCalendar(startDate, result.Message, requestedEndDate);
        }

        // Takes the last listed trade date as the covered end; an empty list or an empty last
        // entry yields unavailable.
        var availableEndDate = result.TradeDates.LastOrDefault() ?? string.Empty;
        if (string.IsNullOrEmpty(availableEndDate))
        {
            return CreateUnavailableCalendar(startDate, "交易日服务暂未提供所选月份的日期数据。", requestedEndDate);
        }

        var requestedEndDateText = FormatProtocolDate(requestedEndDate);
        var complete = string.CompareOrdinal(availableEndDate, requestedEndDateText) >= 0;
        return new OptionAnalysisCalendar(
            complete ? CalendarStatusComplete : CalendarStatusPartial,
            TradeCalendarSource,
            FormatProtocolDate(startDate),
            requestedEndDateText,
            availableEndDate,
            result.TradeDates,
            complete ? string.Empty : $"交易日数据暂覆盖至 {availableEndDate}。");
    }

    /// <summary>
    /// With no requested end date, that field is left empty.
    /// </summary>
    private static OptionAnalysisCalendar CreateUnavailableCalendar(
        DateOnly startDate,
        string message,
        DateOnly? requestedEndDate = null)
    {
        return new OptionAnalysisCalendar(
            CalendarStatusUnavailable,
            TradeCalendarSource,
            FormatProtocolDate(startDate),
            requestedEndDate.HasValue ? FormatProtocolDate(requestedEndDate.Value) : string.Empty,
            string.Empty,
            Array.Empty<string>(),
            message);
    }

    /// <summary>
    /// Turns any unparseable input into an empty string, never an exception.
    /// </summary>
    private static string NormalizeProtocolDate(string? value)
    {
        return TryParseProtocolDate(value, out var date)
            ? FormatProtocolDate(date)
            : string.Empty;
    }

    /// <summary>
    /// Strips surrounding space and dashes, so a dashed date parses the same as yyyyMMdd; null is
    /// treated as empty and fails.
    /// </summary>
    private static bool TryParseProtocolDate(string? value, out DateOnly result)
    {
        var text = (value ?? string.Empty).Trim().Replace("-", string.Empty, StringComparison.Ordinal);
        return DateOnly.TryParseExact(
            text,
            "yyyyMMdd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out result);
    }

    private static string FormatProtocolDate(DateOnly value) =>
        value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Recognised call markers are "C", "1" and "true". Any other value, including "0" and an
    /// empty string, is treated as a put by the caller.
    /// </summary>
    private static bool IsCallFlag(string raw)
    {
        // Trimming first lets a padded marker such as " C " still count as a call.
        var text = raw.Trim();
        return string.Equals(text, "C", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "1", StringComparison.Ordinal) ||
               string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
    }

    private static string ReadFieldString(IReadOnlyDictionary<QuoteField, object>? fields, QuoteField field) =>
        OptionQuoteFieldReader.ReadFieldString(fields, field);

    private static double? TryGetDouble(IReadOnlyDictionary<QuoteField, object>? fields, QuoteField field) =>
        OptionQuoteFieldReader.TryGetDouble(fields, field);

    /// <summary>
    /// Zero, negative and missing values all become null; example: -1 gives null.
    /// </summary>
    private static double? TryGetPositiveDouble(IReadOnlyDictionary<QuoteField, object>? fields, QuoteField field)
    {
        var value = TryGetDouble(fields, field);
        return value is > 0 ? value : null;
    }

    /// <summary>
    /// Pairs a chain context with the contracts mapped to it; built in GetSnapshotAsync and never
    /// empty after filtering.
    /// </summary>
    private sealed record OptionMonthSource(OptionChainContext Context, List<Security> Options);

    /// <summary>
    /// The property names here and in the nested records define the snapshot's output shape.
    /// </summary>
    private sealed record OptionAnalysisResponse(
        string ProtocolVersion,
        DateTimeOffset UpdatedAt,
        OptionAnalysisKind Kind,
        OptionAnalysisSelection Selection,
        List<OptionAnalysisMonth> Months,
        List<OptionAnalysisRow> Rows,
        OptionAnalysisCalendar Calendar,
        OptionAnalysisHistoryAvailability History);

    private sealed record OptionAnalysisKind(
        string MarketCode,
        string FuturesCode,
        string LinkCode,
        string DisplayName,
        bool IsFutures);

    private sealed record OptionAnalysisSelection(string Month, string OptionType, string Moneyness);

    /// <summary>
    /// Month holds the protocol key, and DisplayText holds the context's raw MonthKey.
    /// </summary>
    private sealed record OptionAnalysisMonth(
        string Month,
        string DisplayText,
        string UnderlyingMarket,
        string UnderlyingCode,
        string UnderlyingName,
        bool IsSerial,
        bool IsMain,
        double? UnderlyingLatest,
        double? UnderlyingPreviousSettlement,
        double? UnderlyingPreviousClose,
        double? ContractMultiplier,
        double? UnderlyingPriceStep,
        uint UnderlyingDisplayDigits);

    /// <summary>
    /// Month holds the same protocol key as OptionAnalysisMonth.Month, which lets rows be grouped
    /// under their month.
    /// </summary>
    private sealed record OptionAnalysisRow(
        string Month,
        string Market,
        string Code,
        string CallPut,
        double Strike,
        string Expiry,
        string SecurityName,
        double? Latest,
        double? RemainingDays,
        double Volume,
        double OpenInterest,
        double? ImpliedVolatility,
        double? HistoricalVolatility,
        double? TheoryPrice,
        uint DisplayDigits);

    /// <summary>
    /// A null value means the parameter is unknown for that target.
    /// </summary>
    internal sealed record OptionTradingParameters(
        double? ContractMultiplier,
        double? UnderlyingPriceStep);

    /// <summary>
    /// AvailableEndDate and TradeDates are filled only for the complete and partial statuses.
    /// </summary>
    internal sealed record OptionAnalysisCalendar(
        string Status,
        string Source,
        string StartDate,
        string RequestedEndDate,
        string AvailableEndDate,
        IReadOnlyList<string> TradeDates,
        string Message);

    private sealed record OptionAnalysisHistoryAvailability(bool Available, string Message);
}
