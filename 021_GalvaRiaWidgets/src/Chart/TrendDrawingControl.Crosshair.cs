/*
 * Handles the trend chart's crosshair: it draws the crosshair, follows the pointer and clicks,
 * keeps track of whether the crosshair is visible or suppressed, and builds the time-axis labels
 * and multi-day dividers. A pointer move goes to UpdateCrosshair, and a click goes to
 * ToggleCrosshair. The multi-day path finds the nearest entry itself, while the single-day path
 * resolves an index and passes it to UpdateCrosshairFromIndex. These paths write the shared fields
 * _hoveredIndex, _multiDayHoveredItem, _currentCrosshairTime and _crosshairPos, sync the plugin
 * contexts, and raise CrosshairIndexChanged and the plugin CrosshairMoved event. DrawCrosshair
 * later reads those fields. Visibility is kept in two separate pieces: _crosshairMode (Disabled,
 * Hidden or Visible) and _crosshairVM.IsDisplaySuppressed, which hides the crosshair while the
 * pointer is out of range without changing the mode.
 */
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;

namespace GalvaRia.Widgets.Chart;

public partial class TrendDrawingControl : ChartDrawingControlBase
{
    /// <summary>
    /// Draws one vertical frame-pen line at the start of every day after the first, so three dates
    /// give two dividers. Each X is the day start from GetMultiDayDateStartX, offset by the plot's
    /// left edge and passed through fix_delta_value.
    /// </summary>
    private void DrawMultipleTrendDayDividers(DrawingContext dc, Rect plotArea)
    {
        // Dividers only apply in multi-day mode and need a plot area with a positive size.
        if (!_dataSource.IsMultipleTrendMode ||
            plotArea.Width <= 0 ||
            plotArea.Height <= 0)
        {
            return;
        }

        var dayCount = _dataSource.GetMultipleTrendDates().Count;
        // Zero or one date has no boundary between days to mark.
        if (dayCount <= 1)
        {
            return;
        }

        // The loop starts at 1, so no line is drawn at the left edge of the first day.
        for (int i = 1; i < dayCount; i++)
        {
            var x = ChartHelpers.fix_delta_value(
                plotArea.Left + GetMultiDayDateStartX(i, plotArea.Width));
            dc.DrawLine(_theme.FramePen, new Point(x, plotArea.Top), new Point(x, plotArea.Bottom));
        }
    }

