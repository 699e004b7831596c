/*
 * Holds most of the widget's runtime behaviour outside layout. It paints the header snapshot into
 * the inline header and the panel title overlay. It switches periods by showing exactly one of the
 * lazily created trend, candle and tick children and stopping the feeds of the others. It routes
 * toolbar buttons to the drawing toolbar, the indicator library drawer and chart settings.
 * Indicator library hosts exist per profile kind and forward view events here; toggles and
 * settings go to the matching child, while orders fall back to the preference service when that
 * child is absent. ComboChartHeaderSnapshotBuilder turns quote fields into header texts and brush
 * keys.
 */
using GalvaRia.Business;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Settings.Shell;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets.Chart;
using ChartCandleWidget = GalvaRia.Widgets.Chart.CandleChartWidget;
using ChartIndicatorLibraryView = GalvaRia.Widgets.Chart.IndicatorLibraryView;
using ChartTrendWidget = GalvaRia.Widgets.Chart.TrendChartWidget;
using ServiceFields = GalvaRia.ServiceBase.MarketData.QuoteFields;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.AI;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.FutureSecurityList;
using Widget = GalvaRia.Business.Layout.Widget;

namespace GalvaRia.Widgets.ComboChart;

public sealed partial class ComboChartWidget
{
    /// <summary>
    /// 刷新组合图头部展示。
    /// </summary>
    private void RefreshHeaderView()
    {
        // A snapshot without a usable security clears both strips. Otherwise both strips are
        // painted from the same snapshot and the panel title becomes the snapshot name;
        // TitleChanged is raised only if the trimmed name differs from the current one.
        if (Security.IsNullOrBad(_headerSnapshot.Security))
        {
            ApplyHeaderEmptyState();
            return;
        }

        ApplyInlineHeaderSnapshot();
        ApplyPanelTitleSnapshot();
        UpdatePanelTitle(_headerSnapshot.Name);
    }

    /// <summary>
    /// 无 Security 时同时清空内联条与面板标题条的各段文案、颜色与箭头。
    /// </summary>
    private void ApplyHeaderEmptyState()
    {
        // The inline name shows a prompt while the panel title name is left blank, and
        // UpdatePanelTitle with an empty string clears the title reported to the host. Tooltips
        // are removed so no stale quote description remains.
        _headerNameBlock.Text = "请选择合约";
        _headerNameBlock.Foreground = Themes.Brushes["Brush.TextPrimary"];
        _headerLatestBlock.Text = "--";
        _headerLatestBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
        _headerRiseAmountBlock.Text = "--";
        _headerRiseAmountBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
        _headerRisePercentageBlock.Text = "--";
        _headerRisePercentageBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
        _headerRiseDirectionIcon.IsVisible = false;
        _panelTitleNameBlock.Text = string.Empty;
        _panelTitleLatestBlock.Text = "--";
        _panelTitleLatestBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
        _panelTitleRiseAmountBlock.Text = "--";
        _panelTitleRiseAmountBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
        _panelTitleRisePercentageBlock.Text = "--";
        _panelTitleRisePercentageBlock.Foreground = Themes.Brushes["Brush.TextSecondary"];
        _panelTitleRiseDirectionIcon.IsVisible = false;
        ToolTip.SetTip(_headerContent, null);
        ToolTip.SetTip(_panelTitleContent, null);
        UpdatePanelTitle(string.Empty);
    }

    /// <summary>
    /// The DIY overlay owns either the standalone runtime title or the
    /// title-row quote. Keeping both visible duplicates the same identity.
    /// </summary>
    private void RefreshHeaderIdentityPresentation()
    {
        // The inline header is shown when the host is not displaying the runtime title, or when
        // the panel title overlay had to hide its change group. In the second case only the quote
        // part appears, because the name block follows runtimeTitleVisible alone. Example: host
        // shows the title and the overlay fits, so the header is hidden; once the overlay is too
        // narrow, the header shows without its name and repeats the quote.
        bool runtimeTitleVisible = !_isRuntimeTitleDisplayedByHost;
        _headerBorder.IsVisible = runtimeTitleVisible || _isPanelTitleQuoteClipped;
        _headerNameBlock.IsVisible = runtimeTitleVisible;
    }

    /// <summary>
    /// 把最近一份头部快照应用到内联品种条的文本、颜色与方向箭头。
    /// </summary>
    private void ApplyInlineHeaderSnapshot()
    {
        // The name colour comes from RefreshSecurityNameBrushes, not from the snapshot; the quote
        // mark and watch list handlers call the same method.
        _headerNameBlock.Text = _headerSnapshot.Name;
        RefreshSecurityNameBrushes();
        _headerLatestBlock.Text = _headerSnapshot.LatestText;
        _headerLatestBlock.Foreground = Themes.Brushes[_headerSnapshot.LatestBrushKey];
        _headerRiseAmountBlock.Text = _headerSnapshot.RiseAmountText;
        _headerRiseAmountBlock.Foreground = Themes.Brushes[_headerSnapshot.RiseAmountBrushKey];
        _headerRisePercentageBlock.Text = _headerSnapshot.RisePercentageText;
        _headerRisePercentageBlock.Foreground = Themes.Brushes[_headerSnapshot.RisePercentageBrushKey];
        // The arrow follows the percentage's brush key and text, so its direction always agrees
        // with the percentage colour.
        ApplyRiseDirectionIcon(
            _headerRiseDirectionIcon,
            _headerSnapshot.RisePercentageBrushKey,
            _headerSnapshot.RisePercentageText);
        ToolTip.SetTip(_headerContent, HeaderQuoteDescription());
    }

    /// <summary>绘制到主题 Tab 条上的只读标题栏：必须与内联条同样刷新颜色与方向箭头。</summary>
    private void ApplyPanelTitleSnapshot()
    {
        // Paints the overlay strip with the same values as the inline header;
        // RefreshSecurityNameBrushes colours both name blocks.
        _panelTitleNameBlock.Text = _headerSnapshot.Name;
        RefreshSecurityNameBrushes();
        _panelTitleLatestBlock.Text = _headerSnapshot.LatestText;
        _panelTitleLatestBlock.Foreground = Themes.Brushes[_headerSnapshot.LatestBrushKey];
        _panelTitleRiseAmountBlock.Text = _headerSnapshot.RiseAmountText;
        _panelTitleRiseAmountBlock.Foreground = Themes.Brushes[_headerSnapshot.RiseAmountBrushKey];
        _panelTitleRisePercentageBlock.Text = _headerSnapshot.RisePercentageText;
        _panelTitleRisePercentageBlock.Foreground = Themes.Brushes[_headerSnapshot.RisePercentageBrushKey];
        ApplyRiseDirectionIcon(
            _panelTitleRiseDirectionIcon,
            _headerSnapshot.RisePercentageBrushKey,
            _headerSnapshot.RisePercentageText);
        ToolTip.SetTip(_panelTitleContent, HeaderQuoteDescription());
    }

