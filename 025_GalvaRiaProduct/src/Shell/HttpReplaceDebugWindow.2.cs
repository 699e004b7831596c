/*
 * Builds a debug window with four tabs: HTTP endpoint test-address overrides, per-page web source
 * overrides, a protocol debug panel, and an HTTP capture panel that appears only when a capture
 * service is registered. HTTP rows are created once from the visible endpoint entries into _rows.
 * RenderRows rebuilds the visible list from those same row objects after every search edit, save
 * or clear, putting saved overrides first. Each row state compares the trimmed text in its box
 * with the last saved value, and that comparison drives its badge, border and clear button. The
 * web page source cards follow the same saved-versus-current pattern, but they are validated and
 * saved as one batch, while each card's own clear button persists at once.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GalvaRia.CompositeControl;
using GalvaRia.Http;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell;

/// <summary>
/// Keeps every control that a later handler touches in a field, so that search, save, clear and
/// toggle handlers can update the UI without walking the visual tree.
/// </summary>
internal sealed class HttpReplaceDebugWindow : GalvaRiaWindow
{
    /// <summary>
    /// The window opens at 1360 by 860 device-independent units and cannot be resized below the
    /// 1080 by 700 minimum set in the constructor.
    /// </summary>
    private const double DialogWidth = 1360;
    private const double DialogHeight = 860;
    private const double DialogMinWidth = 1080;
    private const double DialogMinHeight = 700;
    /// <summary>
    /// The search box has a fixed width, and the star column after it in the toolbar grid takes up
    /// the remaining space.
    /// </summary>
    private const double SearchBoxWidth = 320;

    /// <summary>
    /// Holds one state per visible endpoint, in load order. RenderRows only re-adds these existing
    /// cards to _contentHost, so text that was typed but not saved survives filtering and
    /// re-sorting.
    /// </summary>
    private readonly List<HttpEndpointRowState> _rows = [];
    private readonly FxTextBox _searchBox;
    private readonly FxTextBlock _summaryText;
    /// <summary>
    /// This status line is shared by the HTTP tab's save and clear actions and by the global
    /// WebView dev tools toggle.
    /// </summary>
    private readonly FxTextBlock _statusText;
    /// <summary>
    /// This status line belongs to the page-source tab only, so messages there never overwrite the
    /// HTTP tab's status.
    /// </summary>
    private readonly FxTextBlock _webPageSourceStatusText;
    /// <summary>
    /// RenderRows clears and refills this panel with section headers and row cards.
    /// </summary>
    private readonly StackPanel _contentHost;
    private readonly FxTextBlock _emptyStateText;
    /// <summary>
    /// A global toggle for the protocol debug tab. It sits in the HTTP tab's toolbar, but the
    /// protocol panel reads it through a closure.
    /// </summary>
    private readonly FxCheckBox _webViewDevToolsCheckBox;
    /// <summary>
    /// There is one card state per page key. Each one is created in the constructor from a settings
    /// snapshot taken when the window opens.
    /// </summary>
    private readonly WebPageSourceRowState _optionAnalysisPageSourceRow;
    private readonly WebPageSourceRowState _optionScanPageSourceRow;
    private readonly WebPageSourceRowState _optionMarketOverviewPageSourceRow;
    private readonly WebPageSourceRowState _forexOverviewPageSourceRow;
    private readonly WebPageSourceRowState _positionAnalysisPageSourceRow;
    private readonly WebPageSourceRowState _sectorHeatmapPageSourceRow;
    private readonly WebPageSourceRowState _transferHistoryPageSourceRow;
    private readonly WebPageSourceRowState _stockFinancePageSourceRow;
    private readonly WebPageSourceRowState _stockCharacterPageSourceRow;
    /// <summary>
    /// Set only while the handler puts the dev tools checkbox back after a failed save, so that the
    /// put-back does not trigger a second save.
    /// </summary>
    private bool _isSyncingWebViewDevToolsToggle;
    /// <summary>
    /// Builds a new list on each access, in the same order as the cards are stacked in
    /// BuildOptionAnalysisDebugContent. Because of that, validation stops at the top-most card with
    /// an error.
    /// </summary>
    private IReadOnlyList<WebPageSourceRowState> WebPageSourceRows =>
    [
        _optionMarketOverviewPageSourceRow,
        _forexOverviewPageSourceRow,
        _optionAnalysisPageSourceRow,
        _optionScanPageSourceRow,
        _positionAnalysisPageSourceRow,
        _sectorHeatmapPageSourceRow,
        _transferHistoryPageSourceRow,
        _stockFinancePageSourceRow,
        _stockCharacterPageSourceRow
    ];

    /// <summary>
    /// Order matters here. All the controls and page-source cards must exist before
    /// BuildTabbedContent places them, and _rows must be loaded before the first RenderRows.
    /// </summary>
    public HttpReplaceDebugWindow()
        : base("网络与 Web 调试工具", width: DialogWidth, height: DialogHeight)
    {
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MinWidth = DialogMinWidth;
        MinHeight = DialogMinHeight;
        ShowMinimizeButton = false;
        SetWindowBackgroundKey("Brush.SurfacePrimary");

        _searchBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.Search,
            PlaceholderText = "搜索中文名称、枚举键或正式地址",
            Width = SearchBoxWidth,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Every keystroke re-filters and rebuilds the list. No debounce is applied.
        _searchBox.TextChanged += (_, _) => RenderRows();

        _summaryText = new FxTextBlock
        {
            Text = string.Empty,
            TextWrapping = TextWrapping.Wrap
        };
        _summaryText.SetFontSizeKey(FontKeys.Smaller);
        _summaryText.SetForegroundKey("Brush.TextSecondary");

        _statusText = new FxTextBlock
        {
            Text = string.Empty,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        _statusText.SetFontSizeKey(FontKeys.Smaller);
        _statusText.SetForegroundKey("Brush.TextSecondary");

        _webPageSourceStatusText = new FxTextBlock
        {
            Text = string.Empty,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        _webPageSourceStatusText.SetFontSizeKey(FontKeys.Smaller);
        _webPageSourceStatusText.SetForegroundKey("Brush.TextSecondary");

        // The initial state comes from the stored setting. The change handler is attached only
        // afterwards, so this initial assignment does not write the setting back.
        _webViewDevToolsCheckBox = new FxCheckBox
        {
            Content = "协议调试页加载时启用调试器",
            IsChecked = GalvaRiaWebDebugSettings.IsDevToolsAutoOpenEnabled,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 0, 0)
        };
        _webViewDevToolsCheckBox.SetForegroundKey("Brush.TextSecondary");
        _webViewDevToolsCheckBox.IsCheckedChanged += OnWebViewDevToolsCheckBoxChanged;

        _contentHost = new StackPanel
        {
            Spacing = 12
        };

        _emptyStateText = new FxTextBlock
        {
            Text = "没有匹配的 HTTP 地址",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        };
        _emptyStateText.SetFontSizeKey(FontKeys.Normal);
        _emptyStateText.SetForegroundKey("Brush.TextSecondary");

        // Each call reads the current stored snapshot for its page key, so the cards reflect the
        // settings as they were when the window opened.
        _optionAnalysisPageSourceRow = CreateWebPageSourceRow(
            pageKey: "option-analysis");

        _optionScanPageSourceRow = CreateWebPageSourceRow(
            pageKey: "option-scan");
        _optionMarketOverviewPageSourceRow = CreateWebPageSourceRow(
            pageKey: "option-market-overview");
        _forexOverviewPageSourceRow = CreateWebPageSourceRow(
            pageKey: "forex-overview");
        _positionAnalysisPageSourceRow = CreateWebPageSourceRow(
            pageKey: "position-analysis");
        _sectorHeatmapPageSourceRow = CreateWebPageSourceRow(
            pageKey: "sector-heatmap");
        _transferHistoryPageSourceRow = CreateWebPageSourceRow(
            pageKey: "transfer-history");
        _stockFinancePageSourceRow = CreateWebPageSourceRow(
            pageKey: "stock-finance");
        _stockCharacterPageSourceRow = CreateWebPageSourceRow(
            pageKey: "stock-character");

        // This must run after the page-source rows are created, because the OPC tab adds their
        // Card properties and those readonly fields would still be null before that.
        WindowContent = BuildTabbedContent();

        LoadRows();
        RenderRows();
        // The default status is set last, so it is the text the user sees on opening.
        SetStatus(BuildDefaultStatusText(), "Brush.TextSecondary");
    }

    /// <summary>
    /// Assembles the four tabs and ties the capture panel's lifetime to tab selection and to
    /// closing the window.
    /// </summary>
    private Control BuildTabbedContent()
    {
        var tabs = new FxTabControl
        {
            SelectedIndex = 0
        };

        tabs.Items.Add(new FxTabItem
        {
            Header = "http测试地址替换",
            Content = BuildHttpReplaceContent()
        });
        tabs.Items.Add(new FxTabItem
        {
            Header = "OPC页面调试",
            Content = BuildOptionAnalysisDebugContent()
        });

        tabs.Items.Add(new FxTabItem
        {
            Header = "协议调试",
            Content = new WebBridgeDebugPanel(() => _webViewDevToolsCheckBox.IsChecked == true)
        });

        // The capture panel is built only when the service locator returns an implementation.
        // Otherwise capturePanel stays null and the tab shows a notice instead.
        var capturePanel = ServiceLocator.TryGetService<IHttpPacketCaptureService>() is { } captureService
            ? new HttpCapturePanel(captureService)
            : null;
        var captureUnavailableText = new FxTextBlock
        {
            Text = "HTTP抓包服务未注册。",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        captureUnavailableText.BindFontSize(FontKeys.Normal);
        captureUnavailableText.BindForegroundBrush("Brush.TextSecondary");
        var captureTab = new FxTabItem
        {
            Header = "HTTP抓包",
            Content = (Control?)capturePanel ?? captureUnavailableText
        };
        tabs.Items.Add(captureTab);

        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a routed event, so selectors nested inside tab content would
            // also raise it here. Only changes whose source is this tab control switch capture on
            // or off.
            if (!ReferenceEquals(e.Source, tabs)) return;
            // Capture is active only while the capture tab is selected. Moving to any other tab
            // deactivates it.
            if (ReferenceEquals(tabs.SelectedItem, captureTab))
                capturePanel?.Activate();
            else
                capturePanel?.Deactivate();
        };

        // The panel is disposed when the window closes, whichever tab is selected at that moment.
        Closed += (_, _) => capturePanel?.Dispose();

        return tabs;
    }

    /// <summary>
    /// Lays out three rows: the toolbar card, then the summary and status line, then the scrolling
    /// list, which takes the rest of the height.
    /// </summary>
    private Control BuildHttpReplaceContent()
    {
        var dialogRoot = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*")
        };
        dialogRoot.SetBackgroundKey("Brush.SurfacePrimary");

        var toolbarCard = new FxBorder
        {
            Margin = new Thickness(16, 12, 16, 8),
            Padding = new Thickness(16, 16, 16, 12),
            Child = BuildToolbar()
        };
        toolbarCard.SetBackgroundKey("Brush.SurfacePrimary");
        toolbarCard.SetBorderBrushKey("Brush.Border12");
        toolbarCard.CornerRadius = new CornerRadius(10);
        Grid.SetRow(toolbarCard, 0);
        dialogRoot.Children.Add(toolbarCard);

        var metaGrid = new Grid
        {
            Margin = new Thickness(16, 0, 16, 10),
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        Grid.SetColumn(_summaryText, 0);
        metaGrid.Children.Add(_summaryText);
        Grid.SetColumn(_statusText, 1);
        metaGrid.Children.Add(_statusText);
        Grid.SetRow(metaGrid, 1);
        dialogRoot.Children.Add(metaGrid);

        var contentScroll = new ScrollViewer
        {
            Margin = new Thickness(16, 0, 16, 16),
            Content = _contentHost,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // The scroll viewer and the empty-state text share one grid cell. RenderRows shows the
        // text only when the filter leaves no rows.
        var contentHostGrid = new Grid();
        contentHostGrid.Children.Add(contentScroll);
        contentHostGrid.Children.Add(_emptyStateText);
        Grid.SetRow(contentHostGrid, 2);
        dialogRoot.Children.Add(contentHostGrid);

        return dialogRoot;
    }

    /// <summary>
    /// Hosts the page-source cards under one action bar. Its save button validates and saves every
    /// card together.
    /// </summary>
    private Control BuildOptionAnalysisDebugContent()
    {
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        content.SetBackgroundKey("Brush.SurfacePrimary");

        var actionBar = new Grid
        {
            Margin = new Thickness(16, 12, 16, 10),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        // The status text stays in the default column 0, which is the star column, so it wraps
        // beside the save button.
        actionBar.Children.Add(_webPageSourceStatusText);

        var saveButton = new FxButton
        {
            Content = "保存",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 88,
            Margin = new Thickness(12, 0, 0, 0)
        };
        saveButton.Click += OnSaveWebPageSourcesClick;
        Grid.SetColumn(saveButton, 1);
        actionBar.Children.Add(saveButton);
        content.Children.Add(actionBar);

        var pageHost = new StackPanel
        {
            Spacing = 12
        };
        // This order must stay in step with WebPageSourceRows, so that save errors are found in
        // the same order as the cards on screen.
        pageHost.Children.Add(_optionMarketOverviewPageSourceRow.Card);
        pageHost.Children.Add(_forexOverviewPageSourceRow.Card);
        pageHost.Children.Add(_optionAnalysisPageSourceRow.Card);
        pageHost.Children.Add(_optionScanPageSourceRow.Card);
        pageHost.Children.Add(_positionAnalysisPageSourceRow.Card);
        pageHost.Children.Add(_sectorHeatmapPageSourceRow.Card);
        pageHost.Children.Add(_transferHistoryPageSourceRow.Card);
        pageHost.Children.Add(_stockFinancePageSourceRow.Card);
        pageHost.Children.Add(_stockCharacterPageSourceRow.Card);

        var scrollViewer = new ScrollViewer
        {
            Margin = new Thickness(16, 0, 16, 16),
            Content = pageHost,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(scrollViewer, 1);
        content.Children.Add(scrollViewer);
        return content;
    }

    /// <summary>
    /// Column 1 is an empty star column that pushes the config button, clear button, dev tools
    /// checkbox and save button to the right edge.
    /// </summary>
    private Control BuildToolbar()
    {
        var toolbarHost = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto")
        };

        Grid.SetColumn(_searchBox, 0);
        toolbarHost.Children.Add(_searchBox);

        var configButton = new FxButton
        {
            Content = "可配置文件",
            Variant = GalvaRiaButtonVariant.Outline,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 104,
            Margin = new Thickness(12, 0, 0, 0)
        };
        configButton.Click += OnOpenVisibleUrlTypesConfigClick;
        Grid.SetColumn(configButton, 2);
        toolbarHost.Children.Add(configButton);

        var clearAllButton = new FxButton
        {
            Content = "清空",
            Variant = GalvaRiaButtonVariant.Outline,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 88,
            Margin = new Thickness(12, 0, 0, 0)
        };
        clearAllButton.Click += OnClearAllClick;
        Grid.SetColumn(clearAllButton, 3);
        toolbarHost.Children.Add(clearAllButton);

        var saveButton = new FxButton
        {
            Content = "保存",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 88,
            Margin = new Thickness(8, 0, 0, 0)
        };
        saveButton.Click += OnSaveClick;
        // The global dev tools checkbox is placed between the clear and save buttons. It saves
        // itself when toggled and is independent of the save button.
        Grid.SetColumn(_webViewDevToolsCheckBox, 4);
        toolbarHost.Children.Add(_webViewDevToolsCheckBox);
        Grid.SetColumn(saveButton, 5);
        toolbarHost.Children.Add(saveButton);

        return toolbarHost;
    }

    /// <summary>
    /// The running index records load order, and RenderRows uses it as the secondary sort key
    /// inside each section.
    /// </summary>
    private void LoadRows()
    {
        _rows.Clear();

        var index = 0;
        foreach (var entry in HttpEndpoints.GetVisibleEntries())
            _rows.Add(CreateRowState(entry, index++));
    }

    /// <summary>
    /// Builds one card for a page key, wires its buttons and inputs, and returns the state that
    /// ties those controls to the saved snapshot values.
    /// </summary>
    private WebPageSourceRowState CreateWebPageSourceRow(string pageKey)
    {
        var snapshot = GalvaRiaWebPageSourceSettings.GetSnapshot(pageKey);

        var titleText = new FxTextBlock
        {
            Text = snapshot.DisplayName,
            FontWeight = FontWeight.SemiBold
        };
        titleText.SetFontSizeKey(FontKeys.Smaller);
        titleText.SetForegroundKey("Brush.TextPrimary");

        var savedStateText = new FxTextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        savedStateText.SetFontSizeKey(FontKeys.Smaller);

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        headerGrid.Children.Add(titleText);
        Grid.SetColumn(savedStateText, 1);
        headerGrid.Children.Add(savedStateText);

        // Despite its name, this box is read-only and shows the default source in display form.
        // The editable test-source box is overrideTextBox.
        var overrideInput = new FxTextBox
        {
            Text = GalvaRiaWebPageSourceSettings.ToDisplaySource(snapshot.DefaultSource),
            Variant = FxTextBoxVariant.Filled,
            IsReadOnly = true,
            Height = 32,
            InnerRightContent = null
        };

        // The saved override is shown through ToDisplaySource, and IsDirty compares against that
        // same display form, so a freshly opened card starts out clean.
        var overrideTextBox = new FxTextBox
        {
            Text = GalvaRiaWebPageSourceSettings.ToDisplaySource(snapshot.OverrideSource),
            Variant = FxTextBoxVariant.Outline,
            Height = 32,
            PlaceholderText = "本地 HTML、http://localhost:端口 或白名单测试 URL"
        };

        var devToolsCheckBox = new FxCheckBox
        {
            Content = "使用测试来源时启用开发者工具",
            IsChecked = snapshot.AutoOpenDevTools,
            VerticalAlignment = VerticalAlignment.Center
        };
        devToolsCheckBox.SetForegroundKey("Brush.TextSecondary");

        var pickButton = new FxButton
        {
            Content = "选择 HTML",
            Variant = GalvaRiaButtonVariant.Outline,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 88,
            Margin = new Thickness(8, 0, 0, 0)
        };

        var clearButton = new FxButton
        {
            Content = "清除",
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 56,
            Margin = new Thickness(8, 0, 0, 0)
        };

        var overrideGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        overrideGrid.Children.Add(overrideTextBox);
        Grid.SetColumn(pickButton, 1);
        overrideGrid.Children.Add(pickButton);
        Grid.SetColumn(clearButton, 2);
        overrideGrid.Children.Add(clearButton);

        var defaultSourceRow = BuildFieldRow("默认页面", overrideInput);
        var overrideSourceRow = BuildFieldRow("测试来源", overrideGrid);
        var noticeText = new FxTextBlock
        {
            Text = "推荐前端使用 localhost 开发服务器以获得热更新和 Source Map；本地文件仅允许 .html/.htm，远程地址仅允许客户端维护的测试域名。",
            TextWrapping = TextWrapping.Wrap
        };
        noticeText.SetFontSizeKey(FontKeys.Smallest);
        noticeText.SetForegroundKey("Brush.TextTertiary");

        var stackPanel = new StackPanel
        {
            Spacing = 10
        };
        stackPanel.Children.Add(headerGrid);
        stackPanel.Children.Add(defaultSourceRow);
        stackPanel.Children.Add(overrideSourceRow);
        stackPanel.Children.Add(devToolsCheckBox);
        stackPanel.Children.Add(noticeText);

        var card = new FxBorder
        {
            Padding = new Thickness(16, 14),
            Child = stackPanel
        };
        card.SetBackgroundKey("Brush.SurfaceSecondary");
        card.SetBorderBrushKey("Brush.Border12");
        card.CornerRadius = new CornerRadius(10);

        // The state is built before the handlers are attached, because the lambdas below capture
        // rowState.
        var rowState = new WebPageSourceRowState
        {
            PageKey = snapshot.PageKey,
            DisplayName = snapshot.DisplayName,
            DefaultSource = snapshot.DefaultSource,
            Card = card,
            OverrideInput = overrideTextBox,
            DevToolsCheckBox = devToolsCheckBox,
            ClearButton = clearButton,
            SavedStateText = savedStateText,
            SavedOverrideSource = snapshot.OverrideSource,
            SavedAutoOpenDevTools = snapshot.AutoOpenDevTools
        };

        // The returned task is discarded on purpose. ChooseWebPageSourceHtmlAsync catches its own
        // exceptions and reports them on the tab's status line.
        pickButton.Click += (_, _) => _ = ChooseWebPageSourceHtmlAsync(rowState);
        clearButton.Click += (_, _) => ClearWebPageSource(rowState);
        // Typing and toggling only refresh this card's badge and buttons. Nothing is persisted
        // until a save or clear.
        overrideTextBox.TextChanged += (_, _) => UpdateWebPageSourceRowVisual(rowState);
        devToolsCheckBox.IsCheckedChanged += (_, _) => UpdateWebPageSourceRowVisual(rowState);

        // Called once here so the badge, border and button enablement are correct before the first
        // edit.
        UpdateWebPageSourceRowVisual(rowState);
        return rowState;
    }

    /// <summary>
    /// Returns a two-column grid with an auto-sized label and a stretched field, the same layout
    /// that CreateRowState builds inline for the HTTP rows.
    /// </summary>
    private static Grid BuildFieldRow(string labelText, Control field)
    {
        var fieldLabel = CreateFieldLabel(labelText);
        fieldLabel.Margin = new Thickness(0, 0, 10, 0);
        fieldLabel.VerticalAlignment = VerticalAlignment.Center;
        field.HorizontalAlignment = HorizontalAlignment.Stretch;

        var fieldGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        fieldGrid.Children.Add(fieldLabel);
        Grid.SetColumn(field, 1);
        fieldGrid.Children.Add(field);
        return fieldGrid;
    }

    /// <summary>
    /// Builds one HTTP endpoint card and returns the state that RenderRows, the save handlers and
    /// ClearOverride all work on.
    /// </summary>
    private HttpEndpointRowState CreateRowState(HttpEndpointEntry entry, int sortIndex)
    {
        var titleText = new FxTextBlock
        {
            Text = entry.DisplayName,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        titleText.SetFontSizeKey(FontKeys.Smaller);
        titleText.SetForegroundKey("Brush.TextPrimary");

        var savedStateText = new FxTextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Text = string.Empty
        };
        savedStateText.SetFontSizeKey(FontKeys.Smaller);

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        Grid.SetColumn(titleText, 0);
        headerGrid.Children.Add(titleText);
        Grid.SetColumn(savedStateText, 1);
        headerGrid.Children.Add(savedStateText);

        var defaultUrlLabel = CreateFieldLabel("正式地址");
        var defaultUrlTextBox = new FxTextBox
        {
            Text = entry.DefaultUrl,
            Variant = FxTextBoxVariant.Filled,
            IsReadOnly = true,
            Height = 32,
            InnerRightContent = null
        };

        var overrideLabel = CreateFieldLabel("测试地址");
        var overrideInput = new FxTextBox
        {
            Text = entry.OverrideUrl,
            Variant = FxTextBoxVariant.Outline,
            Height = 32,
            PlaceholderText = "输入测试地址，留空则恢复正式地址"
        };

        // Declared as null first so the clear button's click lambda can capture the variable. It
        // is assigned further down, and the null check guards the lambda until then.
        HttpEndpointRowState? rowState = null;

        var clearButton = new FxButton
        {
            Content = "清除",
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 56,
            Margin = new Thickness(8, 0, 0, 0),
            IsEnabled = !string.IsNullOrWhiteSpace(entry.OverrideUrl)
        };
        clearButton.Click += (_, _) =>
        {
            if (rowState is not null)
                ClearOverride(rowState);
        };

        var overrideGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        Grid.SetColumn(overrideInput, 0);
        overrideGrid.Children.Add(overrideInput);
        Grid.SetColumn(clearButton, 1);
        overrideGrid.Children.Add(clearButton);

        var defaultFieldGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        defaultUrlLabel.Margin = new Thickness(0, 0, 10, 0);
        defaultUrlLabel.VerticalAlignment = VerticalAlignment.Center;
        defaultUrlTextBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(defaultUrlLabel, 0);
        defaultFieldGrid.Children.Add(defaultUrlLabel);
        Grid.SetColumn(defaultUrlTextBox, 1);
        defaultFieldGrid.Children.Add(defaultUrlTextBox);

        var overrideFieldGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        overrideLabel.Margin = new Thickness(0, 0, 10, 0);
        overrideLabel.VerticalAlignment = VerticalAlignment.Center;
        overrideGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(overrideLabel, 0);
        overrideFieldGrid.Children.Add(overrideLabel);
        Grid.SetColumn(overrideGrid, 1);
        overrideFieldGrid.Children.Add(overrideGrid);

        var stackPanel = new StackPanel
        {
            Spacing = 10
        };
        stackPanel.Children.Add(headerGrid);
        stackPanel.Children.Add(defaultFieldGrid);
        stackPanel.Children.Add(overrideFieldGrid);

        var card = new FxBorder
        {
            Padding = new Thickness(16, 14),
            Child = stackPanel
        };
        card.SetBackgroundKey("Brush.SurfaceSecondary");
        card.SetBorderBrushKey("Brush.Border12");
        card.CornerRadius = new CornerRadius(10);

        rowState = new HttpEndpointRowState
        {
            SortIndex = sortIndex,
            UrlType = entry.UrlType,
            DisplayName = entry.DisplayName,
            DefaultUrl = entry.DefaultUrl,
            Card = card,
            DefaultUrlTextBox = defaultUrlTextBox,
            OverrideInput = overrideInput,
            ClearButton = clearButton,
            SavedStateText = savedStateText,
            SavedOverrideUrl = NormalizeOverrideUrl(entry.OverrideUrl)
        };

        // Typing updates only this card's visuals. It does not move the card between sections or
        // refresh the summary until RenderRows runs again.
        overrideInput.TextChanged += (_, _) => UpdateRowVisual(rowState);
        UpdateRowVisual(rowState);
        return rowState;
    }

    private static FxTextBlock CreateFieldLabel(string text)
    {
        var label = new FxTextBlock
        {
            Text = text
        };
        label.SetFontSizeKey(FontKeys.Smaller);
        label.SetForegroundKey("Brush.TextSecondary");
        return label;
    }

    /// <summary>
    /// Rebuilds the list from _rows. The search keyword is trimmed, rows are filtered, and saved
    /// overrides are placed first, each group keeping its load order.
    /// </summary>
    private void RenderRows()
    {
        _contentHost.Children.Clear();

        var keyword = NormalizeOverrideUrl(_searchBox.Text);
        var filteredRows = _rows
            .Where(row => MatchesSearch(row, keyword))
            .OrderByDescending(row => row.HasSavedOverride)
            .ThenBy(row => row.SortIndex)
            .ToList();

        // The split uses the saved value, not the current text, so a typed but unsaved override
        // stays in the unreplaced section until it is saved.
        var savedRows = filteredRows.Where(row => row.HasSavedOverride).ToList();
        var unsavedRows = filteredRows.Where(row => !row.HasSavedOverride).ToList();

        if (savedRows.Count > 0)
        {
            // The header shows the count of rows in its section after filtering, for example "已替换
            // (2)" when two matching rows have saved overrides.
            _contentHost.Children.Add(CreateSectionHeader($"已替换 ({savedRows.Count})", "Brush.StatusSuccess100"));
            foreach (var row in savedRows)
                _contentHost.Children.Add(row.Card);
        }

        if (unsavedRows.Count > 0)
        {
            _contentHost.Children.Add(CreateSectionHeader($"未替换 ({unsavedRows.Count})", "Brush.TextPrimary"));
            foreach (var row in unsavedRows)
                _contentHost.Children.Add(row.Card);
        }

        // The empty-state text covers the list only when the filter matches nothing. An empty
        // _rows also counts as no match.
        _emptyStateText.IsVisible = filteredRows.Count == 0;

        // The dirty count covers every row, including rows hidden by the search, while the total
        // and saved counts cover only the filtered rows.
        var dirtyCount = _rows.Count(row => row.IsDirty);
        _summaryText.Text = $"共 {filteredRows.Count} 项，当前已启用 {savedRows.Count} 项测试地址{(dirtyCount > 0 ? $"，另有 {dirtyCount} 项未保存修改" : string.Empty)}";
    }

    private static FxTextBlock CreateSectionHeader(string text, string foregroundKey)
    {
        var header = new FxTextBlock
        {
            Text = text,
            Margin = new Thickness(0, 6, 0, 2)
        };
        header.SetFontSizeKey(FontKeys.Big);
        header.SetForegroundKey(foregroundKey);
        return header;
    }

    /// <summary>
    /// Sets badge and border by priority: unsaved edits win over a saved override, which wins over
    /// the default state. A row with both a saved override and an unsaved edit shows "未保存".
    /// </summary>
    private void UpdateRowVisual(HttpEndpointRowState rowState)
    {
        // Clear is enabled only when the box holds non-blank text. ClearOverride also returns
        // early on blank text.
        rowState.ClearButton.IsEnabled = !string.IsNullOrWhiteSpace(rowState.CurrentOverrideUrl);

        if (rowState.IsDirty)
        {
            rowState.Card.SetBorderBrushKey("Brush.BorderActive");
            rowState.SavedStateText.Text = "未保存";
            rowState.SavedStateText.SetForegroundKey("Brush.StatusWarning100");
            return;
        }

        if (rowState.HasSavedOverride)
        {
            rowState.Card.SetBorderBrushKey("Brush.BorderActive");
            rowState.SavedStateText.Text = "已启用测试地址";
            rowState.SavedStateText.SetForegroundKey("Brush.StatusSuccess100");
            return;
        }

        rowState.Card.SetBorderBrushKey("Brush.Border12");
        rowState.SavedStateText.Text = "默认";
        rowState.SavedStateText.SetForegroundKey("Brush.TextSecondary");
    }

    /// <summary>
    /// Uses the same priority as UpdateRowVisual, but the dev tools flag also counts toward
    /// dirtiness and toward clear enablement.
    /// </summary>
    private static void UpdateWebPageSourceRowVisual(WebPageSourceRowState rowState)
    {
        var toggleSwitchAvailable = !string.IsNullOrWhiteSpace(rowState.CurrentOverrideSource);
        // The per-page dev tools checkbox is usable only while a test source is typed or saved.
        // Its flag has no effect without an override.
        rowState.DevToolsCheckBox.IsEnabled = toggleSwitchAvailable || rowState.HasSavedOverride;
        // Clear stays enabled when only the dev tools box is checked, for example with blank text
        // and no saved override. That lets the stored flag be reset to false.
        rowState.ClearButton.IsEnabled = !string.IsNullOrWhiteSpace(rowState.CurrentOverrideSource)
            || rowState.HasSavedOverride
            || rowState.CurrentAutoOpenDevTools;

        if (rowState.IsDirty)
        {
            rowState.Card.SetBorderBrushKey("Brush.BorderActive");
            rowState.SavedStateText.Text = "未保存";
            rowState.SavedStateText.SetForegroundKey("Brush.StatusWarning100");
            return;
        }

        if (rowState.HasSavedOverride)
        {
            rowState.Card.SetBorderBrushKey("Brush.BorderActive");
            rowState.SavedStateText.Text = "已启用测试页面";
            rowState.SavedStateText.SetForegroundKey("Brush.StatusSuccess100");
            return;
        }

        rowState.Card.SetBorderBrushKey("Brush.Border12");
        // The default badge depends on whether the page has a default source at all: a blank
        // default reads as a blank page.
        rowState.SavedStateText.Text = string.IsNullOrWhiteSpace(rowState.DefaultSource) ? "默认空白页" : "正式默认页";
        rowState.SavedStateText.SetForegroundKey("Brush.TextSecondary");
    }

    /// <summary>
    /// Only empties the text boxes. Nothing is written until save, at which point every override is
    /// stored as empty and the formal addresses apply.
    /// </summary>
    private void OnClearAllClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        foreach (var rowState in _rows)
            rowState.OverrideInput.Text = string.Empty;

        SetStatus("已清空当前 HTTP 测试地址，点击保存后将恢复正式地址。", "Brush.TextSecondary");
        // RenderRows refreshes the summary so the cleared rows show up in its unsaved-change
        // count.
        RenderRows();
    }

    private void OnOpenVisibleUrlTypesConfigClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var configPath = HttpEndpoints.GetVisibleUrlTypesConfigPath();
        // On success the handler returns silently. Only a failure is logged and shown, together
        // with the config path.
        if (ExplorerHelper.TryOpenTextFile(configPath, out var errorMessage))
            return;

        LogHelper.Quote.LogError($"[HttpReplaceDebugWindow] Open visible url types config failed: {errorMessage} Path: {configPath}");
        SetStatus("打开可配置文件失败，请检查本地文件是否存在以及系统默认文本编辑器是否可用。", "Brush.StatusError100");
    }

    /// <summary>
    /// Validates every row first, writes all rows together, and only after a successful write marks
    /// each row's current text as its saved value.
    /// </summary>
    private void OnSaveClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var entries = BuildEntriesForSave();
        // A null result means a row failed validation. BuildEntriesForSave has already set the
        // error status and focused that row, and nothing is written.
        if (entries is null)
            return;

        try
        {
            HttpEndpoints.SaveOverrides(entries);

            foreach (var rowState in _rows)
            {
                // This runs only after SaveOverrides returns without throwing, so on failure the
                // rows keep their old saved values and stay marked dirty.
                rowState.SavedOverrideUrl = rowState.CurrentOverrideUrl;
                UpdateRowVisual(rowState);
            }

            var savedCount = _rows.Count(row => row.HasSavedOverride);
            SetStatus($"已保存 {savedCount} 项 HTTP 测试地址。", "Brush.StatusSuccess100");
            // Saved rows can change section here, so the list is rebuilt rather than updating only
            // each card.
            RenderRows();
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[HttpReplaceDebugWindow] SaveOverrides failed: {exception}");
            SetStatus("保存失败：未能写入本地覆盖配置，请检查文件权限或磁盘状态后重试。", "Brush.StatusError100");
        }
    }

    /// <summary>
    /// Works in two passes. The first normalizes every card and stops at the first invalid one
    /// without saving anything. The second saves each page, and a failure stops the loop after the
    /// earlier pages have already been saved.
    /// </summary>
    private void OnSaveWebPageSourcesClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Keys are compared case-insensitively, so page keys that differ only in case share a
        // single entry.
        var normalizedSources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // These are passed by ref and reused on every iteration. The normalized value is copied
        // into the dictionary right after each successful call, before the next row overwrites it.
        string normalizedSource = default!;
        string validationMessage = default!;
        foreach (var rowState in WebPageSourceRows)
        {
            if (!GalvaRiaWebPageSourceSettings.TryNormalizeOverride(
                    rowState.PageKey,
                    rowState.CurrentOverrideSource,
                    ref normalizedSource,
                    ref validationMessage))
            {
                SetOptionAnalysisStatus($"{rowState.DisplayName}：{validationMessage}", "Brush.StatusError100");
                // The invalid card's text is focused and selected so the user can correct it
                // directly.
                rowState.OverrideInput.Focus();
                rowState.OverrideInput.SelectAll();
                return;
            }

            normalizedSources[rowState.PageKey] = normalizedSource;
        }

        foreach (var rowState in WebPageSourceRows)
        {
            if (!GalvaRiaWebPageSourceSettings.TrySave(
                    rowState.PageKey,
                    normalizedSources[rowState.PageKey],
                    rowState.CurrentAutoOpenDevTools,
                    out _,
                    out var errorMessage))
            {
                SetOptionAnalysisStatus($"{rowState.DisplayName}保存失败：{errorMessage}", "Brush.StatusError100");
                return;
            }

            // The snapshot is re-read after saving so that the box, the checkbox and the saved
            // fields show what the settings actually stored, which can differ from the typed text.
            var snapshot = GalvaRiaWebPageSourceSettings.GetSnapshot(rowState.PageKey);
            rowState.OverrideInput.Text = GalvaRiaWebPageSourceSettings.ToDisplaySource(snapshot.OverrideSource);
            rowState.DevToolsCheckBox.IsChecked = snapshot.AutoOpenDevTools;
            rowState.SavedOverrideSource = snapshot.OverrideSource;
            rowState.SavedAutoOpenDevTools = snapshot.AutoOpenDevTools;
            UpdateWebPageSourceRowVisual(rowState);
        }

        SetOptionAnalysisStatus("OPC 页面来源已保存，重新打开对应页面或重启客户端后生效。", "Brush.StatusSuccess100");
    }

    /// <summary>
    /// Returns every row, including rows with empty overrides, or returns null at the first row
    /// whose non-blank text lacks an http or https prefix.
    /// </summary>
    private List<HttpEndpointEntry>? BuildEntriesForSave()
    {
        var entries = new List<HttpEndpointEntry>(_rows.Count);
        foreach (var rowState in _rows)
        {
            // CurrentOverrideUrl is already trimmed, so the stored override never carries
            // surrounding whitespace.
            var normalizedOverride = rowState.CurrentOverrideUrl;
            if (!IsValidOverrideUrl(normalizedOverride))
            {
                SetStatus($"{rowState.DisplayName} 的测试地址必须以 http:// 或 https:// 开头。", "Brush.StatusError100");
                rowState.OverrideInput.Focus();
                rowState.OverrideInput.SelectAll();
                return null;
            }

            entries.Add(new HttpEndpointEntry
            {
                UrlType = rowState.UrlType,
                DisplayName = rowState.DisplayName,
                DefaultUrl = rowState.DefaultUrl,
                OverrideUrl = normalizedOverride
            });
        }

        return entries;
    }

    private void SetStatus(string text, string foregroundKey)
    {
        _statusText.Text = text;
        _statusText.SetForegroundKey(foregroundKey);
    }

    private void SetOptionAnalysisStatus(string text, string foregroundKey)
    {
        _webPageSourceStatusText.Text = text;
        _webPageSourceStatusText.SetForegroundKey(foregroundKey);
    }

    /// <summary>
    /// Saves the global toggle immediately. If the save fails, the checkbox is put back so it keeps
    /// matching the stored setting.
    /// </summary>
    private void OnWebViewDevToolsCheckBoxChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // This ignores the change event raised by the put-back below, so a failed save does not
        // retry with the old value.
        if (_isSyncingWebViewDevToolsToggle)
            return;

        var enabled = _webViewDevToolsCheckBox.IsChecked == true;
        if (GalvaRiaWebDebugSettings.TrySetDevToolsAutoOpenEnabled(enabled, out var errorMessage))
        {
            SetStatus(BuildWebViewDevToolsStatusText(enabled), enabled ? "Brush.StatusSuccess100" : "Brush.TextSecondary");
            return;
        }

        // Example: the user checks the box, the save fails, and the box is set back to unchecked.
        // That set fires this handler again, which returns early because of the flag.
        _isSyncingWebViewDevToolsToggle = true;
        _webViewDevToolsCheckBox.IsChecked = !enabled;
        _isSyncingWebViewDevToolsToggle = false;
        SetStatus($"保存 WebView 调试器开关失败：{errorMessage}", "Brush.StatusError100");
    }

    private string BuildDefaultStatusText() =>
        "保存后，HTTP Endpoint 会优先走当前页配置的测试地址。 顶部开发者工具开关只影响协议调试页。 请在 Safari 的“开发”菜单连接当前页面。";

    private string BuildWebViewDevToolsStatusText(bool enabled)
        => enabled
            ? "已开启协议调试页的开发者工具。下次加载调试 WebView 时，可从 Safari 的“开发”菜单连接。"
            : "已关闭协议调试页的开发者工具。已加载页面不受影响，下次加载调试 WebView 时生效。";

    /// <summary>
    /// A blank keyword matches every row. Otherwise a case-insensitive substring test runs on the
    /// name, the enum key, the default URL, and both the saved and typed override values.
    /// </summary>
    private static bool MatchesSearch(HttpEndpointRowState rowState, string? keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
            return true;

        return Contains(rowState.DisplayName, keyword)
               || Contains(rowState.UrlTypeKey, keyword)
               || Contains(rowState.DefaultUrl, keyword)
               || Contains(rowState.SavedOverrideUrl, keyword)
               || Contains(rowState.CurrentOverrideUrl, keyword);
    }

    /// <summary>
    /// Lets the user pick one .html or .htm file and puts its local path into the card's text box.
    /// The path is only validated and stored on save.
    /// </summary>
    private async Task ChooseWebPageSourceHtmlAsync(WebPageSourceRowState row)
    {
        try
        {
            // StorageProvider can be null when the window has no platform storage, so the picker
            // is not attempted in that case.
            if (StorageProvider is null)
            {
                SetOptionAnalysisStatus("当前平台无法打开文件选择器。", "Brush.StatusError100");
                return;
            }

            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = $"选择{row.DisplayName} HTML",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("HTML")
                    {
                        Patterns = new[] { "*.html", "*.htm" }
                    }
                }
            });

            // A cancelled picker returns no files, and TryGetLocalPath returns null for files
            // without a local path. In both cases the box is left unchanged.
            var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
            if (!string.IsNullOrWhiteSpace(path))
                row.OverrideInput.Text = path;
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[HttpReplaceDebugWindow] Choose {row.PageKey} HTML failed: {exception}");
            SetOptionAnalysisStatus($"选择 HTML 失败：{exception.Message}", "Brush.StatusError100");
        }
    }

    /// <summary>
    /// Unlike the HTTP tab's clear, this writes the cleared source and a false dev tools flag
    /// straight to settings. The UI is reset only after that write succeeds.
    /// </summary>
    private void ClearWebPageSource(WebPageSourceRowState row)
    {
        if (!GalvaRiaWebPageSourceSettings.TrySave(row.PageKey, string.Empty, false, out _, out var errorMessage))
        {
            SetOptionAnalysisStatus($"恢复{row.DisplayName}默认页失败：{errorMessage}", "Brush.StatusError100");
            return;
        }

        row.OverrideInput.Text = string.Empty;
        row.DevToolsCheckBox.IsChecked = false;
        row.SavedOverrideSource = string.Empty;
        row.SavedAutoOpenDevTools = false;
        UpdateWebPageSourceRowVisual(row);
        SetOptionAnalysisStatus(
            string.IsNullOrWhiteSpace(row.DefaultSource)
                ? $"{row.DisplayName}已彻底清除测试来源并恢复默认空白页，重新打开页面或重启客户端后生效。"
                : $"{row.DisplayName}已彻底清除测试来源并恢复正式默认页，重新打开页面或重启客户端后生效。",
            "Brush.StatusSuccess100");
    }

    /// <summary>
    /// Returns early on blank text, even when an override is saved. A saved override is removed
    /// from storage at once, while a typed but unsaved one is only wiped from the box.
    /// </summary>
    private void ClearOverride(HttpEndpointRowState rowState)
    {
        if (string.IsNullOrWhiteSpace(rowState.CurrentOverrideUrl))
            return;

        try
        {
            if (rowState.HasSavedOverride)
            {
                // Storage is cleared first, so if it throws, the row's saved value and text stay
                // as they were and the catch reports the failure.
                HttpEndpoints.ClearOverride(rowState.UrlType);
                rowState.SavedOverrideUrl = string.Empty;
                rowState.OverrideInput.Text = string.Empty;
                SetStatus($"{rowState.DisplayName} 已清除测试地址，并恢复正式地址。", "Brush.StatusSuccess100");
            }
            else
            {
                rowState.OverrideInput.Text = string.Empty;
                SetStatus($"{rowState.DisplayName} 的未保存测试地址已清空。", "Brush.TextSecondary");
            }

            UpdateRowVisual(rowState);
            // The list is rebuilt because clearing a saved override moves the card from the
            // replaced section to the unreplaced one.
            RenderRows();
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogError($"[HttpReplaceDebugWindow] ClearOverride failed: {exception}");
            SetStatus("清除失败：未能更新本地覆盖配置，请检查文件权限或磁盘状态后重试。", "Brush.StatusError100");
        }
    }

    /// <summary>
    /// Blank sources never match. The caller has already returned true for a blank keyword.
    /// </summary>
    private static bool Contains(string? source, string keyword) =>
        !string.IsNullOrWhiteSpace(source) && source.Contains(keyword, StringComparison.OrdinalIgnoreCase);

    private static bool IsValidOverrideUrl(string? overrideUrl) =>
        string.IsNullOrWhiteSpace(overrideUrl)
        || overrideUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || overrideUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims text and maps null to empty, so that every comparison sees the same form. It is also
    /// used to normalize the search keyword.
    /// </summary>
    private static string NormalizeOverrideUrl(string? text) => text?.Trim() ?? string.Empty;

    /// <summary>
    /// Ties one endpoint's controls to the saved override. Current values are read live from the
    /// text box, so this state never holds a copy of the typed text.
    /// </summary>
    private sealed class HttpEndpointRowState
    {
        public required int SortIndex { get; init; }

        public required UrlType UrlType { get; init; }

        public required string DisplayName { get; init; }

        public required string DefaultUrl { get; init; }

        /// <summary>
        /// Gives a searchable text form of the enum, such as "UrlType.Name", so that typing
        /// "UrlType." matches every row.
        /// </summary>
        public string UrlTypeKey => $"UrlType.{UrlType}";

        public string CurrentOverrideUrl => NormalizeOverrideUrl(OverrideInput.Text);

        public bool HasSavedOverride => !string.IsNullOrWhiteSpace(SavedOverrideUrl);

        /// <summary>
        /// The comparison is ordinal, so changing only the case of a URL still counts as an unsaved
        /// edit.
        /// </summary>
        public bool IsDirty => !string.Equals(CurrentOverrideUrl, SavedOverrideUrl, StringComparison.Ordinal);

        /// <summary>
        /// Holds the trimmed override as last loaded or saved. Empty means the default URL is in
        /// effect.
        /// </summary>
        public string SavedOverrideUrl { get; set; } = string.Empty;

        public required FxBorder Card { get; init; }

        public required FxTextBox DefaultUrlTextBox { get; init; }

        public required FxTextBox OverrideInput { get; init; }

        public required FxButton ClearButton { get; init; }

        public required FxTextBlock SavedStateText { get; init; }
    }

    /// <summary>
    /// Ties one page's card controls to its saved source and dev tools flag. Current values are
    /// read live from the controls.
    /// </summary>
    private sealed class WebPageSourceRowState
    {
        public required string PageKey { get; init; }

        public required string DisplayName { get; init; }

        public required string DefaultSource { get; init; }

        /// <summary>
        /// Holds the stored form of the saved source. It is converted to display form through
        /// ToDisplaySource before being compared with the box text.
        /// </summary>
        public string SavedOverrideSource { get; set; } = string.Empty;

        public required FxBorder Card { get; init; }

        public required FxTextBox OverrideInput { get; init; }

        public required FxCheckBox DevToolsCheckBox { get; init; }

        public required FxButton ClearButton { get; init; }

        public required FxTextBlock SavedStateText { get; init; }

        public string CurrentOverrideSource => NormalizeOverrideUrl(OverrideInput.Text);

        public bool CurrentAutoOpenDevTools => DevToolsCheckBox.IsChecked == true;

        public bool HasSavedOverride => !string.IsNullOrWhiteSpace(SavedOverrideSource);

        /// <summary>
        /// Compares the typed text with the saved source in display form, ignoring case, and also
        /// compares the checkbox with the saved flag. Toggling the checkbox alone is enough to make
        /// the card dirty.
        /// </summary>
        public bool IsDirty =>
            !string.Equals(CurrentOverrideSource, GalvaRiaWebPageSourceSettings.ToDisplaySource(SavedOverrideSource), StringComparison.OrdinalIgnoreCase)
            || CurrentAutoOpenDevTools != SavedAutoOpenDevTools;

        public bool SavedAutoOpenDevTools { get; set; }
    }
}