    /// <summary>
    /// Draws nothing unless the crosshair is renderable and has a hovered item. Multi-day mode uses
    /// _multiDayHoveredItem; single-day mode looks up _hoveredIndex in the data source and also
    /// bails out if that entry is null. Each gate result is logged with a reason tag.
    /// </summary>
    private void DrawCrosshair(DrawingContext dc)
    {
        var isMultiMode = _dataSource.IsMultipleTrendMode;
        TrendItem item;

        if (isMultiMode)
        {
            if (!HasRenderableCrosshair || _multiDayHoveredItem == null)
            {
                LogCrosshairDrawGate(false, "multi-day-no-renderable-hover");
                return;
            }

            LogCrosshairDrawGate(true, "multi-day");
            item = _multiDayHoveredItem;
        }
        else
        {
            if (!HasRenderableCrosshair || !_hoveredIndex.HasValue)
            {
                LogCrosshairDrawGate(false, "single-day-no-renderable-hover");
                return;
            }

            LogCrosshairDrawGate(true, "single-day");
            item = _dataSource[_hoveredIndex.Value];
            if (item == null)
            {
                LogCrosshairDrawGate(false, "single-day-null-hover-item");
                return;
            }
        }

        var mainPlot = _plotArea.MainPlotArea;
        // When the clamp reports true, the plugin contexts are resynced so plugins see the clamped
        // position before drawing.
        if (ClampCrosshairXToMainPlot())
        {
            SyncPluginContexts();
        }

        // The main-plot horizontal line uses the plot trimmed by the fixed axis width from
        // GetCrosshairMainPlotArea, while sub-plots get their full areas.
        var horizontalCrosshairPlot = GetCrosshairMainPlotArea(mainPlot, _yPriceAxis.Position);

        // 主圖 crosshair（去掉縱軸區段，讓高低價線起點與主圖縱軸對齊）
        _crosshairRenderer.DrawHorizontalLine(dc, _crosshairPos.Y, horizontalCrosshairPlot, _theme.CrosshairPen, _theme.CrosshairOpacity);

        // 子圖 crosshair
        for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
        {
            _crosshairRenderer.DrawHorizontalLine(dc, _crosshairPos.Y, _plotArea.SubPlotAreas[i], _theme.CrosshairPen, _theme.CrosshairOpacity);
        }
        // A single vertical line runs from the header height to the total chart height, crossing
        // the main plot and every sub-plot.
        _crosshairRenderer.DrawVerticalLine(dc, _crosshairPos.X, _plotArea.HeaderHeight, _plotArea.TotalChartHeight, _theme.CrosshairPen, _theme.CrosshairOpacity);

        // 滑桿
        var yAxisPosition = _yPriceAxis.Position;
        // Price sliders for the main axis are drawn only when the crosshair Y lies inside the main
        // plot. The price is read from Y measured from the plot's top edge.
        if (_crosshairPos.Y >= mainPlot.Top && _crosshairPos.Y <= mainPlot.Bottom)
        {
            var priceAtCursor = _yPriceAxis.YToPrice(_crosshairPos.Y - mainPlot.Top);
            if (yAxisPosition == AxisPosition.Left || yAxisPosition == AxisPosition.DoubleSide)
                _crosshairRenderer.DrawPriceSliderLeft(dc, _crosshairPos.Y, priceAtCursor, _plotArea.LeftAxisArea,
                    _theme.PriceSliderBackground, _theme.PriceSliderForeground, _theme.Typeface, _theme.FontSize, _dataSource.Security);
            
            // The right slider shows a percentage when the trend base price allows a percentage to
            // be calculated, and a plain price otherwise.
            if (yAxisPosition == AxisPosition.Right || yAxisPosition == AxisPosition.DoubleSide)
            {
                var trendBasePrice = GetMainTrendAxisBasePrice();
                var yAxisCoordinateType = CanCalculateTrendPercentage(trendBasePrice)
                    ? YAxisCoordinateType.Percent
                    : YAxisCoordinateType.Ordinary;
                _crosshairRenderer.DrawPriceSliderRight(dc, _crosshairPos.Y, priceAtCursor, _plotArea.RightAxisArea,
                    _theme.PriceSliderBackground, _theme.PriceSliderForeground, _theme.Typeface, _theme.FontSize, _dataSource.Security,
                    yAxisCoordinateType, trendBasePrice);
            }
        }
        
        // Only the sub-plot that vertically contains the crosshair Y gets sliders. Sub-plots
        // without a Y axis are skipped.
        for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
        {
            var subPlot = _plotArea.SubPlotAreas[i];
            if (_crosshairPos.Y < subPlot.Top || _crosshairPos.Y > subPlot.Bottom)
                continue;

            var yAxis = _subChartManager.GetYAxisForSubIndex(i);
            if (yAxis == null)
                continue;

            var secondary = _subChartManager.GetSecondaryYAxisForSubIndex(i);
            var hasSecondary = secondary != null;

            var priceAtCursor = yAxis.YToPrice(_crosshairPos.Y - subPlot.Top);
            // A secondary axis forces sliders on both sides whatever the axis position. The count
            // checks guard against axis-area lists that are shorter than the sub-plot list.
            if ((yAxisPosition == AxisPosition.Left || yAxisPosition == AxisPosition.DoubleSide || hasSecondary) && i < _plotArea.SubLeftAxisAreas.Count)
                _crosshairRenderer.DrawPriceSliderLeft(dc, _crosshairPos.Y, priceAtCursor, _plotArea.SubLeftAxisAreas[i],
                    _theme.PriceSliderBackground, _theme.PriceSliderForeground, _theme.Typeface, _theme.FontSize);
            if ((yAxisPosition == AxisPosition.Right || yAxisPosition == AxisPosition.DoubleSide || hasSecondary) && i < _plotArea.SubRightAxisAreas.Count)
            {
                // The right slider reads its value from the secondary axis when one exists, and
                // from the primary axis otherwise.
                var rightPriceAtCursor = (secondary ?? yAxis).YToPrice(_crosshairPos.Y - subPlot.Top);
                _crosshairRenderer.DrawPriceSliderRight(dc, _crosshairPos.Y, rightPriceAtCursor, _plotArea.SubRightAxisAreas[i],
                    _theme.PriceSliderBackground, _theme.PriceSliderForeground, _theme.Typeface, _theme.FontSize);
            }
        }

        // 時間滑桿
        var timeAtCursor = _currentCrosshairTime ?? item.Time;
        // In multi-day mode the label is always the hovered item's own date and time, such as
        // 03/05 10:30. In single-day mode it is HH:mm of the snapped crosshair time, falling back
        // to the item time.
        var timeStr = isMultiMode ? item.Time.ToString("MM/dd HH:mm") : timeAtCursor.ToString("HH:mm");
        _crosshairRenderer.DrawTimeSlider(dc, _crosshairPos.X, timeStr, _plotArea.BottomAxisArea, _theme.SliderBackground, _theme.SliderForeground, _theme.Typeface, _theme.FontSize);
    }

