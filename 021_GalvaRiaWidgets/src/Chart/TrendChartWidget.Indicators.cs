/*
 * Manages the indicator side of the trend chart. It starts, stops and reorders indicator runtimes;
 * keeps the main-chart and sub-chart order lists in step with the chart, the header overlays and
 * the saved preferences; and mirrors the average-price display setting onto the trend average
 * indicator and back. It also resolves indicator models by layering overrides, saved and cloud
 * parameters, and style resolution from the formula engine. It opens the settings window and
 * source editor, persists setting changes locally or to the cloud, and routes pointer releases to
 * plugin interceptors. Two flags, _isApplyingIndicatorProfile and
 * _isSyncingAverageIndicatorSetting, suppress saving and stop the two-way average-line sync from
 * looping.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using System.Globalization;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 走势图Widget
/// </summary>
public partial class TrendChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IChartPreferenceRefreshable, IIndicatorSelectorHost
{
    /// <summary>
    /// Offers a pointer release to plugins, returning true only when one of them handled it.
    /// Releases that the chart control routes itself, or that come from the drawing-feature UI or
    /// the crosshair quick-warn button, return false at once so those keep their own handling.
    /// Otherwise every plugin that implements IPointerInputInterceptor is tried in PluginHost
    /// order, and the loop stops at the first that handles the release.
    /// </summary>
    private bool TryHandlePluginPointerReleased(PointerReleasedEventArgs e)
    {
        if (_chartControl.IsPointerEventRoutedThroughControl(e) || IsDrawingFeaturePointer(e) || IsCrosshairQuickWarnPointer(e))
        {
            return false;
        }

        foreach (var plugin in _chartControl.PluginHost.Plugins)
        {
            if (plugin is not IPointerInputInterceptor interceptor)
            {
                continue;
            }

            var isHandled = interceptor.TryHandleReleased(e);
            // The cursor is applied before the result is checked, so an interceptor that declines
            // the release can still set the cursor.
            _chartControl.ApplyPluginRequestedCursor(interceptor);
            if (isHandled)
            {
                return true;
            }
        }

        return false;
    }

    private bool IsCrosshairQuickWarnPointer(PointerEventArgs e)
    {
        return IsPointerFromVisual(e, _crosshairQuickWarnButton);
    }

    /// <summary>
    /// Walks from the event source up through its visual parents. It returns true when the source
    /// is the ancestor itself or sits anywhere beneath it, and false when the source is not a
    /// Visual.
    /// </summary>
    private static bool IsPointerFromVisual(PointerEventArgs e, Visual ancestor)
    {
        if (e.Source is not Visual source)
        {
            return false;
        }

        for (Visual? current = source; current != null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsPointerFromChartControl(PointerEventArgs e)
    {
        return IsPointerFromVisual(e, _chartControl);
    }

    private bool IsDrawingFeaturePointer(PointerEventArgs e)
    {
        // Comparing with true turns a null result, when no drawing-feature UI resolves, into
        // false.
        return ResolveDrawingFeatureUi()?.ContainsOwnedPointer(e) == true;
    }

    /// <summary>
    /// After the overlay manager updates its own chrome, the bottom-left toolbar is shown only if
    /// it is enabled, a pointer is present, and the pointer lies in the main header or main plot
    /// area. A pointer over a sub-chart hides the toolbar.
    /// </summary>
    private void UpdateHoverChromeVisibility(Point pointerPosition, bool hasPointer)
    {
        _overlayManager.UpdateHoverChromeVisibility(pointerPosition, hasPointer);

        _bottomLeftToolbar.IsVisible = _isBottomLeftToolbarEnabled
            && hasPointer
            && (_chartControl.Layout.MainHeaderArea.Contains(pointerPosition)
                || _chartControl.Layout.MainPlotArea.Contains(pointerPosition));
    }

    private void ApplyIndicatorMarketBySecurity(Security? sec)
    {
        // The market type is resolved from the security together with the current _marketType.
        var marketType = ChartIndicatorProfileResolver.ResolveTrendMarketType(sec, _marketType);
        // This is true only for a non-null security that is not bad, and only while the indicator
        // profile has no concrete security yet.
        var isDomainProfileResolved = sec != null && !Security.IsNullOrBad(sec) && !_indicatorProfileHasConcreteSecurity;
        ApplyIndicatorMarketType(marketType, isDomainProfileResolved);
        // Backtest button visibility is recomputed from a snapshot of the runtimes that are active
        // after the market type is applied.
        _indicatorRuntimeHost.UpdateBacktestButtonVisibility(_indicatorActivation.SnapshotRuntimes());
    }

    private HashSet<string> GetCurrentActiveIndicatorIds()
    {
        return _indicatorActivation.GetRuntimeIdSet();
    }

    /// <summary>
    /// Names of the active indicators in display order: main-chart ones first, then sub-chart
    /// ones. An indicator without a resolvable model shows its id.
    /// </summary>
    internal IReadOnlyList<string> GetSelectedIndicatorNames()
    {
        var active = GetCurrentActiveIndicatorIds();
        // Only ids present in the order lists can appear. An active indicator that is missing from
        // both lists is left out of the names.
        return _trendMainIndicatorOrderIds.Concat(_trendViceIndicatorOrderIds)
            .Where(active.Contains)
            .Select(id => GetResolvedIndicatorModel(id)?.Name ?? id)
            .ToList();
    }

    /// <summary>
    /// Returns the saved active main ids followed by the saved active sub-chart ids. The result is
    /// empty when nothing has been saved.
    /// </summary>
    private IReadOnlyList<string> GetPreferredIndicatorOrder()
    {
        // 优先使用配置文件中的保存顺序
        var preference = _preferenceService.GetPreference(_preferenceScopeId, ChartPreferenceKind.Trend);
        var savedOrder = preference.ActiveMainIndicatorIds.Concat(preference.ActiveViceIndicatorIds).ToList();

        return savedOrder;
    }

    /// <summary>
    /// Rebuilds both order lists against the currently available ids, with each list split by
    /// IndicatorConfig.IsMainIndicator. The in-memory order is the source when it is non-empty.
    /// Otherwise the saved active ids seed it, so a first call starts from the saved active set and
    /// later calls keep the current order.
    /// </summary>
    private void ConfigureTrendIndicatorOrder(IReadOnlyList<string> availableIndicatorIds)
    {
        var preference = _preferenceService.GetPreference(_preferenceScopeId, ChartPreferenceKind.Trend);
        var mainAvailableIds = availableIndicatorIds.Where(IndicatorConfig.IsMainIndicator).ToList();
        var viceAvailableIds = availableIndicatorIds.Where(id => !IndicatorConfig.IsMainIndicator(id)).ToList();
        // ToList takes a copy because the list is cleared below before NormalizeIndicatorOrder
        // reads its source. Passing the list itself would hand over an empty source.
        var sourceMainOrder = _trendMainIndicatorOrderIds.Count > 0
            ? _trendMainIndicatorOrderIds.ToList()
            : preference.ActiveMainIndicatorIds;
        var sourceViceOrder = _trendViceIndicatorOrderIds.Count > 0
            ? _trendViceIndicatorOrderIds.ToList()
            : preference.ActiveViceIndicatorIds;

        _trendMainIndicatorOrderIds.Clear();
        _trendMainIndicatorOrderIds.AddRange(IndicatorOrderingPolicy.NormalizeIndicatorOrder(
            preference.MainIndicatorOrderIds,
            sourceMainOrder,
            mainAvailableIds));
        _trendViceIndicatorOrderIds.Clear();
        _trendViceIndicatorOrderIds.AddRange(IndicatorOrderingPolicy.NormalizeIndicatorOrder(
            preference.ViceIndicatorOrderIds,
            sourceViceOrder,
            viceAvailableIds));
    }

    /// <summary>
    /// True when a layout flag was saved, or when any active main or sub-chart id is stored.
    /// </summary>
    private bool HasSavedIndicatorPreference()
    {
        var preference = _preferenceService.GetPreference(_preferenceScopeId, ChartPreferenceKind.Trend);
        return preference.HasSavedIndicatorLayout
            || preference.ActiveMainIndicatorIds.Count > 0
            || preference.ActiveViceIndicatorIds.Count > 0;
    }

    /// <summary>
    /// Yields active ids in preferred order first, then whatever is left. Remove makes each id
    /// yield once, even when preferredOrder repeats it. The leftovers come in HashSet enumeration
    /// order, which is not defined. Example: active {A,B,C} with preferred [C,X,A] yields C, A,
    /// then B. The method is a lazy iterator, so nothing runs until the result is enumerated.
    /// </summary>
    private static IEnumerable<string> OrderActiveIndicators(
        IEnumerable<string> activeIndicatorIds,
        IReadOnlyList<string> preferredOrder)
    {
        var activeIds = activeIndicatorIds.ToHashSet(StringComparer.Ordinal);

        foreach (var id in preferredOrder)
        {
            if (activeIds.Remove(id))
            {
                yield return id;
            }
        }

        foreach (var id in activeIds)
        {
            yield return id;
        }
    }


    private bool IsIndicatorActive(string indicatorId)
    {
        return _indicatorActivation.ContainsRuntime(indicatorId);
    }

    private void OnIndicatorToggled(string indicatorId, bool isChecked)
    {
        // The state is read again after activation because activation can fail. A failed attempt
        // then counts as inactive for both the prompt and the average-line sync.
        var isActive = isChecked;
        if (isChecked)
        {
            var activationError = ActivateIndicator(indicatorId);
            isActive = IsIndicatorActive(indicatorId);
            if (!isActive)
            {
                ShowIndicatorActivationFailurePrompt(indicatorId, activationError);
            }
        }
        else
        {
            DeactivateIndicator(indicatorId);
        }

        // The actual state is passed on, so a refused average indicator writes false to the
        // display setting rather than the requested true.
        SyncAverageLineSettingFromIndicator(indicatorId, isActive);
    }

    /// <summary>
    /// Returns the real state after the toggle, so the caller can correct its check box when
    /// activation failed.
    /// </summary>
    internal bool ApplyIndicatorLibraryToggle(string indicatorId, bool isChecked)
    {
        OnIndicatorToggled(indicatorId, isChecked);
        return IsIndicatorActive(indicatorId);
    }

    private void ShowIndicatorActivationFailurePrompt(
        string indicatorId,
        IndicatorActivationFailure? failure)
    {
        var indicatorName = GetResolvedIndicatorModel(indicatorId)?.Name ?? indicatorId;
        // A null failure becomes a generic Unavailable failure with empty text, so the prompt
        // still has a title and message.
        failure ??= new IndicatorActivationFailure(IndicatorActivationFailureKind.Unavailable, string.Empty);

        var title = failure.Title;
        var message = failure.GetUserMessage(indicatorName);
        // The warning is anchored to the containing window, or to none when the top level is not a
        // Window.
        var window = TopLevel.GetTopLevel(this) as Window;
        GalvaRiaGlobalPromptService.ShowWarning(title, message, anchorWindow: window);
    }

    private void OnIndicatorOrderChanged(IReadOnlyList<string> mainOrderIds, IReadOnlyList<string> viceOrderIds)
    {
        // Order events raised while a profile is being applied are ignored, so the lists and
        // preferences are not rewritten mid-apply.
        if (_isApplyingIndicatorProfile)
        {
            return;
        }

        var availableIds = _availableIndicatorIds.ToList();
        var normalizedMainOrder = IndicatorOrderingPolicy.NormalizeIndicatorOrder(
            mainOrderIds,
            _trendMainIndicatorOrderIds,
            availableIds.Where(IndicatorConfig.IsMainIndicator)).ToList();
        var normalizedViceOrder = IndicatorOrderingPolicy.NormalizeIndicatorOrder(
            viceOrderIds,
            _trendViceIndicatorOrderIds,
            availableIds.Where(id => !IndicatorConfig.IsMainIndicator(id))).ToList();
        _trendMainIndicatorOrderIds.Clear();
        _trendMainIndicatorOrderIds.AddRange(normalizedMainOrder);
        _trendViceIndicatorOrderIds.Clear();
        _trendViceIndicatorOrderIds.AddRange(normalizedViceOrder);
        ApplyTrendIndicatorOrderToRuntime();
        SaveIndicatorOrderPreference();
    }

    /// <summary>
    /// Applies an order chosen in the indicator library with the same steps as
    /// OnIndicatorOrderChanged: normalize each category against the current lists and the available
    /// ids, replace both lists, push the order to the chart, then save it.
    /// </summary>
    internal void ApplyIndicatorLibraryOrder(IReadOnlyList<string> mainOrderIds, IReadOnlyList<string> viceOrderIds)
    {
        if (_isApplyingIndicatorProfile)
        {
            return;
        }

        var availableIds = _availableIndicatorIds.ToList();
        var normalizedMainOrder = IndicatorOrderingPolicy.NormalizeIndicatorOrder(
            mainOrderIds,
            _trendMainIndicatorOrderIds,
            availableIds.Where(IndicatorConfig.IsMainIndicator)).ToList();
        var normalizedViceOrder = IndicatorOrderingPolicy.NormalizeIndicatorOrder(
            viceOrderIds,
            _trendViceIndicatorOrderIds,
            availableIds.Where(id => !IndicatorConfig.IsMainIndicator(id))).ToList();
        _trendMainIndicatorOrderIds.Clear();
        _trendMainIndicatorOrderIds.AddRange(normalizedMainOrder);
        _trendViceIndicatorOrderIds.Clear();
        _trendViceIndicatorOrderIds.AddRange(normalizedViceOrder);
        ApplyTrendIndicatorOrderToRuntime();
        SaveIndicatorOrderPreference();
    }

    private void OnChartDisplaySettingsChanged()
    {
        var showAverageLine = GalvaRia.CompositeControl.Settings.Chart.ChartDisplaySettings.Instance.ShowAveragePriceLine;
        // The handler acts only on a real change of ShowAveragePriceLine. It also ignores any
        // change made while this widget is itself writing the setting, which stops the two sync
        // methods from calling each other.
        if (_lastAverageLineSettingValue == showAverageLine || _isSyncingAverageIndicatorSetting)
        {
            return;
        }

        _lastAverageLineSettingValue = showAverageLine;
        SyncAverageIndicatorFromSetting(showAverageLine);
    }

    /// <summary>
    /// Toggles the average indicator with the sync flag set, so SyncAverageLineSettingFromIndicator
    /// returns early and does not write the setting back. The finally block clears the flag even if
    /// the toggle throws.
    /// </summary>
    private void SyncAverageIndicatorFromSetting(bool isChecked)
    {
        _isSyncingAverageIndicatorSetting = true;
        try
        {
            OnIndicatorToggled(IndicatorIds.TrendAverageIndicatorId, isChecked);
        }
        finally
        {
            _isSyncingAverageIndicatorSetting = false;
        }
    }

    private void SyncAverageLineSettingFromIndicator(string indicatorId, bool isChecked)
    {
        // Only the trend average indicator drives the setting, and not while a profile is being
        // applied or a setting-driven sync is running.
        if (_isApplyingIndicatorProfile || _isSyncingAverageIndicatorSetting || indicatorId != IndicatorIds.TrendAverageIndicatorId)
        {
            return;
        }

        var settings = GalvaRia.CompositeControl.Settings.Chart.ChartDisplaySettings.Instance;
        // When the setting already matches, only the remembered value is updated, which avoids a
        // needless save.
        if (settings.ShowAveragePriceLine == isChecked)
        {
            _lastAverageLineSettingValue = isChecked;
            return;
        }

        // The flag is held during the write and save so that OnChartDisplaySettingsChanged ignores
        // this change.
        _isSyncingAverageIndicatorSetting = true;
        try
        {
            settings.ShowAveragePriceLine = isChecked;
            _lastAverageLineSettingValue = isChecked;
            settings.Save();
        }
        finally
        {
            _isSyncingAverageIndicatorSetting = false;
        }
    }

    /// <summary>
    /// Returns null on success or when the indicator is already active, and a failure describing
    /// the reason otherwise. The trend average indicator uses its own runtime and needs a
    /// supporting security. Every other indicator comes from the runtime factory, and any factory
    /// failure is logged and returned.
    /// </summary>
    private IndicatorActivationFailure? ActivateIndicator(string indicatorId)
    {
        if (IsIndicatorActive(indicatorId))
        {
            return null;
        }

        var model = GetResolvedIndicatorModel(indicatorId);
        if (model == null)
        {
            return new IndicatorActivationFailure(IndicatorActivationFailureKind.Unavailable, "未找到指标模型: " + indicatorId);
        }

        IChartIndicatorRuntime runtime;
        if (indicatorId == IndicatorIds.TrendAverageIndicatorId)
        {
            if (!CanUseTrendAverageIndicator())
            {
                // Activation is refused here, so both the indicator bar and the selector drawer
                // are reset to unchecked.
                _indicatorBar.SetIndicatorChecked(indicatorId, false);
                _indicatorSelectorDrawer.SetIndicatorChecked(indicatorId, false);
                return new IndicatorActivationFailure(IndicatorActivationFailureKind.Unavailable, "当前市场不支持分时均价指标。");
            }

            runtime = new TrendAverageIndicatorRuntime(this, indicatorId, model);
        }
        else if (!_indicatorRuntimeFactory.TryCreate(_indicatorRuntimeHost, indicatorId, model, out runtime, out var runtimeFailure))
        {
            LogHelper.Quote.LogError($"[TrendChartWidget] {runtimeFailure?.DiagnosticMessage}");
            return runtimeFailure;
        }

        runtime.Attach();
        _indicatorActivation.SetRuntime(indicatorId, runtime);
        // Only the category of this indicator is reordered, then the chart gets a full refresh.
        ApplyTrendIndicatorOrderToRuntime(indicatorId);
        _indicatorBar.SetIndicatorChecked(indicatorId, true);
        _indicatorSelectorDrawer.SetIndicatorChecked(indicatorId, true);
        var restarted = RestartDataFeedIfFormulaFieldsChanged(runtime);
        // The immediate refreshes need data already loaded, and they are skipped when the data
        // feed was restarted for changed formula fields.
        if (_chartControl.DataSource.Count > 0 && !restarted)
        {
            RefreshAllTitleBarLines();
            if (_chartControl.DataSource.IsMultipleTrendMode)
            {
                // These calls are not awaited and cannot be cancelled, so activation returns
                // before they finish.
                RecalculateIndicatorsForMultiDayAsync(_security, CancellationToken.None);
            }

            RefreshSupplementalIndicatorDataAsync(_security, GetSupplementalIndicatorRefreshItems(), CancellationToken.None);
        }

        _chartControl.PluginHost.BroadcastEvent(ChartEventType.IndicatorActivated, indicatorId);
        // Saving is suppressed inside SaveIndicatorPreference while a profile is being applied.
        SaveIndicatorPreference();
        return null;
    }

    private void OnIndicatorCloudSyncChanged(GalvaRia.Model.Events.Chart.IndicatorCloudSyncChangedEvent change)
    {
        // Blank ids are ignored. Otherwise the change is applied on the UI thread, either directly
        // or posted at Background priority.
        if (string.IsNullOrWhiteSpace(change.IndicatorId))
        {
            return;
        }

        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            ApplyCloudIndicatorSyncChange();
        }
        else
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(ApplyCloudIndicatorSyncChange, Avalonia.Threading.DispatcherPriority.Background);
        }

        void ApplyCloudIndicatorSyncChange()
        {
            // An id migration handles the event completely. In that case no sync request is
            // dispatched.
            if (TryMigrateActiveIndicatorId(change))
            {
                return;
            }

            var model = GetResolvedIndicatorModel(change.IndicatorId);
            // An id with no resolvable model is dropped without dispatching anything.
            if (model == null)
            {
                return;
            }

            _chartControl.PluginHost.DispatchEvent(ChartEventType.IndicatorSyncRequested, new IndicatorEventArgs
            {
                IndicatorId = change.IndicatorId,
                Payload = model
            });
        }
    }

    /// <summary>
    /// Moves an indicator from its previous id to its new id in both order lists. It applies only
    /// when a previous id is given and differs ordinally from the new id. When the old id was
    /// inactive, only the order is saved, and only if a list changed. In every case the method
    /// still returns true. An active old id is swapped by deactivating it and activating the new
    /// id.
    /// </summary>
    private bool TryMigrateActiveIndicatorId(GalvaRia.Model.Events.Chart.IndicatorCloudSyncChangedEvent change)
    {
        var previousIndicatorId = change.PreviousIndicatorId;
        if (string.IsNullOrWhiteSpace(previousIndicatorId)
            || string.Equals(previousIndicatorId, change.IndicatorId, StringComparison.Ordinal))
        {
            return false;
        }

        var previousOrderChanged = IndicatorRuntimeRefreshPolicy.TryMigrateOrderedIds(
            _trendMainIndicatorOrderIds,
            previousIndicatorId,
            change.IndicatorId);
        previousOrderChanged |= IndicatorRuntimeRefreshPolicy.TryMigrateOrderedIds(
            _trendViceIndicatorOrderIds,
            previousIndicatorId,
            change.IndicatorId);

        if (!IsIndicatorActive(previousIndicatorId))
        {
            if (previousOrderChanged)
            {
                SaveIndicatorOrderPreference();
            }

            return true;
        }

        var previousApplyingProfile = _isApplyingIndicatorProfile;
        // The flag suppresses the per-step preference saves and the average-line sync during the
        // swap. The earlier value is restored rather than reset to false, so an outer profile
        // application keeps its suppression.
        _isApplyingIndicatorProfile = true;
        try
        {
            DeactivateIndicator(previousIndicatorId);
            // The activation result is not checked, so a failed activation of the new id leaves
            // neither id active.
            ActivateIndicator(change.IndicatorId);
        }
        finally
        {
            _isApplyingIndicatorProfile = previousApplyingProfile;
        }

        ApplyTrendIndicatorOrderToRuntime();
        // Saved once after the swap. It is still suppressed if an outer profile application holds
        // the flag.
        SaveIndicatorPreference();
        return true;
    }

    private bool CanUseTrendAverageIndicator()
    {
        return _security != null && IsTrendAveragePriceSupported(_security);
    }

    /// <summary>
    /// Single-day mode returns a list built from the current items. Multi-day mode returns the
    /// items combined across days.
    /// </summary>
    private IReadOnlyList<TrendItem> GetSupplementalIndicatorRefreshItems()
    {
        if (!_chartControl.DataSource.IsMultipleTrendMode)
        {
            return _chartControl.DataSource.Items.ToList();
        }

        return _chartControl.DataSource.GetCombinedMultiDayItems();
    }

    /// <summary>
    /// Does nothing for an inactive id. Otherwise it detaches and unregisters the runtime, unchecks
    /// both selectors, and refreshes title lines only when data exists. It then broadcasts the
    /// deactivation and saves the active set.
    /// </summary>
    private void DeactivateIndicator(string indicatorId)
    {
        if (!_indicatorActivation.TryGetRuntime(indicatorId, out var runtime))
        {
            return;
        }

        runtime.Detach();
        _indicatorActivation.RemoveRuntime(indicatorId);
        _indicatorBar.SetIndicatorChecked(indicatorId, false);
        _indicatorSelectorDrawer.SetIndicatorChecked(indicatorId, false);

        if (_chartControl.DataSource.Count > 0)
        {
            RefreshAllTitleBarLines();
        }

        _chartControl.PluginHost.BroadcastEvent(ChartEventType.IndicatorDeactivated, indicatorId);

        SaveIndicatorPreference();
    }

    private void SaveIndicatorPreference()
    {
        if (_isApplyingIndicatorProfile)
        {
            return;
        }

        // Active ids come in runtime order and are split into main and sub-chart sets by
        // IndicatorConfig.IsMainIndicator.
        var activeIds = _indicatorActivation.GetOrderedRuntimeIds();
        // Layout and order are saved together when either order list has entries. Otherwise only
        // the active layout is saved.
        if (_trendMainIndicatorOrderIds.Count > 0 || _trendViceIndicatorOrderIds.Count > 0)
        {
            _preferenceService.SaveIndicatorLayoutAndOrder(
                _preferenceScopeId,
                ChartPreferenceKind.Trend,
                activeIds.Where(IndicatorConfig.IsMainIndicator),
                activeIds.Where(id => !IndicatorConfig.IsMainIndicator(id)),
                _trendMainIndicatorOrderIds,
                _trendViceIndicatorOrderIds);
            return;
        }

        _preferenceService.SaveIndicatorLayout(
            _preferenceScopeId,
            ChartPreferenceKind.Trend,
            activeIds.Where(IndicatorConfig.IsMainIndicator),
            activeIds.Where(id => !IndicatorConfig.IsMainIndicator(id)));
    }

    /// <summary>
    /// Unlike SaveIndicatorPreference, this method does not check _isApplyingIndicatorProfile. When
    /// a layout or active set has already been saved, it writes the layout and order together.
    /// Otherwise it stores only the two order lists.
    /// </summary>
    private void SaveIndicatorOrderPreference()
    {
        var activeIds = _indicatorActivation.GetOrderedRuntimeIds();
        if (HasSavedIndicatorPreference())
        {
            _preferenceService.SaveIndicatorLayoutAndOrder(
                _preferenceScopeId,
                ChartPreferenceKind.Trend,
                activeIds.Where(IndicatorConfig.IsMainIndicator),
                activeIds.Where(id => !IndicatorConfig.IsMainIndicator(id)),
                _trendMainIndicatorOrderIds,
                _trendViceIndicatorOrderIds);
            return;
        }

        _preferenceService.SaveIndicatorOrder(
            _preferenceScopeId,
            ChartPreferenceKind.Trend,
            _trendMainIndicatorOrderIds,
            _trendViceIndicatorOrderIds);
    }

    /// <summary>
    /// Reorders only the category that the given indicator belongs to, then requests a full chart
    /// refresh.
    /// </summary>
    private void ApplyTrendIndicatorOrderToRuntime(string indicatorId)
    {
        var isMainIndicator = IndicatorConfig.IsMainIndicator(indicatorId);
        IReadOnlyList<string> order = isMainIndicator
            ? _trendMainIndicatorOrderIds
            : _trendViceIndicatorOrderIds;
        ApplyTrendIndicatorCategoryOrder(isMainIndicator, order);
        _chartControl.RequestFullRefresh();
    }

    private void ApplyTrendIndicatorOrderToRuntime()
    {
        ApplyTrendIndicatorCategoryOrder(true, _trendMainIndicatorOrderIds);
        ApplyTrendIndicatorCategoryOrder(false, _trendViceIndicatorOrderIds);
        _chartControl.RequestFullRefresh();
    }

    /// <summary>
    /// The activation registry is reordered first. Then either the main-chart indicators and their
    /// headers follow the order, or the sub-charts and their headers do.
    /// </summary>
    private void ApplyTrendIndicatorCategoryOrder(bool isMain, IReadOnlyList<string> order)
    {
        _indicatorActivation.ReorderCategory(isMain, order);
        if (isMain)
        {
            _chartControl.ReorderMainIndicators(order);
            _overlayManager.ReorderMainIndicatorHeaders(order);
            return;
        }

        _chartControl.SubChartManager.ReorderSubCharts(order);
        _overlayManager.ReorderSubChartHeaders(order);
    }

    /// <summary>
    /// Uses one settings window at a time. If the window is open, it is restored, its period name
    /// is updated, the indicator is selected and the window is activated. Otherwise a new modeless
    /// window is created and wired to the preview, persist and source-edit handlers. The period
    /// name falls back to Periods.trend when there is no data source. An unknown indicator opens
    /// nothing.
    /// </summary>
    private void OpenIndicatorSettings(string indicatorId)
    {
        var model = GetResolvedIndicatorModel(indicatorId);
        if (model == null)
        {
            return;
        }

        if (_indicatorSettingWindow != null)
        {
            _indicatorSettingWindow.WindowState = WindowState.Normal;
            _indicatorSettingWindow.UpdatePeriodDisplayName((_chartControl.DataSource?.Period ?? Periods.trend).name);
            _indicatorSettingWindow.SelectIndicator(indicatorId);
            _indicatorSettingWindow.Activate();
            return;
        }

        var settingWindow = new IndicatorSettingWindow(
            indicatorId,
            GetResolvedIndicatorModel,
            _availableIndicatorIds,
            periodDisplayName: (_chartControl.DataSource?.Period ?? Periods.trend).name);
        settingWindow.IndicatorPreviewChanged += ApplyIndicatorSettingChange;
        settingWindow.IndicatorSettingsChanged += PersistIndicatorSettingChange;
        settingWindow.IndicatorSourceEditRequested += OpenIndicatorSourceEditor;
        settingWindow.Closed += OnIndicatorSettingWindowClosed;
        _indicatorSettingWindow = settingWindow;
        settingWindow.ShowDetachedModeless(this);
    }

    /// <summary>
    /// Unhooks all four handlers and clears the field, so the next open creates a fresh window.
    /// </summary>
    private void OnIndicatorSettingWindowClosed(object? sender, EventArgs e)
    {
        if (sender is IndicatorSettingWindow settingWindow)
        {
            settingWindow.IndicatorPreviewChanged -= ApplyIndicatorSettingChange;
            settingWindow.IndicatorSettingsChanged -= PersistIndicatorSettingChange;
            settingWindow.IndicatorSourceEditRequested -= OpenIndicatorSourceEditor;
            settingWindow.Closed -= OnIndicatorSettingWindowClosed;
        }

        _indicatorSettingWindow = null;
    }

    private void OpenIndicatorSourceEditor(string indicatorId)
    {
        // Without a registered workspace service, the request is only logged as a warning.
        var workspaceService = ServiceLocator.TryGetService<IIndicatorWorkspaceService>();
        if (workspaceService == null)
        {
            LogHelper.Quote.LogWarn("[TrendChartWidget] 指标源码编辑器服务未注册。");
            return;
        }

        workspaceService.OpenEditor(new IndicatorWorkspaceOpenRequest(
            TopLevel.GetTopLevel(this) as Window,
            indicatorId,
            IndicatorSettingWindow.SourceEditEntryPoint,
            _security is null || Security.IsGood(_security) ? _security : null,
            false,
            null,
            null,
            null,
            true,
            GetCloudPeriodKey()));
    }

    internal void OpenIndicatorLibrarySettings(string indicatorId)
    {
        OpenIndicatorSettings(indicatorId);
    }

    /// <summary>
    /// An activation override wins over the persisted model. When the indicator also runs as a
    /// FormulaIndicatorRuntime, the engine resolves the calculated line styles on that model. A
    /// null model stays null.
    /// </summary>
    private IndicatorModel? GetResolvedIndicatorModel(string indicatorId)
    {
        IndicatorModel? resolved;
        if (_indicatorActivation.TryGetOverride(indicatorId, out var overrideModel))
        {
            resolved = overrideModel;
        }
        else
        {
            resolved = GetPersistedIndicatorModel(indicatorId);
        }

        return resolved is not null
            && _indicatorActivation.TryGetRuntime(indicatorId, out var runtime)
            && runtime is FormulaIndicatorRuntime formulaRuntime
            ? formulaRuntime.Engine.ResolveCalculatedLineStyles(resolved)
            : resolved;
    }

    /// <summary>
    /// Builds the model from the catalog entry and the effective override for this scope, the Trend
    /// kind and "TREND". Unknown ids give null. Parameters and line styles are assigned on the
    /// ShallowCopy result rather than on the catalog entry. Cloud parameters for the current period
    /// are applied last.
    /// </summary>
    private IndicatorModel? GetPersistedIndicatorModel(string indicatorId)
    {
        var effectiveOverride = _preferenceService.GetEffectiveIndicatorOverride(
            _preferenceScopeId,
            ChartPreferenceKind.Trend,
            "TREND",
            indicatorId);
        var source = IndicatorConfig.GetIndicatorById(indicatorId);
        if (source == null)
        {
            return null;
        }

        var clone = source.ShallowCopy();
        var periodKey = GetCloudPeriodKey();
        // Local custom indicators take parameters from their own per-period JSON and ignore any
        // override parameters. Other indicators use the override parameters when they are
        // non-empty.
        if (IndicatorCatalogService.IsLocalCustomIndicatorModel(source))
        {
            clone.Params = IndicatorParamModel.ResolvePeriodJson(clone.Params, periodKey);
        }
        else if (effectiveOverride is not null && !string.IsNullOrEmpty(effectiveOverride.ParamsJson))
        {
            clone.Params = effectiveOverride.ParamsJson;
        }

        // The line-style override applies to both kinds of indicator.
        if (effectiveOverride is not null && !string.IsNullOrEmpty(effectiveOverride.LineStylesJson))
        {
            clone.LineStyles = effectiveOverride.LineStylesJson;
        }

        return IndicatorCloudParameterSyncService.Shared.ApplyToModel(clone, periodKey);
    }

    private string GetCloudPeriodKey()
    {
        // The period id is formatted with the invariant culture so the key text does not vary by
        // locale. Periods.trend is used when there is no data source.
        return ((_chartControl.DataSource?.Period ?? Periods.trend).Id()).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Applies a preview from the settings window without saving it. Nothing happens unless the
    /// override was applied and a model still resolves. Then the indicator is rebuilt, the title
    /// lines are refreshed and a params-changed event is dispatched.
    /// </summary>
    private void ApplyIndicatorSettingChange(IndicatorSettingChange change)
    {
        if (!ApplyIndicatorOverride(change))
        {
            return;
        }

        var model = GetResolvedIndicatorModel(change.IndicatorId);
        if (model == null)
        {
            return;
        }

        RebuildIndicator(change.IndicatorId, model);
        RefreshAllTitleBarLines();
        _chartControl.PluginHost.DispatchEvent(ChartEventType.IndicatorParamsChanged, new IndicatorEventArgs
        {
            IndicatorId = change.IndicatorId
        });
    }

    /// <summary>
    /// The method is async void, so the caller cannot await it. The catch block is where any error
    /// ends up, logged with the indicator id.
    /// </summary>
    private async void PersistIndicatorSettingChange(IndicatorSettingChange change)
    {
        try
        {
            var periodKey = GetCloudPeriodKey();
            LogHelper.Quote.LogInfo(
                $"[TrendChartWidget] 指标设置变更进入持久化: indicator={change.IndicatorId}, period={periodKey}, applyToAll={change.ApplyToAllPeriods}, params={change.ParamsJson}, lineStyles={change.LineStylesJson}");
            var model = IndicatorConfig.GetIndicatorById(change.IndicatorId);
            // Local custom indicators keep only line styles in preferences, with empty parameters.
            // Their parameters are written per period through the catalog service, and this branch
            // publishes no change notification.
            if (IndicatorCatalogService.IsLocalCustomIndicatorModel(model))
            {
                _preferenceService.SaveIndicatorSetting(
                    _preferenceScopeId,
                    ChartPreferenceKind.Trend,
                    "TREND",
                    change.IndicatorId,
                    string.Empty,
                    change.LineStylesJson,
                    change.ApplyToAllPeriods);

                var catalogService = ServiceLocator.TryGetService<IIndicatorCatalogService>();
                // A missing catalog service counts as not saved, and that result is only logged.
                var localParameterSaved = catalogService is not null
                    && await catalogService.SaveLocalIndicatorParametersAsync(
                        change.IndicatorId,
                        periodKey,
                        change.ParamsJson,
                        change.ApplyToAllPeriods).ConfigureAwait(false);
                // Because of ConfigureAwait(false), the code after the await may run on a
                // thread-pool thread rather than the UI thread.
                LogHelper.Quote.LogInfo(
                    $"[TrendChartWidget] 本地指标参数模型回写完成: indicator={change.IndicatorId}, period={periodKey}, succeeded={localParameterSaved}");
                return;
            }

            var parameterSaved = _preferenceService.SaveIndicatorSetting(
                _preferenceScopeId,
                ChartPreferenceKind.Trend,
                "TREND",
                change.IndicatorId,
                change.ParamsJson,
                change.LineStylesJson,
                change.ApplyToAllPeriods);

            // A missing model makes this false, because the null-propagated comparison with 1 is
            // false.
            var shouldSaveCloud = model?.IsCloudSync == 1;
            LogHelper.Quote.LogInfo(
                $"[TrendChartWidget] 指标云端保存分支: indicator={change.IndicatorId}, modelFound={model is not null}, isCloudSync={(model is null ? "<null>" : model.IsCloudSync.ToString())}, willSave={shouldSaveCloud}");
            // Local success is published only when no cloud save follows. For cloud-synced
            // indicators, publishing waits until the cloud save succeeds.
            if (parameterSaved && !shouldSaveCloud)
            {
                PublishIndicatorParameterSettingsChanged(change.IndicatorId);
            }
            if (shouldSaveCloud)
            {
                LogHelper.Quote.LogInfo(
                    $"[TrendChartWidget] 发起指标云端保存: indicator={change.IndicatorId}, period={periodKey}, applyToAll={change.ApplyToAllPeriods}");
                var saved = await IndicatorCloudParameterSyncService.Shared.SaveAsync(
                    change.IndicatorId,
                    periodKey,
                    change.ParamsJson,
                    change.LineStylesJson,
                    change.ApplyToAllPeriods).ConfigureAwait(false);
                LogHelper.Quote.LogInfo(
                    $"[TrendChartWidget] 指标云端参数保存完成: indicator={change.IndicatorId}, succeeded={saved}");
                if (saved)
                {
                    PublishIndicatorParameterSettingsChanged(change.IndicatorId);
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[TrendChartWidget] 指标设置持久化失败: indicator={change.IndicatorId}, error={ex}");
        }
    }
}
