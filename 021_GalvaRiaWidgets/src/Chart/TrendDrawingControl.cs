/*
 * Renders the trend chart and connects its data source, plugin host, context menu and display
 * settings. The constructor builds view and data contexts over one TrendDataSource, hands them to
 * the plugin host and subscribes to data and menu events. Data, size and settings changes clear
 * cached layout state and invalidate the layers. Render rebuilds the cached background and overlay
 * drawing groups only when they are dirty or missing, then draws the chart. RenderInteractionLayer
 * draws the interactive plugins and the crosshair. Cloud-warn drawing mode hides the crosshair
 * when it starts and puts the saved crosshair state back when it ends.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.Chart.Controls.Menus;

namespace GalvaRia.Widgets.Chart {
    public partial class TrendDrawingControl : ChartDrawingControlBase {

        #region Constants

        private const double CrosshairToggleMoveThreshold = 4;
        private const double CrosshairTrailingDataTolerance = 2;
        private const double CrosshairQuickWarnButtonWidth = 20;
        private const double CrosshairQuickWarnButtonGap = 2;
        /// <summary>
        /// Minimum time-axis unit in milliseconds: 1,800,000 ms is 30 minutes.
        /// </summary>
        private const double MinTrendAxisUnitMilliseconds = 1800000;
        /// <summary>
        /// Minimum pixel spacing passed to the horizontal grid renderer for the main plot when the
        /// base price is not a valid reference.
        /// </summary>
        private const double MainYAxisMinimumLabelSpacing = 45;
        private const int MainYAxisMinimumTotalLabels = 3;
        private const int MainYAxisMaximumTotalLabels = 9;

        #endregion

        #region Fields

        /// <summary>
        /// Built once in the constructor from delegates that map between index, time and X, then
        /// given to the plugin host.
        /// </summary>
        private readonly TrendViewContext _viewContext;
        private readonly TrendDataContext _dataContext;
        /// <summary>
        /// Set by DrawingToolChanged events and read by every cursor method to pick the
        /// drawing-tool cursor.
        /// </summary>
        private bool _isDrawingToolCursorActive;
        private bool _isCloudWarnDrawingModeActive;
        /// <summary>
        /// Crosshair enabled state captured when cloud-warn mode starts, so leaving the mode can
        /// decide whether to restore tracking.
        /// </summary>
        private bool _cloudWarnCrosshairWasEnabled;
        private bool _cloudWarnCrosshairWasVisible;

        #endregion

        /// <summary>
        /// Accepts finite values other than double.MinValue, so 0 and negative prices pass.
        /// </summary>
        private static bool IsValidTrendReferencePrice(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value != double.MinValue;
        }

        /// <summary>
        /// Adds a non-zero check to the reference test: 0 passes IsValidTrendReferencePrice but
        /// fails here.
        /// </summary>
        private static bool CanCalculateTrendPercentage(double value)
        {
            return IsValidTrendReferencePrice(value) && Math.Abs(value) > double.Epsilon;
        }

        #region Data Source

        private readonly TrendDataSource _dataSource = new TrendDataSource();
        private readonly CrosshairRenderer _crosshairRenderer = new CrosshairRenderer();

        /// <summary>
        /// Sets the pressed cursor directly: the drawing-tool cursor while a tool is selected,
        /// otherwise the hand cursor.
        /// </summary>
        internal void ApplyDrawingPluginPressedCursor()
        {
            var drawingCursor = _isDrawingToolCursorActive ? DrawingToolCursor : HandCursor;
            Cursor = drawingCursor;
        }

        /// <summary>
        /// Uses the same cursor choice as the parameterless overload but passes it to the core
        /// routine together with the interceptor and the event.
        /// </summary>
        internal void ApplyDrawingPluginPressedCursor(IPointerInputInterceptor interceptor, PointerPressedEventArgs e)
        {
            ApplyDrawingPluginPressedCursorCore(
                interceptor,
                e,
                _isDrawingToolCursorActive ? DrawingToolCursor : HandCursor);
        }

        /// <summary>
        /// Runs the moved-cursor restore first, so the idle cursor assigned next is the one that
        /// stays: the drawing-tool cursor, or the arrow rather than the hand.
        /// </summary>
        internal void RestoreDrawingPluginReleasedCursor()
        {
            RestoreDrawingPluginMovedCursor();
            var idleCursor = _isDrawingToolCursorActive ? DrawingToolCursor : ArrowCursor;
            Cursor = idleCursor;
        }

        /// <summary>
        /// Drops only the flat multi-day list, because its entries store local X positions that
        /// depend on the control's width.
        /// </summary>
        protected override void OnSizeChangedCore(Size newSize)
        {
            _cachedMultiDayFlat = null;
        }

        /// <summary>
        /// Raised by the data source. It clears every index and timeline cache so each is rebuilt
        /// from the new items, and it resets the order-break flag until the next decoration
        /// rebuild.
        /// </summary>
        protected override void OnDataChanged()
        {
            _dayIndexCache = null;
            _itemTimeToMultiDayIdx = null;
            _hasSingleDayTimelineOrderBreak = false;
            _singleDayTimelineAxisCache = null;
            _historicalTimelineAxisCache = null;
            _multiDayTimelineAxisCache = null;
            _cachedMultiDayFlat = null;

            // Main-chart special indicators and sub-chart special plugins are notified before the
            // layers are invalidated, so they can update before the next render; sub-charts
            // without a special plugin are skipped.
            foreach (ISpecialIndicatorPlugin indicator in _mainSpecialIndicators.Values)
            {
                indicator.OnDataChanged();
            }

            for (int i = 0; i < _subChartManager.Count; i++)
            {
                _subChartManager.GetSpecialPlugin(i)?.OnDataChanged();
            }

            InvalidateAllLayers(true);
        }

        #endregion

        #region Cache Fields

        private Dictionary<DateTime, int>? _dayIndexCache;
        private Dictionary<DateTime, int>? _itemTimeToMultiDayIdx;
        private int _cachedTotalCount;
        /// <summary>
        /// Item count passed to later drawing: set in RebuildDecorationLayers to the last index, or
        /// to the full count when there is an order break or at most one item.
        /// </summary>
        private int _cachedCacheEnd;
        private int? _hoveredIndex;
        private DateTime? _currentCrosshairTime;
        private bool _hasSingleDayTimelineOrderBreak;
        private TrendTimelineAxis? _singleDayTimelineAxisCache;
        private TrendTimelineAxis? _historicalTimelineAxisCache;
        private TrendTimelineAxis? _multiDayTimelineAxisCache;
        private DateTime? _historicalPreviousTradeDate;
        private TrendItem? _multiDayHoveredItem;
        private bool _isAveragePriceLineEnabledBySettings = true;
        private bool _isAveragePriceIndicatorActive;
        /// <summary>
        /// NaN until a previous close price is known.
        /// </summary>
        private double _previousCloseLinePrice = double.NaN;
        private IReadOnlyList<TimeLabel> _cachedTimeLabels = Array.Empty<TimeLabel>();
        /// <summary>
        /// Count minus one, so it stays -1 while there are no items.
        /// </summary>
        private int _cachedLastIndex = -1;
        private List<(TrendItem Item, double LocalX)>? _cachedMultiDayFlat;
        private bool _crosshairDiagnosticOutOfRange;
        private bool? _crosshairDiagnosticAtLastDataIndex;
        private bool? _crosshairDiagnosticDrawGate;
        private IBrush? _timeSharingAreaBrush;
        /// <summary>
        /// Plot area the cached gradient was built for; a different area forces
        /// GetTimeSharingAreaBrush to build the brush again.
        /// </summary>
        private Rect _timeSharingAreaBrushPlotArea;
        private Pen? _customTrendLinePen;
        private Color? _customTrendAreaColor;
        
        private readonly TrendLineRenderer _trendLineRenderer = new TrendLineRenderer();
        private readonly TrendContextMenu _contextMenuBuilder = new TrendContextMenu();

        #endregion

        #region Initialization

        /// <summary>
        /// The price axis is placed on the right before it is passed into the view context.
        /// </summary>
        public TrendDrawingControl() {
            _yPriceAxis.Position = AxisPosition.Right;

            // The context keeps references to this control's mapping methods, so plugins convert
            // coordinates through the same logic the control uses itself.
            _viewContext = new TrendViewContext(
                _dataSource,
                _yPriceAxis, 
                _plotArea, 
                GetPointX, 
                GetIndexFromLocalX, 
                GetPointStepWidth, 
                GetPointXByTime, 
                GetTimeFromLocalX,
                GetDrawingProtocolTimelineIndex,
                GetDrawingProtocolTimelineTime);
            _dataContext = new TrendDataContext(_dataSource);
            _pluginHost.SetProviders(_dataContext, _viewContext);
            
            _dataSource.DataChanged += OnDataChanged;
            _contextMenuBuilder.AddRemoveOptionalRequested += OnAddRemoveOptionalRequested;
            _contextMenuBuilder.NoteRequested += OnNoteRequested;
            _contextMenuBuilder.CloudWarnRequested += OnCloudWarnRequested;
            _contextMenuBuilder.DrawingCloudWarnRequested += OnDrawingCloudWarnRequested;
            _contextMenuBuilder.TrendCoordChanged += OnTrendCoordChanged;
            _contextMenuBuilder.ChartSettingsRequested += OnChartSettingsRequested;
            _contextMenuBuilder.OverlapRequested += OnOverlapRequested;
            _contextMenuBuilder.MenuClosed += OnMenuClosed;
            
            // Applied last, after the plugin host and menu handlers exist, because applying
            // settings reaches plugins and may call OnTrendCoordChanged.
            ApplyDisplaySettings(ChartDisplaySettings.Instance);
        }

        protected override Security? GetCurrentSecurity()
        {
            return _dataSource.Security;
        }

        /// <summary>
        /// The plugin host handler is attached and detached with the control, so events are handled
        /// only while it is attached.
        /// </summary>
        protected override void OnAttachedCore()
        {
            _pluginHost.ChartEventReceived += OnPluginHostEventReceived;
        }

        protected override void OnDetachedCore()
        {
            _pluginHost.ChartEventReceived -= OnPluginHostEventReceived;
        }

        public override int DataCount => _dataSource.Count;
        /// <summary>
        /// Recalculates the whole series from index 0.
        /// </summary>
        public override FormulaResult RecalculateEngine(FormulaEngine engine)
            => engine.Recalculate(_dataSource.Items, 0);
        /// <summary>
        /// Recalculates from changedStartIndex, either incrementally or in full, depending on the
        /// flag.
        /// </summary>
        protected override FormulaResult RecalculateMainIndicatorEngine(
            FormulaEngine engine,
            int changedStartIndex,
            bool useIncremental)
            => useIncremental
                ? engine.RecalculateIncremental(_dataSource.Items, changedStartIndex)
                : engine.Recalculate(_dataSource.Items, changedStartIndex);

        /// <summary>
        /// Handles two event types. A cloud-warn mode change returns early. For a tool change, a
        /// non-empty payload counts as an active tool and switches the cursor at once.
        /// </summary>
        private void OnPluginHostEventReceived(ChartEventType type, ChartEventArgs args)
        {
            if (type == ChartEventType.DrawingCloudWarnModeChanged && args is DrawingCloudWarnModeChangedEventArgs warnArgs)
            {
                SetCloudWarnDrawingMode(warnArgs.IsActive);
                return;
            }

            if (type == ChartEventType.DrawingToolChanged && args is DrawingEventArgs drawingArgs)
            {
                _isDrawingToolCursorActive = !string.IsNullOrEmpty(drawingArgs.StringPayload);
                Cursor = _isDrawingToolCursorActive ? DrawingToolCursor : ArrowCursor;
            }
        }

        /// <summary>
        /// Does nothing if the mode is unchanged. Example: entering with the crosshair enabled and
        /// visible saves true/true, hides it and stops tracking. Leaving then restarts tracking and
        /// shows it with the second argument false. If the crosshair was disabled on entry, leaving
        /// only clears the flag.
        /// </summary>
        private void SetCloudWarnDrawingMode(bool isActive)
        {
            if (_isCloudWarnDrawingModeActive == isActive)
            {
                return;
            }

            if (isActive)
            {
                _cloudWarnCrosshairWasEnabled = IsCrosshairEnabled;
                _cloudWarnCrosshairWasVisible = HasRenderableCrosshair;
                _isCloudWarnDrawingModeActive = true;
                if (IsCrosshairEnabled)
                {
                    SetCrosshairVisibility(false, true);
                    DisableCrosshairTracking();
                }

                return;
            }

            _isCloudWarnDrawingModeActive = false;
            if (!_cloudWarnCrosshairWasEnabled)
            {
                return;
            }

            EnableCrosshairTracking();
            SetCrosshairVisibility(
                _cloudWarnCrosshairWasVisible,
                !_cloudWarnCrosshairWasVisible);
        }
        #endregion

        #region Main Rendering

        /// <summary>
        /// The area color falls back to the line color when no area color is set. The cached area
        /// brush is cleared so the next render builds it with the new color. Last-price settings go
        /// only to plugins that implement ILastPriceLineConfigurable.
        /// </summary>
        public override void ApplyDisplaySettings(ChartDisplaySettings settings)
        {
            ApplyCrosshairDisplaySetting(settings.ShowCrosshair);
            _isAveragePriceLineEnabledBySettings = settings.ShowAveragePriceLine;
            _gridRenderer.ShowVerticalLines = settings.ShowTrendVerticalGridLines;
            _gridRenderer.ShowHorizontalLines = settings.ShowTrendHorizontalGridLines;
            _customTrendLinePen = TryParseColor(settings.TrendLineColorHex) is { } lineColor
                ? new Pen(new SolidColorBrush(lineColor, 1.0), 1.0)
                : null;
            _customTrendAreaColor = TryParseColor(settings.TrendAreaColor) ?? TryParseColor(settings.TrendLineColorHex);
            _timeSharingAreaBrush = null;
            var lastPriceSettings = LastPriceLineSettings.FromDisplaySettings(settings);
            foreach (var plugin in _pluginHost.Plugins)
            {
                if (plugin is ILastPriceLineConfigurable configurable)
                {
                    configurable.ApplyLastPriceLineSettings(lastPriceSettings);
                }
            }

            // At this point the settings already hold the new type, so OnTrendCoordChanged stores
            // the field and invalidates without saving again.
            if (_trendCoordType != settings.TrendCoordType)
            {
                OnTrendCoordChanged(settings.TrendCoordType);
            }

            _theme.InvalidateCache();
            InvalidateAllLayers(true);
        }

        /// <summary>
        /// Empty or null input returns null. A parse failure is caught and also returns null, so a
        /// bad hex string leaves the default color in use.
        /// </summary>
        private static Color? TryParseColor(string? hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return null;
            }

            try
            {
                return Color.Parse(hex);
            }
            catch
            {
                return null;
            }
        }
        #region Features

        #region Methods
        /// <summary>
        /// Called from the context menu and from ApplyDisplaySettings. The shared settings are
        /// saved only when their value differs, which avoids a redundant Save.
        /// </summary>
        private void OnTrendCoordChanged(TrendCoordType coordType)
        {
            _trendCoordType = coordType;
            var displaySettings = ChartDisplaySettings.Instance;
            if (displaySettings.TrendCoordType != coordType)
            {
                displaySettings.TrendCoordType = coordType;
                displaySettings.Save();
            }

            InvalidateAllLayers(true);
        }

        private TrendCoordType _trendCoordType;

        #endregion
        #endregion
        #endregion

        #region Properties and Public Members

        public TrendDataSource DataSource => _dataSource;
        public PlotArea Layout => _plotArea;
        public Point CrosshairPosition => _crosshairPos;
        public bool IsCrosshairVisible => HasRenderableCrosshair;
        public YAxis YPriceAxis => _yPriceAxis;

        /// <summary>
        /// Gets or sets a value indicating whether historical mode is enabled.
        /// </summary>
        public bool IsHistoricalMode { get; set; }

        public event Action<int?>? CrosshairIndexChanged;
        public event EventHandler? CrosshairStateChanged;
        /// <summary>
        /// Occurs when the multiple-trend shortcut requests adding trend codes.
        /// </summary>
        public event Action? KeyboardAddMultipleTrendRequested;
        /// <summary>
        /// Occurs when the multiple-trend shortcut requests removing the focused
        /// trend code.
        /// </summary>
        public event Action? KeyboardRemoveMultipleTrendRequested;

        /// <summary>
        /// Returns early when the state is unchanged, so repeated calls do not invalidate the
        /// layers.
        /// </summary>
        public void SetAveragePriceLineVisibility(bool isVisible)
        {
            if (_isAveragePriceIndicatorActive == isVisible)
            {
                return;
            }

            _isAveragePriceIndicatorActive = isVisible;
            InvalidateAllLayers(true);
        }

        /// <summary>
        /// The area color comes from the custom setting first, then the theme's trend-line brush,
        /// then blue. The gradient runs from alpha 0x40 at the plot top to fully transparent at the
        /// bottom, in absolute coordinates. Because of that, the brush is rebuilt whenever the plot
        /// area changes.
        /// </summary>
        private IBrush GetTimeSharingAreaBrush(Rect mainPlotArea)
        {
            if (_timeSharingAreaBrush == null || _timeSharingAreaBrushPlotArea != mainPlotArea)
            {
                var areaColor = _customTrendAreaColor
                    ?? (Themes.Brushes["Brush.DataTrendLine"] as ISolidColorBrush)?.Color
                    ?? Colors.Blue;
                var topColor = Color.FromArgb(0x40, areaColor.R, areaColor.G, areaColor.B);
                var bottomColor = Color.FromArgb(0x00, areaColor.R, areaColor.G, areaColor.B);

                var brush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(mainPlotArea.Left, mainPlotArea.Top, RelativeUnit.Absolute),
                    EndPoint = new RelativePoint(mainPlotArea.Left, mainPlotArea.Bottom, RelativeUnit.Absolute)
                };
                brush.GradientStops.Add(new GradientStop(topColor, 0));
                brush.GradientStops.Add(new GradientStop(bottomColor, 1));
                _timeSharingAreaBrush = brush;
                _timeSharingAreaBrushPlotArea = mainPlotArea;
            }

            return _timeSharingAreaBrush;
        }


        #endregion

        #region Main Rendering

        #region Rendering

        #region Methods
        /// <summary>
        /// Returns early if PrepareRenderState fails. Dirty geometry resets the line renderer's
        /// cached state. The decoration layers are rebuilt when flagged dirty or when either cache
        /// is still null, before the full chart is drawn.
        /// </summary>
        public override void Render(DrawingContext dc)
        {
            using var perf = ChartPerfScope.Begin("TrendDrawingControl.Render");
            if (!PrepareRenderState(out var bounds)) return;

            if (_isGeometryDirty)
            {
                _trendLineRenderer.Invalidate();
                _isGeometryDirty = false;
            }

            if (_isDecorationDirty || _backgroundLayerCache == null || _overlayLayerCache == null)
            {
                RebuildDecorationLayers(bounds);
                _isDecorationDirty = false;
            }

            DrawFullChart(dc);
        }

        /// <summary>
        /// Plugins are drawn before the crosshair, so the crosshair appears on top of them.
        /// </summary>
        public override void RenderInteractionLayer(DrawingContext dc)
        {
            if (!PrepareRenderState(out var bounds)) return;
            RenderInteractionPlugins(dc);
            DrawCrosshair(dc);
        }

        /// <summary>
        /// Builds the cached background group (fill and grid) and overlay group (axis labels,
        /// splitters, time axis) used by Render. It also refreshes the cached counts, time labels
        /// and order-break flag that drawing depends on.
        /// </summary>
        private void RebuildDecorationLayers(Rect bounds)
        {
            Rect mainPlotArea = _plotArea.MainPlotArea;
            var items = _dataSource.Items;
            _cachedTotalCount = items.Count;
            double mainTrendAxisBasePrice = GetMainTrendAxisBasePrice();

            // Determine if main data is valid
            if (_cachedTotalCount > 0 || _dataSource.IsMultipleTrendMode || IsValidTrendReferencePrice(mainTrendAxisBasePrice))
            {
                // The axis is configured when there are items, in multiple-trend mode, or when the
                // base price is valid, so an empty chart with a valid reference price still gets a
                // real range.
                ConfigurePriceAxis(items, mainPlotArea.Height, mainTrendAxisBasePrice);
                if (_cachedTotalCount > 0)
                {
                    ExpandYAxisForMainIndicators(0, _cachedTotalCount, mainPlotArea.Height);
                    _subChartManager.AutoScaleAllSubCharts(0, _cachedTotalCount, _plotArea);
                }

                AutoScaleMultiDaySpecialSubCharts();

                // Wider axis labels shrink the main plot area. The area is read again and the
                // whole scaling pass repeated, so the ranges match the new height.
                if (ExpandAxisWidthForLabels())
                {
                    mainPlotArea = _plotArea.MainPlotArea;
                    ConfigurePriceAxis(items, mainPlotArea.Height, mainTrendAxisBasePrice);
                    if (_cachedTotalCount > 0)
                    {
                        ExpandYAxisForMainIndicators(0, _cachedTotalCount, mainPlotArea.Height);
                        _subChartManager.AutoScaleAllSubCharts(0, _cachedTotalCount, _plotArea);
                    }

                    AutoScaleMultiDaySpecialSubCharts();
                }
            }
            else
            {
                // With no usable data the axis falls back to a fixed 0 to 1 range.
                _yPriceAxis.SetRange(0, 1, mainPlotArea.Height);
            }

            _cachedTimeLabels = BuildTimeLabels(mainPlotArea.Width, items, _dataSource.Period);

            // Checked only for a live single-day chart. Historical mode, multiple-trend mode, or a
            // failed timeline axis build leaves the flag false.
            _hasSingleDayTimelineOrderBreak = !IsHistoricalMode
                && !_dataSource.IsMultipleTrendMode
                && TryBuildTradeTimelineAxis(out var singleDayTimelineAxis)
                && HasTimelineIndexOrderBreak(items, singleDayTimelineAxis);

            _cachedLastIndex = _cachedTotalCount - 1;
            // Example: with 10 items and no order break, _cachedCacheEnd is 9. With an order
            // break, or with 0 or 1 item, it equals the count.
            _cachedCacheEnd = _hasSingleDayTimelineOrderBreak || _cachedTotalCount <= 1 ? _cachedTotalCount : _cachedLastIndex;

            // Create background DrawingGroup
            _backgroundLayerCache = new DrawingGroup();
            using (var bgDc = _backgroundLayerCache.Open())
            {
                // Draw global background
                bgDc.DrawRectangle(_theme.Background, null, bounds);

                // Clip and draw grid lines for Main plot area
                using (bgDc.PushClip(mainPlotArea))
                {
                    _gridRenderer.DrawVertical(bgDc, _cachedTimeLabels, mainPlotArea, _theme.GridPen);
                    // A valid base price draws grid lines aligned to the axis. Otherwise the
                    // renderer spaces the lines using the adaptive label count and the minimum
                    // spacing.
                    if (IsValidTrendReferencePrice(mainTrendAxisBasePrice))
                    {
                        DrawAlignedMainGridLines(bgDc, _yPriceAxis, mainPlotArea);
                    }
                    else
                    {
                        _gridRenderer.DrawHorizontal(
                            bgDc,
                            _yPriceAxis,
                            mainPlotArea,
                            _theme.GridPen,
                            GetAdaptiveMainYAxisTotalLabelCount(),
                            MainYAxisMinimumLabelSpacing);
                    }

                    DrawMultipleTrendDayDividers(bgDc, mainPlotArea);
                    DrawSpecialGridLines(bgDc, mainPlotArea);
                }

                // Draw grid lines for sub plots
                for (int i = 0; i < _plotArea.SubPlotAreas.Count; i++)
                {
                    var subArea = _plotArea.SubPlotAreas[i];
                    var subYAxis = _subChartManager.GetYAxisForSubIndex(i);
                    // Sub-plots without a Y axis get no grid lines or day dividers.
                    if (subYAxis != null)
                    {
                        using (bgDc.PushClip(subArea))
                        {
                            _gridRenderer.DrawVertical(bgDc, _cachedTimeLabels, subArea, _theme.GridPen);
                            _gridRenderer.DrawHorizontal(bgDc, subYAxis, subArea, _theme.GridPen);
                            DrawMultipleTrendDayDividers(bgDc, subArea);
                        }
                    }
                }
            }

            // Create overlay DrawingGroup (static labels, dividers, etc.)
            _overlayLayerCache = new DrawingGroup();
            using (var ovlDc = _overlayLayerCache.Open())
            {
                // Overlay drawing: axis labels and panel splitters come first, then the bottom
                // time axis, drawn unclipped and offset to the main plot's left edge.
                DrawAxesLabels(ovlDc);

                // Draw horizontal splitter between panels
                DrawPanelSplitters(ovlDc, bounds);

                // Separately draw bottom time axis (no clip; drawn over the bottom time axis area)
                _axisRenderer.DrawXAxis(ovlDc, _cachedTimeLabels, _plotArea.BottomAxisArea, _theme.AxisLabelBrush, _theme.Typeface, _theme.FontSize, mainPlotArea.Left);
            }
        }

        #endregion
        #endregion

        #endregion
    }
}