    /// <summary>
    /// Removes a fixed 22-pixel strip on the axis side. With Left, a plot at x 10 and width 500
    /// becomes x 32 and width 478. Right and DoubleSide trim only the right edge, and any other
    /// position is left unchanged. A plot 22 pixels wide or narrower is returned as is, so the
    /// width never goes to zero or below.
    /// </summary>
    private static Rect GetCrosshairMainPlotArea(Rect mainPlot, AxisPosition axisPosition)
    {
        var axisWidth = 22d;
        if (mainPlot.Width <= axisWidth)
            return mainPlot;

        return axisPosition switch
        {
            AxisPosition.Left => new Rect(
                mainPlot.Left + axisWidth,
                mainPlot.Top,
                mainPlot.Width - axisWidth,
                mainPlot.Height),
            AxisPosition.Right or AxisPosition.DoubleSide => new Rect(
                mainPlot.Left,
                mainPlot.Top,
                mainPlot.Width - axisWidth,
                mainPlot.Height),
            _ => mainPlot
        };
    }

    /// <summary>
    /// Pointer-move handler. When the point is outside the X range or the vertical range, the
    /// display is suppressed instead of hidden, so the enabled state and hover fields survive. The
    /// out-of-range diagnostic is logged only on the first move out, tracked by
    /// _crosshairDiagnosticOutOfRange.
    /// </summary>
    private void UpdateCrosshair(Point point)
    {
        var inCrosshairXRange = IsPointerInCrosshairXRange(point);
        var inCrosshairVerticalRange = IsPointerInCrosshairVerticalRange(point);
        if (!inCrosshairXRange || !inCrosshairVerticalRange)
        {
            if (!_crosshairDiagnosticOutOfRange)
            {
                LogCrosshairDiagnostic(
                    "update-out-of-range",
                    $"point=({point.X:F1},{point.Y:F1}); inXRange={inCrosshairXRange}; inVerticalRange={inCrosshairVerticalRange}; {DescribeCrosshairDiagnosticState()}");
            }
            _crosshairDiagnosticOutOfRange = true;
            // The second argument raises a null index only when there was a hover to clear.
            SetCrosshairDisplaySuppressed(true, _hoveredIndex.HasValue || _multiDayHoveredItem != null);
            RequestRefresh(ChartInvalidationKind.Interaction);
            return;
        }

        // The first in-range move after leaving logs once and resets the flag, so the pair of
        // messages brackets each excursion.
        if (_crosshairDiagnosticOutOfRange)
        {
            _crosshairDiagnosticOutOfRange = false;
            LogCrosshairDiagnostic(
                "update-back-in-range",
                $"point=({point.X:F1},{point.Y:F1}); {DescribeCrosshairDiagnosticState()}");
        }

        // Returns true only if suppression actually flipped; this value decides below whether the
        // index must be re-announced.
        var wasDisplaySuppressed = SetCrosshairDisplaySuppressed(false);

        var crosshairY = ResolveCrosshairYToNearestPlotEdge(point.Y);

        var relX = point.X;
        var mainDataArea = _plotArea.MainPlotArea;
        // All index and timeline lookups below work in main-plot-local X, so the plot's left edge
        // is subtracted here and added back when the position is stored.
        var localX = relX - mainDataArea.Left;

        // 多日走勢圖：時間連續軸 + 逐分鐘 idx 找最近一筆（防止交易時段間隙被吸到上個時段）
        if (_dataSource.IsMultipleTrendMode &&
            TryGetTradeTimeline(out _, out _))
        {
            // With no nearest entry the crosshair is suppressed and the old multi-day hover fields
            // are left as they were.
            var multiHit = FindNearestMultiDayEntry(localX);
            if (multiHit == null)
            {
                SetCrosshairDisplaySuppressed(true, _hoveredIndex.HasValue || _multiDayHoveredItem != null);
                RequestRefresh(ChartInvalidationKind.Interaction);
                return;
            }

            var (hoverItem, snappedX) = multiHit.Value;
            _multiDayHoveredItem = hoverItem;
            _currentCrosshairTime = hoverItem.Time;

            EnableCrosshairTracking();
            SetCrosshairVisibility(true);

            // The snapped X is turned back into control coordinates. Y follows the pointer once
            // the crosshair is visible; otherwise it jumps to the item's price.
            var newX = snappedX + mainDataArea.Left;
            var newY = HasVisibleCrosshair
                ? crosshairY
                : _yPriceAxis.PriceToY(hoverItem.Price) + mainDataArea.Top;
            _crosshairPos = new Point(newX, newY);

            SyncPluginContexts();
            var multiHover = GetMultiDayHoverContext();
            // Unlike the single-day path, this path raises CrosshairIndexChanged and
            // CrosshairMoved on every move, with -1 as the index when there is no hover context.
            CrosshairIndexChanged?.Invoke(multiHover?.GlobalIdx);
            _pluginHost.DispatchEvent(
                ChartEventType.CrosshairMoved,
                new CrosshairMovedEventArgs
                {
                    Position = _crosshairPos,
                    HoveredCandleIndex = multiHover?.GlobalIdx ?? -1,
                    CurrentDateTime = _currentCrosshairTime
                });
            NotifyCrosshairStateChanged();
            InvalidateVisual();
            return;
        }

        // Empty data hides the crosshair and clears every hover field.
        if (_dataSource.Count == 0)
        {
            SetCrosshairVisibility(false, true);
            return;
        }

        // The last-index diagnostic is logged only when the pointer crosses on to or off the final
        // data index, not on every move.
        int index = GetIndexFromLocalX(localX);
        var atLastIndex = index >= _dataSource.Count - 1;
        if (_crosshairDiagnosticAtLastDataIndex != atLastIndex)
        {
            _crosshairDiagnosticAtLastDataIndex = atLastIndex;
            LogCrosshairDiagnostic(
                "data-index-boundary",
                $"phase={(atLastIndex ? "at-last-data-index" : "before-last-data-index")}; point=({point.X:F1},{point.Y:F1}); localX={localX:F1}; plotWidth={_plotArea.MainPlotArea.Width:F1}; index={index}; dataCount={_dataSource.Count}; {DescribeCrosshairDiagnosticState()}");
        }
        DateTime? currentCrosshairTime = null;
        double? snappedLocalX = null;
        // When a timeline point is found, both the time and the X snap to it. Otherwise the raw
        // local X is used and UpdateCrosshairFromIndex falls back to the item's time.
        if (TryResolveMouseTimelinePoint(localX, out var timelinePointTime, out var timelinePointLocalXInMainPlot))
        {
            currentCrosshairTime = timelinePointTime;
            snappedLocalX = timelinePointLocalXInMainPlot;
        }

        var crosshairLocalX = snappedLocalX ?? localX;

        // Suppression announced a null index, and UpdateCrosshairFromIndex raises the event only
        // when the index changes, so the index is re-announced here after suppression lifts.
        if (wasDisplaySuppressed && !_dataSource.IsMultipleTrendMode)
        {
            CrosshairIndexChanged?.Invoke(index);
        }

        UpdateCrosshairFromIndex(index, true, crosshairY, currentCrosshairTime, crosshairLocalX);
    }

