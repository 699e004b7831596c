/*
 * Shows the current security's cloud price warns as lines on the main chart panel, and lets the
 * user lock, delete, drag or double-click-edit each line. ReloadWarns numbers every load with a
 * version, and PublishWarns accepts only the newest one, swapping the whole list into _warns.
 * Render draws each warn in the list and records its on-screen rectangles in _bounds. The pointer
 * handlers hit-test against those rectangles, so a line can only be used after it has been drawn.
 * A drag keeps an unsaved price in _dragPrice, which Render draws instead of the stored price. On
 * release that price goes to the service; after each delete or update the host is told with
 * CloudWarnChanged and the list is reloaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// 画线云端预警线：在主图上画出当前标的的价格预警，悬停显示锁定/删除按钮，
/// 未锁定的线可拖动改价，双击打开改价弹窗。
/// The warns come from ICloudWarnService and are reloaded when the security, the data or the
/// service's warn list changes; a warn's lock state is local (CloudWarnLineLockStateStore).
/// </summary>
public class CloudWarnLinePlugin : IChartPlugin, IPointerInputInterceptor
{
    /// <summary>
    /// Pixels added on every side of a line's row rectangle in TryHitWarn, so a pointer up to 4 px
    /// above or below the line still hits it.
    /// </summary>
    private const double HitTolerance = 4d;

    /// <summary>
    /// Guards _warns and _bounds as a pair; Render, the hit tests and PublishWarns read or replace
    /// them under this lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Only ever replaced by a whole new array, never changed in place, so Render can take the
    /// reference under the lock and loop over it outside.
    /// </summary>
    private IReadOnlyList<CloudWarnDrawingPriceWarn> _warns = Array.Empty<CloudWarnDrawingPriceWarn>();
    /// <summary>
    /// Keyed by WarnId and refilled on each Render; a warn skipped because it lies off the plot
    /// gets no entry, so it cannot be hovered or clicked.
    /// </summary>
    private readonly Dictionary<string, CloudWarnLineVisualBounds> _bounds = new(StringComparer.Ordinal);
    private ICloudWarnService? _service;
    /// <summary>
    /// Security the latest load was started for; ReceiveHostEvent compares it by reference to
    /// decide whether DataLoaded or PeriodChanged need a reload.
    /// </summary>
    private Security? _loadedSecurity;
    private IOverlayUIContainer? _overlayContainer;
    private Visual? _hostVisual;
    private string? _hoveredWarnId;
    private string? _draggingWarnId;
    /// <summary>
    /// Price drawn for the dragged line; it keeps the last valid value when the pointer moves to a
    /// price that CloudWarnPriceValidation rejects.
    /// </summary>
    private double? _dragPrice;
    /// <summary>
    /// Incremented by each ReloadWarns; a reply carrying an older number is dropped by
    /// PublishWarns.
    /// </summary>
    private long _loadVersion;

    public ChartPluginType PluginType => ChartPluginType.CloudWarnLine;
    public IChartDataProvider? DataProvider { get; set; }
    public IChartViewContext? ViewContext { get; set; }

    public IOverlayUIContainer? OverlayUIContainer
    {
        get => _overlayContainer;
        set
        {
            _overlayContainer = value;
            // The canvas is the reference visual for pointer coordinates and the starting point
            // for finding the owner window.
            _hostVisual = value?.GetCanvas();
        }
    }

    public IReadOnlyList<ChartEventType> NeededEvents { get; } =
    [
        ChartEventType.SecurityChanged,
        ChartEventType.PeriodChanged,
        ChartEventType.DataLoaded,
        ChartEventType.CloudWarnChanged,
        ChartEventType.ThemeChanged
    ];

    public ChartRenderLayer RenderLayer => ChartRenderLayer.Annotation;
    public ChartRenderScope RenderScope => ChartRenderScope.MainPanel;
    public event ChartNotifyHostHandler? NotifyHost;

    /// <summary>
    /// A drag shows the resize cursor even when another line is hovered; null leaves the cursor to
    /// the host.
    /// </summary>
    public StandardCursorType? RequestedCursorType =>
        _draggingWarnId != null ? StandardCursorType.SizeNorthSouth
        : _hoveredWarnId != null ? StandardCursorType.Hand
        : null;

    public void OnAttached()
    {
        // The service is optional; without it, ReloadWarns publishes an empty list and no lines
        // are drawn.
        _service = ServiceLocator.TryGetService<ICloudWarnService>();
        if (_service != null)
        {
            _service.DrawingPriceWarnsChanged += OnServiceWarnsChanged;
            _service.LocalDrawingPriceWarnsChanged += OnServiceWarnsChanged;
        }

        ReloadWarns();
    }

    public void OnDetached()
    {
        if (_service != null)
        {
            _service.DrawingPriceWarnsChanged -= OnServiceWarnsChanged;
            _service.LocalDrawingPriceWarnsChanged -= OnServiceWarnsChanged;
        }

        // Resetting everything means a later OnAttached starts with no lines, no hover and no
        // pending drag.
        _service = null;
        lock (_sync)
        {
            _warns = Array.Empty<CloudWarnDrawingPriceWarn>();
            _bounds.Clear();
        }

        _loadedSecurity = null;
        _hoveredWarnId = null;
        _draggingWarnId = null;
        _dragPrice = null;
    }

    public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
    {
        // SecurityChanged and CloudWarnChanged always reload. DataLoaded and PeriodChanged reload
        // only when the current security is a different object from the one loaded, so a period
        // switch that keeps the same Security instance keeps the lines.
        if (type is ChartEventType.SecurityChanged or ChartEventType.CloudWarnChanged
            || (type is ChartEventType.DataLoaded or ChartEventType.PeriodChanged
                && !ReferenceEquals(_loadedSecurity, DataProvider?.CurrentSecurity)))
        {
            ReloadWarns();
            return;
        }

        if (type == ChartEventType.ThemeChanged)
        {
            RequestReplot();
        }
    }

    public void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        // Lines are drawn only on the main chart, so sub charts get no bounds and no hit targets.
        if (!ctx.IsMainChart)
        {
            return;
        }

        var security = DataProvider?.CurrentSecurity;
        // Right-side placement is used only with trend data providers, and ShouldPlaceOnRight
        // decides it from the current time.
        var placeOnRight = DataProvider is ITrendDataProvider && CloudWarnLineVisual.ShouldPlaceOnRight(DateTime.Now);
        IReadOnlyList<CloudWarnDrawingPriceWarn> warns;
        lock (_sync)
        {
            warns = _warns;
            // Bounds are rebuilt from scratch every frame, so hit areas always match what was last
            // drawn.
            _bounds.Clear();
        }

        foreach (var warn in warns)
        {
            // The dragged warn is drawn at _dragPrice, so the line follows the pointer before
            // anything is saved.
            var price = warn.WarnId == _draggingWarnId && _dragPrice.HasValue ? _dragPrice.Value : warn.Price;
            var y = PriceToY(ctx, price);
            // A NaN y (no converter and no view context) or a y outside the plot's vertical range
            // skips the warn.
            if (!double.IsFinite(y) || y < ctx.PlotArea.Top || y > ctx.PlotArea.Bottom)
            {
                continue;
            }

            var locked = IsLocked(security, warn);
            var state = CloudWarnLineStateResolver.Resolve(
                warn.WarnId == _hoveredWarnId, warn.WarnId == _draggingWarnId, false, locked);
            var priceText = CodeDecimalHelper.FormatDisplayPrice(security, price);
            var conditionText = warn.Direction == CloudWarnPriceDirection.RiseToOrAbove
                ? $"价格上涨到 {priceText}"
                : $"价格下跌到 {priceText}";
            // Flooring and adding 0.5 puts the line on a pixel centre, so a 1 px line stays sharp;
            // for example, y = 120.7 becomes 120.5.
            var bounds = CloudWarnLineVisual.Draw(dc, ctx.PlotArea, Math.Floor(y) + 0.5, priceText, conditionText, placeOnRight, state);
            lock (_sync)
            {
                _bounds[warn.WarnId] = bounds;
            }
        }
    }

    public bool TryHandlePressed(PointerPressedEventArgs e)
    {
        var pos = GetLocalPosition(e);
        // Only a left-button press on a line's row is consumed; any other press returns false and
        // goes on to the chart.
        if (!TryHitWarn(pos, out var warn, out var bounds) || !e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
        {
            return false;
        }

        var security = DataProvider?.CurrentSecurity;
        e.Handled = true;
        // The lock button is tested first, so a locked line can still be unlocked. After it, a
        // locked line still swallows the press but refuses delete, edit and drag.
        if (bounds.Lock is { } lockRect && lockRect.Contains(pos))
        {
            CloudWarnLineLockStateStore.SetLocked(security, warn.WarnId, !IsLocked(security, warn));
            RequestReplot();
            return true;
        }

        if (bounds.Delete is { } deleteRect && deleteRect.Contains(pos))
        {
            if (!IsLocked(security, warn))
            {
                // Discarded task: DeleteWarnAsync catches and reports its own failures.
                _ = DeleteWarnAsync(security, warn);
            }

            return true;
        }

        if (IsLocked(security, warn))
        {
            return true;
        }

        // A double click opens the price dialog instead of starting a drag.
        if (e.ClickCount >= 2)
        {
            _ = EditWarnPriceAsync(security, warn);
            return true;
        }

        // The drag starts at the stored price; TryHandleMoved changes _dragPrice and
        // TryHandleReleased commits it.
        _draggingWarnId = warn.WarnId;
        _dragPrice = warn.Price;
        RequestReplot();
        return true;
    }

    public bool TryHandleMoved(PointerEventArgs e)
    {
        var pos = GetLocalPosition(e);
        if (_draggingWarnId != null && ViewContext != null)
        {
            // The pointer y is relative to the host canvas. Subtracting MainPlotArea.Top gives the
            // plot-relative y that YToPrice expects, the reverse of PriceToY adding Top.
            var price = ViewContext.YToPrice(pos.Y - ViewContext.MainPlotArea.Top);
            if (CloudWarnPriceValidation.IsValid(DataProvider?.CurrentSecurity, price))
            {
                _dragPrice = price;
            }

            RequestReplot();
            return true;
        }

        // A replot is requested only when the hovered line changes, not on every move. Returning
        // false lets the move still reach the chart.
        var hovered = TryHitWarn(pos, out var warn, out _) ? warn.WarnId : null;
        if (hovered != _hoveredWarnId)
        {
            _hoveredWarnId = hovered;
            RequestReplot();
        }

        return false;
    }

    public bool TryHandleReleased(PointerReleasedEventArgs e)
    {
        if (_draggingWarnId == null)
        {
            return false;
        }

        var warnId = _draggingWarnId;
        var price = _dragPrice;
        // Drag state is cleared before the async update starts, so the line falls back to its
        // stored price until the reload brings the new one.
        _draggingWarnId = null;
        _dragPrice = null;
        var warn = FindWarn(warnId);
        // Nothing is sent when the price did not change, as with a press and release without
        // moving, or when the warn left the list during the drag.
        if (warn != null && price.HasValue && price.Value != warn.Price)
        {
            _ = UpdateWarnPriceAsync(DataProvider?.CurrentSecurity, warn, price.Value);
        }

        RequestReplot();
        e.Handled = true;
        return true;
    }

    private void OnServiceWarnsChanged(Security security)
    {
        // Changes for other securities are ignored; the reload is posted to the UI thread
        // dispatcher instead of being run inline.
        if (security == DataProvider?.CurrentSecurity)
        {
            Dispatcher.UIThread.Post(ReloadWarns);
        }
    }

    /// <summary>
    /// Only the newest request may publish its result, so a slow reply for an old security never
    /// replaces the lines of the current one.
    /// </summary>
    private async void ReloadWarns()
    {
        var security = DataProvider?.CurrentSecurity;
        var version = ++_loadVersion;
        // Set before the await, so host events arriving during the load compare against the
        // security being loaded.
        _loadedSecurity = security;
        // With no service or no usable security, an empty list is published, which clears the
        // previous security's lines.
        if (_service == null || security == null || Security.IsNullOrBad(security))
        {
            PublishWarns(version, Array.Empty<CloudWarnDrawingPriceWarn>());
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so PublishWarns and the replot
            // run there.
            var warns = await _service.GetDrawingPriceWarnsAsync(security).ConfigureAwait(true);
            PublishWarns(version, warns ?? Array.Empty<CloudWarnDrawingPriceWarn>());
        }
        catch (Exception ex)
        {
            // On failure nothing is published, so the lines from the previous load stay on screen.
            LogHelper.Quote.LogError($"[CloudWarn] Drawing warn lines could not be loaded: security={security}, error={ex}");
        }
    }

    private void PublishWarns(long version, IReadOnlyList<CloudWarnDrawingPriceWarn> warns)
    {
        if (version != _loadVersion)
        {
            return;
        }

        lock (_sync)
        {
            // Warns with no id or a non-finite price are dropped, because the id keys _bounds and
            // the price must map to a y.
            _warns = warns.Where(warn => !string.IsNullOrEmpty(warn.WarnId) && double.IsFinite(warn.Price)).ToArray();
            _bounds.Clear();
        }

        RequestReplot();
    }

    private async Task DeleteWarnAsync(Security? security, CloudWarnDrawingPriceWarn warn)
    {
        if (_service == null || security == null)
        {
            return;
        }

        try
        {
            var result = await _service.DeleteDrawingPriceWarnAsync(security, warn.WarnId).ConfigureAwait(true);
            // Only a non-null result without an error counts as success; the local lock entry is
            // then removed along with the warn.
            if (result is { IsError: false })
            {
                CloudWarnLineLockStateStore.Remove(security, warn.WarnId);
                NotifyHost?.Invoke(this, ChartEventType.CloudWarnChanged, new ChartEventArgs());
                ReloadWarns();
                return;
            }

            // A null result also lands here and shows the default message.
            GalvaRiaGlobalPromptService.ShowWarning(string.IsNullOrWhiteSpace(result?.ErrorMsg) ? "画线预警删除失败" : result.ErrorMsg);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CloudWarn] Drawing warn delete failed: security={security}, error={ex}");
            GalvaRiaGlobalPromptService.ShowWarning("画线预警删除失败");
        }
    }

    /// <summary>
    /// The direction follows the new price against the latest price, as when the warn was
    /// created: above the market it waits for a rise, below it for a fall.
    /// </summary>
    private async Task UpdateWarnPriceAsync(Security? security, CloudWarnDrawingPriceWarn warn, double price)
    {
        if (_service == null || security == null || !CloudWarnPriceValidation.IsValid(security, price))
        {
            return;
        }

        // For example, with a latest price of 10.00, a new price of 10.50 gives RiseToOrAbove, and
        // 9.80 or 10.00 gives FallToOrBelow. Without a latest price, the warn keeps its old
        // direction.
        var latest = ChartLatestPriceReader.Read(DataProvider);
        var direction = latest.HasValue
            ? (price > latest.Value ? CloudWarnPriceDirection.RiseToOrAbove : CloudWarnPriceDirection.FallToOrBelow)
            : warn.Direction;
        var code = security.Code.ToString();
        var name = CodeDBManager.GetSecurityName(code, security.Market);
        try
        {
            var result = await _service.UpdateDrawingPriceWarnAsync(new CloudWarnDrawingRequest
            {
                Security = security,
                SecurityName = string.IsNullOrWhiteSpace(name) ? code : name,
                Price = price,
                Direction = direction,
                WarnId = warn.WarnId
            }).ConfigureAwait(true);
            if (result is { IsError: true })
            {
                GalvaRiaGlobalPromptService.ShowWarning(string.IsNullOrWhiteSpace(result.ErrorMsg) ? "画线预警修改失败" : result.ErrorMsg);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CloudWarn] Drawing warn update failed: security={security}, error={ex}");
            GalvaRiaGlobalPromptService.ShowWarning("画线预警修改失败");
        }

        // The notify and reload run after success, an error result or an exception alike, so the
        // line snaps to whatever the service now holds.
        NotifyHost?.Invoke(this, ChartEventType.CloudWarnChanged, new ChartEventArgs());
        ReloadWarns();
    }

    private async Task EditWarnPriceAsync(Security? security, CloudWarnDrawingPriceWarn warn)
    {
        if (security == null || ResolveOwnerWindow() is not { } owner)
        {
            return;
        }

        // For example, 2 digits gives a dialog step of 10^-2 = 0.01.
        var digits = (int)CodeDecimalHelper.ResolveDisplayDigits(security);
        var code = security.Code.ToString();
        var name = CodeDBManager.GetSecurityName(code, security.Market);
        double? min = null;
        double? max = null;
        try
        {
            if (_service != null)
            {
                // If the bounds cannot be fetched, this is only logged and the dialog opens with
                // no min or max.
                var bounds = await _service.GetDrawingPriceBoundsAsync().ConfigureAwait(true);
                min = (double)bounds.Min;
                max = (double)bounds.Max;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[CloudWarn] Drawing warn price bounds unavailable: error={ex.GetType().Name}");
        }

        var dialog = new CloudWarnPriceEditDialog(
            security,
            string.IsNullOrWhiteSpace(name) ? code : name,
            CodeDecimalHelper.FormatDisplayPrice(security, warn.Price),
            Math.Pow(10d, -digits),
            digits,
            min,
            max);
        // The update runs only when the dialog was confirmed and its text parses as a price.
        var confirmed = await dialog.ShowDialog<bool>(owner);
        if (confirmed && CloudWarnPriceEditDialog.TryParsePrice(dialog.InputText, out var price))
        {
            await UpdateWarnPriceAsync(security, warn, price);
        }
    }

    /// <summary>
    /// Prefers the window that hosts the chart canvas and falls back to the desktop main window;
    /// null means no dialog is shown.
    /// </summary>
    private Window? ResolveOwnerWindow()
    {
        if (_hostVisual != null && TopLevel.GetTopLevel(_hostVisual) is Window window)
        {
            return window;
        }

        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.MainWindow
            : null;
    }

    private bool TryHitWarn(Point pos, out CloudWarnDrawingPriceWarn warn, out CloudWarnLineVisualBounds bounds)
    {
        lock (_sync)
        {
            foreach (var candidate in _warns)
            {
                // If row rectangles overlap, the first warn in list order wins.
                if (_bounds.TryGetValue(candidate.WarnId, out var candidateBounds)
                    && candidateBounds.Row.Inflate(HitTolerance).Contains(pos))
                {
                    warn = candidate;
                    bounds = candidateBounds;
                    return true;
                }
            }
        }

        // Callers read warn only when this returns true, so the null here is never used.
        warn = null!;
        bounds = default;
        return false;
    }

    private CloudWarnDrawingPriceWarn? FindWarn(string? warnId)
    {
        lock (_sync)
        {
            // _warns holds only warns with non-empty ids, so a null warnId finds nothing.
            return _warns.FirstOrDefault(warn => warn.WarnId == warnId);
        }
    }

    /// <summary>
    /// The warn's own IsLocked is the server protocol flag (always sent as true), so the line lock
    /// the user toggles is the local one.
    /// </summary>
    private static bool IsLocked(Security? security, CloudWarnDrawingPriceWarn warn) =>
        CloudWarnLineLockStateStore.IsLocked(security, warn.WarnId);

    private double PriceToY(ChartRenderContext ctx, double price)
    {
        if (ctx.YAxisConverter != null)
        {
            // The converter returns a y relative to the plot; adding Top gives the canvas y that
            // Render compares with PlotArea.
            return ctx.YAxisConverter.PriceToY(price) + ctx.PlotArea.Top;
        }

        // NaN here makes Render skip the warn.
        return ViewContext != null ? ViewContext.PriceToY(price) + ctx.PlotArea.Top : double.NaN;
    }

    private Point GetLocalPosition(PointerEventArgs e)
    {
        if (_hostVisual != null)
        {
            return e.GetPosition(_hostVisual);
        }

        // Without a canvas, the event source is used, then the top-level position.
        return e.Source is Visual source ? e.GetPosition(source) : e.GetCurrentPoint(null).Position;
    }

    private void RequestReplot()
    {
        // Every visual change asks the host for a full replot.
        NotifyHost?.Invoke(this, ChartEventType.ReplotAll, new ChartEventArgs());
    }
}