    /// <summary>
    /// 按自选/标记状态刷新两处品种名的颜色。
    /// </summary>
    private void RefreshSecurityNameBrushes()
    {
        // Returns early when no security is shown, leaving the empty-state brushes. Both name
        // blocks always receive the same brush.
        if (Security.IsNullOrBad(_headerSnapshot.Security))
        {
            return;
        }

        string brushKey = ResolveHeaderSecurityNameBrushKey();
        IBrush brush = Themes.Brushes[brushKey];
        _headerNameBlock.Foreground = brush;
        _panelTitleNameBlock.Foreground = brush;
    }

    private string ResolveHeaderSecurityNameBrushKey()
    {
        return FieldColorKeyConverter.ResolveSecurityNameBrushKey(_headerSnapshot.Security, false);
    }

    private string HeaderQuoteDescription()
    {
        // Tooltip text: name and code on the first line, then the latest, change and percentage
        // texts exactly as displayed, "--" included.
        return $"{_headerSnapshot.Name}  {_headerSnapshot.Security.Code}" +
               $"\n现价：{_headerSnapshot.LatestText}  涨跌：{_headerSnapshot.RiseAmountText}  涨幅：{_headerSnapshot.RisePercentageText}";
    }

    private void ApplyHeaderTypography()
    {
        // The inline blocks and the overlay value blocks use the smaller font at medium weight,
        // and the numeric ones get the fx-number-text class. The overlay name is styled separately
        // with the normal font size. The constructor's theme token binding calls this again, so
        // sizes follow theme changes.
        ApplyHeaderTextTypography(_headerNameBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: false);
        ApplyHeaderTextTypography(_headerLatestBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
        ApplyHeaderTextTypography(_headerRiseAmountBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
        ApplyHeaderTextTypography(_headerRisePercentageBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
        ApplyHeaderTextTypography(_panelTitleLatestBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
        ApplyHeaderTextTypography(_panelTitleRiseAmountBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
        ApplyHeaderTextTypography(_panelTitleRisePercentageBlock, FontKeys.Smaller, FontWeight.Medium, useNumericFont: true);
        ApplyPanelTitleNameTypography();
    }

    private static void ApplyHeaderTextTypography(
        TextBlock textBlock,
        string fontSizeKey,
        FontWeight fontWeight,
        bool useNumericFont)
    {
        // The size is written with SetCurrentValue after the binder flag is set. The line height
        // is the font size plus HeaderTextLineHeightPadding, so a 12 font gets an 18 line height.
        // Classes.Set only adds the class and nothing here removes it.
        FxComponentThemeBinder.SetPreserveFontSizeBinding(textBlock, true);
        textBlock.SetCurrentValue(TextBlock.FontSizeProperty, Themes.Fonts[fontSizeKey]);
        textBlock.FontWeight = fontWeight;
        textBlock.LineHeight = Themes.Fonts[fontSizeKey] + HeaderTextLineHeightPadding;
        if (useNumericFont)
        {
            textBlock.Classes.Set("fx-number-text", true);
        }
    }

    private void ApplyPanelTitleNameTypography()
    {
        FxComponentThemeBinder.SetPreserveFontSizeBinding(_panelTitleNameBlock, true);
        _panelTitleNameBlock.SetCurrentValue(TextBlock.FontSizeProperty, Themes.Fonts[FontKeys.Normal]);
        _panelTitleNameBlock.FontWeight = FontWeight.Medium;
        _panelTitleNameBlock.LineHeight = Themes.Fonts[FontKeys.Normal] + HeaderTextLineHeightPadding;
    }

    /// <summary>
    /// 根据涨跌配色分支切换方向箭头图标。
    /// 持平或价格缺失时隐藏箭头。
    /// </summary>
    private static void ApplyRiseDirectionIcon(
        GalvaRiaIcon icon,
        string? brushKey,
        string? risePercentageText)
    {
        // Direction comes from the brush key alone: DataRise gives an up arrow and DataFall a down
        // arrow, while any other key hides the icon. The icon also hides for blank or "--"
        // percentage text, so an arrow never stands beside missing data.
        string? iconKey = brushKey switch
        {
            "Brush.DataRise" => IconKeys.FillArrowUp,
            "Brush.DataFall" => IconKeys.FillArrowDown,
            _ => null
        };

        if (iconKey == null || string.IsNullOrWhiteSpace(risePercentageText) || risePercentageText == "--")
        {
            icon.IsVisible = false;
            return;
        }

        icon.IconKey = iconKey;
        // brushKey can only be DataRise or DataFall at this point, so fill and hover both take the
        // matching rise or fall brush.
        string colorKey = string.Equals(brushKey, "Brush.DataFall", StringComparison.Ordinal)
            ? "Brush.DataFall"
            : "Brush.DataRise";
        icon.FillColorKey = colorKey;
        icon.HoverFillResourceKey = colorKey;
        icon.IsVisible = true;
    }

    private static TextBlock CreateHeaderTextBlock()
    {
        // Single line, no wrapping and ellipsis trimming; QuoteTitleGrid depends on the trimming
        // to shorten the name once its MaxWidth is capped.
        return new FxTextBlock
        {
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static TextBlock CreateHeaderNumericTextBlock()
    {
        TextBlock textBlock = CreateHeaderTextBlock();
        // Binds the font family as a dynamic resource, so numeric blocks follow changes to that
        // font resource.
        textBlock.Bind(TextBlock.FontFamilyProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(FontKeys.JALSAVANJinRongTi));
        return textBlock;
    }

    private static TextBlock CreatePanelTitleNameTextBlock()
    {
        // Same settings as CreateHeaderTextBlock; the overlay name gets its own typography in
        // ApplyPanelTitleNameTypography.
        return new FxTextBlock
        {
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// 当品种标题数据发生变化时更新面板标题。
    /// </summary>
    private void UpdatePanelTitle(string? title)
    {
        // Null becomes empty and surrounding spaces are trimmed before comparing, so " X "
        // followed by "X" raises TitleChanged only once. CurrentTitle returns this normalized
        // value.
        string normalized = title?.Trim() ?? string.Empty;
        if (_currentPanelTitle == normalized)
        {
            return;
        }

        _currentPanelTitle = normalized;
        TitleChanged?.Invoke(_currentPanelTitle);
    }

    private string ResolveCurrentChartCbasPageName()
    {
        // Uses the selected period's definition when it resolves. Otherwise it falls back to
        // whichever child is visible and treats anything that is not trend as candle.
        if (TryResolveDefinition(_selectedPeriodKey, out ComboChartPeriodDefinition? definition)
            && definition != null)
        {
            return ResolveChartCbasPageName(definition.IsTrend, definition.IsTick);
        }

        return GetActiveChartWidget() is ChartTrendWidget
            ? TrendChartCbasPageName
            : CandleChartCbasPageName;
    }

    private static string ResolveChartCbasPageName(bool isTrend, bool isTick)
    {
        // Trend takes precedence over tick when both flags are set.
        if (isTrend)
        {
            return TrendChartCbasPageName;
        }

        return isTick ? TickChartCbasPageName : CandleChartCbasPageName;
    }

    private static void ReportChartAction(
        string pageName,
        params string[] actionPath)
    {
        Cbas.ReportAction(pageName, actionPath);
    }

    private void OnPeriodTabInvoked(string key)
    {
        // Unknown keys are ignored. Clicking the tab that is already selected skips reporting and
        // reselection, but the focus step below still runs, so clicking the current candle period
        // again still focuses its drawing canvas.
        if (!TryResolveDefinition(key, out ComboChartPeriodDefinition? definition) || definition == null)
        {
            return;
        }

        if (!string.Equals(_selectedPeriodKey, definition.Key, StringComparison.OrdinalIgnoreCase))
        {
            ReportChartAction(
                ResolveChartCbasPageName(definition.IsTrend, definition.IsTick),
                ChartPeriodCbasActionGroup,
                definition.Text);
            ApplySelectedPeriod(definition, broadcast: true);
        }

        // 分时/Tick 周期或指标库打开时不转移焦点；其余 K 线周期被单击时，
        // 把键盘焦点带到 K 线绘图画布，支持随后的 Delete 删除选中绘图。
        // 始终按当前点击的周期判定，不复用当前可见子图。
        if (definition.IsTrend || definition.IsTick || _isIndicatorSelectorOpen)
        {
            return;
        }

        // For a candle period, ApplySelectedPeriod above has already created and shown
        // _candleWidget.
        if (_candleWidget is ChartCandleWidget activeCandleWidget)
        {
            activeCandleWidget.FocusDrawingControl();
        }
    }

    private void OnPeriodSettingsRequested()
    {
        // Only one settings window exists at a time; a second request brings the open one to the
        // front. The window receives the shared settings service, the current settings, all
        // definitions including those hidden from the tabs, and the selected key. The security
        // setter later pushes refreshed definitions to it through RefreshAvailableDefinitions.
        ReportChartAction(
            ResolveCurrentChartCbasPageName(),
            ChartPeriodCbasActionGroup,
            "周期设置");
        if (_periodSettingsWindow is { } existing)
        {
            WindowActivationHelper.BringToFront(existing);
            return;
        }

        var window = new CustomPeriodSettingsWindow(
            _periodSettingsService,
            _periodSettings,
            _allPeriodDefinitions,
            _selectedPeriodKey);
        _periodSettingsWindow = window;
        window.Closed += OnPeriodSettingsWindowClosed;
        // The window is shown as an owned window when the top level is a Window, and unowned
        // otherwise.
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }
    }

    private void OnPeriodSettingsWindowClosed(object? sender, EventArgs e)
    {
        // Unhooks itself, and clears the field only when the closed window is still the tracked
        // one.
        if (sender is CustomPeriodSettingsWindow window)
        {
            window.Closed -= OnPeriodSettingsWindowClosed;
            if (ReferenceEquals(_periodSettingsWindow, window))
            {
                _periodSettingsWindow = null;
            }
        }
    }

    private void ClosePeriodSettingsWindow()
    {
        // Unsubscribing and clearing the field before Close keeps the Closed event from
        // re-entering OnPeriodSettingsWindowClosed.
        if (_periodSettingsWindow is not { } window)
        {
            return;
        }

        window.Closed -= OnPeriodSettingsWindowClosed;
        _periodSettingsWindow = null;
        window.Close();
    }

    private void OnToolbarButtonClicked(ChartToolbarWidget.ToolButton button)
    {
        // Handles the three known buttons here, then forwards every click, handled or not, through
        // ToolbarButtonClicked.
        if (button == ChartToolbarWidget.ToolButton.DrawLinePanelBtn)
        {
            ReportChartAction(
                ResolveCurrentChartCbasPageName(),
                ChartToolbarCbasActionGroup,
                "画线");
            ToggleDrawingToolbar();
        }
        else if (button == ChartToolbarWidget.ToolButton.ShowIndicatorPanelBtn)
        {
            ReportChartAction(
                ResolveCurrentChartCbasPageName(),
                ChartToolbarCbasActionGroup,
                "指标");
            ToggleIndicatorSelector();
        }
        else if (button == ChartToolbarWidget.ToolButton.Settings)
        {
            ReportChartAction(
                ResolveCurrentChartCbasPageName(),
                ChartToolbarCbasActionGroup,
                "图表设置");
            OpenChartBaseSettings();
        }

        ToolbarButtonClicked?.Invoke(button);
    }

    private void OpenChartBaseSettings()
    {
        SystemSettingsWindow.ShowFor(
            this,
            SettingsContentTabId.ChartBase,
            WindowStartupLocation.CenterOwner);
    }

    /// <summary>
    /// 切换画线工具栏可见性，并同步到所有已创建的子图。
    /// </summary>
    private void ToggleDrawingToolbar()
    {
        // Reads the current state from the visible chart child and flips it. With no visible trend
        // or candle child, as when tick is selected, the click does nothing. The shared
        // _isDrawingToolbarHidden flag is updated first because ApplyDrawingToolbarVisibility
        // pushes that state to both children and SyncToolbarButtonStates reads it for the
        // highlight. The change is then announced for persistence.
        Widget? activeWidget = GetActiveChartWidget();
        bool? drawingVisible = activeWidget switch
        {
            ChartCandleWidget candleWidget => candleWidget.IsDrawingToolbarVisible,
            ChartTrendWidget trendWidget => trendWidget.IsDrawingToolbarVisible,
            _ => null
        };
        if (drawingVisible == null)
        {
            return;
        }

        bool nextVisible = !drawingVisible.Value;
        _isDrawingToolbarHidden = !nextVisible;
        ApplyDrawingToolbarVisibility(nextVisible);
        SyncToolbarButtonStates();
        NotifyWidgetConfigChanged();
    }

    /// <summary>
    /// 在壳级抽屉中打开或关闭当前周期对应的指标库。
    /// </summary>
    private void ToggleIndicatorSelector()
    {
        // The library opens only in a shell drawer, so nothing changes when the top level is not a
        // CalreVioShellDrawerHost or the selected period has no host (tick). Closing from here
        // passes runCancelAction false, so CloseIndicatorSelector runs
        // HandleIndicatorSelectorClosed itself.
        if (TopLevel.GetTopLevel(this) is not CalreVioShellDrawerHost)
        {
            return;
        }
        IIndicatorSelectorHost? activeHost = GetActiveIndicatorSelectorHost();
        if (activeHost == null)
        {
            return;
        }

        if (!_isIndicatorSelectorOpen)
        {
            OpenIndicatorSelector(activeHost);
        }
        else
        {
            CloseIndicatorSelector(runCancelAction: false);
        }

        SyncToolbarButtonStates();
        NotifyWidgetConfigChanged();
    }

    private void WireIndicatorLibraryHost(IndicatorLibraryHost host)
    {
        // The host re-raises its view's events with itself attached, so one set of handlers serves
        // both the trend and candle hosts.
        host.IndicatorToggled += OnIndicatorLibraryIndicatorToggled;
        host.IndicatorOrderChanged += OnIndicatorLibraryOrderChanged;
        host.IndicatorSettingsRequested += OnIndicatorLibrarySettingsRequested;
        host.CloseRequested += OnIndicatorSelectorCloseRequested;
        host.ChartProfileRequested += OnIndicatorLibraryProfileRequested;
    }

    private IndicatorLibraryHost EnsureIndicatorLibraryHost(ChartIndicatorProfileKind profileKind)
    {
        // One host per profile kind, created on first use and reused afterwards; any kind other
        // than Trend maps to the candle host.
        IndicatorLibraryHost? host = profileKind == ChartIndicatorProfileKind.Trend
            ? _trendIndicatorLibraryHost
            : _candleIndicatorLibraryHost;
        if (host != null)
        {
            return host;
        }

        host = new IndicatorLibraryHost(profileKind);
        WireIndicatorLibraryHost(host);
        if (profileKind == ChartIndicatorProfileKind.Trend)
        {
            _trendIndicatorLibraryHost = host;
        }
        else
        {
            _candleIndicatorLibraryHost = host;
        }

        return host;
    }

    private void OnIndicatorLibraryIndicatorToggled(
        IndicatorLibraryHost host,
        string indicatorId,
        bool isChecked)
    {
        if (_isDisposed)
        {
            return;
        }

        // Ensure creates the matching chart child, hidden, if it does not exist yet, so a toggle
        // on the other profile works before that period has ever been shown. The checkbox is then
        // set to whatever the child reports, so a toggle the child rejects shows unchecked. For an
        // unexpected child type the requested state is kept.
        Widget chartWidget = host.ProfileKind == ChartIndicatorProfileKind.Trend
            ? EnsureTrendWidget()
            : EnsureCandleWidget();
        bool success = chartWidget switch
        {
            ChartTrendWidget trendWidget => trendWidget.ApplyIndicatorLibraryToggle(indicatorId, isChecked),
            ChartCandleWidget candleWidget => candleWidget.ApplyIndicatorLibraryToggle(indicatorId, isChecked),
            _ => isChecked
        };
        host.IndicatorSelectorView.SetIndicatorChecked(indicatorId, success);
    }

    private void OnIndicatorLibraryOrderChanged(
        IndicatorLibraryHost host,
        IReadOnlyList<string> mainOrderIds,
        IReadOnlyList<string> viceOrderIds)
    {
        if (_isDisposed)
        {
            return;
        }

        // An existing child applies the order itself. Without one, the order is written to the
        // preference service under the widget's scope, so it is still saved before that child
        // exists.
        if (host.ProfileKind == ChartIndicatorProfileKind.Trend
            && _trendWidget is ChartTrendWidget trendWidget)
        {
            trendWidget.ApplyIndicatorLibraryOrder(mainOrderIds, viceOrderIds);
            return;
        }

        if (host.ProfileKind == ChartIndicatorProfileKind.Candle
            && _candleWidget is ChartCandleWidget candleWidget)
        {
            candleWidget.ApplyIndicatorLibraryOrder(mainOrderIds, viceOrderIds);
            return;
        }

        _chartPreferenceService.SaveIndicatorOrder(
            _preferenceScopeId,
            host.ProfileKind == ChartIndicatorProfileKind.Trend
                ? ChartPreferenceKind.Trend
                : ChartPreferenceKind.Candle,
            mainOrderIds,
            viceOrderIds);
    }

    private void OnIndicatorLibrarySettingsRequested(IndicatorLibraryHost host, string indicatorId)
    {
        if (_isDisposed)
        {
            return;
        }

        // Like a toggle, a settings request creates the matching child if needed and opens that
        // child's settings for the indicator.
        Widget chartWidget = host.ProfileKind == ChartIndicatorProfileKind.Trend
            ? EnsureTrendWidget()
            : EnsureCandleWidget();
        switch (chartWidget)
        {
            case ChartTrendWidget trendWidget:
                trendWidget.OpenIndicatorLibrarySettings(indicatorId);
                break;
            case ChartCandleWidget candleWidget:
                candleWidget.OpenIndicatorLibrarySettings(indicatorId);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// 仅通过 TopLevel 上的壳级右侧抽屉打开指标库面板，不在品种页内叠加模态。
    /// </summary>
    private void OpenIndicatorSelector(IIndicatorSelectorHost activeHost, bool preserveOpenState = false)
    {
        // Reconfigures a library host from preferences before showing it. It opens the view in the
        // shell drawer with HandleIndicatorSelectorClosed as the cancel action, resets the search
        // state and marks the selector open. ApplySelectedPeriod and
        // OnIndicatorLibraryProfileRequested pass preserveOpenState true when they re-point a
        // drawer that is already open.
        if (TopLevel.GetTopLevel(this) is not CalreVioShellDrawerHost shellDrawerHost)
        {
            LogHelper.Quote.LogError($"[{nameof(ComboChartWidget)}] {nameof(OpenIndicatorSelector)} failed: shell drawer host not found.");
            return;
        }
        // Hosts of other IIndicatorSelectorHost types are shown as they are, without
        // reconfiguration.
        if (activeHost is IndicatorLibraryHost libraryHost)
        {
            ConfigureIndicatorLibraryHost(libraryHost, libraryHost.ProfileKind);
        }

        ChartIndicatorLibraryView selectorView = activeHost.IndicatorSelectorView;
        shellDrawerHost.OpenShellDrawer(new GalvaRiaShellDrawerRequest(selectorView)
        {
            DrawerWidth = selectorView.PreferredHostWidth,
            CancelAction = HandleIndicatorSelectorClosed,
            ChromeMode = GalvaRiaShellDrawerChromeMode.ContentOnly,
            PreserveOpenState = preserveOpenState
        });
        selectorView.ResetSearchState();
        _isIndicatorSelectorOpen = true;
    }

    private void CloseIndicatorSelector(bool runCancelAction)
    {
        // With runCancelAction true, the cancel action registered in OpenIndicatorSelector is left
        // to the drawer. With false, HandleIndicatorSelectorClosed is called here; this also
        // happens without a shell host, so the open flag and toolbar are still reset.
        if (TopLevel.GetTopLevel(this) is CalreVioShellDrawerHost shellDrawerHost)
        {
            shellDrawerHost.CloseShellDrawer(runCancelAction);
        }

        if (!runCancelAction)
        {
            HandleIndicatorSelectorClosed();
        }
    }

    /// <summary>
    /// 组合图对外维持一个统一的画线工具栏开关，但内部必须同时同步两个宿主控件的唯一权威状态。
    /// 若只驱动当前可见子控件，会出现「另一个周期页面也显示成开启」以及切页后出现工具栏的间歇性失效。
    /// </summary>
    private void ApplyDrawingToolbarVisibility(bool visible)
    {
        // Children not created yet receive the state later, because EnsureTrendWidget and
        // EnsureCandleWidget pass !_isDrawingToolbarHidden when they build them.
        if (_candleWidget is ChartCandleWidget candleWidget)
        {
            candleWidget.SetDrawingToolbarVisible(visible);
        }

        if (_trendWidget is ChartTrendWidget trendWidget)
        {
            trendWidget.SetDrawingToolbarVisible(visible);
        }
    }

    /// <summary>
    /// 同步工具栏指标与画线按钮的启用和高亮状态；Tick 周期不提供指标库。
    /// </summary>
    private void SyncToolbarButtonStates()
    {
        // GetActiveIndicatorSelectorHost may create a library host as a side effect. The indicator
        // button is enabled for any period other than tick and lit only while the drawer is open.
        // The draw button is lit when a trend or candle child is visible and the drawing toolbar
        // is not hidden. Example: with tick selected, the indicator button is disabled and unlit,
        // and the draw button is unlit.
        bool indicatorButtonEnabled = GetActiveIndicatorSelectorHost() != null;
        bool hasActiveChartWidget = GetActiveChartWidget() != null;
        _toolbar.SetButtonEnabled(
            ChartToolbarWidget.ToolButton.ShowIndicatorPanelBtn,
            indicatorButtonEnabled);
        _toolbar.SetButtonActive(
            ChartToolbarWidget.ToolButton.ShowIndicatorPanelBtn,
            indicatorButtonEnabled && _isIndicatorSelectorOpen);
        _toolbar.SetButtonActive(
            ChartToolbarWidget.ToolButton.DrawLinePanelBtn,
            hasActiveChartWidget && !_isDrawingToolbarHidden);
    }

    private Widget? GetActiveChartWidget()
    {
        // Trend is checked before candle. The tick view is never returned, so callers that care
        // about it check _tickView first themselves.
        if (_trendWidget?.IsVisible == true)
        {
            return _trendWidget;
        }

        if (_candleWidget?.IsVisible == true)
        {
            return _candleWidget;
        }

        return null;
    }

    private IIndicatorSelectorHost? GetActiveIndicatorSelectorHost()
    {
        // The selected period decides the profile, not the visible child: tick gives null, trend
        // the trend host and every other period the candle host. Only when the key does not
        // resolve does the method fall back to whichever child is visible.
        if (TryResolveDefinition(_selectedPeriodKey, out ComboChartPeriodDefinition? definition)
            && definition != null)
        {
            if (definition.IsTick)
            {
                return null;
            }

            return EnsureIndicatorLibraryHost(definition.IsTrend
                ? ChartIndicatorProfileKind.Trend
                : ChartIndicatorProfileKind.Candle);
        }

        if (_trendWidget?.IsVisible == true)
        {
            return EnsureIndicatorLibraryHost(ChartIndicatorProfileKind.Trend);
        }

        if (_candleWidget?.IsVisible == true)
        {
            return EnsureIndicatorLibraryHost(ChartIndicatorProfileKind.Candle);
        }

        return null;
    }

    private void RefreshIndicatorLibraryHosts()
    {
        // Reconfigures only the host for the current period; used after security or preference
        // changes while the drawer is open.
        if (GetActiveIndicatorSelectorHost() is not IndicatorLibraryHost host)
        {
            return;
        }
        ConfigureIndicatorLibraryHost(host, host.ProfileKind);
    }

    private void ConfigureIndicatorLibraryHost(
        IndicatorLibraryHost host,
        ChartIndicatorProfileKind profileKind)
    {
        // Reads the stored preference for this scope and profile and joins main and vice ids into
        // one saved list. The layout counts as saved when the preference says so or any ids exist;
        // then those ids seed the profile resolver, otherwise null is passed, and for trend the
        // last argument is true. The view receives the available and active ids, both stored
        // orders, the security and the raw saved ids. Example: main [A] and vice [B, C] give [A,
        // B, C], treated as saved even when the flag is false.
        ChartDisplayPreference preference =
            _chartPreferenceService.GetPreference(
                _preferenceScopeId,
                profileKind == ChartIndicatorProfileKind.Trend
                    ? ChartPreferenceKind.Trend
                    : ChartPreferenceKind.Candle);
        IReadOnlyList<string> savedIndicatorIds =
            preference.ActiveMainIndicatorIds.Concat(preference.ActiveViceIndicatorIds).ToList();
        bool hasSavedIndicatorLayout = preference.HasSavedIndicatorLayout
                                       || savedIndicatorIds.Count > 0;
        ChartIndicatorProfile profile = profileKind == ChartIndicatorProfileKind.Trend
            ? ChartIndicatorProfileResolver.ResolveTrendProfile(
                _security,
                null,
                hasSavedIndicatorLayout ? savedIndicatorIds : null,
                !hasSavedIndicatorLayout)
            : ChartIndicatorProfileResolver.ResolveCandleProfile(
                _security,
                null,
                hasSavedIndicatorLayout ? savedIndicatorIds : null);
        host.IndicatorSelectorView.ConfigureIndicators(
            profileKind,
            profile.AvailableIndicatorIds,
            profile.ActiveIndicatorIds,
            preference.MainIndicatorOrderIds,
            preference.ViceIndicatorOrderIds,
            _security,
            savedIndicatorIds);
    }

    private void UnwireIndicatorSelectorRequests(IIndicatorSelectorHost? host)
    {
        // Removes the close and profile handlers that EnsureTrendWidget and EnsureCandleWidget
        // attached to a child's own selector view; null is skipped.
        if (host == null)
        {
            return;
        }

        host.IndicatorSelectorView.CloseRequested -= OnIndicatorSelectorCloseRequested;
        host.IndicatorSelectorView.ChartProfileRequested -= OnIndicatorLibraryProfileRequested;
    }

    private void OnIndicatorSelectorCloseRequested()
    {
        // Close button in the view: the drawer closes and its cancel action does the bookkeeping.
        CloseIndicatorSelector(runCancelAction: true);
    }

    private void OnIndicatorLibraryProfileRequested(ChartIndicatorProfileKind profileKind)
    {
        if (_isDisposed)
        {
            return;
        }

        // Switches the open drawer to the host for the requested profile, whatever the selected
        // period is, and keeps the drawer's open state.
        if (TopLevel.GetTopLevel(this) is not CalreVioShellDrawerHost)
        {
            return;
        }
        IndicatorLibraryHost host = EnsureIndicatorLibraryHost(profileKind);
        OpenIndicatorSelector(host, preserveOpenState: true);
    }

    /// <summary>
    /// Test entry point that drives the profile request path; the next member reports whether a
    /// profile's chart child has been created.
    /// </summary>
    internal void RequestIndicatorLibraryProfileForTest(ChartIndicatorProfileKind profileKind)
    {
        OnIndicatorLibraryProfileRequested(profileKind);
    }

    internal bool IsChartWidgetCreatedForTest(ChartIndicatorProfileKind profileKind)
        => profileKind == ChartIndicatorProfileKind.Trend
            ? _trendWidget != null
            : _candleWidget != null;

    /// <summary>
    /// 在面板关闭时统一回写工具栏高亮，并触发配置落盘。
    /// </summary>
    private void HandleIndicatorSelectorClosed()
    {
        _isIndicatorSelectorOpen = false;
        SyncToolbarButtonStates();
        NotifyWidgetConfigChanged();
    }

    private void ApplySelectedPeriod(ComboChartPeriodDefinition definition, bool broadcast)
    {
        // The only place that switches the visible chart. It records the key and selects the tab.
        // When the key changed (ignoring case), it saves the key as the scope's selected period,
        // reapplies the drawing toolbar state and resyncs the toolbar. It then shows the child for
        // the period, creating it if needed, and stops and hides the other two so no feed pushes
        // into a hidden view. On a real change it re-points an open indicator drawer and queues a
        // feed start after layout. The indicator labels refresh every time. Keys differing only in
        // case count as no change.
        bool periodChanged = !string.Equals(
            _selectedPeriodKey,
            definition.Key,
            StringComparison.OrdinalIgnoreCase);
        _selectedPeriodKey = definition.Key;
        _periodTabBar.SelectTab(definition.Key);
        if (periodChanged)
        {
            _chartPreferenceService.SaveComboSelectedPeriodKey(
                _preferenceScopeId,
                definition.Key);
        }

        if (periodChanged)
        {
            ApplyDrawingToolbarVisibility(!_isDrawingToolbarHidden);
            SyncToolbarButtonStates();
        }
        if (definition.IsTrend)
        {
            EnsureTrendWidget().IsVisible = true;
            if (_tickView != null)
            {
                _tickView.StopDataFeed();
                _tickView.IsVisible = false;
            }

            if (_candleWidget != null)
            {
                // Bumping the version ends any pending StartCandleChartDataFeedWhenReadyAsync
                // loop, because each loop stops once its captured version no longer matches.
                // unchecked lets the counter wrap instead of throwing under checked arithmetic.
                unchecked
                {
                    _candleChartReadyStartVersion++;
                }
                _candleWidget.StopDataFeed();
                _candleWidget.IsVisible = false;
            }
        }
        else if (definition.IsTick)
        {
            // Tick 视图独立于分时/K 线两套子控件；
            // 切换时停掉其他两路行情订阅并隐藏其宿主，避免历史/实时混杂推送到错误面板。
            EnsureTickView().IsVisible = true;
            if (_trendWidget != null)
            {
                _trendWidget.StopDataFeed();
                _trendWidget.IsVisible = false;
            }

            if (_candleWidget != null)
            {
                // Same cancellation of pending candle starts as in the trend branch.
                _candleChartReadyStartVersion++;
                _candleWidget.StopDataFeed();
                _candleWidget.IsVisible = false;
            }
        }
        else
        {
            // One candle widget serves every candle period; only its Period changes. It is shown,
            // then a ready-wait start is scheduled, which returns at once if the widget is already
            // ready.
            Widget candleWidget = EnsureCandleWidget();
            if (candleWidget is ChartCandleWidget candleChartWidget)
            {
                candleChartWidget.Period = definition.Period;
            }

            candleWidget.IsVisible = true;
            ScheduleCandleChartDataFeedStartWhenReady(candleWidget);
            if (_trendWidget != null)
            {
                _trendWidget.StopDataFeed();
                _trendWidget.IsVisible = false;
            }

            if (_tickView != null)
            {
                _tickView.StopDataFeed();
                _tickView.IsVisible = false;
            }
        }

        // An open drawer is re-pointed to the host for the new period, or closed when the new
        // period has none, as for tick.
        if (periodChanged && _isIndicatorSelectorOpen)
        {
            IIndicatorSelectorHost? activeHost = GetActiveIndicatorSelectorHost();
            if (activeHost != null)
            {
                OpenIndicatorSelector(activeHost, preserveOpenState: true);
            }
            else
            {
                CloseIndicatorSelector(runCancelAction: false);
            }
        }

        if (periodChanged)
        {
            // The start is queued instead of run here so the child shown above has been laid out
            // before its feed starts.
            QueueVisibleChartDataFeedStart(definition.Key);
        }

        RefreshSelectedIndicators();
    }

    /// <summary>
    /// 周期切换路径已经完成可见性与图表数据状态变更。
    /// 这里只把启动排到布局后执行，不再预覆盖 candle 的可见范围。
    /// </summary>
    private void QueueVisibleChartDataFeedStart(string periodKey)
    {
        // Runs at Loaded priority after this call returns. It gives up when another period has
        // been selected in the meantime or the widget itself is not ready. It then starts the tick
        // view or the visible chart child, but only once that control is loaded. A candle child
        // not yet loaded is left to the retry loop scheduled in ApplySelectedPeriod.
        Dispatcher.UIThread.Post(() =>
        {
            if (!string.Equals(_selectedPeriodKey, periodKey, StringComparison.OrdinalIgnoreCase)
                || !IsUIStatusReady())
            {
                return;
            }

            if (_tickView?.IsVisible == true)
            {
                if (_tickView.IsLoaded)
                {
                    _tickView.StartDataFeed();
                }

                return;
            }

            Widget? activeWidget = GetActiveChartWidget();
            if (activeWidget?.IsVisible != true || !activeWidget.IsLoaded)
            {
                return;
            }

            activeWidget.StartDataFeed();
        }, DispatcherPriority.Loaded);
    }

    private Widget EnsureTrendWidget()
    {
        // Creates the trend child on first use through ModuleHost. It applies the widget's
        // preference scope and stretch layout, disables the child's bottom-left toolbar and
        // indicator bar, and copies the shared drawing toolbar state. The child's chart events
        // feed the indicator labels, and its selector view's close and profile requests come back
        // here. It is added hidden so ApplySelectedPeriod decides visibility. A good current
        // security is assigned at once; a bad one is not.
        if (_trendWidget != null)
        {
            return _trendWidget;
        }

        Widget child = ModuleHost.CreateWidget(WidgetKeys.TrendChart);
        ApplyChartPreferenceScope(child);
        ApplyChartChildLayoutDefaults(child);
        if (child is ChartTrendWidget trendWidget)
        {
            trendWidget.PluginHost.ChartEventReceived += OnSummaryChartEvent;
            trendWidget.SetBottomLeftToolbarEnabled(false);
            trendWidget.SetIndicatorBarVisible(false);
            trendWidget.SetDrawingToolbarVisible(!_isDrawingToolbarHidden);
            trendWidget.IndicatorSelectorView.CloseRequested += OnIndicatorSelectorCloseRequested;
            trendWidget.IndicatorSelectorView.ChartProfileRequested += OnIndicatorLibraryProfileRequested;
        }

        child.IsVisible = false;
        _chartHost.Children.Add(child);
        _trendWidget = child;
        if (!Security.IsNullOrBad(_security) && child is ISecuritySettable securitySettable)
        {
            securitySettable.security = _security;
        }

        return child;
    }

    private Widget EnsureCandleWidget()
    {
        // Built the same way as the trend child. Default candle indicators are applied when they
        // were set before creation; SetDefaultCandleIndicators handles a child that already
        // exists.
        if (_candleWidget != null)
        {
            return _candleWidget;
        }

        Widget child = ModuleHost.CreateWidget(WidgetKeys.CandleChart);
        ApplyChartPreferenceScope(child);
        ApplyChartChildLayoutDefaults(child);
        if (child is ChartCandleWidget candleWidget)
        {
            candleWidget.PluginHost.ChartEventReceived += OnSummaryChartEvent;
            candleWidget.SetBottomLeftToolbarEnabled(false);
            candleWidget.SetIndicatorBarVisible(false);
            candleWidget.SetDrawingToolbarVisible(!_isDrawingToolbarHidden);
            candleWidget.IndicatorSelectorView.CloseRequested += OnIndicatorSelectorCloseRequested;
            candleWidget.IndicatorSelectorView.ChartProfileRequested += OnIndicatorLibraryProfileRequested;
        }

        child.IsVisible = false;
        _chartHost.Children.Add(child);
        if (!Security.IsNullOrBad(_security) && child is ISecuritySettable securitySettable)
        {
            securitySettable.security = _security;
        }

        _candleWidget = child;
        if (_defaultCandleIndicatorIds != null)
        {
            (child as ChartCandleWidget)?.SetDefaultActiveIndicators(_defaultCandleIndicatorIds);
        }

        return child;
    }

    private TickChartPeriodView EnsureTickView()
    {
        // The tick view is constructed directly with the quote core rather than through
        // ModuleHost, so it receives no preference scope, drawing toolbar state or indicator
        // library. It gets the watch list service and raises watch list and note requests that
        // this widget handles. It is added hidden and given the current security when that
        // security is good.
        if (_tickView != null)
        {
            return _tickView;
        }

        TickChartPeriodView child = new(_quoteCore)
        {
            IsVisible = false,
            MinWidth = 0,
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        child.SetWatchListService(_watchListService);
        child.WatchListActionRequested += OnTickWatchListActionRequested;
        child.NoteRequested += OnTickNoteRequested;
        _chartHost.Children.Add(child);
        _tickView = child;
        if (!Security.IsNullOrBad(_security))
        {
            child.Security = _security;
        }

        return child;
    }


    private void OnTickWatchListActionRequested(Security security, bool isAdd)
    {
        // Without a watch list service the request is ignored. Adding needs an effective list type
        // for the security, and nothing happens when none is found. Both service calls are started
        // without being awaited.
        if (_watchListService == null)
        {
            return;
        }

        if (isAdd)
        {
            if (!Widgets.FutureSecurityList.WatchListActionHelper.TryGetEffectiveWatchListType(security, out WatchListType watchListType))
            {
                return;
            }

            _ = _watchListService.AddAsync(security, watchListType, true);
        }
        else
        {
            _ = _watchListService.RemoveAsync(security);
        }
    }

    /// <summary>
    /// 当 Tick 视图请求备注时，为当前品种打开备注窗口。
    /// </summary>
    private void OnTickNoteRequested()
    {
        // Opens a modal note window owned by the top-level Window. Nothing opens when the security
        // is bad or the top level is not a Window.
        if (Security.IsNullOrBad(_security))
        {
            return;
        }

        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            var window = new GalvaRia.Widgets.Chart.Controls.NoteWindow(_security);
            window.ShowDialog(owner);
        }
    }

    /// <summary>
    /// 把子控件挂到组合图前统一收敛布局约束，避免被 header/tab/状态槽等兄弟节点的子布局链路干扰。
    /// </summary>
    private static void ApplyChartChildLayoutDefaults(Widget widget)
    {
        widget.MinWidth = 0;
        widget.MinHeight = 0;
        widget.HorizontalAlignment = HorizontalAlignment.Stretch;
        widget.VerticalAlignment = VerticalAlignment.Stretch;
    }

    private static string CreatePreferenceScopeId()
    {
        // A fresh GUID in D format, 36 characters with hyphens, gives each new widget its own
        // preference scope until a saved scope is restored.
        return Guid.NewGuid().ToString("D");
    }

    private WidgetUiStateSnapshot CaptureUiStateSnapshot()
    {
        // Only the drawing toolbar toggle is saved, stored as visible, which is the inverse of
        // _isDrawingToolbarHidden.
        var uiState = new WidgetUiStateSnapshot();
        uiState.SetToggleState(DrawLinePanelToggleStateKey, !_isDrawingToolbarHidden);
        return uiState;
    }

    private void RestoreUiStateSnapshot(WidgetUiStateSnapshot? uiState)
    {
        // A missing snapshot or key restores the drawing toolbar as hidden. The indicator drawer
        // always starts closed. The restored state is pushed to existing children and to the
        // toolbar buttons.
        bool drawLineVisible =
            uiState?.GetToggleStateOrDefault(DrawLinePanelToggleStateKey, false) ?? false;
        // 指标库抽屉不应成为 Widget 持久恢复链的一部分。
        // 快照中若仍存在历史 true 值也会保持初始关闭。
        const bool indicatorSelectorOpen = false;
        _isIndicatorSelectorOpen = indicatorSelectorOpen;
        _isDrawingToolbarHidden = !drawLineVisible;
        ApplyDrawingToolbarVisibility(drawLineVisible);
        SyncToolbarButtonStates();
    }

    private static ComboChartWidgetConfig? TryReadWidgetConfig(string? json)
    {
        // Blank JSON and parse failures both yield null, which the restore path treats as no saved
        // config. Failures are logged under RestoreWidgetConfigJson's name.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonHelper.DeserializeObjectByString<ComboChartWidgetConfig>(json);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{nameof(ComboChartWidget)}] {nameof(RestoreWidgetConfigJson)} failed: {ex}");
            return null;
        }
    }

    private static bool TryResolvePreferenceScopeId(ComboChartWidgetConfig? config, out string scopeId)
    {
        // Normalizes the stored scope id. An id that normalizes to "global" is rejected, and the
        // caller then creates a fresh per-widget scope. The out value is meaningful only when true
        // is returned.
        scopeId = null!;
        string normalized = ChartPreferenceService.NormalizeScopeId(config?.PreferenceScopeId ?? string.Empty);
        if (string.Equals(normalized, "global", StringComparison.Ordinal))
        {
            return false;
        }

        scopeId = normalized;
        return true;
    }

    private void SetPreferenceScope(string scopeId, bool notifyConfigChanged)
    {
        // A scope equal after normalization is a no-op. Otherwise the children move to the new
        // scope and the period saved under that scope is applied. notifyConfigChanged false lets
        // the restore path adopt a loaded scope without asking for a save.
        string normalized = ChartPreferenceService.NormalizeScopeId(scopeId);
        if (string.Equals(_preferenceScopeId, normalized, StringComparison.Ordinal))
        {
            return;
        }

        _preferenceScopeId = normalized;
        ApplyPreferenceScopeToChartChildren();
        RestoreSelectedPeriodFromPreferenceScope();
        if (notifyConfigChanged)
        {
            NotifyWidgetConfigChanged();
        }
    }

    private void ApplyPreferenceScopeToChartChildren()
    {
        if (_trendWidget != null)
        {
            ApplyChartPreferenceScope(_trendWidget);
        }

        if (_candleWidget != null)
        {
            ApplyChartPreferenceScope(_candleWidget);
        }
    }

    private void ApplyChartPreferenceScope(Widget widget)
    {
        if (widget is ChartTrendWidget trendWidget)
        {
            trendWidget.SetPreferenceScope(_preferenceScopeId);
        }
        else if (widget is ChartCandleWidget candleWidget)
        {
            candleWidget.SetPreferenceScope(_preferenceScopeId);
        }
    }

    private void RefreshChartChildPreferences()
    {
        // Refreshes both children. The ReferenceEquals check prevents a second refresh when both
        // fields hold the same object.
        if (_trendWidget is IChartPreferenceRefreshable trendRefreshable)
        {
            trendRefreshable.RefreshChartPreferences();
        }

        if (_candleWidget is IChartPreferenceRefreshable candleRefreshable
            && !ReferenceEquals(_trendWidget, _candleWidget))
        {
            candleRefreshable.RefreshChartPreferences();
        }
    }

    private void RestoreSelectedPeriodFromPreferenceScope()
    {
        // Clears any pending key, then applies the scope's saved period when it resolves against
        // the current tabs. If the saved key does not resolve but is the tick key while there is
        // no security yet, it is kept in _pendingRestoredPeriodKey, which the security setter
        // prefers when it reloads the tabs. Any other unresolved key is ignored and the current
        // selection stays.
        _pendingRestoredPeriodKey = null;
        string savedPeriodKey =
            _chartPreferenceService.GetComboSelectedPeriodKey(_preferenceScopeId);
        if (string.IsNullOrWhiteSpace(savedPeriodKey)
            || !TryResolveDefinition(savedPeriodKey, out ComboChartPeriodDefinition? definition)
            || definition == null)
        {
            // Tick 周期只对特定市场开放；启动恢复时尚无合约、Tick 页签还不可见，
            // 此时只记住该周期，等合约到达后再按它重新选择。
            if (Security.IsNullOrBad(_security)
                && string.Equals(
                    savedPeriodKey,
                    Periods.tick.Key,
                    StringComparison.OrdinalIgnoreCase))
            {
                _pendingRestoredPeriodKey = savedPeriodKey;
            }

            return;
        }

        ApplySelectedPeriod(definition, broadcast: false);
    }


    /// <summary>
    /// 注入组合图在 K 线模式下默认显示的指标 ID 列表（懒加载时生效）。
    /// </summary>
    public void SetDefaultCandleIndicators(IReadOnlyList<string> indicatorIds)
    {
        // Stored for a candle child created later and applied at once to an existing one. No
        // config change notice is raised, though CaptureWidgetConfigJson includes the list.
        _defaultCandleIndicatorIds = indicatorIds;
        (_candleWidget as ChartCandleWidget)?.SetDefaultActiveIndicators(indicatorIds);
    }

    private void NotifyWidgetConfigChanged()
    {
        WidgetConfigChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 由行情字段生成标题快照的文案与配色键。
    /// </summary>
    private static class ComboChartHeaderSnapshotBuilder
    {
        public static ComboChartHeaderSnapshot Build(Security security, Dictionary<QuoteField, object>? fields)
        {
            // A bad security yields Empty, and a missing field map yields a placeholder. Otherwise
            // the shared converters produce the name, the latest price in market_precise format
            // coloured by rise_fall_by_preclose, and the change amount (ChangeWithPrefix) and
            // percentage, each coloured by rise_fall_by_zero.
            if (Security.IsNullOrBad(security))
            {
                return ComboChartHeaderSnapshot.Empty;
            }

            if (fields == null)
            {
                return ComboChartHeaderSnapshot.Placeholder(security);
            }

            string name = ResolveName(security, fields);
            string latestText = FieldTextConverter.Convert(
                security,
                ServiceFields.latest,
                fields,
                FieldValueFormat.market_precise);
            string latestBrushKey = ResolveBrushKey(
                security,
                ServiceFields.latest,
                fields,
                FieldValueColor.rise_fall_by_preclose,
                "Brush.TextSecondary",
                latestText);
            (string riseAmountText, string risePercentageText, string riseAmountBrushKey, string risePercentageBrushKey) =
                ResolveRiseTexts(security, fields);
            return new ComboChartHeaderSnapshot(
                security,
                name,
                latestText,
                latestBrushKey,
                riseAmountText,
                riseAmountBrushKey,
                risePercentageText,
                risePercentageBrushKey);
        }

        private static string ResolveName(Security security, Dictionary<QuoteField, object> fields)
        {
            // Name sources in order: a DIY arbitrage contract's own name (or its code), then a
            // non-blank security_name field other than "--", then the CodeDB name, then the code
            // itself.
            if (security.Market.IsDiyArbitrageMarket())
            {
                return DiyArbitrageContractManager.TryGetDiyArbitrageContract(security)?.Name
                       ?? security.Code.ToString();
            }

            if (fields.TryGetValue(ServiceFields.security_name, out object? nameValue) && nameValue != null)
            {
                string fieldName = nameValue.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(fieldName) && fieldName != "--")
                {
                    return fieldName;
                }
            }

            string codeDbName = CodeDBManager.GetSecurityName(security.Code.ToString(), security.Market);
            if (!string.IsNullOrWhiteSpace(codeDbName))
            {
                return codeDbName;
            }

            return security.Code.ToString();
        }

        private static (string RiseAmountText, string RisePercentageText, string RiseAmountBrushKey, string RisePercentageBrushKey) ResolveRiseTexts(
            Security security,
            Dictionary<QuoteField, object> fields)
        {
            // The colour lookups receive the already formatted texts as their display text.
            string riseAmountText = FieldTextConverter.Convert(
                security,
                ServiceFields.rise_amount,
                fields,
                FieldValueFormat.ChangeWithPrefix);
            string risePercentageText = FieldTextConverter.Convert(
                security,
                ServiceFields.rise_percentage,
                fields,
                FieldValueFormat.percentage);
            return (
                riseAmountText,
                risePercentageText,
                ResolveBrushKey(security, ServiceFields.rise_amount, fields, FieldValueColor.rise_fall_by_zero, "Brush.TextSecondary", riseAmountText),
                ResolveBrushKey(security, ServiceFields.rise_percentage, fields, FieldValueColor.rise_fall_by_zero, "Brush.TextSecondary", risePercentageText));
        }

        private static string ResolveBrushKey(
            Security security,
            QuoteField field,
            Dictionary<QuoteField, object> fields,
            FieldValueColor mode,
            string fallback,
            string? displayText = null)
        {
            // Any converter exception falls back to the given key, which is the secondary text
            // brush in every call here, so one bad field value cannot break snapshot building.
            try
            {
                return FieldColorKeyConverter.Convert(security, field, fields, mode, displayText, false);
            }
            catch
            {
                return fallback;
            }
        }
    }
}