    /// <summary>
    /// 依資料索引更新十字線位置與懸停狀態
    /// </summary>
    private void UpdateCrosshairFromIndex(int index, bool keepCurrentY = true, double? requestedY = null, DateTime? currentCrosshairTime = null, double? snappedLocalX = null)
    {
        // Does nothing on empty data. An out-of-range index is clamped, so with 100 items 120
        // becomes 99 and -3 becomes 0. _hoveredIndex is stored before the null-item check, so a
        // null item leaves the index updated but the position unchanged.
        if (_dataSource.Count == 0)
        {
            return;
        }

        var previousIndex = _hoveredIndex;
        var previousTime = _currentCrosshairTime;
        var previousPos = _crosshairPos;

        index = Math.Clamp(index, 0, _dataSource.Count - 1);
        _hoveredIndex = index;
        var item = _dataSource[index];
        if (item == null)
        {
            return;
        }

        _currentCrosshairTime = currentCrosshairTime ?? item.Time;

        EnableCrosshairTracking();
        SetCrosshairVisibility(true);

        var mainPlot = _plotArea.MainPlotArea;
        // X comes from the snapped timeline position when one is given, and from the index's point
        // position otherwise.
        var newX = (snappedLocalX ?? GetPointX(index)) + mainPlot.Left;
        // Keeping Y needs the crosshair to be visible already; a freshly shown crosshair starts at
        // the item's price instead.
        var newY = keepCurrentY && HasVisibleCrosshair
            ? ResolveCrosshairYToNearestPlotEdge(requestedY ?? _crosshairPos.Y)
            : _yPriceAxis.PriceToY(item.Price) + mainPlot.Top;
        _crosshairPos = new Point(newX, newY);

        SyncPluginContexts();

        // 索引變化時觸發事件給其他圖表（十字線跨圖同步）
        if (previousIndex != index)
        {
            // An index change raises CrosshairIndexChanged and CrosshairMoved and then returns
            // without requesting a refresh.
            CrosshairIndexChanged?.Invoke(index);
            _pluginHost.DispatchEvent(
                ChartEventType.CrosshairMoved,
                new CrosshairMovedEventArgs
                {
                    Position = _crosshairPos,
                    HoveredCandleIndex = index,
                    CurrentDateTime = _currentCrosshairTime
                });
            NotifyCrosshairStateChanged();
            return;
        }

        // 十字線事件推送到插件
        if (previousTime != _currentCrosshairTime || 
            Math.Abs(previousPos.X - _crosshairPos.X) > 0.1 || 
            Math.Abs(previousPos.Y - _crosshairPos.Y) > 0.1)
        {
            // With the same index, the event fires only when the time changed or the position
            // moved more than 0.1 pixel on either axis. A 0.05-pixel jitter produces no event and
            // no refresh.
            _pluginHost.DispatchEvent(
                ChartEventType.CrosshairMoved,
                new CrosshairMovedEventArgs
                {
                    Position = _crosshairPos,
                    HoveredCandleIndex = index,
                    CurrentDateTime = _currentCrosshairTime
                });
            NotifyCrosshairStateChanged();
            RequestRefresh(ChartInvalidationKind.Interaction);
        }
    }

