/*
 * Draws one chart indicator's legend bar: a full or compact title, one name/value/arrow group per
 * displayed series, an optional error message, and backtest, settings and close buttons.
 * InitializeLines rebuilds the value groups from a FormulaResult, in order: render IR plots, then
 * matching or other title-visible lines, then cached trade actions. UpdateValues then fills those
 * groups for one candle index. It skips the work when the same result object, revision and candle
 * index were already drawn. RefreshTradeTitleActions, UpdateTitle and InitializeLines clear that
 * cached snapshot. Render IR state is only read while holding its SyncRoot lock.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 指标标题栏（包含指标名称、参数值、关闭按钮等）
    /// </summary>
    public class IndicatorTitleBar : Border
    {
        // 指标线条名称和数值之间的间距
        private const double LineNameValueSpacing = 3;

        // 数值和箭头方向之间的间距
        private const double ValueArrowSpacing = 2;

        // 表示没有相关数值
        private const string PlaceholderValueText = "--";

        // 指标标题栏上按钮大小
        private const double IndicatorTitleButtonSize = 14;

        // 指标标题栏上默认按钮距离
        private const double DefaultActionButtonsLeftMargin = 2;

        // 指标标题栏上内嵌按钮距离
        private const double InlineActionButtonsLeftMargin = 8;

        // 指标设置按钮提示文本
        private const string SettingsToolTipText = "指标设置";

        // 指标回测按钮提示文本
        private const string BacktestToolTipText = "运行回测";

        // 指标关闭按钮提示文本
        private const string CloseToolTipText = "关闭指标";

        // 指标标题栏根容器
        private readonly Grid _rootPanel;

        // 指标标题栏内容面板
        private readonly Panel _contentPanel;

        // 指标标题文本
        private readonly TextBlock _titleText;

        // 指标紧凑标题文本
        private readonly TextBlock _compactTitleText;

        // 指标数值面板
        private readonly Panel _valuesPanel;

        // 指标消息文本
        private readonly TextBlock _messageText;

        // 指标标题栏按钮面板
        private readonly StackPanel _buttonsPanel;

        // 指标图表线条分组
        private readonly List<LineValueGroup> _lineValueGroups = new();

        // 指标ID
        private readonly string _indicatorId;

        // 是否显示关闭按钮
        private readonly bool _showCloseButton;

        // 是否显示配置按钮
        private readonly bool _showSettingsButton;

        // 是否显示回测按钮
        private readonly bool _showBacktestButton;

        // 是否将指标参数追加到指标名称后
        private readonly bool _showParamSummaryInTitle;

        // 是否将按钮放置到参数后并在需要时靠左展示
        private readonly bool _placeActionButtonsAfterContent;

        // 回测按钮
        private FxButton? _backtestButton;

        // 指标标题栏按钮请求的显示状态
        private bool _actionButtonsRequestedVisible;

        // 指标名称
        private string _indicatorName;

        // 指标数值显示的小数位数
        private int _configuredDigit;

        // 指标上一次渲染FormulaResult数据
        private FormulaResult? _lastRenderedResult;

        // 指标上一次渲染数据的版本
        private long _lastRenderedRevision;

        // 指标上一次渲染数据的K线索引
        private int? _lastRenderedCandleIndex;

        // 指标提示文本
        private string _currentRowToolTipText = string.Empty;

        // 指标是否已经渲染一次数据
        private bool _hasRenderedSnapshot;

        // 指标的参数列表
        private List<IndicatorParamModel> _currentParameters;

        // 交易指标标题操作状态对象
        private RenderIrState? _tradeTitleState;

        // 交易指标标题操作的版本
        private long _tradeTitleVersion = -1L;

        // 指标标题栏缓存的交易动作列表
        private List<string> _tradeTitleActions = new List<string>();

        /// <summary>
        /// 构造指标标题栏
        /// </summary>
        public IndicatorTitleBar(
            string indicatorId,
            string indicatorName,
            List<IndicatorParamModel> parameters,
            bool showCloseButton = true,
            bool showSettingsButton = true,
            bool showBacktestButton = false,
            bool useTranslucentBackground = false,
            bool showParamSummaryInTitle = true,
            bool placeActionButtonsAfterContent = false,
            int configuredDigit = -1)
        {
            // The parameter list is kept by reference and passed to IndicatorTitleDisplayResolver
            // each time the title or a line name is rebuilt.
            _indicatorId = indicatorId;
            _indicatorName = indicatorName;
            _currentParameters = parameters;
            _configuredDigit = configuredDigit;
            _showCloseButton = showCloseButton;
            _showSettingsButton = showSettingsButton;
            _showBacktestButton = showBacktestButton;
            _showParamSummaryInTitle = showParamSummaryInTitle;
            _placeActionButtonsAfterContent = placeActionButtonsAfterContent;

            // 背景样式
            if (useTranslucentBackground)
            {
                this.BindBackgroundBrush("Brush.MaskSecondary");
                CornerRadius = new CornerRadius(2);
            }
            else
            {
                Background = null;
            }
            IsHitTestVisible = true;
            ClipToBounds = true;

            Padding = new Thickness(4, 1, 0, 1);

            // When parameters are not added to the title, values go in a single-row StackPanel;
            // otherwise a WrapPanel lets them wrap onto further rows.
            var onlyShowIndicatorName = !showParamSummaryInTitle;

            // With "*,Auto" the content column takes all leftover width, so the buttons sit at the
            // right edge. With "Auto,Auto" the buttons follow the content directly.
            _rootPanel = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions(_placeActionButtonsAfterContent ? "Auto,Auto" : "*,Auto"),
                ClipToBounds = true
            };
            _contentPanel = new LegendContentPanel
            {
                ClipToBounds = true
            };
            // Both titles are built up front. The compact one never includes parameters, and
            // LegendContentPanel picks one of them at layout time.
            _titleText = CreateLegendTitle(BuildTitleText());
            _compactTitleText = CreateLegendTitle(BuildTitleText(false));
            _valuesPanel = onlyShowIndicatorName
                ? new FxStackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                }
                : new FxWrapPanel
                {
                    Orientation = Orientation.Horizontal,
                    ItemSpacing = 6
                };
            // Values are clipped so that a WrapPanel measured with too little width cannot draw
            // over the buttons.
            _valuesPanel.ClipToBounds = true;
            _valuesPanel.VerticalAlignment = VerticalAlignment.Center;
            _messageText = new FxTextBlock
            {
                IsVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _messageText.SetFontSizeKey(FontKeys.Smallest);
            _messageText.SetForegroundKey("Brush.TextSecondary");
            // The left margin is wider when buttons follow the content inline, which keeps them
            // apart from the last value.
            _buttonsPanel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(_placeActionButtonsAfterContent ? InlineActionButtonsLeftMargin : DefaultActionButtonsLeftMargin, 0, 0, 0)
            };

            // Must run after _buttonsPanel is assigned. The requested-visible flag is still false
            // here, so the button panel starts hidden until SetActionButtonsVisible(true) is
            // called.
            CreateButtons();

            // The order of these four adds is fixed. LegendContentPanel reads its children by
            // index: 0 full title, 1 compact title, 2 values, 3 message.
            _contentPanel.Children.Add(_titleText);
            _contentPanel.Children.Add(_compactTitleText);
            _contentPanel.Children.Add(_valuesPanel);
            _contentPanel.Children.Add(_messageText);

            _rootPanel.Children.Add(_contentPanel);
            Grid.SetColumn(_contentPanel, 0);

            _rootPanel.Children.Add(_buttonsPanel);
            Grid.SetColumn(_buttonsPanel, 1);

            Child = _rootPanel;
        }

        /// <summary>
        /// 指标ID
        /// </summary>
        public string IndicatorId => _indicatorId;

        /// <summary>
        /// 是否展示数值
        /// </summary>
        public bool HasLineValues => _lineValueGroups.Count > 0;

        /// <summary>
        /// 关闭请求回调
        /// </summary>
        public event Action? CloseRequested;

        /// <summary>
        /// 配置的请求回调
        /// </summary>
        public event Action? SettingsRequested;

        /// <summary>
        /// 回测请求回调
        /// </summary>
        public event Action? BacktestRequested;

        /// <summary>
        /// Records the caller's wish only. The panel actually shows when this flag is true and at
        /// least one button inside it is visible.
        /// </summary>
        public void SetActionButtonsVisible(bool visible)
        {
            _actionButtonsRequestedVisible = visible;
            UpdateActionButtonsVisibility();
        }

        /// <summary>
        /// 根据标题栏使用场景动态切换回测按钮的可见性。
        /// </summary>
        public void SetBacktestButtonVisible(bool visible)
        {
            // The backtest button is created lazily, and only when it is first asked to show.
            // Hiding a button that was never created is a no-op.
            if (_backtestButton is null)
            {
                if (!visible)
                {
                    return;
                }

                _backtestButton = CreateBacktestButton();
                // Inserted at index 0 so it comes before settings and close, the same order
                // CreateButtons uses.
                _buttonsPanel.Children.Insert(0, _backtestButton);
            }

            _backtestButton.IsVisible = visible;
            UpdateActionButtonsVisibility();
        }

        /// <summary>
        /// 初始化指标数值
        /// </summary>
        public void InitializeLines(FormulaResult result)
        {
            // Syncs the cached trade action list first so the loop at the end builds groups for
            // the current actions. The call also clears the rendered snapshot.
            RefreshTradeTitleActions(result?.RenderIrState);

            ResetRenderedSnapshot();
            // The panel and the group list are cleared together because each group's Container is
            // a child of the panel.
            _valuesPanel.Children.Clear();
            _lineValueGroups.Clear();

            // With no lines, no groups are created and HasLineValues becomes false. Only the error
            // message, if any, is shown.
            if (result?.Lines is null)
            {
                UpdateMessage(result?.ErrorMessage);
                return;
            }

            UpdateMessage(result.ErrorMessage);

            var titleLines = BuildTitleLineBindings(result);
            foreach (var titleLine in titleLines)
            {
                // Bindings for action plots carry LineIndex -1, so they resolve to no line here.
                var line = titleLine.LineIndex >= 0 && titleLine.LineIndex < result.Lines.Count
                    ? result.Lines[titleLine.LineIndex]
                    : null;
                var isRenderIrPlot = titleLine.RenderIrPlotId is not null;
                if (line is not null || isRenderIrPlot)
                {
                    var colorKey = isRenderIrPlot ? titleLine.ColorKey : line!.ColorKey;
                    // Render IR plots with no line get the current group count as their index. For
                    // example, with two groups already added, the index is 2. It only feeds brush
                    // resolution, because UpdateValues and UpdateLineDisplayNames check
                    // RenderIrPlotId before they use LineIndex.
                    var lineIndex = titleLine.LineIndex >= 0 ? titleLine.LineIndex : _lineValueGroups.Count;
                    var lineName = isRenderIrPlot ? string.Empty : line!.Name;

                    // Render IR plots are always shown. Ordinary lines must also have ShowInTitle
                    // set.
                    if (line is null || line.ShowInTitle)
                    {
                        // Stick and volume-stick lines show their value in the rise brush and get
                        // no opacity, instead of using the line's own colour.
                        var useRiseFallColor = line is not null &&
                                               line.DrawType is IndicatorDrawType.StickLine or IndicatorDrawType.VolStick;
                        var valueColorKey = useRiseFallColor ? "Brush.DataRise" : colorKey;
                        var lineGroup = new LineValueGroup(
                            ResolveLineDisplayName(lineName),
                            valueColorKey,
                            lineIndex,
                            titleLine.RenderIrPlotId,
                            useRiseFallColor || isRenderIrPlot ? null : line?.Opacity);
                        _lineValueGroups.Add(lineGroup);
                        _valuesPanel.Children.Add(lineGroup.Container);
                    }
                }
            }

            // Trade action groups are appended after all line groups and start hidden. They appear
            // only once UpdateValues finds a price for the current candle.
            foreach (var action in _tradeTitleActions)
            {
                // Long actions get the rise brush; all others get the fall brush. A trade group
                // carries LineIndex -1, so it is never matched to a line.
                RenderIrRenderer.TryResolveTradeAction(action, out var isLong, out _);
                var title = TradeSignalPresentation.GetTitle(action);
                var colorKey = isLong ? "Brush.DataRise" : "Brush.DataFall";
                var lineGroup = new LineValueGroup(title, colorKey, -1, tradeAction: action);
                _lineValueGroups.Add(lineGroup);
                _valuesPanel.Children.Add(lineGroup.Container);
            }

            // Applies the current parameters to line names and rebuilds the shared tooltip for the
            // new set of groups.
            UpdateLineDisplayNames(result);
            UpdateLineValueToolTips();
        }

        /// <summary>
        /// 更新指标数值
        /// </summary>
        public void UpdateValues(
            FormulaResult result,
            int? candleIndex)
        {
            // Groups are rebuilt only when the ordered list of trade actions actually changed. A
            // new state version with the same actions only clears the snapshot, which forces the
            // redraw below.
            if (RefreshTradeTitleActions(result?.RenderIrState))
            {
                InitializeLines(result);
            }

            // The message is refreshed even when no groups exist, so errors still appear on an
            // empty bar.
            UpdateMessage(result?.ErrorMessage);

            if (_lineValueGroups.Count == 0)
            {
                return;
            }

            // Early exit when nothing observable changed: the same result instance, the same
            // Revision and the same candle index as the last draw.
            if (_hasRenderedSnapshot &&
                ReferenceEquals(_lastRenderedResult, result) &&
                _lastRenderedRevision == result?.Revision &&
                _lastRenderedCandleIndex == candleIndex)
            {
                return;
            }

            // With no lines or no hovered candle, every group shows the placeholder. The state is
            // still cached, so repeated identical calls return early.
            if (result?.Lines is null || candleIndex is null)
            {
                ClearValues();
                CacheRenderedSnapshot(result, candleIndex);
                return;
            }

            var index = candleIndex.Value;

            foreach (var lineGroup in _lineValueGroups)
            {
                if (lineGroup.TradeAction is not null)
                {
                    // Trade actions have no previous value, so their groups never show an arrow.
                    var price = TradeSignalPresentation.GetPrice(result.RenderIrState, lineGroup.TradeAction, index);
                    if (price is { } longValue)
                    {
                        lineGroup.UpdateValue(longValue, null, _indicatorId, _configuredDigit);
                    }
                    else
                    {
                        lineGroup.ClearValue();
                    }
                }
                else if (lineGroup.RenderIrPlotId is not null)
                {
                    // Render IR plots read their value from the series in RenderIrState, not from
                    // result.Lines.
                    if (TryGetRenderIrSeriesValue(result, lineGroup.RenderIrPlotId, index, out var renderValue, out var renderPrevValue))
                    {
                        lineGroup.UpdateValue(renderValue, renderPrevValue, _indicatorId, _configuredDigit);
                    }
                    else
                    {
                        lineGroup.ClearValue();
                    }
                }
                else if (lineGroup.LineIndex >= 0 && lineGroup.LineIndex < result.Lines.Count)
                {
                    var line = result.Lines[lineGroup.LineIndex];
                    if (index >= 0 && index < line.Values.Length)
                    {
                        var value = line.Values[index];
                        // The arrow compares with the previous bar. For example, index 5 compares
                        // Values[5] with Values[4]; index 0 has no previous bar and shows no
                        // arrow.
                        var prevValue = index > 0 ? line.Values[index - 1] : (double?)null;
                        lineGroup.UpdateValue(value, prevValue, _indicatorId, _configuredDigit);
                    }
                    else
                    {
                        lineGroup.ClearValue();
                    }
                }
            }

            UpdateLineDisplayNames(result);
            UpdateLineValueToolTips();
            // Cached only after a full pass, so the next identical call can be skipped.
            CacheRenderedSnapshot(result, candleIndex);
        }

        /// <summary>
        /// Returns true only when the ordered action list differs from the cached one. Every path
        /// that passes its early returns also clears the rendered snapshot. For example, if the
        /// state was set before and now becomes null, the list is emptied, the version goes back to
        /// -1, and the result is true when there had been any actions.
        /// </summary>
        private bool RefreshTradeTitleActions(RenderIrState? state)
        {
            List<string> actions;
            if (state is null)
            {
                // Nothing was cached before and there is still no state, so there is nothing to
                // do.
                if (_tradeTitleState is null && _tradeTitleVersion == -1L)
                {
                    return false;
                }

                actions = new List<string>();
                _tradeTitleVersion = -1L;
            }
            else
            {
                // Version and the action list are read under the same lock so they stay consistent
                // with each other.
                lock (state.SyncRoot)
                {
                    // The same state object at the same version means the actions cannot have
                    // changed.
                    if (ReferenceEquals(_tradeTitleState, state) && _tradeTitleVersion == state.Version)
                    {
                        return false;
                    }

                    actions = TradeSignalPresentation.GetActions(state);
                    _tradeTitleVersion = state.Version;
                }
            }

            // The cache is replaced even when the actions turn out equal, so the next call with
            // this state and version exits early.
            _tradeTitleState = state;
            // SequenceEqual compares in order, so a reordered list counts as a change and rebuilds
            // the groups.
            var changed = !_tradeTitleActions.SequenceEqual(actions);
            _tradeTitleActions = actions;
            ResetRenderedSnapshot();
            return changed;
        }

        /// <summary>
        /// 更新指标标题参数值
        /// </summary>
        public void UpdateTitle(string indicatorName, List<IndicatorParamModel> parameters, int configuredDigit = -1)
        {
            _indicatorName = indicatorName;
            _currentParameters = parameters;

            // A new digit count clears the snapshot so the next UpdateValues reformats every
            // value. Each group also compares the digit count before it skips an update.
            if (_configuredDigit != configuredDigit)
            {
                ResetRenderedSnapshot();
                _configuredDigit = configuredDigit;
            }

            // Both titles are rebuilt because both depend on the name, and the full title also
            // depends on the parameters.
            _titleText.Text = BuildTitleText();
            _titleText.IsVisible = !string.IsNullOrEmpty(_titleText.Text);
            _compactTitleText.Text = BuildTitleText(false);
            _compactTitleText.IsVisible = !string.IsNullOrEmpty(_compactTitleText.Text);
            // This uses the last drawn result. If the snapshot was just cleared, that result is
            // null and line names update on the next UpdateValues instead.
            UpdateLineDisplayNames(_lastRenderedResult);
            UpdateLineValueToolTips();
        }

        /// <summary>
        /// Puts the placeholder back in every group; trade action groups also become hidden. Then
        /// the tooltip is rebuilt from the groups that are still visible.
        /// </summary>
        private void ClearValues()
        {
            foreach (var lineGroup in _lineValueGroups)
            {
                lineGroup.ClearValue();
            }
            UpdateLineValueToolTips();
        }

        /// <summary>
        /// The row tooltip is rebuilt only when its text changes, which avoids resetting tooltips
        /// on every candle move.
        /// </summary>
        private void UpdateLineValueToolTips()
        {
            var toolTipText = BuildLineValuesToolTipText();
            if (_currentRowToolTipText == toolTipText)
            {
                return;
            }

            _currentRowToolTipText = toolTipText;
            // The content panel's tooltip puts the full title before all value segments. An empty
            // segment text removes the tooltip.
            ToolTip.SetTip(_contentPanel,
                string.IsNullOrEmpty(toolTipText) ? null : (_titleText.Text + "  " + toolTipText).Trim());
            // Every group gets the whole row text, not just its own segment, so hovering any value
            // shows all of them.
            foreach (var lineGroup in _lineValueGroups)
            {
                lineGroup.UpdateToolTipText(toolTipText);
            }
        }

        /// <summary>
        /// Joins each visible group's "name: value" text with two spaces, for example "MA5: 10.2
        /// MA10: 9.8". Hidden trade action groups are left out.
        /// </summary>
        private string BuildLineValuesToolTipText()
        {
            if (_lineValueGroups.Count == 0)
            {
                return string.Empty;
            }

            var segments = new List<string>(_lineValueGroups.Count);
            foreach (var lineGroup in _lineValueGroups)
            {
                if (lineGroup.Container.IsVisible)
                {
                    segments.Add(lineGroup.ToolTipSegmentText);
                }
            }

            return string.Join("  ", segments);
        }

        /// <summary>
        /// A message and the values are never shown together. Blank or whitespace-only text counts
        /// as no message.
        /// </summary>
        private void UpdateMessage(string? message)
        {
            var hasMessage = !string.IsNullOrWhiteSpace(message);
            _messageText.Text = hasMessage ? message : string.Empty;
            _messageText.IsVisible = hasMessage;
            _valuesPanel.IsVisible = !hasMessage;
        }

        /// <summary>
        /// A null result is cached as revision 0, so a null result can match only another null on a
        /// later call.
        /// </summary>
        private void CacheRenderedSnapshot(FormulaResult? result, int? candleIndex)
        {
            _lastRenderedResult = result;
            _lastRenderedRevision = result?.Revision ?? 0L;
            _lastRenderedCandleIndex = candleIndex;
            _hasRenderedSnapshot = true;
        }

        /// <summary>
        /// Clearing the snapshot makes the next UpdateValues draw fully, whatever it is passed.
        /// </summary>
        private void ResetRenderedSnapshot()
        {
            _lastRenderedResult = null;
            _lastRenderedRevision = 0L;
            _lastRenderedCandleIndex = null;
            _hasRenderedSnapshot = false;
        }

        /// <summary>
        /// 创建标题栏按钮
        /// </summary>
        private void CreateButtons()
        {
            // Buttons are added in the order backtest, settings, close, so their left-to-right
            // order is fixed.
            if (_showBacktestButton)
            {
                _backtestButton = CreateBacktestButton();
                _buttonsPanel.Children.Add(_backtestButton);
            }

            if (_showSettingsButton)
            {
                var settingsButton = CreateIcon(
                    IconKeys.CommonSetting,
                    IconSizePattern.Middle,
                    () => SettingsRequested?.Invoke(),
                    SettingsToolTipText);
                _buttonsPanel.Children.Add(settingsButton);
            }

            if (_showCloseButton)
            {
                var closeButton = CreateIcon(
                    IconKeys.CommonClose,
                    IconSizePattern.Middle,
                    () => CloseRequested?.Invoke(),
                    CloseToolTipText);
                _buttonsPanel.Children.Add(closeButton);
            }
            UpdateActionButtonsVisibility();
        }

        /// <summary>
        /// 创建回测按钮
        /// </summary>
        private FxButton CreateBacktestButton()
        {
            return CreateIcon(
                IconKeys.CommonPlay,
                IconSizePattern.Middle,
                () => BacktestRequested?.Invoke(),
                BacktestToolTipText);
        }

        /// <summary>
        /// 更新按钮面板的可见性。
        /// </summary>
        private void UpdateActionButtonsVisibility()
        {
            // The panel is hidden both when the caller has not asked for it and when every button
            // inside is hidden. An empty panel therefore never takes space.
            _buttonsPanel.IsVisible = _actionButtonsRequestedVisible
                && _buttonsPanel.Children.Any(child => child.IsVisible);
        }

        /// <summary>
        /// 创建按钮图标
        /// </summary>
        private static FxButton CreateIcon(
            string key,
            IconSizePattern sizePattern,
            Action onPressed,
            string toolTipText)
        {

            // Falls back to a 16-pixel icon when the size pattern has no mapping.
            var size = GalvaRiaIcon.SizePatternDictionary.TryGetValue(sizePattern, out var mappedSize) ? mappedSize : 16;
            var button = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Ghost,
                IconKey = key,
                IconSize = size,
                Width = IndicatorTitleButtonSize,
                Height = IndicatorTitleButtonSize,
                MinWidth = IndicatorTitleButtonSize,
                MinHeight = IndicatorTitleButtonSize,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            };

            // The corner radius property is registered with the theme binder before it is bound to
            // the RadiusXs token. The callback recomputes the radius whenever that token is
            // re-evaluated.
            FxComponentThemeBinder.PreserveComponentProperty(button, TemplatedControl.CornerRadiusProperty);
            button.BindThemeTokens(() =>
            {
                button.CornerRadius = new CornerRadius(ComponentMetricKeys.RadiusXs.EvaluateMetricExpression());
            }, ComponentMetricKeys.RadiusXs);

            ToolTip.SetTip(button, toolTipText);

            // Marking the click handled stops the routed event from bubbling to parent handlers
            // before the request event is raised.
            button.Click += (_, e) =>
            {
                e.Handled = true;
                onPressed();
            };

            return button;
        }

        /// <summary>
        /// The right margin of 8 keeps the title apart from the first value. Ellipsis trimming
        /// applies when the arranged width is smaller than the text.
        /// </summary>
        private static FxTextBlock CreateLegendTitle(string title)
        {
            var titleText = new FxTextBlock
            {
                Text = title,
                IsVisible = !string.IsNullOrEmpty(title),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ClipToBounds = true
            };
            titleText.SetFontSizeKey(FontKeys.Smallest);
            titleText.SetForegroundKey("Brush.TextSecondary");
            return titleText;
        }

        /// <summary>
        /// Parameters appear only when the bar was built to show them and the caller did not ask
        /// for the compact form.
        /// </summary>
        private string BuildTitleText(bool showParameters = true) =>
            IndicatorTitleDisplayResolver.BuildTitleText(_indicatorId, _indicatorName, _currentParameters, _showParamSummaryInTitle && showParameters);

        private string ResolveLineDisplayName(string rawLineName) =>
            IndicatorTitleDisplayResolver.ResolveLineDisplayName(_indicatorId, rawLineName, _currentParameters);

        /// <summary>
        /// Only ordinary line groups are renamed, because their names may depend on the current
        /// parameters. Render IR and trade groups keep the names they were built with.
        /// </summary>
        private void UpdateLineDisplayNames(FormulaResult? result)
        {
            if (result?.Lines is null)
            {
                return;
            }

            foreach (var lineGroup in _lineValueGroups)
            {
                if (lineGroup.RenderIrPlotId is null &&
                    lineGroup.LineIndex >= 0 &&
                    lineGroup.LineIndex < result.Lines.Count)
                {
                    lineGroup.UpdateName(ResolveLineDisplayName(result.Lines[lineGroup.LineIndex].Name));
                }
            }
        }

        /// <summary>
        /// 构建标题栏要显示的线条绑定：先按渲染序列的顺序加入，
        /// 其余在标题中显示的线条追加在后。
        /// </summary>
        private static List<TitleLineBinding> BuildTitleLineBindings(FormulaResult result)
        {
            // Index 0 and up in bindings refer to result.Lines; -1 marks a plot with no line.
            var bindings = new List<TitleLineBinding>(result.Lines.Count);
            // Tracks lines already bound, so a line matched by a series title is not added again
            // by the second loop.
            var addedLineIndexes = new HashSet<int>();
            if (result.RenderIrState is not null)
            {
                foreach (var (plotId, title, colorKey) in SnapshotTitleRenderIrSeries(result.RenderIrState))
                {
                    // Action plots are never matched to lines. They keep their own plot ID and
                    // colour key.
                    if (IsRenderIrActionPlot(title))
                    {
                        bindings.Add(new TitleLineBinding(-1, plotId, colorKey));
                        continue;
                    }

                    // Other series bind to the first title-visible line with the same name,
                    // ignoring case; for example, series "MA5" matches line "ma5". Unmatched
                    // series and a second match for the same line are dropped.
                    var lineIndex = FindVisibleLineIndex(result.Lines, title);
                    if (lineIndex < 0 || !addedLineIndexes.Add(lineIndex))
                    {
                        continue;
                    }

                    bindings.Add(new TitleLineBinding(lineIndex, null, string.Empty));
                }
            }

            // Any remaining title-visible lines are appended in their original line order.
            for (var index = 0; index < result.Lines.Count; index++)
            {
                if (!result.Lines[index].ShowInTitle || !addedLineIndexes.Add(index))
                {
                    continue;
                }

                bindings.Add(new TitleLineBinding(index, null, string.Empty));
            }

            return bindings;
        }

        /// <summary>
        /// ColorKey is empty for line bindings, because their colour comes from the IndicatorLine.
        /// </summary>
        private readonly record struct TitleLineBinding(int LineIndex, string? RenderIrPlotId, string ColorKey);

        /// <summary>
        /// Copies the series under the lock so the dictionary is not enumerated while another
        /// thread changes it. Action plots are always kept. Other series are kept only if they have
        /// a non-blank title, and the order follows the dictionary's enumeration.
        /// </summary>
        private static List<(string PlotId, string Title, string ColorKey)> SnapshotTitleRenderIrSeries(RenderIrState state)
        {
            var result = new List<(string PlotId, string Title, string ColorKey)>();
            lock (state.SyncRoot)
            {
                foreach (var series in state.SeriesByPlotId.Values)
                {
                    if (IsRenderIrActionPlot(series.Title))
                    {
                        result.Add((series.PlotId, series.Title, series.ColorKey));
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(series.Title))
                    {
                        result.Add((series.PlotId, series.Title, series.ColorKey));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Blank titles never match, so such series cannot bind to a line.
        /// </summary>
        private static int FindVisibleLineIndex(IReadOnlyList<IndicatorLine> lines, string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return -1;
            }

            for (var index = 0; index < lines.Count; index++)
            {
                if (lines[index].ShowInTitle && string.Equals(lines[index].Name, title, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// The prefix check is case-sensitive and ordinal.
        /// </summary>
        private static bool IsRenderIrActionPlot(string title)
        {
            return title.StartsWith("__action_expr_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false, with value NaN, when there is no state, the index is negative, the plot
        /// ID is unknown, the index is past the series, or the current value is null or invalid.
        /// The previous value is passed on unchecked; UpdateValue validates it before drawing an
        /// arrow.
        /// </summary>
        private static bool TryGetRenderIrSeriesValue(
            FormulaResult result,
            string plotId,
            int index,
            out double value,
            out double? previousValue)
        {
            value = double.NaN;
            previousValue = null;

            var state = result.RenderIrState;
            if (state is null || index < 0)
            {
                return false;
            }

            // The series values are read under the state's lock, the same lock used while building
            // the bindings.
            lock (state.SyncRoot)
            {
                if (!state.SeriesByPlotId.TryGetValue(plotId, out var series) || index >= series.Values.Count)
                {
                    return false;
                }

                var current = series.Values[index];
                if (current is null || !IndicatorLine.IsValidValue(current.Value))
                {
                    return false;
                }

                value = current.Value;
                if (index > 0 && index - 1 < series.Values.Count)
                {
                    previousValue = series.Values[index - 1];
                }

                return true;
            }
        }

        /// <summary>
        /// Lays out the title and values on one row. It switches to the compact title when the full
        /// title plus the values do not fit. The choice made during measure is stored in _compact
        /// and reused during arrange.
        /// </summary>
        private sealed class LegendContentPanel : Panel
        {
            private bool _compact;

            protected override Size MeasureOverride(Size availableSize)
            {
                // Children are measured with unlimited width so their full desired widths can be
                // compared with the space available.
                var unbounded = new Size(double.PositiveInfinity, availableSize.Height);
                foreach (var child in Children)
                {
                    child.Measure(unbounded);
                }

                var title = Children[0];
                // When the message is visible it takes the values' place in the width calculation
                // and in the layout.
                var values = Children[3].IsVisible ? Children[3] : Children[2];
                var fullWidth = title.DesiredSize.Width + values.DesiredSize.Width;
                // Compact mode needs the values to be visible. For example, with 200 available, a
                // title of 150 and values of 80 give 230 > 200, so the compact title is used.
                _compact = values.IsVisible && fullWidth > availableSize.Width;
                var firstRowChild = _compact ? Children[1] : title;
                var firstRowWidth = Math.Min(availableSize.Width, firstRowChild.DesiredSize.Width);
                // When there is room for wrapping, at a height of at least 28, a WrapPanel is
                // measured again at the leftover width. For example, 200 minus a compact title of
                // 60 leaves 140, so its items wrap into rows.
                if (_compact && values is WrapPanel && availableSize.Height >= 28)
                {
                    values.Measure(new Size(availableSize.Width - firstRowWidth, availableSize.Height));
                }

                // Reports no more width than is available and the height of the taller of the
                // first-row title and the values.
                var columnWidth = Math.Min(fullWidth, availableSize.Width);
                var height = Math.Max(firstRowChild.DesiredSize.Height, values.DesiredSize.Height);
                return new Size(columnWidth, height);
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                var title = Children[0];
                var compactTitle = Children[1];
                var values = Children[3].IsVisible ? Children[3] : Children[2];
                var firstRow = _compact ? compactTitle : title;
                var hidden = _compact ? title : compactTitle;
                var titleWidth = Math.Min(firstRow.DesiredSize.Width, finalSize.Width);
                // The unused title is arranged into an empty rect so it takes no space and draws
                // nothing.
                hidden.Arrange(default);
                firstRow.Arrange(new Rect(0, 0, titleWidth, finalSize.Height));
                // The values get whatever width is left after the title, which can be zero when
                // the title fills the row.
                values.Arrange(new Rect(titleWidth, 0, finalSize.Width - titleWidth, finalSize.Height));
                return finalSize;
            }
        }

        /// <summary>
        /// Holds one legend entry: a name, a value and a rise/fall arrow. It remembers the last
        /// inputs and texts so unchanged updates do not touch the controls.
        /// </summary>
        private sealed class LineValueGroup
        {
            /// <summary>
            /// Both arrow shapes are built once and shared by every group.
            /// </summary>
            private static readonly Geometry UpArrowGeometry = CreateArrowGeometry(true);
            private static readonly Geometry DownArrowGeometry = CreateArrowGeometry(false);
            private readonly TextBlock _nameText;
            private readonly TextBlock _valueText;
            private readonly Avalonia.Controls.Shapes.Path _arrowIcon;
            private string _displayName;
            private string _currentValueText = PlaceholderValueText;
            private string _currentFullValueText = PlaceholderValueText;
            private string? _currentToolTipText;
            private double? _lastValue;
            private double? _lastPrevValue;
            private bool _hasLastValue;
            /// <summary>
            /// int.MinValue never equals a real digit setting, so the first value after a clear is
            /// always formatted.
            /// </summary>
            private int _lastConfiguredDigit = int.MinValue;
            private ArrowDirection _currentArrowDirection;
            /// <summary>
            /// Starts true because the value text already shows the placeholder, so a first
            /// ClearValue changes nothing on screen.
            /// </summary>
            private bool _isCleared = true;

            public LineValueGroup(
                string name,
                string colorKey,
                int lineIndex,
                string? renderIrPlotId = null,
                double? opacity = null,
                string? tradeAction = null)
            {
                _displayName = name;
                _currentToolTipText = BuildToolTipText(name, PlaceholderValueText);
                LineIndex = lineIndex;
                RenderIrPlotId = renderIrPlotId;
                TradeAction = tradeAction;
                // The brush is resolved once from the colour key, the line index and the opacity.
                // Trade action groups then rebind both texts to their theme colour key.
                var brush = IndicatorBrushResolver.ResolveLineBrush(colorKey, lineIndex, opacity);

                Container = new FxStackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 0,
                    ClipToBounds = true,
                    IsVisible = tradeAction is null
                };

                _nameText = new FxTextBlock
                {
                    Text = string.IsNullOrEmpty(name) ? string.Empty : name + ":",
                    Foreground = brush,
                    Margin = new Thickness(0, 0, LineNameValueSpacing, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MinWidth = 0
                };
                _nameText.SetFontSizeKey(FontKeys.Smallest);

                _valueText = new FxTextBlock
                {
                    Text = PlaceholderValueText,
                    Foreground = brush,
                    Margin = new Thickness(0, 0, ValueArrowSpacing, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Left,
                    MinWidth = 0
                };
                _valueText.SetFontSizeKey(FontKeys.Smallest);
                if (tradeAction is not null)
                {
                    _nameText.BindForegroundBrush(colorKey);
                    _valueText.BindForegroundBrush(colorKey);
                }

                _arrowIcon = new Avalonia.Controls.Shapes.Path
                {
                    Width = 7,
                    Height = 9,
                    Stretch = Stretch.Fill,
                    IsVisible = false,
                    VerticalAlignment = VerticalAlignment.Center
                };
                _valueText.Text = PlaceholderValueText;
                ToolTip.SetTip(Container, _currentToolTipText);

                Container.Children.Add(_nameText);
                Container.Children.Add(_valueText);
                Container.Children.Add(_arrowIcon);
            }

            public int LineIndex { get; }

            public string? RenderIrPlotId { get; }

            public string? TradeAction { get; }

            public StackPanel Container { get; }

            public string ToolTipSegmentText => BuildToolTipText(_displayName, _currentFullValueText);

            /// <summary>
            /// Formats the value with the configured digit count and sets the arrow by comparing it
            /// with the previous value. Invalid values fall back to the placeholder.
            /// </summary>
            public void UpdateValue(double value, double? prevValue, string indicatorId, int configuredDigit)
            {
                if (!IndicatorLine.IsValidValue(value))
                {
                    ClearValue();
                    return;
                }

                // Shown before the duplicate check, so a trade group that was hidden by ClearValue
                // reappears whenever it gets a valid value.
                Container.IsVisible = true;
                // Skips the update when the value, the previous value and the digit count all
                // equal the last ones used.
                if (_hasLastValue &&
                    _lastValue.HasValue &&
                    value.Equals(_lastValue.Value) &&
                    Nullable.Equals(prevValue, _lastPrevValue) &&
                    _lastConfiguredDigit == configuredDigit)
                {
                    return;
                }

                _lastValue = value;
                _lastPrevValue = prevValue;
                _lastConfiguredDigit = configuredDigit;
                _hasLastValue = true;
                _isCleared = false;

                var valueText = IndicatorTitleDisplayResolver.FormatLineValue(indicatorId, value, configuredDigit);
                UpdateValueText(valueText);
                _currentFullValueText = valueText;

                // For example, 10.5 after 10.2 shows an up arrow, 10.2 after 10.5 a down arrow,
                // and equal values or an invalid or missing previous value show none.
                if (prevValue is not null && IndicatorLine.IsValidValue(prevValue.Value))
                {
                    if (value > prevValue.Value)
                    {
                        UpdateArrow(ArrowDirection.Up);
                    }
                    else if (value < prevValue.Value)
                    {
                        UpdateArrow(ArrowDirection.Down);
                    }
                    else
                    {
                        UpdateArrow(ArrowDirection.None);
                    }
                }
                else
                {
                    UpdateArrow(ArrowDirection.None);
                }
            }

            /// <summary>
            /// Trade action groups hide when they have no value, while other groups stay visible
            /// with the placeholder. The cached inputs are always reset, but the controls are
            /// updated only once per clear.
            /// </summary>
            public void ClearValue()
            {
                if (TradeAction is not null)
                {
                    Container.IsVisible = false;
                }

                _hasLastValue = false;
                _lastValue = null;
                _lastPrevValue = null;
                _lastConfiguredDigit = int.MinValue;
                if (_isCleared)
                {
                    return;
                }

                _isCleared = true;
                UpdateValueText(PlaceholderValueText);
                _currentFullValueText = PlaceholderValueText;
                UpdateArrow(ArrowDirection.None);
            }

            /// <summary>
            /// Rebuilds the label only when the name changes. ToolTipSegmentText picks up the new
            /// name on its next read.
            /// </summary>
            public void UpdateName(string name)
            {
                if (_displayName == name)
                {
                    return;
                }

                _displayName = name;
                _nameText.Text = string.IsNullOrEmpty(name) ? string.Empty : name + ":";
            }

            private void UpdateValueText(string text)
            {
                if (_currentValueText == text)
                {
                    return;
                }

                _currentValueText = text;
                _valueText.Text = text;
            }

            public void UpdateToolTipText(string text)
            {
                if (_currentToolTipText == text)
                {
                    return;
                }

                _currentToolTipText = text;
                ToolTip.SetTip(Container, text);
            }

            private static string BuildToolTipText(string name, string valueText)
            {
                // Without a name, the tooltip segment is just the value text.
                return string.IsNullOrWhiteSpace(name) ? valueText : name + ": " + valueText;
            }

            private void UpdateArrow(ArrowDirection direction)
            {
                // The initial direction is None with the arrow hidden, so the first None request
                // leaves the controls untouched.
                if (_currentArrowDirection == direction)
                {
                    return;
                }

                _currentArrowDirection = direction;
                switch (direction)
                {
                    case ArrowDirection.Up:
                        _arrowIcon.Data = UpArrowGeometry;
                        // The fill is rebound to the rise or fall theme brush each time the
                        // direction changes.
                        _arrowIcon.BindFillBrush("Brush.DataRise");
                        _arrowIcon.IsVisible = true;
                        break;
                    case ArrowDirection.Down:
                        _arrowIcon.Data = DownArrowGeometry;
                        _arrowIcon.BindFillBrush("Brush.DataFall");
                        _arrowIcon.IsVisible = true;
                        break;
                    default:
                        _arrowIcon.IsVisible = false;
                        break;
                }
            }

            /// <summary>
            /// Both shapes fit the 7 by 9 box of the Path and are stretched to fill it. The up
            /// arrow has its tip at the top centre (3.5, 0), a head down to y 5 and a shaft from x
            /// 2.4 to 4.6. The down arrow is the same shape flipped, with its tip at (3.5, 9).
            /// </summary>
            private static Geometry CreateArrowGeometry(bool isUp)
            {
                var geometry = new StreamGeometry();
                using var ctx = geometry.Open();

                if (isUp)
                {
                    ctx.BeginFigure(new Point(3.5, 0), isFilled: true);
                    ctx.LineTo(new Point(7, 5), isStroked: true);
                    ctx.LineTo(new Point(4.6, 5), isStroked: true);
                    ctx.LineTo(new Point(4.6, 9), isStroked: true);
                    ctx.LineTo(new Point(2.4, 9), isStroked: true);
                    ctx.LineTo(new Point(2.4, 5), isStroked: true);
                    ctx.LineTo(new Point(0, 5), isStroked: true);
                }
                else
                {
                    ctx.BeginFigure(new Point(2.4, 0), isFilled: true);
                    ctx.LineTo(new Point(4.6, 0), isStroked: true);
                    ctx.LineTo(new Point(4.6, 4), isStroked: true);
                    ctx.LineTo(new Point(7, 4), isStroked: true);
                    ctx.LineTo(new Point(3.5, 9), isStroked: true);
                    ctx.LineTo(new Point(0, 4), isStroked: true);
                    ctx.LineTo(new Point(2.4, 4), isStroked: true);
                }

                // Closing the figure joins the last point back to the start, so the filled outline
                // is complete.
                ctx.EndFigure(true);
                return geometry;
            }

            /// <summary>
            /// None hides the arrow; Up and Down pick the shape and the rise or fall brush.
            /// </summary>
            private enum ArrowDirection
            {
                None,
                Up,
                Down
            }
        }
    }
}
