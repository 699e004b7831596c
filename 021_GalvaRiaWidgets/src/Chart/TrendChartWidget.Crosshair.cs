/*
 * Manages four jobs for the trend (intraday) chart widget: restoring a remembered multi-day view,
 * finalising formula results and adding overlay series after data loads, placing a quick
 * price-warning button at the crosshair, and routing pointer input between the crosshair, drawing
 * tools and plugins. Nearly every async path captures the security first and checks it against
 * `_security` again after each await, so results for a security the user has left are dropped.
 * Chart state is changed inside `Dispatcher.UIThread.InvokeAsync`. Crosshair state changes
 * reposition the button and store its price in `_crosshairQuickWarnPrice`, which a later click
 * reads. Pointer events are swallowed while the drawing settings editor is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Business.CloudWarn;
using GalvaRia.Business.Layout;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Configuration;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Color = Avalonia.Media.Color;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 分时图 Widget
/// </summary>
public partial class TrendChartWidget : Business.Layout.Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IChartPreferenceRefreshable, IIndicatorSelectorHost
{
    /// <summary>
    /// Returns null when zoom memory is off, the remembered count is 1 or less, the security
    /// changed, the contract is blocked, no history day loaded, or the token was cancelled.
    /// Otherwise it returns the current day first, followed by history days nearest first, because
    /// probes walk backwards one calendar day at a time and `Task.WhenAll` keeps the order of its
    /// tasks.
    /// </summary>
    private async Task<List<(DateTime Date, List<TrendItem> Items, double PreClose)>?> PreparePreferredMultipleTrendDaysAsync(
        IQuoteDataCore quoteCore,
        Security currentSecurity,
        IReadOnlyList<TrendItem> currentItems,
        double currentPreClose,
        DateTime currentTrendDate,
        CancellationToken token)
    {
        if (!ChartDisplaySettings.Instance.EnableTrendZoomMemory)
        {
            return null;
        }

        // The stored count is clamped to 1..batch size, so all the history ever needed fits in one
        // batch. For example, a stored count of 3 needs 2 history days.
        var preferredDayCount = Math.Clamp(_preferenceService.GetPreference(_preferenceScopeId, ChartPreferenceKind.Trend).VisibleTrendDayCount, 1, MultipleTrendRestoreProbeBatchSize);
        if (preferredDayCount <= 1 || _security != currentSecurity)
        {
            return null;
        }

        var now = DateTimeService.ServerTime;
        if (IsExpiredContractBlockedForMultipleTrend(currentSecurity, now))
        {
            return null;
        }

        var historyDaysNeeded = preferredDayCount - 1;
        var validDays = new List<MultipleTrendDayLoadResult>(historyDaysNeeded);
        // Steps through calendar offsets one batch at a time. It stops once enough valid days are
        // collected or the offset passes the probe range. Dates that yield no result are skipped,
        // so collected days need not be consecutive dates.
        for (var offset = 1; offset <= MultipleTrendHistoryProbeDays && validDays.Count < historyDaysNeeded; offset += MultipleTrendRestoreProbeBatchSize)
        {
            token.ThrowIfCancellationRequested();
            // Checked before each batch so a security switch stops further requests, not just the
            // final result.
            if (_security != currentSecurity)
            {
                return null;
            }

            // Caps the last batch at the probe range. With a batch size of 5 and a range of 12,
            // the batches cover offsets 1–5, 6–10 and 11–12.
            var batchEnd = Math.Min(MultipleTrendHistoryProbeDays, offset + MultipleTrendRestoreProbeBatchSize - 1);
            var tasks = new List<Task<MultipleTrendDayLoadResult?>>(batchEnd - offset + 1);
            for (var probeOffset = offset; probeOffset <= batchEnd; probeOffset++)
            {
                var candidateDate = currentTrendDate.AddDays(-probeOffset).Date;
                tasks.Add(RequestMultipleTrendDayOrNullAsync(quoteCore, candidateDate, currentSecurity, currentPreClose, token));
            }

            // All dates in a batch are requested concurrently. A batch can return more valid days
            // than needed; the count check below drops the extras.
            var probeResults = await Task.WhenAll(tasks);
            foreach (var loaded in probeResults)
            {
                if (loaded.HasValue && validDays.Count < historyDaysNeeded)
                {
                    validDays.Add(loaded.Value);
                }
            }
        }

        // Cancellation that arrives after the last batch has finished is reported as null rather
        // than thrown.
        if (validDays.Count == 0 || token.IsCancellationRequested || _security != currentSecurity)
        {
            return null;
        }

        // `ToList` copies the current items, so later changes to the caller's list do not affect
        // the returned days.
        var loadedDays = new List<(DateTime Date, List<TrendItem> Items, double PreClose)>
        {
            (currentTrendDate.Date, currentItems.ToList(), currentPreClose)
        };
        loadedDays.AddRange(validDays.Select(d => (d.Date, d.Items, d.PreClose)));
        return loadedDays;
    }

    /// <summary>
    /// Turns any failure other than cancellation into null, so one bad date does not fault the
    /// whole `Task.WhenAll` batch. Cancellation is rethrown so it still reaches the caller through
    /// `WhenAll`.
    /// </summary>
    private async Task<MultipleTrendDayLoadResult?> RequestMultipleTrendDayOrNullAsync(
        IQuoteDataCore quoteCore,
        DateTime candidateDate,
        Security currentSecurity,
        double currentPreClose,
        CancellationToken token)
    {
        try
        {
            return await RequestMultipleTrendDayAsync(quoteCore, candidateDate, currentSecurity, currentPreClose, token);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 保存当前可见天数（多日分时：已加载的日期数，否则 1）
    /// </summary>
    private void SaveVisibleTrendDayCount()
    {
        if (!ChartDisplaySettings.Instance.EnableTrendZoomMemory)
        {
            return;
        }

        // In multi-day mode the number of loaded dates is saved, with a floor of 1 so an empty
        // date list still stores a usable count.
        var visibleDays = _chartControl.DataSource.IsMultipleTrendMode
            ? Math.Max(1, _chartControl.DataSource.GetMultipleTrendDates().Count)
            : 1;
        _preferenceService.SaveTrendVisibleDayCount(_preferenceScopeId, visibleDays);
    }

    /// <summary>
    /// Shows an empty chart that carries only the previous-close baseline and the limit prices. An
    /// invalid pre-close makes it do nothing, including no subscription. Inside the UI callback, a
    /// security change skips the display update.
    /// </summary>
    private async Task TryApplyPreCloseBaselineAsync(Security currentSecurity, double upperLimit, double lowerLimit, double preClose, double previousCloseLinePrice)
    {
        if (!IsValidTrendReferencePrice(preClose))
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_security != currentSecurity)
            {
                return;
            }

            _chartControl.DataSource.Security = currentSecurity;
            _chartControl.DataSource.UpperLimit = upperLimit;
            _chartControl.DataSource.LowerLimit = lowerLimit;
            // Refresh suppression is lifted before `LoadAndDisplay` so that this load actually
            // repaints.
            _chartControl.SetRefreshSuppressed(false, false);
            _chartControl.LoadAndDisplay(Enumerable.Empty<TrendItem>(), preClose, previousCloseLinePrice);
            _loadedSecurity = currentSecurity;
            _chartControl.InvalidateVisual();
            // Listeners receive `DataLoaded` with zero candles, which tells them the chart is in a
            // baseline-only state.
            _chartControl.PluginHost.BroadcastEvent(ChartEventType.DataLoaded, new DataLoadedEventArgs
            {
                CandleCount = 0
            });
        });

        // Runs after the UI update has completed and outside the UI callback.
        EnsureTrendSubscription(currentSecurity);
    }

    /// <summary>
    /// 盘后终结当前分时数据的公式计算结果。
    /// </summary>
    public async Task FinalizeTodayHistoricalDataAsync(Security security, double preClose, CancellationToken cancellationToken = default)
    {
        // The item list is captured before any await, and the same reference is later passed to
        // the supplemental indicator refresh. Formula results are computed over the whole list,
        // starting at index 0.
        var items = _chartControl.DataSource.Items;
        if (items.Count == 0)
        {
            return;
        }

        var formulaBatch = await CalculateFormulaResultsAsync(items, 0, cancellationToken);
        if (formulaBatch.IsCanceled || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Results are applied on the UI thread, and only while the widget still shows the same
        // security; otherwise the computed batch is discarded.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_security != security)
            {
                return;
            }
            ApplyFormulaResults(formulaBatch, isRealtime: false, hasNewPoint: false, invalidateImmediately: true);
            _chartControl.SubChartManager.NotifySpecialPluginsDataChanged();
            RefreshAllTitleBarLines();
        });
        if (!cancellationToken.IsCancellationRequested)
        {
            await RefreshSupplementalIndicatorDataAsync(security, items, cancellationToken);
        }
    }

    /// <summary>
    /// 终结历史分时数据的公式计算结果。
    /// </summary>
    public async Task FinalizeHistoricalDataAsync(Security security, CancellationToken cancellationToken = default)
    {
        // Same sequence as the end-of-day finaliser: compute formulas over all items, apply them
        // as non-realtime with an immediate invalidate, notify special sub-chart plugins, refresh
        // the title bars, then refresh supplemental indicators unless cancelled.
        var items = _chartControl.DataSource.Items;
        if (items.Count == 0)
        {
            return;
        }

        var formulaBatch = await CalculateFormulaResultsAsync(items, 0, cancellationToken);
        if (formulaBatch.IsCanceled || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_security != security)
            {
                return;
            }
            ApplyFormulaResults(formulaBatch, isRealtime: false, hasNewPoint: false, invalidateImmediately: true);
            _chartControl.SubChartManager.NotifySpecialPluginsDataChanged();
            RefreshAllTitleBarLines();
        });
        if (!cancellationToken.IsCancellationRequested)
        {
            await RefreshSupplementalIndicatorDataAsync(security, items, cancellationToken);
        }
    }

    /// <summary>
    /// Without a quote core nothing happens. Every error is logged here and never reaches the
    /// caller.
    /// </summary>
    private async Task LoadOverlayTrendDataAsync(Security security, string? forceColorKey = null)
    {
        if (_quoteCore == null)
        {
            return;
        }

        try
        {
            // The main security is captured before the await so the overlay is attached only if
            // the chart still shows that security when the data arrives.
            var ownerSecurity = _security;
            // Without a forced key, the next colour slot is used and the index advances before
            // loading. For example, index 0 gives the key for slot 1 and the index becomes 1. A
            // forced key leaves the index unchanged.
            var nextColorKey = forceColorKey ?? ResolveOverlayColorKey(_overlayColorIndex + 1);
            if (forceColorKey == null)
            {
                _overlayColorIndex++;
            }

            // The request cannot be cancelled; stale results are filtered out by the
            // owner-security check instead.
            var overlay = await PrepareOverlayTrendDataAsync(_quoteCore, security, nextColorKey, CancellationToken.None);
            if (!overlay.HasValue)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_security != ownerSecurity)
                {
                    return;
                }

                // Order matters: the overlay is added, the overlay set is saved under the owner
                // security, its title bar and subscription are created, and then one full refresh
                // draws it.
                _trendOverlayCoordinator.AddOverlays(new[] { overlay.Value });
                _trendOverlayCoordinator.Save(ownerSecurity);

                AddOverlayTitleBar(overlay.Value.Security, overlay.Value.ColorKey);
                EnsureOverlayTrendSubscription(overlay.Value.Security);
                _chartControl.RequestFullRefresh();
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"LoadOverlayTrendData failed: {ex}");
        }
    }

    /// <summary>
    /// Every crosshair move or visibility change recomputes the quick-warn button placement.
    /// </summary>
    private void OnCrosshairStateChanged(object? sender, EventArgs e)
    {
        UpdateCrosshairQuickWarnButtonPosition();
    }

    private void LogCrosshairDiagnostic(string eventName, string details)
    {
        if (!LogHelper.Quote.EnableDebugLog)
        {
            return;
        }

        LogHelper.Quote.LogDebug($"[TrendChartWidget][CrosshairDiag][Widget] event={eventName}; {details}");
    }

    /// <summary>
    /// Builds a one-line snapshot of the crosshair, the main plot rectangle and the button state,
    /// which is appended to each diagnostic log line.
    /// </summary>
    private string DescribeCrosshairWidgetState()
    {
        var mainPlot = _chartControl.Layout.MainPlotArea;
        var position = _chartControl.CrosshairPosition;
        return $"crosshairVisible={_chartControl.IsCrosshairVisible}; " +
               $"crosshairPosition=({position.X:F1},{position.Y:F1}); " +
               $"mainPlot=({mainPlot.Left:F1},{mainPlot.Top:F1},{mainPlot.Width:F1},{mainPlot.Height:F1}); " +
               $"buttonVisible={_crosshairQuickWarnButton.IsVisible}; " +
               $"buttonPrice={_crosshairQuickWarnPrice?.ToString("F6") ?? "null"}";
    }

    /// <summary>
    /// Logs only when visibility or reason differs from the last call, so repeated pointer moves in
    /// the same state do not flood the log. The remembered state is updated even when debug logging
    /// is off.
    /// </summary>
    private void LogCrosshairQuickWarnButtonState(bool visible, string reason)
    {
        if (_crosshairDiagnosticQuickWarnButtonVisible == visible &&
            string.Equals(_crosshairDiagnosticQuickWarnButtonReason, reason, StringComparison.Ordinal))
        {
            return;
        }

        _crosshairDiagnosticQuickWarnButtonVisible = visible;
        _crosshairDiagnosticQuickWarnButtonReason = reason;
        LogCrosshairDiagnostic(
            "quick-warn-button",
            $"visible={visible}; reason={reason}; {DescribeCrosshairWidgetState()}");
    }

    private void LogCrosshairPointerDiagnostic(PointerEventArgs e, Point pointerPosition, string route)
    {
        var mainPlot = _chartControl.Layout.MainPlotArea;
        // Splits the main plot width into ten buckets. With Left 50, Width 500 and pointer X 310:
        // (260/500)*10 = 5.2, so bucket 5. Pointers outside the plot give negative buckets or
        // buckets of 10 and above. A zero-width plot gives `int.MinValue`.
        var xBucket = mainPlot.Width > 0
            ? (int)Math.Floor((pointerPosition.X - mainPlot.Left) / mainPlot.Width * 10)
            : int.MinValue;
        // A new line is logged only when the route or the bucket changes.
        if (string.Equals(_crosshairDiagnosticPointerRoute, route, StringComparison.Ordinal) &&
            _crosshairDiagnosticPointerBucket == xBucket)
        {
            return;
        }

        _crosshairDiagnosticPointerRoute = route;
        _crosshairDiagnosticPointerBucket = xBucket;
        LogCrosshairDiagnostic(
            "pointer-route",
            $"route={route}; source={e.Source?.GetType().Name ?? "null"}; " +
            $"position=({pointerPosition.X:F1},{pointerPosition.Y:F1}); xBucket={xBucket}; " +
            DescribeCrosshairWidgetState());
    }

    /// <summary>
    /// Runs the checks in order, and the first one that fails hides the button with a reason for
    /// the diagnostic log. When every check passes, the button is placed beside the price axis at
    /// the crosshair height, and the price under the crosshair is stored for the click handler.
    /// </summary>
    private void UpdateCrosshairQuickWarnButtonPosition()
    {
        var mainPlot = _chartControl.Layout.MainPlotArea;
        var crosshair = _chartControl.CrosshairPosition;
        var rightAxisArea = _chartControl.Layout.RightAxisArea;
        var leftAxisArea = _chartControl.Layout.LeftAxisArea;
        var axisPosition = _chartControl.YPriceAxis.Position;

        if (!_chartControl.IsCrosshairVisible)
        {
            HideCrosshairQuickWarnButton("crosshair-not-renderable");
            return;
        }

        if (mainPlot.Width <= 0 || mainPlot.Height <= 0)
        {
            HideCrosshairQuickWarnButton("main-plot-invalid");
            return;
        }

        if (!ContainsInclusive(mainPlot, crosshair))
        {
            HideCrosshairQuickWarnButton("crosshair-outside-main-plot");
            return;
        }

        // `DoubleSide` counts as both sides, and the right axis is then preferred.
        var useRightAxis = axisPosition is AxisPosition.Right or AxisPosition.DoubleSide;
        var useLeftAxis = axisPosition is AxisPosition.Left or AxisPosition.DoubleSide;
        if (!useRightAxis && !useLeftAxis)
        {
            HideCrosshairQuickWarnButton("axis-hidden");
            return;
        }

        var axisArea = useRightAxis ? rightAxisArea : leftAxisArea;
        if (axisArea.Width <= 0 || axisArea.Height <= 0)
        {
            HideCrosshairQuickWarnButton("axis-area-invalid");
            return;
        }

        // `YToPrice` expects a y offset from the top of the main plot, not a control coordinate.
        var price = _chartControl.YPriceAxis.YToPrice(crosshair.Y - mainPlot.Top);
        if (!double.IsFinite(price) || price <= 0)
        {
            HideCrosshairQuickWarnButton("price-invalid");
            return;
        }

        _crosshairQuickWarnPrice = price;
        // On the right axis, the button sits just left of the axis area with a 2-pixel gap. On the
        // left axis, it starts at the axis area's right edge.
        var left = useRightAxis
            ? axisArea.Left - CrosshairQuickWarnButtonWidth - 2
            : axisArea.Right;
        Canvas.SetLeft(_crosshairQuickWarnButton, left);
        // Centres the button on the crosshair but keeps it inside the plot. With Top 20, Bottom
        // 300, height 20 and crosshair Y 25: 25−10 = 15, which clamps to 20. `Math.Max` keeps the
        // upper bound at least `Top` when the plot is shorter than the button, because
        // `Math.Clamp` throws if min exceeds max.
        var top = Math.Clamp(
            crosshair.Y - CrosshairQuickWarnButtonHeight / 2,
            mainPlot.Top,
            Math.Max(mainPlot.Top, mainPlot.Bottom - CrosshairQuickWarnButtonHeight));
        Canvas.SetTop(_crosshairQuickWarnButton, top);
        _crosshairQuickWarnButton.IsVisible = true;
        LogCrosshairQuickWarnButtonState(true, "shown");
    }

    /// <summary>
    /// Points exactly on the right or bottom edge count as inside.
    /// </summary>
    private static bool ContainsInclusive(Rect area, Point point)
    {
        return point.X >= area.Left && point.X <= area.Right &&
               point.Y >= area.Top && point.Y <= area.Bottom;
    }

    private void HideCrosshairQuickWarnButton(string reason)
    {
        // Clearing the price makes a click that arrives after hiding get rejected by the click
        // handler.
        _crosshairQuickWarnPrice = null;
        _crosshairQuickWarnButton.IsVisible = false;
        LogCrosshairQuickWarnButtonState(false, reason);
    }

    private void OnCrosshairQuickWarnButtonClick(object? sender, RoutedEventArgs e)
    {
        // Marked handled before validation, so even a rejected click is not passed on.
        e.Handled = true;
        if (_crosshairQuickWarnPrice is not { } targetPrice ||
            !double.IsFinite(targetPrice) ||
            targetPrice <= 0)
        {
            LogCrosshairDiagnostic("quick-warn-click", $"accepted=false; {DescribeCrosshairWidgetState()}");
            return;
        }

        LogCrosshairDiagnostic(
            "quick-warn-click",
            $"accepted=true; targetPrice={targetPrice:F6}; {DescribeCrosshairWidgetState()}");

        var formattedPrice = CodeDecimalHelper.FormatDisplayPrice(_chartControl.DataSource.Security, targetPrice);
        // The menu label reads "rise to" or "fall to" followed by the price, formatted with the
        // security's display precision.
        var direction = ResolveCrosshairQuickWarnDirection(targetPrice);
        var menu = new FxContextMenuBuilder(FxContextMenuVariant.Default);
        menu.AddIconItem($"{direction} {formattedPrice} 发出预警",
            FigmaIconKeys.CommonBell24,
            () =>
            {
                // The drawing plugin is registered first so that one exists when the warn-at-price
                // request is broadcast.
                EnsureDrawingPluginRegistered();
                _chartControl.PluginHost.BroadcastEvent(
                    ChartEventType.DrawingCloudWarnAtPriceRequested,
                    new DrawingCloudWarnAtPriceEventArgs { Price = targetPrice });
            });

        // Any earlier quick-warn menu is closed, so at most one is open at a time.
        _crosshairQuickWarnMenu?.Close();
        _crosshairQuickWarnMenu = menu.Build();
        _crosshairQuickWarnMenu.Placement = PlacementMode.BottomEdgeAlignedLeft;
        _crosshairQuickWarnMenu.Open(_crosshairQuickWarnButton);
    }

    private string ResolveCrosshairQuickWarnDirection(double targetPrice)
    {
        var latestPrice = TryGetLatestTrendPrice();
        var security = _chartControl.DataSource.Security;
        var normalizedTarget = CloudWarnPriceHelper.NormalizeToDisplayPrice(security, targetPrice);
        // Both prices are rounded to display precision before comparing. A target that rounds to
        // the latest price, or a chart with no valid latest price (NaN), is labelled "fall to".
        var normalizedLatest = latestPrice.HasValue && latestPrice.Value > 0
            ? CloudWarnPriceHelper.NormalizeToDisplayPrice(security, latestPrice.Value)
            : double.NaN;
        return double.IsFinite(normalizedLatest) && normalizedTarget > normalizedLatest
            ? "价格上涨到"
            : "价格下跌到";
    }

    /// <summary>
    /// Scans backwards for the last finite, positive price, skipping empty or invalid trailing
    /// points. Returns null for an empty list or when no price qualifies.
    /// </summary>
    private double? TryGetLatestTrendPrice()
    {
        var items = _chartControl.DataSource.Items;
        for (var i = items.Count - 1; i >= 0; i--)
        {
            var price = items[i].Price;
            if (double.IsFinite(price) && price > 0)
            {
                return price;
            }
        }

        return null;
    }

    private void UpdateDrawingChromeVisibility()
    {
        // The drawing chrome is shown only when the toolbar flag is on and a drawing plugin is
        // registered.
        _drawingChromeHost.IsVisible = _isDrawingToolbarVisible && ResolveDrawingFeatureUi() != null;
    }

    /// <summary>
    /// Does nothing until a drawing plugin exists. Otherwise it attaches the host and preference
    /// service again on every call, then syncs toolbar visibility.
    /// </summary>
    public void InitializeDrawingFeatureUi()
    {
        var drawingFeatureUi = ResolveDrawingFeatureUi();
        if (drawingFeatureUi == null)
        {
            return;
        }

        drawingFeatureUi.AttachHost(_drawingChromeHost, _chartControl.PluginHost, _preferenceService);
        drawingFeatureUi.SetToolbarVisible(_isDrawingToolbarVisible);
        UpdateDrawingChromeVisibility();
    }

    private void EnsureDrawingToolbarChrome()
    {
        EnsureDrawingPluginRegistered();
        InitializeDrawingFeatureUi();
    }

    private IDrawingFeatureUi? ResolveDrawingFeatureUi()
    {
        return _chartControl.PluginHost.GetPlugin(ChartPluginType.DrawLine) as IDrawingFeatureUi;
    }

    private void UpdateDrawingPropertyPanelPosition()
    {
        ResolveDrawingFeatureUi()?.UpdateOverlayLayout();
    }

    private void EnsureDrawingPluginRegistered()
    {
        // An already-registered plugin only needs its UI attached.
        if (_chartControl.PluginHost.GetPlugin(ChartPluginType.DrawLine) != null)
        {
            InitializeDrawingFeatureUi();
            return;
        }

        try
        {
            var pluginType = ResolveDrawingToolPluginType();
            if (pluginType == null)
            {
                LogHelper.Quote.LogError("[TrendChartWidget] Drawing tool plugin type not found: " + DrawingToolPluginTypeName);
                return;
            }

            // The plugin is created through its parameterless constructor and registered only if
            // it implements `IChartPlugin`.
            if (Activator.CreateInstance(pluginType) is IChartPlugin plugin)
            {
                _chartControl.RegisterPlugin(plugin);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(ex.ToString());
        }

        // Runs even after a failed lookup or creation; it returns early when no plugin was
        // registered.
        InitializeDrawingFeatureUi();
    }

    private static Type? ResolveDrawingToolPluginType()
    {
        // Looks in the component assembly first, then falls back to the first loaded assembly that
        // defines the type name.
        var pluginType = ModuleHost.ComponentAssembly?.GetType(DrawingToolPluginTypeName);
        if (pluginType != null)
        {
            return pluginType;
        }

        return AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType(DrawingToolPluginTypeName))
            .FirstOrDefault(type => type != null);
    }

    private void CloseDrawingPropertyEditorsForSecurityChange()
    {
        ResolveDrawingFeatureUi()?.PrepareForContextChange();
    }

    private bool IsDrawingSettingsDialogOpen()
    {
        return ResolveDrawingFeatureUi()?.IsSettingsEditorOpen == true;
    }

    private void OnChartHostPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // While the drawing settings editor is open, presses only restore the cursor and go no
        // further.
        if (IsDrawingSettingsDialogOpen())
        {
            _chartControl.RestoreDrawingPluginMovedCursor();
            e.Handled = true;
            return;
        }

        // Presses on drawing-feature UI hide the crosshair; plugin handling below still runs, and
        // `TryHandlePluginPointerPressed` then returns false for such pointers.
        if (IsDrawingFeaturePointer(e))
        {
            _chartControl.HideCrosshairFromHostExit();
        }

        if (TryHandlePluginPointerPressed(e))
        {
            e.Handled = true;
        }
    }

    private void OnChartHostPointerMoved(object? sender, PointerEventArgs e)
    {
        if (IsDrawingSettingsDialogOpen())
        {
            e.Handled = true;
            return;
        }

        var pointerPosition = e.GetPosition(_chartControl);
        UpdateHoverChromeVisibility(pointerPosition, true);
        var quickWarnPointer = IsCrosshairQuickWarnPointer(e);
        // `drawingPointer` also covers the quick-warn button, so the route priority is quick-warn,
        // then drawing property UI, then chart control, then host overlay.
        var drawingPointer = IsCrosshairQuickWarnPointer(e) || IsDrawingFeaturePointer(e);
        var chartPointer = IsPointerFromChartControl(e);
        var route = quickWarnPointer
            ? "quick-warn-button"
            : drawingPointer ? "drawing-property" : chartPointer ? "chart-control" : "host-overlay";
        LogCrosshairPointerDiagnostic(e, pointerPosition, route);
        // Quick-warn and overlay pointers drive the crosshair from host coordinates, so it keeps
        // tracking over the button. Chart-control pointers use the header sync. Drawing UI
        // pointers leave the crosshair where it is.
        if (quickWarnPointer || (!drawingPointer && !chartPointer))
        {
            _chartControl.SyncCrosshairFromHostPointer(pointerPosition);
        }
        else if (!drawingPointer)
        {
            _chartControl.SyncCrosshairFromHeaderPointer(pointerPosition);
        }
        if (TryHandlePluginPointerMoved(e))
        {
            e.Handled = true;
        }
    }

    private void OnChartHostPointerExited(object? sender, PointerEventArgs e)
    {
        if (IsDrawingSettingsDialogOpen())
        {
            e.Handled = true;
            return;
        }

        LogCrosshairDiagnostic(
            "grid-pointer-exited",
            $"source={e.Source?.GetType().Name ?? "null"}; " +
            $"position=({e.GetPosition(_chartControl).X:F1},{e.GetPosition(_chartControl).Y:F1}); " +
            $"handled={e.Handled}; {DescribeCrosshairWidgetState()}");
        // Leaving the chart grid hides hover chrome and resets the cursor but leaves the crosshair
        // to the chart control.
        UpdateHoverChromeVisibility(default, false);
        _chartControl.RestoreDrawingPluginMovedCursor();
    }

    private void OnWidgetHostPointerExited(object? sender, PointerEventArgs e)
    {
        if (IsDrawingSettingsDialogOpen())
        {
            e.Handled = true;
            return;
        }

        LogCrosshairDiagnostic(
            "widget-pointer-exited",
            $"source={e.Source?.GetType().Name ?? "null"}; " +
            $"position=({e.GetPosition(_chartControl).X:F1},{e.GetPosition(_chartControl).Y:F1}); " +
            $"handled={e.Handled}; {DescribeCrosshairWidgetState()}");
        _chartControl.RestoreDrawingPluginMovedCursor();
        UpdateHoverChromeVisibility(default, false);
        // Leaving the whole widget also hides the crosshair.
        _chartControl.HideCrosshairFromHostExit();
    }

    private void OnChartHostPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (IsDrawingSettingsDialogOpen())
        {
            e.Handled = true;
            return;
        }

        if (TryHandlePluginPointerReleased(e))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Skips events already routed through the chart control or coming from drawing UI.
    /// Interceptors are asked in `PluginHost.Plugins` order, each one's requested cursor is
    /// applied, and the first interceptor that handles the press ends the loop.
    /// </summary>
    private bool TryHandlePluginPointerPressed(PointerPressedEventArgs e)
    {
        if (_chartControl.IsPointerEventRoutedThroughControl(e) || IsDrawingFeaturePointer(e))
        {
            return false;
        }

        foreach (var plugin in _chartControl.PluginHost.Plugins)
        {
            if (plugin is not IPointerInputInterceptor interceptor)
            {
                continue;
            }

            var handled = interceptor.TryHandlePressed(e);
            _chartControl.ApplyPluginRequestedCursor(interceptor);
            if (handled)
            {
                _chartControl.ApplyDrawingPluginPressedCursor(interceptor, e);
                return true;
            }
        }

        return false;
    }

    private bool TryHandlePluginPointerMoved(PointerEventArgs e)
    {
        if (_chartControl.IsPointerEventRoutedThroughControl(e) || IsDrawingFeaturePointer(e) || IsCrosshairQuickWarnPointer(e))
        {
            _chartControl.RestoreDrawingPluginMovedCursor();
            return false;
        }

        // The moved cursor is reset before each pass, so a cursor set on the previous move does
        // not linger.
        _chartControl.RestoreDrawingPluginMovedCursor();
        foreach (var plugin in _chartControl.PluginHost.Plugins)
        {
            if (plugin is not IPointerInputInterceptor interceptor)
            {
                continue;
            }

            var handled = interceptor.TryHandleMoved(e);
            _chartControl.ApplyPluginRequestedCursor(interceptor);
            // A hand-cursor request applies the moved cursor even when the move is not handled,
            // which gives hover feedback over drawings. Later interceptors can still override it.
            if (handled || interceptor.RequestedCursorType == StandardCursorType.Hand)
            {
                _chartControl.ApplyDrawingPluginMovedCursor(interceptor, e);
            }

            if (handled)
            {
                return true;
            }
        }

        return false;
    }
}