    /// <summary>
    /// Click handler. When the crosshair is enabled and the setting says to hide on click, it is
    /// hidden and tracking is disabled, except when the click lands past the last data point, which
    /// keeps it visible. In every other case the crosshair is shown and moved to the click.
    /// </summary>
    private void ToggleCrosshair(Point point)
    {
        if (IsCrosshairEnabled)
        {
            var hideOnClick = ChartDisplaySettings.Instance.HideCrosshairOnChartClick;
            var keepTrailingGap = IsPointerAfterLastTrendData(point, out var lastDataLocalX);
            LogCrosshairDiagnostic(
                "toggle-click",
                $"point=({point.X:F1},{point.Y:F1}); hideOnChartClick={hideOnClick}; keepTrailingGap={keepTrailingGap}; lastDataLocalX={(double.IsNaN(lastDataLocalX) ? "null" : lastDataLocalX.ToString("F1"))}; {DescribeCrosshairDiagnosticState()}");

            if (hideOnClick && !keepTrailingGap)
            {
                SetCrosshairVisibility(false, true);
                DisableCrosshairTracking();
            }
            else
            {
                SetCrosshairVisibility(true);
                UpdateCrosshair(point);
            }
        }
        else
        {
            EnableCrosshairTracking();
            SetCrosshairVisibility(true);
            UpdateCrosshair(point);
        }
    }

