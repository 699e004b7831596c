/*
 * Lays out a layered overlay on a chart canvas: a top-left info panel, a row of overlaid-security
 * title bars, a collapsible stack of main-chart indicator headers, and one title bar per
 * sub-chart, all positioned from the rectangles that the injected plot-area callback returns.
 * Every add, remove, reorder or toggle changes the owned lists and panels, then runs
 * UpdateOverlayPositions at once and queues one coalesced Background-priority pass so that sizes
 * measured after layout settle are applied too. Child SizeChanged events feed the same queue. The
 * last pointer position is stored so hover-only action buttons can be re-evaluated whenever
 * headers change. Overlaid-security names are refreshed asynchronously and applied back on the UI
 * thread.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.UI;
using GalvaRia.Widgets.Chart;
using CommunityToolkit.Mvvm.Messaging;
using System.Linq;
using System.Threading.Tasks;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// Main Chart Element Mask - Unified layer system for info bars and indicators
    /// </summary>
    public class ElementMaskOverlay : IOverlayUIContainer
    {
        /// <summary>
        /// Base spacing unit; MainHeaderInfoLeftPadding and MainHeaderIndicatorGap work out to 8
        /// and SubHeaderVerticalLift to 4.
        /// </summary>
        private const double OverlayHorizontalPadding = 4;
        private const double MainHeaderInfoLeftPadding = OverlayHorizontalPadding * 2;
        private const double MainHeaderIndicatorGap = OverlayHorizontalPadding * 2;
        private const double SubHeaderTopPadding = 1;
        /// <summary>
        /// A sub-chart title bar is lifted this far above its vertically centred spot, but never
        /// above its header area's top plus SubHeaderTopPadding.
        /// </summary>
        private const double SubHeaderVerticalLift = OverlayHorizontalPadding;
        /// <summary>
        /// Toggle width when only the arrow shows (expanded); the wider width below is used while
        /// collapsed, when the hidden-count badge is shown next to the arrow.
        /// </summary>
        private const double MainIndicatorToggleButtonArrowOnlyWidth = 20;
        private const double MainIndicatorToggleButtonWithCountWidth = 36;
        private const double MainIndicatorToggleButtonHeight = 16;
        private const double MainIndicatorToggleButtonPaddingX = OverlayHorizontalPadding;
        private const double MainIndicatorToggleButtonPaddingY = 2;
        private const double HiddenIndicatorCountBadgeSize = 12;
        /// <summary>
        /// Tooltip and automation texts for the toggle: the expand text shows while collapsed, the
        /// collapse text while expanded.
        /// </summary>
        private const string ExpandMainIndicatorsToolTip = "展开主图指标";
        private const string CollapseMainIndicatorsToolTip = "收起主图指标";
        private readonly Canvas _overlayCanvas;
        private readonly Control _chartControl;
        private readonly Func<PlotArea> _getPlotArea;
        private readonly Action<Point>? _onHeaderPointerMoved;
        private readonly StackPanel _topLeftPanel;
        /// <summary>
        /// Main-chart indicator headers in display order; kept in step with _mainIndicatorPanel's
        /// children.
        /// </summary>
        private readonly List<IndicatorTitleBar> _mainIndicatorHeaders = new();
        /// <summary>
        /// Sub-chart title bars; entry i is positioned against SubHeaderAreas[i] and fed the result
        /// for sub index i, so list order is the sub-chart order.
        /// </summary>
        private readonly List<IndicatorTitleBar> _subViceTitleInfoBars = new();
        private readonly StackPanel _mainIndicatorPanel;
        private readonly FxButton _mainIndicatorToggleButton;
        private readonly FxBorder _hiddenIndicatorCountBadge;
        private readonly FxTextBlock _hiddenIndicatorCountText;
        /// <summary>
        /// Horizontal container that holds the overlaid-security title bars, at most three.
        /// </summary>
        private readonly StackPanel _overlapPanel; // 横向容器包含品种标题栏列表（最多3个）
        private readonly Border _overlapContainer; // 横向容器的外边框
        /// <summary>
        /// Overlaid-security title bars, index-aligned with _overlapPanel's children and with the
        /// values passed to UpdateOverlapValues.
        /// </summary>
        private readonly List<OverlapTitleBar> _overlapTitleBars = new(); // 品种标题栏列表
        /// <summary>
        /// Set while a deferred position pass is posted, so that many requests in a row collapse
        /// into one dispatcher callback.
        /// </summary>
        private bool _overlayPositionUpdateScheduled;
        /// <summary>
        /// Last pointer position and whether a pointer was present; replayed into
        /// UpdateHoverChromeVisibility whenever headers are added, reordered or toggled.
        /// </summary>
        private Point _lastPointerPosition;
        private bool _hasLastPointerPosition;
        /// <summary>
        /// User's collapse choice for main indicators; ApplyMainIndicatorVisibilityState forces it
        /// back to true when there are fewer than two headers.
        /// </summary>
        private bool _areMainIndicatorsExpanded = true;

        /// <summary>
        /// Raised at the end of each position pass that gets past the zero-width check.
        /// </summary>
        public event Action? LayoutUpdated;

        /// <summary>
        /// getLayout is called on every position and hover pass, so it must return the current plot
        /// areas; onHeaderPointerMoved receives pointer positions relative to chartControl while
        /// the pointer is over an indicator header.
        /// </summary>
        public ElementMaskOverlay(Control chartControl, Canvas overlayCanvas, Func<PlotArea> getLayout, Action<Point>? onHeaderPointerMoved = null)
        {
            _chartControl = chartControl;
            _overlayCanvas = overlayCanvas;
            _getPlotArea = getLayout;
            _onHeaderPointerMoved = onHeaderPointerMoved;

            // Create fixed top-left panel for date and single price display
            _topLeftPanel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = OverlayHorizontalPadding,
                IsHitTestVisible = false  // Allow pointer events to pass through to chart
            };

            // Hit-testable, unlike the top-left panel, so the indicator headers' buttons take
            // clicks; clipping keeps a narrow width from spilling headers over the chart.
            _mainIndicatorPanel = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                IsHitTestVisible = true,
                ClipToBounds = true
            };

            _hiddenIndicatorCountText = new FxTextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            TextBlockExtension.SetFontSizeKey(_hiddenIndicatorCountText, FontKeys.Xxs);
            TextBlockExtension.SetForegroundKey(_hiddenIndicatorCountText, "Brush.Black2");
            // Badge starts hidden and is only made the toggle's content while indicators are
            // collapsed.
            _hiddenIndicatorCountBadge = new FxBorder
            {
                Width = HiddenIndicatorCountBadgeSize,
                MinWidth = HiddenIndicatorCountBadgeSize,
                Height = HiddenIndicatorCountBadgeSize,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false,
                Child = _hiddenIndicatorCountText
            };
            BorderExtension.SetBackgroundKey(_hiddenIndicatorCountBadge, "Brush.White2");
            ThemeMetricExtension.SetCornerRadiusMetric(_hiddenIndicatorCountBadge, ComponentMetricKeys.RadiusFull);
            // Starts hidden with the arrow-only size; ApplyMainIndicatorVisibilityState shows it
            // once two or more main indicator headers exist.
            _mainIndicatorToggleButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.TextSecondary,
                Content = null,
                IconKey = FigmaIconKeys.CommonArrowUp12,
                LeadingIconKey = string.Empty,
                IconSize = HiddenIndicatorCountBadgeSize,
                Width = MainIndicatorToggleButtonArrowOnlyWidth,
                Height = MainIndicatorToggleButtonHeight,
                MinWidth = MainIndicatorToggleButtonArrowOnlyWidth,
                MinHeight = MainIndicatorToggleButtonHeight,
                MaxWidth = MainIndicatorToggleButtonArrowOnlyWidth,
                MaxHeight = MainIndicatorToggleButtonHeight,
                Padding = new Thickness(MainIndicatorToggleButtonPaddingX, MainIndicatorToggleButtonPaddingY),
                CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm)),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                IsVisible = false
            };
            ThemeMetricExtension.SetBorderThicknessMetric(_mainIndicatorToggleButton, ComponentMetricKeys.BorderXs);
            // Dynamic-resource bindings keep the toggle's brushes following theme changes instead
            // of capturing a brush once.
            _mainIndicatorToggleButton.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension("Brush.Black4"));
            _mainIndicatorToggleButton.Bind(FxButton.HoverBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceActive"));
            _mainIndicatorToggleButton.Bind(FxButton.PressedBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceActive"));
            _mainIndicatorToggleButton.Bind(FxButton.NormalBorderBrushProperty, new DynamicResourceExtension("Brush.Border04"));
            _mainIndicatorToggleButton.Bind(FxButton.HoverBorderBrushProperty, new DynamicResourceExtension("Brush.Border04"));
            _mainIndicatorToggleButton.Bind(FxButton.PressedBorderBrushProperty, new DynamicResourceExtension("Brush.Border04"));
            _mainIndicatorToggleButton.Bind(FxButton.NormalForegroundProperty, new DynamicResourceExtension("Brush.IconOnColor"));
            _mainIndicatorToggleButton.Bind(FxButton.HoverForegroundProperty, new DynamicResourceExtension("Brush.IconOnColor"));
            _mainIndicatorToggleButton.UseHoverOverlay = true;
            _mainIndicatorToggleButton.IconFillColorKey = "Brush.IconOnColor";
            // The click handler flips the collapse state and re-runs layout.
            _mainIndicatorToggleButton.Click += OnMainIndicatorToggleButtonClick;
            GalvaRiaAutomation.SetControl(_mainIndicatorToggleButton, ExpandMainIndicatorsToolTip, "显示全部主图指标");

            // 创建横向容器用于放置品种标题栏
            _overlapPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                IsHitTestVisible = true,
                ClipToBounds = true
            };

            // 添加一个tag显示“叠加品种”
            var tag = new FxTextBlock
            {
                Text = "叠加品种",
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ThemeMetricExtension.SetMarginMetrics(tag, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone);
            TextBlockExtension.SetFontSizeKey(tag, FontKeys.Smallest);
            tag.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height15));
            TextBlockExtension.SetForegroundKey(tag, "Brush.White2");

            // 创建新的横向StackPanel容器
            var overlapContainerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                IsHitTestVisible = true,
                ClipToBounds = true
            };

            // 将tag添加到CategoryPanel中
            overlapContainerPanel.Children.Add(tag);
            // 将Container添加到CategoryPanel中
            overlapContainerPanel.Children.Add(_overlapPanel);


            // 创建一个 Border 给横向容器添加边框
            _overlapContainer = new Border
            {
                MinHeight = 20,
                IsHitTestVisible = true,
                ClipToBounds = true,
                Child = overlapContainerPanel
            };
            ThemeMetricExtension.SetPaddingMetrics(_overlapContainer, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingXs);
            ThemeMetricExtension.SetCornerRadiusMetric(_overlapContainer, ComponentMetricKeys.RadiusXs);
            BorderExtension.SetBackgroundKey(_overlapContainer, "Brush.Black4");

            // Canvas children added later draw above earlier ones at equal z-index, so the toggle
            // and security row sit above the indicator panel.
            _overlayCanvas.Children.Add(_topLeftPanel);
            _overlayCanvas.Children.Add(_mainIndicatorPanel);
            _overlayCanvas.Children.Add(_mainIndicatorToggleButton);
            _overlayCanvas.Children.Add(_overlapContainer);
            // Records "no pointer" as the initial hover state so later replays start from a
            // defined value; the header lists are still empty here.
            UpdateHoverChromeVisibility(default, hasPointer: false);
            // Size changes of these panels queue a deferred position pass, since their measured
            // sizes decide where the others go.
            RegisterSizeAwarePanel(_topLeftPanel);
            RegisterSizeAwarePanel(_mainIndicatorPanel);
            RegisterSizeAwarePanel(_overlapContainer);

            // Update overlay positions when chart size changes
            chartControl.SizeChanged += (s, e) =>
            {
                UpdateOverlayPositions();
                QueueOverlayPositionUpdate();
            };
        }

        /// <summary>
        /// Run once after construction so the overlay is placed before the first resize or content
        /// change.
        /// </summary>
        public void Initialize()
        {
            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
        }
        
        /// <summary>
        /// Update overlay positions to align with actual chart areas
        /// </summary>
        public void UpdateOverlayPositions()
        {
            // Get the actual plot area from plot area
            var plotArea = _getPlotArea();
            
            // Before the chart has a real width nothing is placed and LayoutUpdated is not raised.
            if (plotArea.MainPlotArea.Width <= 0) return;

            // 主图区域叠加层：
            // 第一行左侧显示基础信息，品种标题栏位于其下，主图指标行紧接在品种标题栏下方。
            const double paddingX = OverlayHorizontalPadding;

            // 测量左上角面板的尺寸
            var overlapPanelSize = MeasureDesiredSize(_topLeftPanel);
            var mainIndicatorPanelHeight = _mainIndicatorPanel.IsVisible ? MeasureDesiredSize(_mainIndicatorPanel).Height : 0;

            // 将左上角面板在主图头行内垂直居中
            Canvas.SetLeft(_topLeftPanel, 8);
            // Centres the info panel in the header row; for example a header at top 0, height 24,
            // and a panel 16 high gives top 4, and a panel taller than the row is pinned to the
            // row top.
            var topLeftPanelTop = plotArea.MainHeaderArea.Top + Math.Max(0, (plotArea.MainHeaderArea.Height - overlapPanelSize.Height) / 2);
            Canvas.SetTop(_topLeftPanel, topLeftPanelTop);
            var hasOverlapPanel = _overlapTitleBars.Count > 0;
            // With no security row the indicators share the first row, right of the info panel: an
            // info width of 120 gives left 8 + 120 + 8 = 136. With a security row they drop to a
            // lower row starting at 8.
            var indicatorPanelLeft = hasOverlapPanel
                ? MainHeaderInfoLeftPadding
                : MainHeaderInfoLeftPadding + overlapPanelSize.Width + MainHeaderIndicatorGap;
            Canvas.SetLeft(_mainIndicatorPanel, indicatorPanelLeft);
            // The panel stretches to the header's right edge minus padding; with Right 800 and
            // left 136 the width is 660, and it is clamped to 0 when the left edge passes the
            // right edge.
            var indicatorPanelWidth = Math.Max(0, plotArea.MainHeaderArea.Right - indicatorPanelLeft - paddingX);
            _mainIndicatorPanel.Width = indicatorPanelWidth;
            // Running top edge: the indicator row starts at the header top unless the security row
            // pushes it down.
            var currentTop = plotArea.MainHeaderArea.Top;

            // 更新品种标题栏的位置
            _overlapContainer.IsVisible = hasOverlapPanel;
            
            // The security row goes directly under the info panel, or at the header top when the
            // info panel is empty, and the indicator row moves below it.
            if (_overlapContainer.IsVisible)
            {
                // 品种标题栏紧接左上角面板下方
                currentTop = _topLeftPanel.Children.Count > 0
                    ? topLeftPanelTop + overlapPanelSize.Height // 紧接上方行
                    : plotArea.MainHeaderArea.Top;
                // Resetting to auto width first stops the width clamped in the previous pass from
                // capping the size measured now.
                _overlapContainer.Width = double.NaN;
                var overlapContainerSize = MeasureDesiredSize(_overlapContainer);
                var (left, width) = ResolveTopOverlapPanelBounds(plotArea.MainHeaderArea, indicatorPanelLeft, overlapContainerSize.Width);
                _overlapContainer.Width = width;
                Canvas.SetLeft(_overlapContainer, left);
                Canvas.SetTop(_overlapContainer, currentTop);
                currentTop += overlapContainerSize.Height; // 主图指标行位于品种标题栏下一行。
            }

            // The toggle sits under the expanded indicator list, or on the indicator row itself
            // when collapsed, because the panel height counts only while the panel is visible.
            if (_mainIndicatorToggleButton.IsVisible)
            {
                Canvas.SetLeft(_mainIndicatorToggleButton, indicatorPanelLeft);
                var indicatorBodyTopOffset = _mainIndicatorPanel.IsVisible ? mainIndicatorPanelHeight : 0;
                Canvas.SetTop(_mainIndicatorToggleButton, currentTop + indicatorBodyTopOffset);
            }
            
            // Position the indicator panel below the overlap titlebar
            Canvas.SetTop(_mainIndicatorPanel, currentTop);
            
            // Update sub-chart title bar positions
            for (var i = 0; i < _subViceTitleInfoBars.Count && i < plotArea.SubHeaderAreas.Count; i++)
            {
                var subHeaderArea = plotArea.SubHeaderAreas[i];
                var titleBar = _subViceTitleInfoBars[i];
                // Title bars get the header width minus padding on both sides; Canvas.SetLeft
                // below adds the left padding back.
                titleBar.Width = Math.Max(0, subHeaderArea.Width - (OverlayHorizontalPadding * 2));

                var headerSize = MeasureDesiredSize(titleBar);
                var centeredTop = subHeaderArea.Top + Math.Max(0, (subHeaderArea.Height - headerSize.Height) / 2);
                // Example: header top 300, height 24, bar height 18 gives centred top 303, lifted
                // to 299, then clamped to 301.
                var subHeaderTop = Math.Max(subHeaderArea.Top + SubHeaderTopPadding, centeredTop - SubHeaderVerticalLift);
                Canvas.SetLeft(titleBar, subHeaderArea.Left + OverlayHorizontalPadding);
                Canvas.SetTop(titleBar, subHeaderTop);
            }
            
            LayoutUpdated?.Invoke();
        }

        /// <summary>
        /// Keeps the left edge non-negative and cuts the width at the header's right edge minus
        /// padding; with Right 800, left 8 and a desired 900, the width becomes 788.
        /// </summary>
        private static (double Left, double Width) ResolveTopOverlapPanelBounds(Rect mainHeaderArea, double desiredLeft, double desiredWidth)
        {
            var left = Math.Max(0, desiredLeft);
            var maxAvailableWidth = Math.Max(0, mainHeaderArea.Right - OverlayHorizontalPadding - left);
            var width = Math.Min(Math.Max(0, desiredWidth), maxAvailableWidth);
            return (left, width);
        }

        /// <summary>
        /// Right-aligns a panel inside the main plot unless it would start left of the padded left
        /// edge; with a plot spanning 0..800 and a desired 200, left is max(4, 596) = 596, and a
        /// desired 1000 is cut to 792 with left 4.
        /// </summary>
        internal static (double Left, double Width) ResolveOverlapPanelBounds(Rect mainPlotArea, double desiredWidth)
        {
            var maxAvailableWidth = Math.Max(0, mainPlotArea.Width - MainHeaderInfoLeftPadding);
            var width = Math.Min(Math.Max(0, desiredWidth), maxAvailableWidth);
            var preferredLeft = mainPlotArea.Left + OverlayHorizontalPadding;
            var rightAlignedLeft = mainPlotArea.Right - width - OverlayHorizontalPadding;
            return (Math.Max(preferredLeft, rightAlignedLeft), width);
        }

        /// <summary>
        /// Main headers show their action buttons only while the pointer is over them; a sub-chart
        /// header also shows them while the pointer is anywhere in its header or its sub-plot area.
        /// </summary>
        public void UpdateHoverChromeVisibility(Point pointerPosition, bool hasPointer)
        {
            // Stored even when no pointer is present, so that later replays do not reuse a stale
            // position.
            _lastPointerPosition = pointerPosition;
            _hasLastPointerPosition = hasPointer;
            var plotArea = _getPlotArea();

            foreach (var header in _mainIndicatorHeaders)
            {
                header.SetActionButtonsVisible(header.IsPointerOver);
            }

            for (var i = 0; i < _subViceTitleInfoBars.Count; i++)
            {
                var header = _subViceTitleInfoBars[i];
                // Headers without a matching area get default rectangles, and the containment test
                // below is skipped for them, so only their own IsPointerOver counts.
                var headerArea = i < plotArea.SubHeaderAreas.Count ? plotArea.SubHeaderAreas[i] : default;
                var plotAreaBounds = i < plotArea.SubPlotAreas.Count ? plotArea.SubPlotAreas[i] : default;
                var pointerInsideHeader = false;
                if (hasPointer &&
                    i < plotArea.SubHeaderAreas.Count &&
                    i < plotArea.SubPlotAreas.Count)
                {
                    pointerInsideHeader = headerArea.Contains(pointerPosition) || plotAreaBounds.Contains(pointerPosition);
                }

                header.SetActionButtonsVisible(pointerInsideHeader || header.IsPointerOver);
            }
        }

        /// <summary>
        /// Add a sub-chart title bar
        /// </summary>
        public int AddSubChartHeader(string indicatorId, string indicatorName, 
            List<IndicatorParamModel> parameters, 
            Action? onClose = null, Action? onSettings = null, Action? onBacktest = null,
            int configuredDigit = -1)
        {
            // The close button is always shown; settings and backtest buttons appear only when
            // their callbacks are supplied.
            var titleBar = new IndicatorTitleBar(
                indicatorId,
                indicatorName, 
                parameters, 
                showCloseButton: true,
                showSettingsButton: onSettings != null,
                showBacktestButton: onBacktest != null,
                configuredDigit: configuredDigit);
            
            if (onClose != null)
                titleBar.CloseRequested += onClose;
            if (onSettings != null)
                titleBar.SettingsRequested += onSettings;
            if (onBacktest != null)
                titleBar.BacktestRequested += onBacktest;
            
            RegisterSizeAwarePanel(titleBar);
            RegisterHoverAwareHeader(titleBar);
            _subViceTitleInfoBars.Add(titleBar);
            _overlayCanvas.Children.Add(titleBar);
            // Applies the remembered hover state at once, so a header added under the pointer
            // shows its buttons without waiting for the next pointer move.
            UpdateHoverChromeVisibility(_lastPointerPosition, _hasLastPointerPosition);

            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
            
            return _subViceTitleInfoBars.Count - 1; // Return index
        }

        /// <summary>
        /// Remove a sub-chart title bar
        /// </summary>
        public void RemoveSubChartHeader(int index)
        {
            // Out-of-range indices are ignored; after removal every later bar moves down one index
            // and so takes the next header area on the next pass.
            if (index < 0 || index >= _subViceTitleInfoBars.Count) return;
            
            var titleBar = _subViceTitleInfoBars[index];
            UnregisterHoverAwareHeader(titleBar);
            _overlayCanvas.Children.Remove(titleBar);
            _subViceTitleInfoBars.RemoveAt(index);

            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
        }

        /// <summary>
        /// Remove a sub-chart title bar by indicator ID
        /// </summary>
        public void RemoveSubChartHeader(string indicatorId)
        {
            // Removes only the first bar with that ID.
            var index = _subViceTitleInfoBars.FindIndex(header => header.IndicatorId == indicatorId);
            if (index >= 0)
                RemoveSubChartHeader(index);
        }

        /// <summary>
        /// Add an overlap security title bar to the main chart overlay
        /// </summary>
        public void AddOverlapTitleBar(Security security, string colorKey, Action onRemove)
        {
            // Index is taken before removal; the core removal drops every matching bar, so the
            // list may shrink and Math.Min below keeps the insert index in range.
            var existingIndex = FindOverlapTitleBarIndex(security);
            RemoveOverlapTitleBarCore(security);

            var overlapTitleBar = new OverlapTitleBar(security, colorKey, onRemove);
            // Closing from the bar itself removes it here and re-lays out the row, without going
            // through RemoveOverlapTitleBar.
            overlapTitleBar.CloseRequested += (bar) =>
            {
                bar.SizeChanged -= OnOverlayChildSizeChanged;
                _overlapPanel.Children.Remove(bar);
                _overlapTitleBars.Remove(bar);
                UpdateOverlapTitleBarSeparators();
                UpdateOverlayPositions();
                QueueOverlayPositionUpdate();
            };
            RegisterSizeAwarePanel(overlapTitleBar);
            var insertIndex = existingIndex >= 0
                ? Math.Min(existingIndex, _overlapTitleBars.Count)
                : _overlapTitleBars.Count;
            _overlapTitleBars.Insert(insertIndex, overlapTitleBar);
            _overlapPanel.Children.Insert(insertIndex, overlapTitleBar); // 添加到横向容器
            UpdateOverlapTitleBarSeparators();

            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
            // Fire-and-forget: the name query must not block adding the bar, and any failure is
            // caught and logged inside the task.
            _ = RefreshOverlapTitleBarNameAsync(security);
        }

        /// <summary>
        /// Queries the display name for this one security and applies it only when the result
        /// contains an entry for it; otherwise the bar keeps its current name.
        /// </summary>
        private async Task RefreshOverlapTitleBarNameAsync(Security security)
        {
            try
            {
                var namesBySecurity = await SecurityDisplayNameResolver
                    .QueryRealtimeNamesAsync([security]);
                if (!namesBySecurity.TryGetValue(security, out var displayName))
                    return;

                // The continuation after the await may not run on the UI thread, so the control
                // update is marshalled there; if the bar has been removed by then, no bar matches
                // and nothing changes.
                await Dispatcher.UIThread.InvokeAsync(() => UpdateOverlapTitleBarName(security, displayName));
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[Overlay] Refresh overlap title name failed: security={security.Code}, {ex.Message}");
            }
        }

        private void UpdateOverlapTitleBarName(Security security, string displayName)
        {
            // Every bar equal to the security is updated, not only the first.
            foreach (var titleBar in _overlapTitleBars)
            {
                if (Security.Equals(titleBar.Security, security))
                    titleBar.UpdateDisplayName(displayName);
            }
        }
        /// <summary>
        /// Remove an overlap security title bar from the main chart overlay
        /// </summary>
        public void RemoveOverlapTitleBar(Security security)
        {
            RemoveOverlapTitleBarCore(security);

            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift the next candidate past the loop index;
        /// all matching bars are removed. Positions are not recomputed here, so callers run the
        /// layout pass themselves.
        /// </summary>
        private void RemoveOverlapTitleBarCore(Security security)
        {
            for (var i = _overlapTitleBars.Count - 1; i >= 0; i--)
            {
                var titleBar = _overlapTitleBars[i];
                if (Security.Equals(titleBar.Security, security))
                {
                    titleBar.SizeChanged -= OnOverlayChildSizeChanged;
                    _overlapPanel.Children.Remove(titleBar);
                    _overlapTitleBars.RemoveAt(i);
                }
            }

            UpdateOverlapTitleBarSeparators();
        }

        /// <summary>
        /// Every bar but the last shows a separator: three bars give true, true, false; an empty
        /// list does nothing.
        /// </summary>
        private void UpdateOverlapTitleBarSeparators()
        {
            for (var i = 0; i < _overlapTitleBars.Count; i++)
            {
                _overlapTitleBars[i].SetShowSeparator(i < _overlapTitleBars.Count - 1);
            }
        }

        /// <summary>
        /// Returns the first matching slot, or -1 when the security has no bar.
        /// </summary>
        private int FindOverlapTitleBarIndex(Security security)
        {
            for (var i = 0; i < _overlapTitleBars.Count; i++)
            {
                if (Security.Equals(_overlapTitleBars[i].Security, security))
                {
                    return i;
                }
            }

            return -1;
        }
        /// <summary>
        /// Clear all overlap title bars from the main chart overlay
        /// </summary>
        public void ClearOverlapTitleBars()
        {
            // Detaches size handlers before clearing so removed bars no longer queue layout
            // passes.
            foreach (var titleBar in _overlapTitleBars)
            {
                titleBar.SizeChanged -= OnOverlayChildSizeChanged;
            }
            _overlapPanel.Children.Clear(); // 清空横向容器
            _overlapTitleBars.Clear();
            UpdateOverlapTitleBarSeparators();

            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
        }

        /// <summary>
        /// Update overlap title bar with current values
        /// </summary>
        public void UpdateOverlapValues(IReadOnlyList<(double open, double close)> values)
        {
            for (var i = 0; i < _overlapTitleBars.Count && i < values.Count; i++)
            {
                _overlapTitleBars[i].UpdateValue(values[i].open, values[i].close);
            }
        }

        /// <summary>
        /// Get a title bar by index
        /// </summary>
        public IndicatorTitleBar? GetSubChartTitleBar(int index)
        {
            if (index < 0 || index >= _subViceTitleInfoBars.Count) return null;
            return _subViceTitleInfoBars[index];
        }
        
        /// <summary>
        /// Find a title bar by indicator ID
        /// </summary>
        public IndicatorTitleBar? FindTitleBar(string indicatorId)
        {
            foreach (var titleBar in _subViceTitleInfoBars)
            {
                if (titleBar.IndicatorId == indicatorId)
                    return titleBar;
            }
            return null;
        }

        /// <summary>
        /// Update all sub-chart title bar values at once (SINGLE_DAY mode)
        /// </summary>
        public void UpdateAllSubChartValues(SubChartManager subChartMgr, int? hoveredCandleIndex)
        {
            if (_subViceTitleInfoBars.Count == 0)
                return;

            for (var i = 0; i < _subViceTitleInfoBars.Count; i++)
            {
                var titleBar = _subViceTitleInfoBars[i];
                var result = subChartMgr.GetFormulaResultForSubIndex(i);
                if (!titleBar.HasLineValues)
                {
                    titleBar.InitializeLines(result);
                    if (!titleBar.HasLineValues)
                        continue;
                }
                titleBar.UpdateValues(result, hoveredCandleIndex);
            }
        }

        /// <summary>
        /// Update all sub-chart title bar values at once (MULTIPLE_DAY mode)
        /// </summary>
        public void UpdateAllSubChartValuesForMultiDay(SubChartManager subChartMgr, DateTime date, int? index)
        {
            if (_subViceTitleInfoBars.Count == 0)
                return;

            for (var i = 0; i < _subViceTitleInfoBars.Count; i++)
            {
                var titleBar = _subViceTitleInfoBars[i];
                var result = subChartMgr.GetMultipleDayResultForSubIndex(i, date);
                if (!titleBar.HasLineValues)
                {
                    titleBar.InitializeLines(result);
                    if (!titleBar.HasLineValues)
                        continue;
                }
                titleBar.UpdateValues(result, index);
            }
        }

        /// <summary>
        /// Initialize title bar lines with formula result (call after adding all headers)
        /// </summary>
        public void InitializeTitleBarLines(int index, FormulaResult? result)
        {
            if (index < 0 || index >= _subViceTitleInfoBars.Count)
                return;
            _subViceTitleInfoBars[index].InitializeLines(result);
        }



        /// <summary>
        /// Removes the bars from the canvas and the list; no layout pass or hover replay is run
        /// here.
        /// </summary>
        public void ClearSubChartHeaders()
        {
            foreach (var titleBar in _subViceTitleInfoBars)
            {
                _overlayCanvas.Children.Remove(titleBar);
            }
            _subViceTitleInfoBars.Clear();
        }

        /// <summary>
        /// Add a main chart indicator header
        /// </summary>
        public IndicatorTitleBar AddMainIndicatorHeader(string indicatorId, string indicatorName, 
            List<IndicatorParamModel> parameters, 
            Action? onClose = null, Action? onSettings = null, Action? onBacktest = null,
            int configuredDigit = -1)
        {
            var indicatorHeader = new IndicatorTitleBar(
                indicatorId,
                indicatorName,
                parameters,
                showCloseButton: true,
                showSettingsButton: onSettings != null,
                showBacktestButton: onBacktest != null,
                configuredDigit: configuredDigit);

            if (onClose != null)
                indicatorHeader.CloseRequested += onClose;
            if (onSettings != null)
                indicatorHeader.SettingsRequested += onSettings;
            if (onBacktest != null)
                indicatorHeader.BacktestRequested += onBacktest;

            RegisterSizeAwarePanel(indicatorHeader);
            RegisterHoverAwareHeader(indicatorHeader);
            _mainIndicatorHeaders.Add(indicatorHeader);
            _mainIndicatorPanel.Children.Add(indicatorHeader);
            // Runs before the hover replay so a header added while collapsed is hidden and counted
            // in the badge straight away.
            ApplyMainIndicatorVisibilityState();
            UpdateHoverChromeVisibility(_lastPointerPosition, _hasLastPointerPosition);

            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
            return indicatorHeader;
        }

        /// <summary>
        /// Remove a main chart indicator header
        /// </summary>
        public void RemoveMainIndicatorHeader(string indicatorId)
        {
            // Only the first header with the ID is removed; an unknown ID changes nothing.
            var header = _mainIndicatorHeaders.Find(h => h.IndicatorId == indicatorId);
            if (header == null) return;
            
            _mainIndicatorPanel.Children.Remove(header);
            UnregisterHoverAwareHeader(header);
            _mainIndicatorHeaders.Remove(header);
            // Dropping to one header re-expands the list and hides the toggle.
            ApplyMainIndicatorVisibilityState();

            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
        }

        /// <summary>
        /// 按照指标条新排序重新排列主图图指标指示头。
        /// </summary>
        public void ReorderMainIndicatorHeaders(IReadOnlyList<string> orderedIds)
        {
            ArgumentNullException.ThrowIfNull(orderedIds);

            var reorderedHeaders = BuildReorderedHeaders(_mainIndicatorHeaders, orderedIds);
            // Nothing changes with fewer than two headers or when the requested order already
            // holds.
            if (_mainIndicatorHeaders.Count <= 1 || AreSameHeaderOrder(_mainIndicatorHeaders, reorderedHeaders))
                return;

            _mainIndicatorHeaders.Clear();
            _mainIndicatorHeaders.AddRange(reorderedHeaders);

            _mainIndicatorPanel.Children.Clear();
            foreach (var header in _mainIndicatorHeaders)
            {
                _mainIndicatorPanel.Children.Add(header);
            }

            UpdateHoverChromeVisibility(_lastPointerPosition, _hasLastPointerPosition);
            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
        }

        /// <summary>
        /// 按照副图指标新排序重新排列副图指标指示头。
        /// </summary>
        public void ReorderSubChartHeaders(IReadOnlyList<string> orderedIds)
        {
            ArgumentNullException.ThrowIfNull(orderedIds);

            var reorderedHeaders = BuildReorderedHeaders(_subViceTitleInfoBars, orderedIds);
            if (_subViceTitleInfoBars.Count <= 1 || AreSameHeaderOrder(_subViceTitleInfoBars, reorderedHeaders))
                return;

            _subViceTitleInfoBars.Clear();
            _subViceTitleInfoBars.AddRange(reorderedHeaders);

            UpdateHoverChromeVisibility(_lastPointerPosition, _hasLastPointerPosition);
            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
        }

        /// <summary>
        /// Find a main chart indicator header by ID
        /// </summary>
        public IndicatorTitleBar? FindMainIndicatorTitleBar(string indicatorId)
        {
            return _mainIndicatorHeaders.Find(h => h.IndicatorId == indicatorId);
        }

        /// <summary>
        /// Listed IDs come first in the given order, then unlisted headers in their previous order;
        /// unknown and repeated IDs are skipped. For headers A, B, C and IDs C, X, C, A the result
        /// is C, A, B.
        /// </summary>
        private static List<IndicatorTitleBar> BuildReorderedHeaders(
            IReadOnlyList<IndicatorTitleBar> headers,
            IReadOnlyList<string> orderedIds)
        {
            var headerLookup = new Dictionary<string, IndicatorTitleBar>(StringComparer.Ordinal);
            foreach (var header in headers)
                headerLookup[header.IndicatorId] = header;

            var reordered = new List<IndicatorTitleBar>(headers.Count);
            var consumed = new HashSet<string>(StringComparer.Ordinal);

            foreach (var orderedId in orderedIds)
            {
                if (!headerLookup.TryGetValue(orderedId, out var header))
                    continue;
                if (!consumed.Add(orderedId))
                    continue;
                reordered.Add(header);
            }

            foreach (var header in headers)
            {
                if (!consumed.Add(header.IndicatorId))
                    continue;
                reordered.Add(header);
            }

            return reordered;
        }

        /// <summary>
        /// Compares by reference, so only the same header instances in the same slots count as the
        /// same order.
        /// </summary>
        private static bool AreSameHeaderOrder(
            IReadOnlyList<IndicatorTitleBar> left,
            IReadOnlyList<IndicatorTitleBar> right)
        {
            if (left.Count != right.Count)
                return false;

            for (var i = 0; i < left.Count; i++)
            {
                if (!ReferenceEquals(left[i], right[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Update all main chart indicator values at once
        /// </summary>
        public void UpdateAllMainIndicatorValues(Func<string, FormulaResult?> resultProvider, int? hoveredCandleIndex)
        {
            if (_mainIndicatorHeaders.Count == 0)
                return;
            
            foreach (var indicatorHeader in _mainIndicatorHeaders)
            {
                var result = resultProvider(indicatorHeader.IndicatorId);
                if (!indicatorHeader.HasLineValues)
                {
                    indicatorHeader.InitializeLines(result);
                    // Headers that still have no line values after initialisation are left
                    // untouched for this update.
                    if (!indicatorHeader.HasLineValues)
                        continue;
                }
                indicatorHeader.UpdateValues(result, hoveredCandleIndex);
            }
        }

        /// <summary>
        /// Clear all main chart indicator headers
        /// </summary>
        public void ClearMainIndicatorHeaders()
        {
            foreach (var header in _mainIndicatorHeaders)
            {
                _mainIndicatorPanel.Children.Remove(header);
            }
            _mainIndicatorHeaders.Clear();
            // With no headers the panel and toggle are hidden and the collapse state resets to
            // expanded.
            ApplyMainIndicatorVisibilityState();

            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
        }        

        /// <summary>
        /// Add an interactive control to the overlay canvas (implements IOverlayContainer)
        /// </summary>
        public void AddControl(Control control, OverlayDock dock)
        {
            // Both docks resolve to the top-left panel; a control already in it is not added
            // twice.
            var container = dock == OverlayDock.TopLeft ? _topLeftPanel : _topLeftPanel;
            if (!container.Children.Contains(control))
            {
                container.Children.Add(control);
            }
            // Repeat registration is harmless, since the handler is removed before it is added.
            RegisterSizeAwarePanel(control);
            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
        }

        /// <summary>
        /// Remove an interactive control from the overlay canvas
        /// </summary>
        public void RemoveControl(Control control)
        {
            // Removing a control that is not present leaves the panel as it is, and layout is
            // still recomputed.
            _topLeftPanel.Children.Remove(control);
            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
        }

        /// <summary>
        /// Get the underlying canvas (for direct manipulation if needed)
        /// </summary>
        public Canvas GetCanvas() => _overlayCanvas;

        private void OnMainIndicatorToggleButtonClick(object? sender, RoutedEventArgs e)
        {
            // Marked handled so the click does not also reach the chart below the overlay.
            e.Handled = true;
            SetMainIndicatorsExpanded(!_areMainIndicatorsExpanded);
        }

        private void SetMainIndicatorsExpanded(bool isExpanded)
        {
            _areMainIndicatorsExpanded = isExpanded;
            ApplyMainIndicatorVisibilityState();
            UpdateHoverChromeVisibility(_lastPointerPosition, _hasLastPointerPosition);
            UpdateOverlayPositions();
            QueueOverlayPositionUpdate();
        }

        /// <summary>
        /// Derives all toggle and panel state from the header count and the collapse flag.
        /// Collapsed with three headers: panel hidden, badge "3", width 36, down arrow before the
        /// badge, Secondary variant. Expanded: width 20, up arrow icon only, no content,
        /// TextSecondary variant.
        /// </summary>
        private void ApplyMainIndicatorVisibilityState()
        {
            var hasHiddenIndicators = _mainIndicatorHeaders.Count > 1;
            if (!hasHiddenIndicators)
                _areMainIndicatorsExpanded = true;

            // Hides the panel and each header, so collapsed headers also drop out of measurement.
            var isExpanded = _mainIndicatorHeaders.Count > 0 && _areMainIndicatorsExpanded;
            _mainIndicatorPanel.IsVisible = isExpanded;
            _mainIndicatorToggleButton.IsVisible = hasHiddenIndicators;

            foreach (var header in _mainIndicatorHeaders)
                header.IsVisible = isExpanded;

            // Collapsing hides every main indicator, so the badge count is the total header count.
            var hiddenIndicatorCount = _areMainIndicatorsExpanded ? 0 : _mainIndicatorHeaders.Count;
            var showCountBadge = hiddenIndicatorCount > 0;
            _hiddenIndicatorCountBadge.IsVisible = showCountBadge;
            _hiddenIndicatorCountText.Text = hiddenIndicatorCount.ToString();
            var toggleButtonWidth = showCountBadge ? MainIndicatorToggleButtonWithCountWidth : MainIndicatorToggleButtonArrowOnlyWidth;
            // Width, MinWidth and MaxWidth are all set so the button cannot stretch or shrink away
            // from the chosen size.
            _mainIndicatorToggleButton.Width = toggleButtonWidth;
            _mainIndicatorToggleButton.MinWidth = toggleButtonWidth;
            _mainIndicatorToggleButton.MaxWidth = toggleButtonWidth;
            _mainIndicatorToggleButton.Content = showCountBadge ? _hiddenIndicatorCountBadge : null;
            _mainIndicatorToggleButton.Variant = showCountBadge ? GalvaRiaButtonVariant.Secondary : GalvaRiaButtonVariant.TextSecondary;
            _mainIndicatorToggleButton.IconKey = showCountBadge ? string.Empty : FigmaIconKeys.CommonArrowUp12;
            _mainIndicatorToggleButton.LeadingIconKey = showCountBadge ? FigmaIconKeys.CommonArrowDown12 : string.Empty;

            // Tooltip and automation text describe what a click will do next; the collapsed
            // automation text includes the header count.
            var toolTipText = _areMainIndicatorsExpanded ? CollapseMainIndicatorsToolTip : ExpandMainIndicatorsToolTip;
            ToolTip.SetTip(_mainIndicatorToggleButton, toolTipText);
            GalvaRiaAutomation.SetControl(
                _mainIndicatorToggleButton,
                toolTipText,
                _areMainIndicatorsExpanded ? "隐藏全部主图指标" : $"显示全部主图指标，共 {_mainIndicatorHeaders.Count} 个");
        }

        /// <summary>
        /// The interface's layout request runs a synchronous position pass only, without queuing a
        /// deferred one.
        /// </summary>
        void IOverlayUIContainer.UpdateLayout() => UpdateOverlayPositions();

        /// <summary>
        /// Measuring with infinite space gives the control's natural size regardless of the width
        /// it was last given.
        /// </summary>
        private static Size MeasureDesiredSize(Control control)
        {
            control.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return control.DesiredSize;
        }

        /// <summary>
        /// Remove-then-add keeps one subscription per control, however often it is registered.
        /// </summary>
        private void RegisterSizeAwarePanel(Control control)
        {
            control.SizeChanged -= OnOverlayChildSizeChanged;
            control.SizeChanged += OnOverlayChildSizeChanged;
        }

        /// <summary>
        /// Tunnel routing with handledEventsToo lets the overlay see pointer events even when a
        /// header's inner buttons mark them handled; handlers are removed first so that registering
        /// twice does not double them.
        /// </summary>
        private void RegisterHoverAwareHeader(IndicatorTitleBar header)
        {
            header.RemoveHandler(InputElement.PointerEnteredEvent, OnHeaderPointerStateChanged);
            header.RemoveHandler(InputElement.PointerMovedEvent, OnHeaderPointerMoved);
            header.RemoveHandler(InputElement.PointerExitedEvent, OnHeaderPointerStateChanged);
            header.AddHandler(
                InputElement.PointerEnteredEvent,
                OnHeaderPointerStateChanged,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            header.AddHandler(
                InputElement.PointerMovedEvent,
                OnHeaderPointerMoved,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            header.AddHandler(
                InputElement.PointerExitedEvent,
                OnHeaderPointerStateChanged,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
        }

        private void UnregisterHoverAwareHeader(IndicatorTitleBar header)
        {
            header.RemoveHandler(InputElement.PointerEnteredEvent, OnHeaderPointerStateChanged);
            header.RemoveHandler(InputElement.PointerMovedEvent, OnHeaderPointerMoved);
            header.RemoveHandler(InputElement.PointerExitedEvent, OnHeaderPointerStateChanged);
        }

        /// <summary>
        /// Replays the stored pointer state; each header's IsPointerOver then decides whether its
        /// own buttons show.
        /// </summary>
        private void OnHeaderPointerStateChanged(object? sender, PointerEventArgs e)
        {
            UpdateHoverChromeVisibility(_lastPointerPosition, _hasLastPointerPosition);

            // Continue-preview hinting depends on the live header/container height
            // immediately after the pointer enters the layered mask.
            if (e.RoutedEvent == InputElement.PointerEnteredEvent)
                _onHeaderPointerMoved?.Invoke(e.GetPosition(_chartControl));
        }

        /// <summary>
        /// Positions are reported relative to the chart control, the same space as the plot-area
        /// rectangles.
        /// </summary>
        private void OnHeaderPointerMoved(object? sender, PointerEventArgs e)
        {
            _onHeaderPointerMoved?.Invoke(e.GetPosition(_chartControl));
        }

        private void OnOverlayChildSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            QueueOverlayPositionUpdate();
        }

        /// <summary>
        /// Coalesces requests into one pass at Background priority, which runs after the pending
        /// layout work, so measured sizes are current by then.
        /// </summary>
        private void QueueOverlayPositionUpdate()
        {
            if (_overlayPositionUpdateScheduled)
            {
                return;
            }

            _overlayPositionUpdateScheduled = true;
            Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before the pass runs, so a size change caused by the pass
                // can queue one more pass.
                _overlayPositionUpdateScheduled = false;
                UpdateOverlayPositions();
            }, DispatcherPriority.Background);
        }
    }
}
