/*
 * Builds the candidate indicator list and the default-active set for the candle (K-line) chart and
 * the intraday trend chart of a security. A market type comes from the security's quotation page
 * name or a fallback string, and an alias table normalizes it. That market type selects the
 * configured indicator list. The list is then pruned by the catalog snapshot and by per-market
 * capabilities, and extended with cloud indicators and persisted local indicators. The active-set
 * resolvers keep any current selection that is still available and honour a selection that names
 * nothing. Otherwise they fall back to per-market defaults or to the first non-main indicator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.Model.Indicator;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 把行情类型、本地能力和已保存的指标选择整理成 K 线或分时的候选指标和默认勾选集合。
/// </summary>
public static class ChartIndicatorProfileResolver
{
    /// <summary>
    /// Market type returned when nothing else resolves, for example a null or whitespace value
    /// passed to NormalizeMarketType.
    /// </summary>
    public static readonly string DefaultMarketType = QuotationLayoutKeys.IndexFuture;

    /// <summary>
    /// Case-insensitive lookup from incoming market names to canonical layout keys. "Futures" is
    /// mapped to the index-future key, and every other entry maps a key to itself, so a case
    /// variant such as "fund" comes back in the canonical casing of the Fund key.
    /// </summary>
    private static readonly Dictionary<string, string> s_marketAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Futures"] = QuotationLayoutKeys.IndexFuture,
        [QuotationLayoutKeys.IndexFuture] = QuotationLayoutKeys.IndexFuture,
        [QuotationLayoutKeys.GoldSpot] = QuotationLayoutKeys.GoldSpot,
        [QuotationLayoutKeys.Exchange] = QuotationLayoutKeys.Exchange,
        [QuotationLayoutKeys.SHSZ] = QuotationLayoutKeys.SHSZ,
        [QuotationLayoutKeys.INDEX] = QuotationLayoutKeys.INDEX,
        [QuotationLayoutKeys.Block] = QuotationLayoutKeys.Block,
        [QuotationLayoutKeys.Fund] = QuotationLayoutKeys.Fund,
        [QuotationLayoutKeys.hongkong] = QuotationLayoutKeys.hongkong,
        [QuotationLayoutKeys.global] = QuotationLayoutKeys.global,
        [QuotationLayoutKeys.USA] = QuotationLayoutKeys.USA,
        [QuotationLayoutKeys.Bonds] = QuotationLayoutKeys.Bonds,
        [QuotationLayoutKeys.NewThreeBoard] = QuotationLayoutKeys.NewThreeBoard,
        [QuotationLayoutKeys.NewThreeBoardT] = QuotationLayoutKeys.NewThreeBoardT,
        [QuotationLayoutKeys.NewThreeBoardIndex] = QuotationLayoutKeys.NewThreeBoardIndex,
        [QuotationLayoutKeys.NewQuotationOrMarketDefault] = QuotationLayoutKeys.NewQuotationOrMarketDefault,
        [QuotationLayoutKeys.OtcFund] = QuotationLayoutKeys.OtcFund,
        [QuotationLayoutKeys.UK] = QuotationLayoutKeys.UK,
        [QuotationLayoutKeys.LondonGold] = QuotationLayoutKeys.LondonGold
    };

    /// <summary>
    /// Chooses which active-indicator list to feed into profile resolution. A saved preference wins
    /// even when it is empty, and it then reaches PreserveCurrentIndicators as an explicit empty
    /// selection. Without a saved preference, the current list is used only when it is non-empty,
    /// and null lets the defaults apply.
    /// </summary>
    internal static IReadOnlyCollection<string>? SelectActiveIndicatorProfileInput(
        bool hasSavedIndicatorPreference,
        IReadOnlyCollection<string> preferredActiveIndicatorIds,
        IReadOnlyCollection<string> currentActiveIndicatorIds)
    {
        // Both collections are required, even though only one of them is returned.
        ArgumentNullException.ThrowIfNull(preferredActiveIndicatorIds);
        ArgumentNullException.ThrowIfNull(currentActiveIndicatorIds);

        if (hasSavedIndicatorPreference)
            return preferredActiveIndicatorIds;

        return currentActiveIndicatorIds.Count > 0 ? currentActiveIndicatorIds : null;
    }

    /// <summary>
    /// A valid security wins over the fallback and has its quotation page name normalized. With a
    /// null or bad security and no fallback, the result is DefaultMarketType.
    /// </summary>
    public static string ResolveMarketType(Security? security, string? fallbackMarketType = null)
    {
        if (!Security.IsNullOrBad(security))
            return NormalizeMarketType(QuotationLayoutResolver.GetPageNameBySecurity(security));

        return NormalizeMarketType(fallbackMarketType);
    }

    /// <summary>
    /// Resolves exactly like ResolveMarketType, and so does the trend variant below.
    /// </summary>
    public static string ResolveCandleMarketType(Security? security, string? fallbackMarketType = null)
    {
        return ResolveMarketType(security, fallbackMarketType);
    }

    public static string ResolveTrendMarketType(Security? security, string? fallbackMarketType = null)
    {
        return ResolveMarketType(security, fallbackMarketType);
    }

    /// <summary>
    /// Normalization runs in this order: a blank value gives the default, then the trimmed value is
    /// looked up in the alias table, then a bare SH or SZ code in any case gives SHSZ. Any other
    /// value is returned trimmed but otherwise unchanged, and GetCandleIndicators or
    /// GetTrendIndicators receive it as is.
    /// </summary>
    public static string NormalizeMarketType(string? marketType)
    {
        if (string.IsNullOrWhiteSpace(marketType))
            return DefaultMarketType;

        var resolvedMarketType = marketType.Trim();
        if (s_marketAliases.TryGetValue(resolvedMarketType, out var normalized))
            return normalized;

        if (resolvedMarketType.Length == 2
            && (resolvedMarketType.Equals("SH", StringComparison.OrdinalIgnoreCase)
                || resolvedMarketType.Equals("SZ", StringComparison.OrdinalIgnoreCase)))
        {
            return QuotationLayoutKeys.SHSZ;
        }

        return resolvedMarketType;
    }

    /// <summary>
    /// Order matters here because a current id stays active only if it survives into the final
    /// available list. The steps are: the catalog filter, the treasury-future and volume
    /// adjustments, the cloud append, the persisted-local append, and then active resolution.
    /// </summary>
    public static ChartIndicatorProfile ResolveCandleProfile(Security? security, string? fallbackMarketType = null, IEnumerable<string>? currentActiveIndicatorIds = null)
    {
        // When no catalog service is registered or it has no snapshot, catalogIds stays null. No
        // catalog filtering then happens here or in AppendCloudCandleIndicators.
        var catalogIds = EnsureIndicatorCatalogModelsLoaded()?.Items
            .Select(item => item.IndicatorId)
            .ToHashSet(StringComparer.Ordinal);
        // Current ids are mapped to canonical ids and de-duplicated so that migrated ids match the
        // catalog. The trend path passes its ids through unchanged.
        var normalizedCurrentActiveIndicatorIds = currentActiveIndicatorIds?
            .Select(IndicatorIdMigrationPolicy.ToCanonical)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var marketType = ResolveCandleMarketType(security, fallbackMarketType);
        var availableIndicatorIds = IndicatorConfigManager.Instance.GetCandleIndicators(marketType).ToList();
        // An id absent from the catalog is dropped unless the availability policy marks it as an
        // independent built-in.
        if (catalogIds != null)
            availableIndicatorIds.RemoveAll(id =>
                !IndicatorAvailabilityPolicy.IsIndependentBuiltIn(id) && !catalogIds.Contains(id));

        // For treasury futures, QZX is placed right after the volume indicator, or appended if
        // volume is absent. Every other security has QZX removed.
        if (SecurityHelper.IsTreasuryFuture(security))
        {
            InsertAfterIfMissing(
                availableIndicatorIds,
                IndicatorIds.CandleVolumeIndicatorId,
                IndicatorIds.CandleFutureQZXIndicatorId);
        }
        else
        {
            availableIndicatorIds.RemoveAll(id => id == IndicatorIds.CandleFutureQZXIndicatorId);
        }

        // Volume is removed for the foreign-exchange and precious-metal markets listed in
        // IsVolumeIndicatorSupported.
        if (!IsVolumeIndicatorSupported(security))
            availableIndicatorIds.RemoveAll(id => id == IndicatorIds.CandleVolumeIndicatorId);

        // Cloud indicators and then carried-over local ones go at the end, so the configured order
        // of the earlier entries is kept.
        AppendCloudCandleIndicators(availableIndicatorIds, catalogIds);

        AppendPersistedLocalIndicators(
            availableIndicatorIds,
            normalizedCurrentActiveIndicatorIds,
            ChartIndicatorProfileKind.Candle);

        var activeIndicatorIds = ResolveCandleActiveIndicators(availableIndicatorIds, normalizedCurrentActiveIndicatorIds);
        return new ChartIndicatorProfile(marketType, availableIndicatorIds, activeIndicatorIds);
    }

    /// <summary>
    /// Appends cloud indicators in GetCloudIndicatorIds order. It skips ids outside the catalog
    /// when a catalog exists, ids with no model, and models whose source language is set to
    /// anything other than MYLANGUAGE. It also skips models that are runtime-ready but not
    /// chart-supported, while a model that is not yet runtime-ready is still added.
    /// </summary>
    private static void AppendCloudCandleIndicators(List<string> availableIndicatorIds, IReadOnlySet<string>? catalogIds)
    {
        // This set mirrors the list, so an id that is already available, or repeated in the cloud
        // list, is added only once.
        var availableIndicatorIdSet = availableIndicatorIds.ToHashSet(StringComparer.Ordinal);
        foreach (var indicatorId in IndicatorConfig.GetCloudIndicatorIds())
        {
            if (catalogIds != null && !catalogIds.Contains(indicatorId))
                continue;

            var model = IndicatorConfig.GetIndicatorById(indicatorId);
            if (model == null)
                continue;

            // An empty or whitespace SourceCodeLang is accepted, and the language comparison
            // ignores case.
            if (!string.IsNullOrWhiteSpace(model.SourceCodeLang)
                && !string.Equals(model.SourceCodeLang, "MYLANGUAGE", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (model.IsRuntimeReady && !model.IsChartRuntimeSupported)
                continue;

            if (availableIndicatorIdSet.Add(indicatorId))
                availableIndicatorIds.Add(indicatorId);
        }
    }

    /// <summary>
    /// Unlike the candle path, this one applies no catalog filter, adds no cloud indicators and
    /// does not canonicalize current ids. The flag forceTreasuryFutureActive adds QZX after
    /// resolution, even on top of a preserved or explicitly empty selection.
    /// </summary>
    public static ChartIndicatorProfile ResolveTrendProfile(Security? security, string? fallbackMarketType = null, IEnumerable<string>? currentActiveIndicatorIds = null, bool forceTreasuryFutureActive = false)
    {
        // The snapshot is discarded, so trend candidates are not filtered by the catalog.
        _ = EnsureIndicatorCatalogModelsLoaded();

        var marketType = ResolveTrendMarketType(security, fallbackMarketType);
        var availableIndicatorIds = IndicatorConfigManager.Instance.GetTrendIndicators(marketType).ToList();
        var isTreasuryFuture = SecurityHelper.IsTreasuryFuture(security);
        // For treasury futures, QZX volume goes right after the big-volume indicator, or is
        // appended if big volume is absent. It is removed for all other securities.
        if (isTreasuryFuture)
        {
            InsertAfterIfMissing(
                availableIndicatorIds,
                IndicatorIds.TrendBigVolumeIndicatorId,
                IndicatorIds.TrendFutureQZXVolumeIndicatorId);
        }
        else
        {
            availableIndicatorIds.RemoveAll(id => id == IndicatorIds.TrendFutureQZXVolumeIndicatorId);
        }

        if (!IsVolumeIndicatorSupported(security))
            availableIndicatorIds.RemoveAll(id => id == IndicatorIds.TrendVolumeIndicatorId);

        if (!IsTrendBigVolumeSupported(security))
            availableIndicatorIds.RemoveAll(id => id == IndicatorIds.TrendBigVolumeIndicatorId);

        if (!IsTrendPositionSupported(security))
            availableIndicatorIds.RemoveAll(id => id == IndicatorIds.TrendPositionIndicatorId);

        // The average-price indicator is filtered only when a security is given, so a null
        // security keeps it.
        if (security != null && !TrendChartWidget.IsTrendAveragePriceSupported(security))
            availableIndicatorIds.RemoveAll(id => id == IndicatorIds.TrendAverageIndicatorId);

        AppendPersistedLocalIndicators(
            availableIndicatorIds,
            currentActiveIndicatorIds,
            ChartIndicatorProfileKind.Trend);

        // The active set is resolved after local indicators are appended, so a carried-over
        // selection can stay active.
        var activeIndicatorIds = ResolveTrendActiveIndicators(
            marketType,
            availableIndicatorIds,
            currentActiveIndicatorIds);
        if (isTreasuryFuture && forceTreasuryFutureActive)
        {
            // 国债期货品种切入时强制启用 QZX。
            activeIndicatorIds.Add(IndicatorIds.TrendFutureQZXVolumeIndicatorId);
        }
        return new ChartIndicatorProfile(marketType, availableIndicatorIds, activeIndicatorIds);
    }

    /// <summary>
    /// Returns null when the locator has no IIndicatorCatalogService; otherwise it returns whatever
    /// GetSnapshot gives.
    /// </summary>
    private static IndicatorCatalogSnapshot? EnsureIndicatorCatalogModelsLoaded()
    {
        var service = ServiceLocator.TryGetService<IIndicatorCatalogService>();
        // 这里只读取目录快照。
        return service?.GetSnapshot();
    }

    /// <summary>
    /// Adds ids from the current selection that are not yet available, so a selected chart-capable
    /// indicator that is neither cloud-synced nor built-in stays selectable. It skips blank ids,
    /// unknown models, cloud-synced models (IsCloudSync == 1), built-in definitions, drafts and
    /// models without chart runtime support. For candle profiles it also skips ids scoped outside
    /// candle charts.
    /// </summary>
    private static void AppendPersistedLocalIndicators(
        List<string> availableIndicatorIds,
        IEnumerable<string>? currentActiveIndicatorIds,
        ChartIndicatorProfileKind profileKind)
    {
        // A null selection adds nothing.
        if (currentActiveIndicatorIds == null)
            return;

        var availableIndicatorIdSet = availableIndicatorIds.ToHashSet(StringComparer.Ordinal);
        foreach (var indicatorId in currentActiveIndicatorIds)
        {
            if (string.IsNullOrWhiteSpace(indicatorId) || availableIndicatorIdSet.Contains(indicatorId))
                continue;

            var model = IndicatorConfig.GetIndicatorById(indicatorId);
            if (model == null
                || model.IsCloudSync == 1
                || IndicatorConfig.UsesBuiltInDefinition(indicatorId)
                || model.IsDraft
                || !model.IsChartRuntimeSupported)
            {
                continue;
            }

            // K 线候选不包含非 K 线范围的指标。
            if (profileKind == ChartIndicatorProfileKind.Candle
                && IndicatorCatalogScope.IsNonCandleIndicator(indicatorId))
                continue;

            // Add guards against the same id appearing twice in the selection.
            if (availableIndicatorIdSet.Add(indicatorId))
                availableIndicatorIds.Add(indicatorId);
        }
    }

    /// <summary>
    /// The precedence is: the still-available current ids; an explicit empty selection, which
    /// returns empty; MA and MACD where available; then the first non-main indicator in list order.
    /// For example, current ["X"] with X unavailable preserves nothing and is not an explicit empty
    /// selection, so with available [MA, VOL] the result is {MA}.
    /// </summary>
    public static HashSet<string> ResolveCandleActiveIndicators(IEnumerable<string> availableIndicatorIds, IEnumerable<string>? currentActiveIndicatorIds)
    {
        // Distinct keeps first-occurrence order, which the last fallback relies on.
        var availableList = availableIndicatorIds.Distinct(StringComparer.Ordinal).ToList();
        var availableSet = availableList.ToHashSet(StringComparer.Ordinal);

        var preservedActiveIndicators = PreserveCurrentIndicators(availableSet, currentActiveIndicatorIds, out var hasExplicitEmptySelection);
        if (preservedActiveIndicators.Count > 0 || hasExplicitEmptySelection)
            return preservedActiveIndicators;

        var defaultActiveIds = new[]
            {
                IndicatorIds.CandleMaIndicatorId,
                IndicatorIds.CandleMacdIndicatorId
            }
            .Where(availableSet.Contains)
            .ToHashSet(StringComparer.Ordinal);
        if (defaultActiveIds.Count > 0)
            return defaultActiveIds;

        return availableList
            .Where(id => !IndicatorConfig.IsMainIndicator(id))
            .Take(1)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Does nothing if the id is already present. Otherwise it inserts after the first anchor
    /// occurrence, or appends when the anchor is missing. For example, inserting QZX after VOL in
    /// [MA, VOL, MACD] gives [MA, VOL, QZX, MACD].
    /// </summary>
    private static void InsertAfterIfMissing(List<string> indicatorIds, string anchorIndicatorId, string indicatorId)
    {
        if (indicatorIds.Contains(indicatorId, StringComparer.Ordinal))
            return;

        var anchorIndex = indicatorIds.FindIndex(id => string.Equals(id, anchorIndicatorId, StringComparison.Ordinal));
        if (anchorIndex >= 0)
            indicatorIds.Insert(anchorIndex + 1, indicatorId);
        else
            indicatorIds.Add(indicatorId);
    }

    /// <summary>
    /// A preserved or explicitly empty selection wins. On Exchange markets with Beat available, the
    /// result is Beat plus Average if available. Otherwise it is Average if available plus the
    /// first available market candidate, or Average alone, or else the first non-main indicator.
    /// For example, SHSZ with [Avg, Vol, YVol] gives {Avg, Vol}.
    /// </summary>
    public static HashSet<string> ResolveTrendActiveIndicators(string marketType, IEnumerable<string> availableIndicatorIds, IEnumerable<string>? currentActiveIndicatorIds)
    {
        var availableList = availableIndicatorIds.Distinct(StringComparer.Ordinal).ToList();
        var availableSet = availableList.ToHashSet(StringComparer.Ordinal);

        var preservedActiveIndicators = PreserveCurrentIndicators(availableSet, currentActiveIndicatorIds, out var hasExplicitEmptySelection);
        if (preservedActiveIndicators.Count > 0 || hasExplicitEmptySelection)
            return preservedActiveIndicators;

        var defaultActiveIds = new HashSet<string>(StringComparer.Ordinal);

        // The market type is normalized again, so callers may pass raw market names.
        if (string.Equals(NormalizeMarketType(marketType), QuotationLayoutKeys.Exchange, StringComparison.Ordinal)
            && availableSet.Contains(IndicatorIds.TrendBeatIndicatorId))
        {
            defaultActiveIds.Add(IndicatorIds.TrendBeatIndicatorId);
            if (availableSet.Contains(IndicatorIds.TrendAverageIndicatorId))
                defaultActiveIds.Add(IndicatorIds.TrendAverageIndicatorId);

            return defaultActiveIds;
        }

        if (availableSet.Contains(IndicatorIds.TrendAverageIndicatorId))
            defaultActiveIds.Add(IndicatorIds.TrendAverageIndicatorId);

        // Only the first available candidate is added. For Exchange this loop is reached only when
        // Beat is unavailable, so MACD is the effective candidate.
        foreach (var candidate in GetTrendDefaultCandidates(NormalizeMarketType(marketType)))
        {
            if (!availableSet.Contains(candidate))
                continue;

            defaultActiveIds.Add(candidate);
            return defaultActiveIds;
        }

        if (defaultActiveIds.Count > 0)
            return defaultActiveIds;

        return availableList
            .Where(id => !IndicatorConfig.IsMainIndicator(id))
            .Take(1)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Keeps the current ids that are in the available set. hasExplicitEmptySelection is true only
    /// when a non-null selection holds no non-blank id. So [] or [" "] give an empty result with
    /// true, null gives empty with false, and ["X"] with X unavailable gives empty with false.
    /// </summary>
    private static HashSet<string> PreserveCurrentIndicators(
        HashSet<string> availableIndicatorIds,
        IEnumerable<string>? currentActiveIndicatorIds,
        out bool hasExplicitEmptySelection)
    {
        var preservedActiveIndicators = new HashSet<string>(StringComparer.Ordinal);
        hasExplicitEmptySelection = false;
        if (currentActiveIndicatorIds == null)
            return preservedActiveIndicators;

        var hasProvidedIndicatorId = false;
        foreach (var id in currentActiveIndicatorIds)
        {
            if (string.IsNullOrWhiteSpace(id))
                continue;

            hasProvidedIndicatorId = true;
            if (availableIndicatorIds.Contains(id))
                preservedActiveIndicators.Add(id);
        }

        hasExplicitEmptySelection = !hasProvidedIndicatorId;
        return preservedActiveIndicators;
    }

    /// <summary>
    /// Expects a normalized key, because all comparisons are ordinal. The candidates are yielded in
    /// priority order.
    /// </summary>
    private static IEnumerable<string> GetTrendDefaultCandidates(string marketType)
    {
        if (string.Equals(marketType, QuotationLayoutKeys.IndexFuture, StringComparison.Ordinal)
            || string.Equals(marketType, QuotationLayoutKeys.GoldSpot, StringComparison.Ordinal))
        {
            yield return IndicatorIds.TrendVolumeIndicatorId;
            yield return IndicatorIds.TrendPositionIndicatorId;
            yield return IndicatorIds.TrendBigVolumeIndicatorId;
            yield return IndicatorIds.TrendFutureQZXVolumeIndicatorId;
            yield break;
        }

        if (string.Equals(marketType, QuotationLayoutKeys.SHSZ, StringComparison.Ordinal)
            || string.Equals(marketType, QuotationLayoutKeys.Block, StringComparison.Ordinal)
            || string.Equals(marketType, QuotationLayoutKeys.INDEX, StringComparison.Ordinal))
        {
            yield return IndicatorIds.TrendVolumeIndicatorId;
            yield return IndicatorIds.TrendYesterdayVolumeIndicatorId;
            yield break;
        }

        if (string.Equals(marketType, QuotationLayoutKeys.Exchange, StringComparison.Ordinal))
        {
            yield return IndicatorIds.TrendBeatIndicatorId;
            yield return IndicatorIds.CandleMacdIndicatorId;
            yield break;
        }

        yield return IndicatorIds.TrendVolumeIndicatorId;
        yield return IndicatorIds.CandleMacdIndicatorId;
    }

    /// <summary>
    /// A null or bad security counts as supporting the indicator here and in the two helpers below,
    /// so capability filters remove indicators only when a real security is known.
    /// </summary>
    private static bool IsVolumeIndicatorSupported(Security? security)
    {
        if (Security.IsNullOrBad(security))
            return true;

        return !security!.Market.IsOneOf(
            Markets.BasicForeignExchange,
            Markets.ReverseForeignExchange,
            Markets.CrossForeignExchange,
            Markets.PreciousMetal);
    }

    /// <summary>
    /// Big volume is kept only for China futures and option markets.
    /// </summary>
    private static bool IsTrendBigVolumeSupported(Security? security)
    {
        if (Security.IsNullOrBad(security))
            return true;

        return security!.Market.IsChinaFutures() || security.Market.IsOption();
    }

    /// <summary>
    /// The position indicator is removed for arbitrage markets.
    /// </summary>
    private static bool IsTrendPositionSupported(Security? security)
    {
        if (Security.IsNullOrBad(security))
            return true;

        return !security!.Market.IsArbitrageMarket();
    }
}