    /// <summary>
    /// Returns true only for a point inside the main plot, with data present, whose local X lies
    /// beyond the rightmost data X plus a tolerance. The tolerance is the larger of
    /// CrosshairTrailingDataTolerance and half a point step. When half the step wins, a last X of
    /// 400 and a step of 6 give 3, so 403.5 counts as past and 403 does not.
    /// </summary>
    private bool IsPointerAfterLastTrendData(Point point, out double lastDataLocalX)
    {
        // NaN marks that no last X has been found yet; NaN and infinite positions are skipped
        // during the scans.
        lastDataLocalX = double.NaN;

        var mainPlot = _plotArea.MainPlotArea;
        if (!mainPlot.Contains(point) || _dataSource.Count == 0)
        {
            return false;
        }

        if (_dataSource.IsMultipleTrendMode)
        {
            foreach (var (_, multiLocalX) in GetOrBuildMultiDayFlat())
            {
                if (!double.IsNaN(multiLocalX) && !double.IsInfinity(multiLocalX))
                {
                    lastDataLocalX = double.IsNaN(lastDataLocalX)
                        ? multiLocalX
                        : Math.Max(lastDataLocalX, multiLocalX);
                }
            }
        }

        // Also the only path in single-day mode. In multi-day mode it runs only when the flat list
        // yielded no usable X.
        if (double.IsNaN(lastDataLocalX))
        {
            foreach (var item in _dataSource.Items)
            {
                var itemLocalX = _dataSource.IsMultipleTrendMode
                    ? GetPointXByTime(item.Time)
                    : GetPointX(item.Time);
                if (!double.IsNaN(itemLocalX) && !double.IsInfinity(itemLocalX))
                {
                    lastDataLocalX = double.IsNaN(lastDataLocalX)
                        ? itemLocalX
                        : Math.Max(lastDataLocalX, itemLocalX);
                }
            }
        }

        if (double.IsNaN(lastDataLocalX))
        {
            return false;
        }

        var localX = point.X - mainPlot.Left;
        var snapTolerance = Math.Max(CrosshairTrailingDataTolerance, GetPointStepWidth() * 0.5);
        return localX > lastDataLocalX + snapTolerance;
    }

    /// <summary>
    /// A visible request is turned down when the display setting is off. Showing sets the mode to
    /// Visible and lifts suppression. Hiding sets the mode to Hidden only while the crosshair is
    /// enabled, so Disabled stays Disabled.
    /// </summary>
    private void SetCrosshairVisibility(bool visible, bool clearHoverIndex = false)
    {
        visible = visible && IsCrosshairDisplayEnabled;
        // The change is measured before the mode is written, so the visibility event and
        // notification fire only on a real transition.
        var visibilityChanged = HasVisibleCrosshair != visible;
        if (visible)
        {
            _crosshairMode = CrosshairDisplayMode.Visible;
            _crosshairVM.IsDisplaySuppressed = false;
        }
        else if (IsCrosshairEnabled)
        {
            _crosshairMode = CrosshairDisplayMode.Hidden;
        }

        // Hover state is cleared only when hiding, never when showing, and listeners get a null
        // index.
        if (!visible && clearHoverIndex)
        {
            _hoveredIndex = null;
            _currentCrosshairTime = null;
            _multiDayHoveredItem = null;
            CrosshairIndexChanged?.Invoke(null);
        }

        SyncPluginContexts();

        if (visibilityChanged)
        {
            _pluginHost.DispatchEvent(
                ChartEventType.CrosshairVisibilityChanged,
                new ChartEventArgs());
            NotifyCrosshairStateChanged();
        }
        if (visibilityChanged || clearHoverIndex)
        {
            LogCrosshairDiagnostic(
                "visibility-change",
                $"requested={visible}; changed={visibilityChanged}; clearHoverIndex={clearHoverIndex}; {DescribeCrosshairDiagnosticState()}");
        }
    }

    /// <summary>
    /// Suppresses crosshair rendering separately from its enabled/visible state.
    /// </summary>
    private bool SetCrosshairDisplaySuppressed(bool suppressed, bool clearDisplayedHover = false)
    {
        // Renderability is compared before the flag is written, using the new flag against the
        // current visible state. When the flag already has the requested value, nothing changes
        // and false is returned, but a requested hover clear still raises a null index.
        var renderabilityChanged = HasRenderableCrosshair != (HasVisibleCrosshair && !suppressed);
        if (_crosshairVM.IsDisplaySuppressed == suppressed)
        {
            if (clearDisplayedHover)
            {
                CrosshairIndexChanged?.Invoke(null);
            }

            return false;
        }

        _crosshairVM.IsDisplaySuppressed = suppressed;
        SyncPluginContexts();
        LogCrosshairDiagnostic(
            "display-suppression-change",
            $"requested={suppressed}; renderChanged={renderabilityChanged}; clearDisplayedHover={clearDisplayedHover}; {DescribeCrosshairDiagnosticState()}");

        if (renderabilityChanged)
        {
            _pluginHost.DispatchEvent(
                ChartEventType.CrosshairVisibilityChanged,
                new ChartEventArgs());
            NotifyCrosshairStateChanged();
        }

        if (clearDisplayedHover)
        {
            CrosshairIndexChanged?.Invoke(null);
        }

        return true;
    }

