/*
 * Computes, applies and displays the formula indicator results of the intraday trend chart, and
 * routes its chart toolbar events. CalculateFormulaResultsAsync captures the main and sub-chart
 * engines under _formulaCalculationSync and computes on the thread pool. Each batch is tagged with
 * _formulaCalculationVersion, and ApplyFormulaResults and RecalculateIndicatorsForMultiDayAsync
 * drop any batch whose tag no longer matches. MutateFormulaState raises that version under the
 * same lock, so edits to formula state make in-flight batches stale. ApplyIndicatorMarketType
 * decides which indicators are available and active for the current market and security. The
 * crosshair handlers push values for the hovered point into the overlay title bars, and
 * OnChartEventReceived opens dialogs or sends console commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Http;
using GalvaRia.Interface;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Events;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Util;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.CompositeControl.Settings.Shell;
using GalvaRia.UI.Controls;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.Chart.Features;
using GalvaRia.ServiceBase.SecurityData;
using Task = System.Threading.Tasks.Task;
using DoubleAnimation = Avalonia.Animation.DoubleTransition;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 分时图表基础视图 - 负责数据加载和事件处理
/// </summary>
public partial class TrendChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IChartPreferenceRefreshable, IIndicatorSelectorHost
{
    /// <summary>
    /// 统一发布"指标参数设置发生变化"的云同步事件。
    /// 所有入口（左侧添加/删除/调序等 UI 操作、设置页面保存、模板应用、某个指标被防呆回退）
    /// 只要改动了持久化设置就统一走这里，保证无论 UI 还是远程变更都能可靠触发云同步。
    /// </summary>
    private static void PublishIndicatorParameterSettingsChanged(string indicatorId)
    {
        // Only the indicator id and the ParametersChanged kind are set on the event; no parameter
        // values are put on it.
        GalvaRiaEventBus.Shared.Publish(new IndicatorCloudSyncChangedEvent
        {
            IndicatorId = indicatorId,
            ChangeKind = GalvaRia.Model.Events.Chart.IndicatorCloudSyncChangeKind.ParametersChanged
        });
    }

    /// <summary>
    /// Ids with no live runtime are ignored, so a rebuild for an inactive indicator does nothing. A
    /// failed TryRebuild is logged, and the data-feed check is then skipped.
    /// </summary>
    private void RebuildIndicator(string indicatorId, IndicatorModel? changedModel)
    {
        if (!_indicatorActivation.TryGetRuntime(indicatorId, out var runtime))
        {
            return;
        }

        if (!runtime.TryRebuild(changedModel, out var exception))
        {
            LogHelper.Quote.LogError($"[TrendChartWidget] {exception}");
            return;
        }

        RestartDataFeedIfFormulaFieldsChanged(runtime);
    }

    private bool RestartDataFeedIfFormulaFieldsChanged(IChartIndicatorRuntime runtime)
    {
        // Only formula runtimes expose an engine with RequiredInputFieldIds, so special runtimes
        // always give false. False also comes back while the chart holds no items, so a rebuild
        // before the first load never restarts the feed.
        if (runtime is not FormulaIndicatorRuntime {Engine: var engine}
            || _chartControl.DataSource.Count == 0)
        {
            return false;
        }

        IReadOnlyList<TrendItem> supplementalItems = GetSupplementalIndicatorRefreshItems();
        // The decision weighs the engine's required field ids, the supplemental refresh items, the
        // current subscription field set and the security. A true result from this method tells
        // the caller that RestartDataFeed has already run.
        if (!ShouldRestartTrendFeedForFormulaFields(engine.RequiredInputFieldIds, supplementalItems,_trendSubscriptionFields,_security))
        {
            return false;
        }

        RestartDataFeed();
        return true;
    }

    /// <summary>
    /// Returns false when the id is missing from the pool, or when the resolved model already
    /// matches the change. It returns true after removing or writing an override. Params are
    /// compared as plain strings, while line styles are compared only after NormalizeJsonForCloud,
    /// so formatting-only differences count as equal. Example: persisted Params "5,10", an active
    /// override "20", incoming "5,10". The resolved model differs, but the persisted one matches,
    /// so the override is removed and true is returned.
    /// </summary>
    private bool ApplyIndicatorOverride(IndicatorSettingChange change)
    {
        var modelInPool = IndicatorConfig.GetIndicatorById(change.IndicatorId);
        if (modelInPool == null)
        {
            return false;  // 池中无此指标，防御性返回
        }

        // The incoming styles are normalized once, with the pool model's source language, and that
        // result is reused in both comparisons and stored in the override.
        var changeStylesJson = IndicatorLineStyle.NormalizeJsonForCloud(change.LineStylesJson,
                                               modelInPool.SourceCodeLang);
        var current = GetResolvedIndicatorModel(change.IndicatorId);
        if (current != null
            && current.Params == change.ParamsJson
            && IndicatorLineStyle.NormalizeJsonForCloud(current.LineStyles,
                current.SourceCodeLang) == changeStylesJson)
        {
            return false;
        }

        var persisted = GetPersistedIndicatorModel(change.IndicatorId);
        if (persisted != null
            && persisted.Params == change.ParamsJson
            && IndicatorLineStyle.NormalizeJsonForCloud(persisted.LineStyles,
                persisted.SourceCodeLang) == changeStylesJson)
        {
            // 值等于本地已保存自定义 → 撤销任何前序 override，等同于 ResetCustom
            _indicatorActivation.RemoveOverride(change.IndicatorId);
            return true;
        }

        // 真正偏离 persisted → 写入 override（仅写变更字段，其余真源不动）
        var next = modelInPool.ShallowCopy();
        next.Params = change.ParamsJson;
        next.LineStyles = changeStylesJson;
        _indicatorActivation.SetOverride(change.IndicatorId, next);
        return true;
    }

    /// <summary>
    /// Returns early on a null or bad security, an empty item list, or no active runtimes. One
    /// context, built from the items and the chart period, is shared by every runtime. A redraw
    /// happens only if some runtime asked for one through that context.
    /// </summary>
    private async Task RefreshSupplementalIndicatorDataAsync(Model.Security security, IReadOnlyList<TrendItem> items, CancellationToken cancellationToken)
    {
        if (security is null
            || Model.Security.IsNullOrBad(security)
            || items.Count == 0
            || _indicatorActivation.RuntimeCount == 0)
        {
            return;
        }

        var context = IndicatorDataFeedContext.FromTrendItems(
            security,
            _chartControl.DataSource.Period,
            items);

        // Runtimes are read once, before any await. All their refreshes run concurrently, and each
        // goes through the wrapper that logs its own failures.
        var indicators = _indicatorActivation.SnapshotRuntimes();
        await Task.WhenAll(indicators.Select(indicator => RefreshRuntimeExternalDataSafeAsync(
            indicator, context, cancellationToken)));

        if (!context.IsRedrawRequested)
        {
            return;
        }

        await context.InvokeOnUIThreadAsync(() =>
        {
            // The awaits above can span a security switch, so the redraw is skipped unless the
            // feed and the loaded security still match the security this refresh started with.
            if (!IsDataFeedActiveFor(security) || _loadedSecurity != security)
            {
                return;
            }

            _chartControl.RefreshIndicators();
            RefreshAllTitleBarLines();
        }, cancellationToken);
    }

    /// <summary>
    /// Cancellation is rethrown so Task.WhenAll and the caller observe it. Any other exception is
    /// logged with the indicator id and swallowed, so one failing runtime neither faults the whole
    /// WhenAll nor stops its siblings.
    /// </summary>
    private static async Task RefreshRuntimeExternalDataSafeAsync(
        IChartIndicatorRuntime runtime, IIndicatorDataFeedContext context, CancellationToken cancellationToken)
    {
        try
        {
            await runtime.RefreshExternalDataAsync(context, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[TrendChartWidget] indicator '{runtime.IndicatorId}' RefreshExternalDataAsync failed: {ex}");
        }
    }

    /// <summary>
    /// With useIncremental, each engine recalculates from changedStartIndex; otherwise it runs a
    /// full Calculate and changedStartIndex is ignored. With includeSubResults false, the sub list
    /// stays empty. If the token is already cancelled before the delegate starts, Task.Run gives a
    /// cancelled task rather than a batch.
    /// </summary>
    private Task<FormulaCalculationBatch?> CalculateFormulaResultsAsync(
        IReadOnlyList<TrendItem> items,
        int changedStartIndex,
        CancellationToken token,
        bool includeSubResults = true,
        bool useIncremental = false)
    {
        return Task.Run(() =>
        {
            // The version is read before the engines are captured. A MutateFormulaState after this
            // point therefore leaves the batch stale, and the apply methods reject it.
            long version = Interlocked.Read(ref _formulaCalculationVersion);
            if (token.IsCancellationRequested)
            {
                // Cancelled batches carry empty result lists and IsCanceled true, so
                // ApplyFormulaResults discards them without touching the chart.
                return new FormulaCalculationBatch(version, [], [], 0, true);
            }

            List<(string Key, FormulaEngine Engine)> mainEngines;
            List<(string Key, FormulaEngine Engine)> subEngines;
            // Only the capture runs under the lock, so it cannot interleave with
            // MutateFormulaState; the calculations run outside the lock.
            lock (_formulaCalculationSync)
            {
                mainEngines = _chartControl.CaptureMainIndicatorEngines().ToList();
                subEngines = _chartControl.SubChartManager.CaptureFormulaEngines().ToList();
            }

            var mainResults = new List<(string Key, FormulaEngine Engine, FormulaResult Result)>();
            foreach ((string key, FormulaEngine engine) in mainEngines)
            {
                if (token.IsCancellationRequested)
                    return new FormulaCalculationBatch(version, [], [], 0, true);

                // The token reaches the engine only on the incremental path; a full Calculate is
                // checked for cancellation only between engines.
                var result = useIncremental
                    ? engine.CalculateIncremental(items, changedStartIndex, token)
                    : engine.Calculate(items);
                // A non-null result is snapshotted, so the batch does not follow later changes in
                // the engine. A null result is stored as null.
                if (result != null)
                {
                    result = result.CreateSnapshot();
                }
                mainResults.Add((key, engine, result));
            }

            var subResults = new List<(string Key, FormulaEngine Engine, FormulaResult Result)>();
            if (includeSubResults)
            {
                foreach ((string key, FormulaEngine engine) in subEngines)
                {
                    if (token.IsCancellationRequested)
                        return new FormulaCalculationBatch(version, [], [], 0, true);

                    var result = useIncremental
                        ? engine.CalculateIncremental(items, changedStartIndex, token)
                        : engine.Calculate(items);
                    if (result != null)
                    {
                        result = result.CreateSnapshot();
                    }
                    subResults.Add((key, engine, result));
                }
            }

            // IsCanceled reflects the token after every engine has run, so a batch finished after
            // cancellation is still dropped by its consumers.
            return new FormulaCalculationBatch(version, mainResults, subResults, 0, token.IsCancellationRequested);
        }, token);
    }

    /// <summary>
    /// Raising the version and running the action inside one lock section makes every batch that
    /// read the older version stale. Example: a batch tagged 7 is in flight, this call makes the
    /// version 8, and ApplyFormulaResults then sees 7 != 8 and discards the batch.
    /// </summary>
    private void MutateFormulaState(Action action)
    {
        lock (_formulaCalculationSync)
        {
            Interlocked.Increment(ref _formulaCalculationVersion);
            action();
        }
    }

    /// <summary>
    /// Collects the input field ids needed by every main and sub-chart engine, in first-seen order
    /// with duplicates removed. Example: main engines need [3, 5] and sub engines need [5, 9],
    /// giving [3, 5, 9].
    /// </summary>
    private IReadOnlyList<long> GetActiveTrendFormulaRequestFieldIds()
    {
        var fieldIds = new List<long>();
        var seenFieldIds = new HashSet<long>();

        lock (_formulaCalculationSync)
        {
            foreach ((string _, FormulaEngine engine) in _chartControl.CaptureMainIndicatorEngines())
            {
                AppendFormulaFieldIds(engine, fieldIds, seenFieldIds);
            }

            foreach ((string _, FormulaEngine engine) in _chartControl.SubChartManager.CaptureFormulaEngines())
            {
                AppendFormulaFieldIds(engine, fieldIds, seenFieldIds);
            }
        }

        return fieldIds;
    }

    private static void AppendFormulaFieldIds(
        FormulaEngine engine,
        List<long> fieldIds,
        HashSet<long> seenFieldIds)
    {
        foreach (long fieldId in engine.RequiredInputFieldIds)
        {
            // HashSet.Add returns false for an id already seen, which keeps the list free of
            // repeats while preserving order.
            if (seenFieldIds.Add(fieldId))
            {
                fieldIds.Add(fieldId);
            }
        }
    }

    /// <summary>
    /// Returns false when items are missing, the security is null or bad, the target day is missing
    /// or empty, the batch is cancelled, or the version has moved. attemptedDates only ever holds
    /// the target date, so the loop body runs once, with isTargetDate true.
    /// </summary>
    private async Task<bool> RecalculateIndicatorsForMultiDayAsync(
        Model.Security targetSecurity,
        CancellationToken token,
        DateTime? targetDate = null)
    {
        // 使用多日数据进行计算
        if (_chartControl.DataSource.Items == null || targetSecurity is null || Model.Security.IsNullOrBad(targetSecurity))
        {
            return false;
        }

        // 冷启动（AddIndicator / RebuildIndicator / ActivateIndicator）已在方法开头清空引擎缓存
        // 并标记 _indicatorActivation.MarkRecalculating()，此处无需再判断承继条件
        bool isMultiDayMode = _chartControl.DataSource.IsMultipleTrendMode;

        // 确定目标日期
        var daysMap = _chartControl.DataSource.MultipleTrendDays;

        // The time of day is dropped before the map lookup.
        DateTime? normalizedTargetDate = targetDate?.Date;
        if (isMultiDayMode && normalizedTargetDate == null)
        {
            // When no date is given in multi-day mode, the latest day in the map is used. An empty
            // map leaves the date null, and the lookup below then fails.
            normalizedTargetDate = daysMap.Count > 0 ? daysMap.Keys.Max() : null;
        }

        LogHelper.Quote.LogDebug($"[RecalculateIndicatorsForMultiDayAsync] 接收到目标日期: {targetDate?.ToShortDateString() ?? "空"}, 标准化后: {normalizedTargetDate?.ToShortDateString() ?? "空"}, 所有可用日期: {string.Join(", ", daysMap.Keys.Select(k => k.ToShortDateString()))}");

        var calculatedResults = new List<(DateTime Key, string IndicatorKey, FormulaResult? Result)>();
        var attemptedDates = new List<DateTime>();

        // Outside multi-day mode, a call with no targetDate also ends here, is logged as an error
        // and returns false.
        if (normalizedTargetDate.HasValue && daysMap.TryGetValue(normalizedTargetDate.Value, out var day) && day.Count > 0)
        {
            attemptedDates.Add(normalizedTargetDate!.Value);
            LogHelper.Quote.LogDebug($"[RecalculateIndicatorsForMultiDayAsync] 选中目标日期 {normalizedTargetDate!.Value:yyyy-MM-dd}, 数据点={day.Count}");
        }
        else
        {
            LogHelper.Quote.LogError($"[RecalculateIndicatorsForMultiDayAsync] 找不到目标日期: {normalizedTargetDate?.ToShortDateString() ?? "空"}");
            return false;
        }

        bool anyValidResult = false;
        foreach (var date in attemptedDates)
        {
            bool isTargetDate = date.Date == normalizedTargetDate!.Value.Date;
            var targetDay = daysMap[date];
            // The calculation sees only the target day's items, from index 0, as a full
            // non-incremental run. In multi-day mode sub-chart results are not computed.
            var result = await CalculateFormulaResultsAsync(
                targetDay,
                0,
                token,
                includeSubResults: !isMultiDayMode,
                useIncremental: false);

            if (result == null || result.IsCanceled)
            {
                return false;
            }

            // The version may have changed while the task ran; applying a stale batch could
            // overwrite results from newer engine state.
            if (result.Version != Interlocked.Read(ref _formulaCalculationVersion))
            {
                LogHelper.Quote.LogDebug($"[RecalculateIndicatorsForMultiDayAsync] 版本号已更改，跳过计算结果的应用");
                return false;
            }

            // 应用结果到图表
            lock (_formulaCalculationSync)
            {
                // The writes run under _formulaCalculationSync, so they cannot interleave with a
                // MutateFormulaState call.
                if (isTargetDate)
                {
                    // 所选日期应用到当前图表
                    _chartControl.ApplyCalculatedFormulaResults(result.MainResults, result.SubResults);
                    anyValidResult = true;

                    calculatedResults.AddRange(result.MainResults.Select(r => (date, r.Key, r.Result)));
                    calculatedResults.AddRange(result.SubResults.Select(r => (date, r.Key, r.Result)));
                }

                // Lightweight copies are stored per date for range lookups. In multi-day mode
                // SubResults is empty, so only main results are cached here.
                if (isMultiDayMode)
                {
                    // 源于远程数据的结果，不带 Y 坐标范围、RenderIR 等本地带宽内容
                    // 该缓存用于多日模式下的 GetValueRange(range)
                    var multiDayCache = _chartControl.GetOrCreateMultiDayFormulaResultCache(date);

                    foreach (var resultItem in result.MainResults)
                    {
                        FormulaResult resultSnapshot = CreateMultiDayFormulaSnapshot(resultItem.Result);
                        multiDayCache.SetMainResult(resultItem.Key, resultSnapshot);
                    }

                    foreach (var resultItem in result.SubResults)
                    {
                        FormulaResult resultSnapshot = CreateMultiDayFormulaSnapshot(resultItem.Result);
                        multiDayCache.SetSubResult(resultItem.Key, resultSnapshot);
                    }
                }
            }
        }

        // A full refresh is requested only when a result falls outside its axis range; otherwise a
        // repaint is enough.
        if (ShouldFullRefreshAfterMultiDayFormulaApply(normalizedTargetDate, calculatedResults))
        {
            _chartControl.RequestFullRefresh();
        }
        else
        {
            _chartControl.InvalidateVisual();
        }
        return anyValidResult;
    }

    /// <summary>
    /// Render IR fields are cleared only when the snapshot has lines; a snapshot with no lines is
    /// returned as CreateSnapshot(true) built it.
    /// </summary>
    private static FormulaResult CreateMultiDayFormulaSnapshot(FormulaResult result)
    {
        var snapshot = result.CreateSnapshot(true);
        if (snapshot.Lines.Count > 0)
        {
            // Current single-day rendering cache is replaced on every switch.
            // Keep remote single-day formula snapshots lightweight like popup fetches.
            snapshot.PendingRenderIrCommit = null;
            snapshot.RenderIrState = null;
            snapshot.RenderIrJson = string.Empty;
            snapshot.RenderIrYRange = null;
        }

        return snapshot;
    }

    /// <summary>
    /// True when there is no target date. Otherwise true only if a valid result, on an indicator
    /// whose sub index maps to a y-axis, has a valid value range that IsPriceWithinCurrentRange
    /// rejects. Results without an axis, invalid results and invalid ranges are skipped. The first
    /// result rejected by its axis ends the scan.
    /// </summary>
    private bool ShouldFullRefreshAfterMultiDayFormulaApply(
        DateTime? normalizedTargetDate,
        IReadOnlyList<(DateTime Key, string IndicatorKey, FormulaResult? Result)> calculatedResults)
    {
        // 多日缓存不触发历史 First=true 扩栏事件；这里必须保留当前日已经算出的主图/副图数据，
        // 隐藏日期那次 RequestFullRefresh 会重新缩放并破坏 realtime patch 的增量条件。
        if (normalizedTargetDate == null)
        {
            return true;
        }

        foreach ((DateTime resultDate, string indicatorKey, FormulaResult? result) in calculatedResults)
        {
            int subIndex = _chartControl.SubChartManager.GetSubIndexForIndicator(indicatorKey);
            YAxis? yAxis = _chartControl.SubChartManager.GetYAxisForSubIndex(subIndex);
            if (yAxis == null || result is not {IsValid: true})
            {
                continue;
            }

            (double minValue, double maxValue) = result.GetValueRange(0, result.DataCount);
            if (!FormulaResult.IsValidValueRange(minValue, maxValue))
            {
                continue;
            }

            // The maximum is passed first and the minimum second, matching the parameter order of
            // IsPriceWithinCurrentRange.
            bool ensureRangeResult = yAxis.IsPriceWithinCurrentRange(maxValue, minValue);
            if (!ensureRangeResult)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reapplies the profile for the stored market type; without force it is a no-op unless the
    /// security-derived flags have changed.
    /// </summary>
    private void InitializeIndicatorBar(bool force = false)
    {
        ApplyIndicatorMarketType(_marketType, force);
    }

    /// <summary>
    /// Without force, returns early unless the normalized market type, the treasury-future flag,
    /// the presence of a concrete security or average-price support differs from the values cached
    /// by the last run. These four values are cached only after the profile is resolved, so the
    /// next call compares against them.
    /// </summary>
    private void ApplyIndicatorMarketType(string? marketType, bool force = false)
    {
        string normalizedMarketType = ChartIndicatorProfileResolver.NormalizeMarketType(marketType);
        bool isTreasuryFuture = SecurityHelper.IsTreasuryFuture(_security);
        Model.Security? concreteSecurity = _security;
        bool hasConcreteSecurity = concreteSecurity is not null && !Model.Security.IsNullOrBad(concreteSecurity);
        // With no concrete security, average price counts as supported, so the average indicator
        // is not dropped before a security arrives.
        bool supportsAveragePrice = !hasConcreteSecurity || IsTrendAveragePriceSupported(concreteSecurity!);
        if (!force
            && string.Equals(_marketType, normalizedMarketType, StringComparison.Ordinal)
            && _indicatorProfileIsTreasuryFuture == isTreasuryFuture
            && _indicatorProfileHasConcreteSecurity == hasConcreteSecurity
            && _indicatorProfileSupportsAveragePrice == supportsAveragePrice)
        {
            return;
        }

        var currentActiveIds = GetCurrentActiveIndicatorIds();
        var preferredOrder = GetPreferredIndicatorOrder();
        bool hasSavedIndicatorPreference = HasSavedIndicatorPreference();
        // Chooses between the saved order and the currently active ids as resolver input; without
        // a saved preference the resolver is also told to apply defaults.
        IReadOnlyCollection<string> activeIndicatorInput = ChartIndicatorProfileResolver.SelectActiveIndicatorProfileInput(
            hasSavedIndicatorPreference,
            preferredOrder,
            currentActiveIds);

        ChartIndicatorProfile profile = ChartIndicatorProfileResolver.ResolveTrendProfile(
            _security,
            normalizedMarketType,
            activeIndicatorInput,
            !hasSavedIndicatorPreference);

        // The market type stored here is the one the profile returns, and later calls compare
        // against it.
        _marketType = profile.MarketType;
        _indicatorProfileIsTreasuryFuture = isTreasuryFuture;
        _indicatorProfileHasConcreteSecurity = hasConcreteSecurity;
        _indicatorProfileSupportsAveragePrice = supportsAveragePrice;

        _availableIndicatorIds = profile.AvailableIndicatorIds.ToHashSet(StringComparer.Ordinal);
        ConfigureTrendIndicatorOrder(profile.AvailableIndicatorIds);
        ApplyAverageIndicatorSettingToProfile(profile);
        // Activation order follows the saved preference when one exists; otherwise it is main
        // indicators first, then sub-chart indicators.
        IReadOnlyList<string> zOrderSource = preferredOrder.Count > 0
            ? preferredOrder
            : [.._trendMainIndicatorOrderIds, .._trendViceIndicatorOrderIds];

        // The flag stays set during the bulk changes below and is cleared in finally, even if an
        // activation throws.
        _isApplyingIndicatorProfile = true;
        try
        {
            // Deactivates ids the profile no longer offers and, when a saved preference exists,
            // ids that are absent from the profile's active set. ToList materializes the matches
            // first, so removing from currentActiveIds inside the loop does not disturb the
            // enumeration.
            foreach (string inactiveId in currentActiveIds
                         .Where(id => !_availableIndicatorIds.Contains(id) ||
                                      (hasSavedIndicatorPreference && !profile.ActiveIndicatorIds.Contains(id)))
                         .ToList())
            {
                DeactivateIndicator(inactiveId);
                currentActiveIds.Remove(inactiveId);
            }

            _indicatorBar.SetupIndicators(
                IndicatorShortcutListResolver.Resolve(profile.AvailableIndicatorIds),
                profile.ActiveIndicatorIds);
            _indicatorSelectorDrawer.ConfigureIndicators(
                ChartIndicatorProfileKind.Trend,
                profile.AvailableIndicatorIds,
                profile.ActiveIndicatorIds,
                _trendMainIndicatorOrderIds,
                _trendViceIndicatorOrderIds,
                _security,
                null);

            // A non-special runtime whose id the special factory claims is deactivated and then
            // reactivated just below, so the factory's runtime replaces it.
            foreach (string id in OrderActiveIndicators(profile.ActiveIndicatorIds, zOrderSource))
            {
                // One activated before the special factory came (the default 成交量 at construction)
                // runs as a formula; its plug-in takes over, as in CandleChartWidget.RebuildActiveIndicator.
                if (_specialIndicatorFactory?.IsSpecialIndicator(id) == true
                    && _indicatorActivation.TryGetRuntime(id, out var runtime) && !runtime.IsSpecialRuntime)
                {
                    DeactivateIndicator(id);
                }

                if (!IsIndicatorActive(id))
                {
                    ActivateIndicator(id);
                }
            }
        }
        finally
        {
            _isApplyingIndicatorProfile = false;
        }

        // Runs after every activation, so the final runtime order covers indicators added in this
        // pass.
        ApplyTrendIndicatorOrderToRuntime();

        // 切换全局默认指标时，如果当前图表已有数据，立即刷新显示
        if (_chartControl.DataSource.Count > 0)
        {
            // Only when data is already loaded; otherwise there are no values for the title lines
            // yet.
            RefreshAllTitleBarLines();
        }
    }

    /// <summary>
    /// Does nothing when the profile does not offer the average indicator. Otherwise the global
    /// ShowAveragePriceLine setting overrides the profile, adding or removing the average
    /// indicator, and the value used is recorded.
    /// </summary>
    private void ApplyAverageIndicatorSettingToProfile(ChartIndicatorProfile profile)
    {
        if (!profile.AvailableIndicatorIds.Contains(Interface.Chart.IndicatorIds.TrendAverageIndicatorId))
        {
            return;
        }

        bool averageEnabled = ChartDisplaySettings.Instance.ShowAveragePriceLine;
        _lastAverageLineSettingValue = averageEnabled;
        if (averageEnabled)
        {
            profile.ActiveIndicatorIds.Add(Interface.Chart.IndicatorIds.TrendAverageIndicatorId);
        }
        else
        {
            profile.ActiveIndicatorIds.Remove(Interface.Chart.IndicatorIds.TrendAverageIndicatorId);
        }
    }

    /// <summary>
    /// Drops null, cancelled and stale batches. The rest are applied under the formula lock, either
    /// as a realtime patch or as a full result set.
    /// </summary>
    private void ApplyFormulaResults(
        FormulaCalculationBatch? batch,
        bool isRealtime,
        bool hasNewPoint = false,
        bool invalidateImmediately = true)
    {
        if (batch is null || batch.IsCanceled)
        {
            return;
        }

        long currentVersion = Interlocked.Read(ref _formulaCalculationVersion);
        if (batch.Version != currentVersion)
        {
            // 版本更改了，忽略过时的计算结果
            return;
        }

        lock (_formulaCalculationSync)
        {
            if (isRealtime)
            {
                _chartControl.ApplyRealtimeFormulaResults(
                    batch.MainResults, batch.SubResults, hasNewPoint, invalidateImmediately);
            }
            else
            {
                _chartControl.ApplyCalculatedFormulaResults(batch.MainResults, batch.SubResults, true);
            }
        }
    }

    private void UpdateBottomLeftToolbarPosition()
    {
        // A non-positive width means the plot area is not laid out yet, so the position is left
        // unchanged.
        var plotArea = _chartControl.Layout.MainPlotArea;
        if (plotArea.Width <= 0)
        {
            return;
        }

        // Pins the toolbar 4 px inside the plot's left edge, with its bottom on the plot bottom.
        // Example: plot Left 60, Bottom 400 and toolbar height 24 place it at (64, 376).
        Canvas.SetLeft(_bottomLeftToolbar, plotArea.Left + 4);
        Canvas.SetTop(_bottomLeftToolbar, plotArea.Bottom - _bottomLeftToolbar.Bounds.Height);
    }

    private void OnBottomLeftToolbarSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The top position depends on the toolbar's own height, so it is recomputed whenever that
        // height changes.
        UpdateBottomLeftToolbarPosition();
    }

    /// <summary>
    /// With no hover, the title bars show the last point, or null when there is no data. Example:
    /// 241 items and no hover give index 240. Single-day mode clears the stored overlay date.
    /// </summary>
    private void OnCrosshairIndexChanged(int? hoveredIndex)
    {
        if (_chartControl.DataSource.IsMultipleTrendMode)
        {
            UpdateTitleBarsForMultiDayCrosshair(hoveredIndex);
            return;
        }

        int? effectiveHoveredIndex = hoveredIndex ?? (_chartControl.DataSource.Count > 0
            ? _chartControl.DataSource.Count - 1
            : null);
        _lastOverlapTitleDisplayIndex = effectiveHoveredIndex;
        _lastOverlapTitleDate = null;

        // 图表十字轴标题栏指标值联动
        _overlayManager.UpdateAllMainIndicatorValues(
            _chartControl.GetMainIndicatorResult,
            effectiveHoveredIndex);
        _overlayManager.UpdateAllSubChartValues(_chartControl.SubChartManager, effectiveHoveredIndex);
        UpdateOverlapTitleBarValues(effectiveHoveredIndex);
    }

    private void UpdateTitleBarsForMultiDayCrosshair(int? hoveredIndex)
    {
        // 多日模式:使用统一的逻辑位置上下文
        var context = _chartControl.GetMultiDayHoverContext();

        // Without a hover context or index, every title bar shows its current value and the stored
        // overlay position is cleared.
        if (context == null || !hoveredIndex.HasValue)
        {
            // 没有有效上下文，显示当前值
            _overlayManager.UpdateAllMainIndicatorValues(
                _chartControl.GetMainIndicatorResult,
                null);
            _overlayManager.UpdateAllSubChartValues(_chartControl.SubChartManager, null);
            _lastOverlapTitleDisplayIndex = null;
            _lastOverlapTitleDate = null;
            UpdateOverlapTitleBarValues(null);
            return;
        }

        // The context gives the hovered day and an index local to that day, used by the main
        // values, the sub-chart values and the overlays alike.
        var (targetDate, localIndex, _) = context.Value;

        _lastOverlapTitleDisplayIndex = localIndex;
        _lastOverlapTitleDate = targetDate;

        _overlayManager.UpdateAllMainIndicatorValues(
            _chartControl.GetMainIndicatorResult,
            localIndex);
        // 多日模式：副图取指定日期的计算结果
        _overlayManager.UpdateAllSubChartValuesForMultiDay(
            _chartControl.SubChartManager,
            targetDate,
            localIndex);

        UpdateOverlapTitleBarValues(localIndex, targetDate);
    }

    /// <summary>
    /// 更新叠加标题栏的最新价归属数据
    /// </summary>
    private void UpdateOverlapTitleBarValues(int? displayIndex, DateTime? date = null)
    {
        // Produces one value pair per overlay, in overlay order, so the pairs line up with the
        // overlap title bars.
        var overlays = _chartControl.DataSource.Overlays;
        if (overlays.Count == 0) return;

        // 确定当前日期
        DateTime queryDate = date ?? _chartControl.DataSource.CurrentTrendDate?.Date ?? DateTime.Today;
        // The lookup date falls back from the given date to the chart's current trend date and
        // then to today. When a time can be resolved, overlays are matched by time rather than by
        // raw index.
        DateTime? logicalTime = ResolveTitleLookupTime(displayIndex, date);
        
        var values = new List<(double price, double changePercent)>(overlays.Count);
        foreach (var overlay in overlays)
        {
            List<GalvaRia.Interface.Chart.TrendItem> dayItems;
            double dayPreClose;

            if (overlay.MultipleDays.TryGetValue(queryDate, out var dayItems2))
            {
                dayItems = dayItems2;
                // A day without a stored pre-close uses 0, which then gives a 0 change percent if
                // CanCalculateTrendPercentage rejects it.
                dayPreClose = overlay.PreCloses.TryGetValue(queryDate, out var pc) ? pc : 0;
            }
            else
            {
                // When the overlay has no data for the lookup date, its earliest day and earliest
                // pre-close are used instead. An overlay with no usable day reports (0, 0).
                var firstDay = overlay.MultipleDays.OrderBy(k => k.Key).FirstOrDefault();
                if (firstDay.Value == null || firstDay.Value.Count == 0)
                {
                    values.Add((0, 0));
                    continue;
                }
                dayItems = firstDay.Value;
                dayPreClose = overlay.PreCloses.OrderBy(k => k.Key).FirstOrDefault().Value;
            }

            // -1 means no point was resolved, which yields (0, 0) below.
            int targetIndex = displayIndex ?? -1;
            if (logicalTime.HasValue)
            {
                targetIndex = FindNearestTrendItemIndexByTime(dayItems, logicalTime.Value);
            }

            // 超出当日数据边界：返回零值
            if (targetIndex < 0 || targetIndex >= dayItems.Count)
            {
                values.Add((0, 0));
                continue;
            }

            double price = dayItems[targetIndex].Price;
            // Change is measured against the absolute pre-close. Example: price 10.5 and pre-close
            // 10 give 5.
            double changePct = CanCalculateTrendPercentage(dayPreClose) ? (price - dayPreClose)/Math.Abs(dayPreClose) * 100 : 0;
            values.Add((price, changePct));
        }

        _overlayManager.UpdateOverlapValues(values);
    }

    private DateTime? ResolveTitleLookupTime(int? displayIndex, DateTime? date)
    {
        // Null and negative indexes resolve to no time, so overlays then fall back to the raw
        // display index.
        if (displayIndex is null or < 0)
        {
            return null;
        }

        // The day's items are used when the date is known and the index fits that day; otherwise
        // the chart's main items are tried, and an index past their end gives null.
        if (date.HasValue &&
            _chartControl.DataSource.MultipleTrendDays.TryGetValue(date.Value.Date, out var dayItems) &&
            displayIndex.Value < dayItems.Count)
        {
            return dayItems[displayIndex.Value].Time;
        }

        return displayIndex.Value < _chartControl.DataSource.Items.Count
            ? _chartControl.DataSource.Items[displayIndex.Value].Time
            : null;
    }

    /// <summary>
    /// Three passes: the same date and minute, then the same time of day from any date, then the
    /// nearest time. Ties in the last pass keep the earlier index, and an empty list gives -1.
    /// Example: for 10:31:45, an item at 10:31:20 on the same date matches in the first pass.
    /// </summary>
    private static int FindNearestTrendItemIndexByTime(IReadOnlyList<GalvaRia.Interface.Chart.TrendItem> items, DateTime time)
    {
        if (items.Count == 0)
        {
            return -1;
        }

        // Drops the seconds and milliseconds, so the first pass compares at whole-minute
        // resolution.
        DateTime targetSecond = time.AddMilliseconds(-time.Millisecond).AddSeconds(-time.Second);
        for (int i = 0; i < items.Count; i++)
        {
            DateTime itemSecond = items[i].Time.AddMilliseconds(-items[i].Time.Millisecond).AddSeconds(-items[i].Time.Second);
            if (itemSecond == targetSecond)
            {
                return i;
            }
        }

        for (int i = 0; i < items.Count; i++)
        {
            // This pass compares the item's untruncated time of day with the truncated target, so
            // only items lying exactly on that minute match.
            if (items[i].Time.TimeOfDay == targetSecond.TimeOfDay)
            {
                return i;
            }
        }

        int bestIndex = 0;
        // Last resort: the absolute difference from the untruncated target, and only a strictly
        // smaller difference replaces the current best.
        TimeSpan bestDiff = (items[0].Time - time).Duration();
        for (int i = 1; i < items.Count; i++)
        {
            TimeSpan diff = (items[i].Time - time).Duration();
            if (diff < bestDiff)
            {
                bestDiff = diff;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    /// <summary>
    /// 处理来自 AbstractChartDrawing 的图表事件
    /// </summary>
    private void OnChartEventReceived(ChartEventType type, ChartEventArgs? args)
    {
        // Event types without a case are ignored.
        switch (type)
        {
            case ChartEventType.ReplotAll:
                _chartControl.InvalidateVisual();
                _chartControl.RefreshDrawingPluginCursor();
                _interactionOverlay.InvalidateVisual();
                break;

            case ChartEventType.ChartSettingsRequested:
                OnChartSettingsRequested();
                break;

            case ChartEventType.TradingRequested:
                OnFutureOrderRequested();
                break;

            case ChartEventType.CloudWarnRequested:
                OnCloudWarnRequested();
                break;

            case ChartEventType.OverlapRequested:
                OnOverlapRequested();
                break;

            case ChartEventType.ReplotChartVisual:
                _chartControl.InvalidateVisual();
                break;

            case ChartEventType.DrawingToolChanged:
                // Only a drawing tool event carrying a non-empty string payload hides the
                // crosshair.
                if (args is not DrawingEventArgs {StringPayload.Length: > 0})
                {
                    break;
                }

                _chartControl.HideCrosshairFromHostExit();
                break;

            case ChartEventType.NoteRequested:
                OnNoteRequested();
                break;

            case ChartEventType.AddToWatchListRequested:
                // The watch-list requests act only when the arguments carry a non-null security.
                if (args is WatchListChangedEventArgs { Security: { } security })
                {
                    OnAddToWatchList(security);
                }
                break;

            case ChartEventType.RemoveFromWatchListRequested:
                if (args is WatchListChangedEventArgs { Security: { } security2 })
                {
                    OnRemoveFromWatchList(security2);
                }
                break;
        }
    }

    private void OnFutureOrderRequested()
    {
        var security = _loadedSecurity;
        if (security is null || Model.Security.IsNullOrBad(security))
        {
            return;
        }

        // When IsForbidFutOrder returns true no message is sent. Otherwise the order window
        // receives the market and code of the security it gives back, not of the loaded one.
        if (SecurityHelper.IsForbidFutOrder(security, out Model.Security defaultSecurity))
        {
            return;
        }

        var request = new FutureHelperCommandArg
        {
            CommandType = FutureCommandType.SendMessage,
            MessageType = CommandMessageType.ShowFutureOrder,
            MessageArg = [defaultSecurity.Market.ToString(), defaultSecurity.Code.ToString()]
        };
        ConsoleEvents.InvokeFutureHelper(request);
    }

    private void OnCloudWarnRequested()
    {
        var security = _loadedSecurity;
        if (security is null || Model.Security.IsNullOrBad(security))
        {
            return;
        }

        // The message carries market, code, the security name looked up from the code database,
        // and a fixed false flag, in that order.
        var name = CodeDBManager.GetSecurityName(security.Code.ToString(), security.Market);
        var market = security.Market.ToString();
        var code = security.Code.ToString();

        var request = new FutureHelperCommandArg
        {
            CommandType = FutureCommandType.SendMessage,
            MessageType = CommandMessageType.ShowCloudWarnWindow,
            MessageArg = [market, code, name, false]
        };
        ConsoleEvents.InvokeFutureHelper(request);
    }

    private void OnChartSettingsRequested()
    {
        // 打开图表设置窗口
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window != null)
        {
            var correctWindow = new SystemSettingsWindow(SettingsContentTabId.ChartBase);
            correctWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            correctWindow.Show(window);
        }
    }

    private void OnNoteRequested()
    {
        // Uses _security rather than _loadedSecurity, and opens the note window as a modal dialog
        // on the owning window.
        if (_security is null || Model.Security.IsNullOrBad(_security))
        {
            return;
        }

        var window = TopLevel.GetTopLevel(this) as Window;
        if (window != null)
        {
            var dialog = new GalvaRia.Widgets.Chart.Controls.NoteWindow(_security);
            dialog.ShowDialog(window);
        }
    }

    private void OnOverlapRequested()
    {
        // Each request builds a new dialog and attaches fresh handlers. Its list is prefilled with
        // the securities already overlaid, and Cancelled closes it.
        var dialog = new SecurityOverlayDialog();
        dialog.SecuritySelected += OnOverlaySecuritySelected;
        dialog.SecurityRemoved += OnOverlaySecurityRemoved;
        dialog.Cancelled += () => dialog.Close();

        var initialSecurities = _trendOverlayCoordinator.GetSecurities().ToList();
        dialog.SetOverlaidSecurities(initialSecurities);

        var window = TopLevel.GetTopLevel(this) as Window;
        // Modal when a host window exists; otherwise the dialog opens as a standalone window.
        if (window != null)
        {
            dialog.ShowDialog(window);
        }
        else
        {
            dialog.Show();
        }
    }

    private void OnOverlaySecurityRemoved(Model.Security security)
    {
        // Removes the overlay from the coordinator together with its title bar, then requests a
        // full refresh so its line disappears.
        _trendOverlayCoordinator.Remove(security, _security);
        _overlayManager.RemoveOverlapTitleBar(security);
        _chartControl.RequestFullRefresh();
    }

    private void OnOverlaySecuritySelected(Model.Security security)
    {
        // A bad selection is logged and ignored.
        if (Model.Security.IsNullOrBad(security))
        {
            LogHelper.Quote.LogError("[Overlay] Selected invalid overlay security");
            return;
        }

        // The load runs fire-and-forget; its task is discarded, so failures are not observed here.
        _ = LoadOverlayTrendDataAsync(security, null);
    }
}
