/*
 * Builds the option chains for one option kind. Each chain is an OptionChainContext for one
 * underlying and expiry month. The result maps every listed option security to its chain and
 * records option-code expiry dates. BuildAsync picks one of three builders from the kind's fields
 * and market: index options read from the code database, futures options read per listed month,
 * and fund or equity options fetched per linked underlying, with a code-database fallback. Every
 * builder writes only through the result's internal mutable views, and the index and financial
 * builders take their month keys from ExtractMonthKey.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Business.Options;

/// <summary>
/// One chain holds the underlying, the security whose trading calendar applies, a month key and a
/// label. CalendarSecurity stays BadSecurity unless a builder sets it.
/// </summary>
public sealed record OptionChainContext
{
    public required Security TargetSecurity { get; init; }
    public Security CalendarSecurity { get; init; } = Security.BadSecurity;
    public required string MonthKey { get; init; }
    public required string DisplayName { get; init; }
    public bool IsSerialOption { get; init; }
}

public sealed class OptionChainBuildResult
{
    /// <summary>
    /// The public members are read-only views and the internal members write to the same
    /// collections, so changes the catalog makes show through both.
    /// </summary>
    private readonly List<OptionChainContext> _chains = [];
    private readonly Dictionary<Security, OptionChainContext> _contextBySecurity = [];
    /// <summary>
    /// Maps an option code to its raw expiry-date string; it is filled only by AddExpiry.
    /// </summary>
    private readonly Dictionary<string, string> _codeDbExpiryMap = [];

    public IReadOnlyList<OptionChainContext> Chains => _chains;
    public IReadOnlyDictionary<Security, OptionChainContext> ContextBySecurity => _contextBySecurity;
    public IReadOnlyDictionary<string, string> CodeDbExpiryMap => _codeDbExpiryMap;

    internal List<OptionChainContext> MutableChains => _chains;
    internal Dictionary<Security, OptionChainContext> MutableContextBySecurity => _contextBySecurity;
    internal Dictionary<string, string> MutableCodeDbExpiryMap => _codeDbExpiryMap;
}

public static class OptionChainCatalog
{
    /// <summary>
    /// These fixed stock codes serve as the calendar security for underlyings in the two fund
    /// markets.
    /// </summary>
    private const string ShanghaiCalendarProbeCode = "600000";
    private const string ShenzhenCalendarProbeCode = "000001";

    public static Task<OptionChainBuildResult> BuildAsync(OptionKind kind, Market kindMarket)
    {
        ArgumentNullException.ThrowIfNull(kind);

        // Order matters: a kind with a link name in an index market is routed here before the
        // futures check looks at futures_code.
        if (IsCffexIndexOption(kind))
        {
            return BuildCffexIndexOptionAsync(kind);
        }

        if (IsFuturesOption(kind, kindMarket))
        {
            return BuildFuturesOptionAsync(kind, kindMarket);
        }

        // Anything else, including every kind whose market is one of the two fund markets, is
        // built as a financial option.
        return BuildFinancialOptionAsync(kind);
    }

    private static bool IsCffexIndexOption(OptionKind kind)
    {
        // Without a link name, neither the code-database filter by variety nor the futures mapping
        // can work.
        if (string.IsNullOrWhiteSpace(kind.link_name))
        {
            return false;
        }

        return string.Equals(kind.market_code, Markets.ShanghaiIndex.ToString(), StringComparison.OrdinalIgnoreCase) ||
               string.Equals(kind.market_code, Markets.ShenzhenIndex.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFuturesOption(OptionKind kind, Market kindMarket) =>
        kindMarket != Markets.ShanghaiFund &&
        kindMarket != Markets.ShenzhenFund &&
        !string.IsNullOrWhiteSpace(kind.futures_code);

    // 期货期权: 走到期月份系列目录 -> 每个月份一个链。
    private static async Task<OptionChainBuildResult> BuildFuturesOptionAsync(
        OptionKind kind,
        Market kindMarket)
    {
        var result = new OptionChainBuildResult();
        var monthModels = await OptionSecurityCatalog.GetTargetMonthModelsAsync(kind, kindMarket);
        // Months are fetched concurrently. Task.WhenAll returns results in input order, so the
        // chains keep the order of the month models.
        var monthlyOptions = await Task.WhenAll(
            monthModels.Select(async monthModel =>
            {
                var options = await OptionSecurityCatalog.GetOptionsAsync(monthModel.Security, monthModel.IsSerial);
                return (MonthModel: monthModel, Options: options);
            }));

        foreach (var (monthModel, options) in monthlyOptions)
        {
            // A month with no listed options produces no chain.
            if (options.Count == 0)
            {
                continue;
            }

            // The month security's code is used when no display text is given.
            var monthKey = string.IsNullOrEmpty(monthModel.DisplayText)
                ? monthModel.Security.Code.ToString()
                : monthModel.DisplayText;
            // A futures month is both its own underlying and its own calendar security.
            var context = new OptionChainContext
            {
                TargetSecurity = monthModel.Security,
                CalendarSecurity = monthModel.Security,
                MonthKey = monthKey,
                DisplayName = OptionChainNameHelper.BuildTargetDisplayName(
                    monthModel.Security,
                    monthKey,
                    monthModel.IsSerial,
                    kind.display_name,
                    kind.futures_code),
                IsSerialOption = monthModel.IsSerial,
            };
            result.MutableChains.Add(context);

            foreach (var option in options)
            {
                // This is an indexer assignment, so an option that appears in two months ends up
                // in the later one.
                result.MutableContextBySecurity[option] = context;
            }
        }

        return result;
    }

    // CFFEX index options are market-wide lists keyed by expiry month.
    private static async Task<OptionChainBuildResult> BuildCffexIndexOptionAsync(OptionKind kind)
    {
        var result = new OptionChainBuildResult();
        var targets = ParseLinkedTargets(kind);
        if (targets.Count == 0)
        {
            return result;
        }

        var indexOptionMarket = Markets.IndexOption.ToString();
        // The query runs off the calling thread. Only codes in the index-option market whose
        // original variety matches the kind's link name are kept.
        var codeModels = await Task.Run(() =>
            CodeDB.QueryByMarketCodes([indexOptionMarket])
                .Where(code =>
                    !string.IsNullOrEmpty(code.Code) &&
                    string.Equals(code.MarketCode, indexOptionMarket, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(code.OriVarietyCode, kind.link_name, StringComparison.OrdinalIgnoreCase))
                .ToList());

        if (codeModels.Count == 0)
        {
            return result;
        }

        var displayName = string.IsNullOrWhiteSpace(kind.display_name)
            ? kind.link_name
            : kind.display_name;
        // Every index-option chain uses the first linked target; further targets add nothing here.
        var targetSecurity = targets[0];

        // Codes are grouped by month key, e.g. expiry "2025-06-20" gives "2506". Groups are
        // ordered ordinally, ignoring case, and codes whose expiry is too short share the empty
        // key.
        foreach (var group in codeModels
            .GroupBy(code => ExtractMonthKey(code.ExpiryDate))
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
        {
            var context = new OptionChainContext
            {
                TargetSecurity = targetSecurity,
                CalendarSecurity = ResolveCalendarSecurity(kind, targetSecurity, group.Key),
                MonthKey = group.Key,
                DisplayName = displayName,
                IsSerialOption = false,
            };
            result.MutableChains.Add(context);

            foreach (var code in group)
            {
                var option = new Security(Markets.IndexOption, new Code(code.Code));
                result.MutableContextBySecurity[option] = context;
                AddExpiry(result, code.Code, code.ExpiryDate);
            }
        }

        return result;
    }

    // ETF / fund options are financial-market equity options from the ProductClass.Option pool.
    private static async Task<OptionChainBuildResult> BuildFinancialOptionAsync(OptionKind kind)
    {
        var result = new OptionChainBuildResult();
        var targets = ParseLinkedTargets(kind);
        if (targets.Count == 0)
        {
            return result;
        }

        // Fetch the options of each target concurrently, then merge results sequentially.
        var targetOptions = await Task.WhenAll(
            targets.Select(async target =>
            {
                var options = await OptionSecurityCatalog.GetOptionsAsync(target, isSerial: false);
                return (Target: target, Options: options);
            }));

        // Each merge is awaited before the next one starts, so AddFinancialOptions never runs on
        // the result twice at once.
        foreach (var (target, options) in targetOptions)
        {
            await Task.Run(() => AddFinancialOptions(result, kind, target, options));
        }

        // The fallback below runs only when the per-target fetch mapped no option at all.
        if (result.MutableContextBySecurity.Count > 0)
        {
            SortChains(result);
            return result;
        }

        // The fallback takes every Option product-class code in the kind's market that has a
        // variety code, and attaches all of them to the first target.
        var codeModels = await Task.Run(() =>
            CodeDBManager.GetCodeModelsByProductClass(ProductClass.Option)
                .Where(code => IsCodeMatchingKind(code, kind))
                .Where(code => !string.IsNullOrEmpty(code.Code) && !string.IsNullOrEmpty(code.MarketCode))
                .ToList());
        if (codeModels.Count == 0)
        {
            return result;
        }

        var fallbackTarget = targets[0];
        var fallbackOptions = new List<Security>(codeModels.Count);
        foreach (var code in codeModels)
        {
            fallbackOptions.Add(new Security(code.MarketCode, new Code(code.Code)));
            // The expiry is recorded here from the listing. AddFinancialOptions may overwrite it
            // with the per-code lookup, and keeps this value when that lookup returns null.
            AddExpiry(result, code.Code, code.ExpiryDate);
        }

        await Task.Run(() => AddFinancialOptions(result, kind, fallbackTarget, fallbackOptions));
        SortChains(result);
        return result;
    }

    private static void AddFinancialOptions(
        OptionChainBuildResult result,
        OptionKind kind,
        Security target,
        IEnumerable<Security> options)
    {
        // Starting from the chains already built for this target lets repeated calls reuse the
        // same month chains instead of duplicating them.
        var monthMap = result.MutableChains
            .Where(context => context.TargetSecurity.Equals(target))
            .ToDictionary(context => context.MonthKey, StringComparer.OrdinalIgnoreCase);
        var displayName = string.IsNullOrWhiteSpace(kind.display_name) ? target.Code.ToString() : kind.display_name;

        foreach (var option in options)
        {
            var codeModel = CodeDBManager.GetCodeModel(option.Code.ToString(), option.Market);
            AddExpiry(result, option.Code.ToString(), codeModel?.ExpiryDate);
            // An option with no code model or no expiry gets the empty month key and lands in one
            // shared chain.
            var monthKey = ExtractMonthKey(codeModel?.ExpiryDate);
            if (!monthMap.TryGetValue(monthKey, out var context))
            {
                context = new OptionChainContext
                {
                    TargetSecurity = target,
                    CalendarSecurity = ResolveCalendarSecurity(kind, target, monthKey),
                    MonthKey = monthKey,
                    DisplayName = displayName,
                    IsSerialOption = false,
                };
                monthMap[monthKey] = context;
                result.MutableChains.Add(context);
            }
            result.MutableContextBySecurity[option] = context;
        }
    }

    /// <summary>
    /// Splits a comma list such as "510050, 510300" into securities in the kind's market. A null or
    /// blank link_code gives an empty list, and the builders then return an empty result.
    /// </summary>
    private static List<Security> ParseLinkedTargets(OptionKind kind) =>
        (kind.link_code ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => new Security(kind.market_code, new Code(code)))
            .Where(security => !Security.IsNullOrBad(security))
            .ToList();

    /// <summary>
    /// Returns the security whose calendar governs a chain: a probe stock for fund underlyings, the
    /// underlying itself for non-index kinds, and for index options the futures contract of the
    /// same month. For example, link name "io" with month "2506" gives IndexFuture "IF2506".
    /// </summary>
    internal static Security ResolveCalendarSecurity(OptionKind kind, Security targetSecurity, string monthKey)
    {
        ArgumentNullException.ThrowIfNull(kind);

        if (targetSecurity.Market == Markets.ShanghaiFund)
        {
            return new Security(Markets.ShanghaiStockA, new Code(ShanghaiCalendarProbeCode));
        }

        if (targetSecurity.Market == Markets.ShenzhenFund)
        {
            return new Security(Markets.ShenzhenStockA, new Code(ShenzhenCalendarProbeCode));
        }

        if (!IsCffexIndexOption(kind))
        {
            return targetSecurity;
        }

        // 中金所股指期权的品种来自期货代码：
        //     IO -> IF（沪深300）、
        //     HO -> IH（上证50）、
        //     MO -> IM（中证1000）。
        var futuresFamilyCode = (kind.link_name ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "IO" => "IF",
            "HO" => "IH",
            "MO" => "IM",
            _ => string.Empty,
        };
        // An unknown link name or an empty month key yields BadSecurity rather than a malformed
        // code.
        if (string.IsNullOrWhiteSpace(futuresFamilyCode) || string.IsNullOrWhiteSpace(monthKey))
        {
            return Security.BadSecurity;
        }

        return new Security(Markets.IndexFuture, new Code(futuresFamilyCode + monthKey));
    }

    /// <summary>
    /// This is null-safe on code, and it matches only by market, not by underlying.
    /// </summary>
    private static bool IsCodeMatchingKind(CodeModel code, OptionKind kind) =>
        !string.IsNullOrEmpty(code?.VarietyCode) &&
        string.Equals(code.MarketCode, kind.market_code, StringComparison.OrdinalIgnoreCase);

    private static void AddExpiry(OptionChainBuildResult result, string optionCode, string expiryDate)
    {
        // Blank codes or dates are skipped, and a later call for the same code overwrites the
        // earlier date.
        if (!string.IsNullOrWhiteSpace(optionCode) && !string.IsNullOrWhiteSpace(expiryDate))
        {
            result.MutableCodeDbExpiryMap[optionCode] = expiryDate;
        }
    }

    /// <summary>
    /// Dashes are dropped and characters 2 to 5 are taken, so "2025-06-20" and "20250620" both give
    /// "2506". Fewer than six characters gives the empty key.
    /// </summary>
    private static string ExtractMonthKey(string expiryDate)
    {
        var date = (expiryDate ?? string.Empty).Replace("-", string.Empty, StringComparison.Ordinal);
        return date.Length < 6 ? string.Empty : date.Substring(2, 4);
    }

    /// <summary>
    /// Chains are sorted by month key and then by underlying text, e.g. 2503 comes before 2506. The
    /// same list is refilled so the public Chains view sees the new order.
    /// </summary>
    private static void SortChains(OptionChainBuildResult result)
    {
        var sorted = result.MutableChains.OrderBy(context => context.MonthKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(context => context.TargetSecurity.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToList();
        result.MutableChains.Clear();
        result.MutableChains.AddRange(sorted);
    }
}