    /// <summary>
    /// Only moves Disabled to Hidden and never shows the crosshair. If the display setting is off,
    /// it forces Disabled instead.
    /// </summary>
    private void EnableCrosshairTracking()
    {
        if (!IsCrosshairDisplayEnabled)
        {
            DisableCrosshairTracking();
            return;
        }

        if (_crosshairMode == CrosshairDisplayMode.Disabled)
        {
            _crosshairMode = CrosshairDisplayMode.Hidden;
        }
    }

    private void DisableCrosshairTracking()
    {
        _crosshairMode = CrosshairDisplayMode.Disabled;
    }

    /// <summary>
    /// Disabling first hides the crosshair and clears the hover, then sets Disabled. In the other
    /// order the hide call would see the crosshair as not enabled and skip the Hidden mode change.
    /// </summary>
    private void ApplyCrosshairDisplaySetting(bool enabled)
    {
        IsCrosshairDisplayEnabled = enabled;
        if (enabled)
        {
            EnableCrosshairTracking();
            return;
        }

        SetCrosshairVisibility(false, true);
        DisableCrosshairTracking();
    }

    /// <summary>
    /// Label sources are tried in order: per-day labels in multi-day mode, time-anchored labels in
    /// historical mode, timeline labels otherwise, then evenly spaced item labels. A failed
    /// historical build falls through to the even spacing.
    /// </summary>
    private IReadOnlyList<TimeLabel> BuildTimeLabels(
        double plotWidth,
        IReadOnlyList<TrendItem> items,
        Period period,
        int maxLabels = 6)
    {
        if (_dataSource.IsMultipleTrendMode)
        {
            return BuildMultipleTrendTimeLabels(plotWidth);
        }

        // 歷史模式：標籤錨定在時間上，而非 K 棒陣列索引
        if (IsHistoricalMode)
        {
            if (TryBuildHistoricalTimeLabels(plotWidth, period, maxLabels, out var historicalLabels))
            {
                return historicalLabels;
            }
        }
        else if (TryBuildTimelineLabels(plotWidth, period, out var axisLabels))
        {
            return axisLabels;
        }

        var labels = new List<TimeLabel>();
        if (items.Count == 0 || plotWidth <= 0)
        {
            return labels;
        }

        if (items.Count == 1)
        {
            labels.Add(new TimeLabel(plotWidth / 2, items[0].Time.ToString("HH:mm"), 0, false));
            return labels;
        }

        // Integer stride: 20 items and 6 labels give a step of 3, so indices 0, 3 and so on up to
        // 18 are labelled, and 19 is appended below so the last item always has a label.
        var step = Math.Max(1, (items.Count - 1) / maxLabels);
        for (int i = 0; i < items.Count; i += step)
        {
            labels.Add(new TimeLabel(GetPointX(i), items[i].Time.ToString("HH:mm"), i, false));
        }
        if (labels.Count == 0 ||
            labels[^1].CandleIndex != items.Count - 1)
        {
            labels.Add(new TimeLabel(GetPointX(items.Count - 1), items[^1].Time.ToString("HH:mm"), items.Count - 1, false));
        }
        return labels;
    }

    /// <summary>
    /// One MM/dd label per date at that day's start X, with no candle index and the date flag set.
    /// </summary>
    private IReadOnlyList<TimeLabel> BuildMultipleTrendTimeLabels(double plotWidth)
    {
        var labels = new List<TimeLabel>();
        var dates = _dataSource.GetMultipleTrendDates();
        var dayCount = dates.Count;
        if (dayCount == 0 || plotWidth <= 0)
        {
            return labels;
        }

        for (int i = 0; i < dayCount; i++)
        {
            var x = GetMultiDayDateStartX(i, plotWidth);
            labels.Add(new TimeLabel(x, dates[i].ToString("MM/dd"), -1, true));
        }

        return labels;
    }

    /// <summary>
    /// Fails when the width is not positive, the historical axis cannot be built or no labels come
    /// out. The caller then falls back to even spacing.
    /// </summary>
    private bool TryBuildHistoricalTimeLabels(double plotWidth, Period period, int maxLabels, out List<TimeLabel> labels)
    {
        labels = new List<TimeLabel>();
        if (plotWidth <= 0 || !TryBuildHistoricalTimelineAxis(out var historicalAxis))
        {
            return false;
        }

        labels = BuildHistoricalTimeLabels(
            historicalAxis.Points,
            historicalAxis.TradeTimeline,
            plotWidth,
            period,
            maxLabels);
        return labels.Count > 0;
    }

    /// <summary>
    /// Overload without trading sessions, which passes an empty session list.
    /// </summary>
    internal static List<TimeLabel> BuildHistoricalTimeLabels(
        IReadOnlyList<DateTime> timelinePoints,
        double plotWidth,
        Period period,
        int maxLabels = 6)
        => BuildHistoricalTimeLabels(
            timelinePoints,
            Array.Empty<GalvaRia.Model.Models.TradeDateSpan>(),
            plotWidth,
            period,
            maxLabels);

    internal static List<TimeLabel> BuildHistoricalTimeLabels(
        IReadOnlyList<DateTime> timelinePoints,
        IReadOnlyList<GalvaRia.Model.Models.TradeDateSpan> tradeTimeline,
        double plotWidth,
        Period period,
        int maxLabels = 6)
    {
        var labels = new List<TimeLabel>();
        if (timelinePoints.Count == 0 || plotWidth <= 0)
        {
            return labels;
        }

        // The sorted set holds candidate indices: the first and last point, each date change, a
        // regular stride and any session start or stop found in the timeline. Because of this
        // union, the label count can exceed maxLabels.
        var candidates = new SortedSet<int> { 0, timelinePoints.Count - 1 };
        for (int i = 1; i < timelinePoints.Count; i++)
        {
            if (timelinePoints[i].Date != timelinePoints[i - 1].Date)
            {
                candidates.Add(i);
            }
        }

        // The inner Max guards against a zero or negative maxLabels. With 241 points and 6 labels
        // the stride is 40, giving 0, 40, … 240.
        var step = Math.Max(1, (timelinePoints.Count - 1) / Math.Max(1, maxLabels));
        for (int i = 0; i < timelinePoints.Count; i += step)
        {
            candidates.Add(i);
        }

        if (tradeTimeline.Count > 0)
        {
            // Points are keyed by their time trimmed to the minute. When several points share a
            // minute, the last index wins, so sessions match at minute precision.
            var indexByMinute = new Dictionary<DateTime, int>(timelinePoints.Count);
            for (int i = 0; i < timelinePoints.Count; i++)
            {
                indexByMinute[TrimToMinute(timelinePoints[i])] = i;
            }

            foreach (var span in tradeTimeline)
            {
                if (indexByMinute.TryGetValue(TrimToMinute(span.start), out var startIndex))
                {
                    candidates.Add(startIndex);
                }

                if (indexByMinute.TryGetValue(TrimToMinute(span.stop), out var stopIndex))
                {
                    candidates.Add(stopIndex);
                }
            }
        }

        // Dates are shown only when the timeline crosses days, and only at the point where a new
        // date starts. Other points use the period's time format. The final flag marks date starts
        // and the last point.
        var spansMultipleDays = timelinePoints[0].Date != timelinePoints[^1].Date;
        foreach (var index in candidates)
        {
            var time = timelinePoints[index];
            var startsNewDate = index == 0 || time.Date != timelinePoints[index - 1].Date;
            var label = spansMultipleDays && startsNewDate
                ? time.ToString("MM/dd", CultureInfo.InvariantCulture)
                : FormatTimeLabel(time, period);
            labels.Add(new TimeLabel(
                GetPointXByTimelineIndex(index, plotWidth, timelinePoints.Count),
                label,
                -1,
                startsNewDate || index == timelinePoints.Count - 1));
        }

        return labels;
    }
}
