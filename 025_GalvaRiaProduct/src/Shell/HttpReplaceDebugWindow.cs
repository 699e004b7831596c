/*
 * Builds a four-tab debug window: an HTTP endpoint override editor, an editor for web page source
 * overrides, a protocol debug panel and an optional HTTP capture panel. At construction the window
 * makes one row state per visible endpoint and per fixed page key. Each row keeps its saved
 * override as a baseline and reads the typed value live from its text box, so "dirty" is always
 * derived and never stored. Endpoint edits go through HttpEndpoints, and page source edits go
 * through GalvaRiaWebPageSourceSettings. The page source rows must exist before the tabs are
 * built, because the tab layout places their cards.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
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

internal sealed class HttpReplaceDebugWindow : GalvaRiaWindow
{
    private const double DialogWidth = 1360;
    private const double DialogHeight = 860;
    private const double DialogMinWidth = 1080;
    private const double DialogMinHeight = 700;
    private const double SearchBoxWidth = 320;
    /// <summary>
    /// Hosts used by BuildFuturesBackendTestUrl. The legacy backend host and the production API
    /// host are both rewritten onto the test host.
    /// </summary>
    private const string FuturesProductionApiHost = "ftapi.quotes-host.example";
    private const string FuturesLegacyBackendHost = "legacyfuture.quotes-host.example";
    private const string FuturesTestHost = "futures-test.quotes-host.example";

    private readonly FxTextBox _searchBox;
    private readonly FxTextBlock _summaryText;
    private readonly FxTextBlock _statusText;
    private readonly FxTextBlock _webPageSourceStatusText;
    private readonly StackPanel _contentHost;
    private readonly FxTextBlock _emptyStateText;
    private readonly FxCheckBox _webViewDevToolsCheckBox;
    /// <summary>
    /// One row per fixed page key, built in the constructor from the current settings snapshot;
    /// each row carries its own card, inputs and saved baseline.
    /// </summary>
    private readonly WebPageSourceRowState _optionAnalysisPageSourceRow;
    private readonly WebPageSourceRowState _optionScanPageSourceRow;
    private readonly WebPageSourceRowState _optionMarketOverviewPageSourceRow;
    private readonly WebPageSourceRowState _forexOverviewPageSourceRow;
    private readonly WebPageSourceRowState _positionAnalysisPageSourceRow;
    private readonly WebPageSourceRowState _sectorHeatmapPageSourceRow;
    private readonly WebPageSourceRowState _transferHistoryPageSourceRow;
    /// <summary>
    /// Endpoint rows in catalog order; each row's SortIndex is its position here, and RenderRows
    /// uses it as the tie-breaker within each group.
    /// </summary>
    private readonly List<HttpEndpointRowState> _rows = [];
    /// <summary>
    /// A new list on each access, in the same order as the cards in the page-source tab; the save
    /// handler walks it twice, so this order decides which invalid row is reported first.
    /// </summary>
    private IReadOnlyList<WebPageSourceRowState> WebPageSourceRows =>
    [
        _optionMarketOverviewPageSourceRow,
        _forexOverviewPageSourceRow,
        _optionAnalysisPageSourceRow,
        _optionScanPageSourceRow,
        _positionAnalysisPageSourceRow,
        _sectorHeatmapPageSourceRow,
        _transferHistoryPageSourceRow
    ];
    /// <summary>
    /// Guard set only while the dev-tools checkbox is reverted after a failed persist, so the
    /// revert does not re-enter the change handler and try to save again.
    /// </summary>
    private bool _isSyncingWebViewDevToolsToggle;

    public HttpReplaceDebugWindow()
        : base("网络与 Web 调试工具", null,
            DialogWidth,
            DialogHeight,
            true, GalvaRiaWindowCloseMode.Dispose, false, true, null)
    {
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MinWidth = DialogMinWidth;
        MinHeight = DialogMinHeight;
        ShowMinimizeButton = false;
        SetWindowBackgroundKey(BrushKeys.SurfacePrimary);

        _searchBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.Search,

            PlaceholderText = "搜索中文名称、枚举键或正式地址",
            Width = SearchBoxWidth,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Filtering is live: every keystroke rebuilds the visible card list from _rows.
        _searchBox.TextChanged += (_, _) => RenderRows();

        _summaryText = new FxTextBlock
        {
            Text = string.Empty,
            TextWrapping = TextWrapping.Wrap
        };
        _summaryText.SetFontSizeKey(FontKeys.Smaller);
        _summaryText.SetForegroundKey(BrushKeys.TextSecondary);

        _statusText = new FxTextBlock
        {
            Text = string.Empty,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        _statusText.SetFontSizeKey(FontKeys.Smaller);
        _statusText.SetForegroundKey(BrushKeys.TextSecondary);

        _webPageSourceStatusText = new FxTextBlock
        {
            Text = string.Empty,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        _webPageSourceStatusText.SetFontSizeKey(FontKeys.Smaller);
        _webPageSourceStatusText.SetForegroundKey(BrushKeys.TextSecondary);

        // The checkbox starts from the persisted setting; its change handler is attached only
        // after this initializer, so setting the initial value here does not write the setting
        // back.
        _webViewDevToolsCheckBox = new FxCheckBox
        {
            Content = "协议调试页加载时启用调试器",
            IsChecked = GalvaRiaWebDebugSettings.IsDevToolsAutoOpenEnabled,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 0, 0)
        };
        _webViewDevToolsCheckBox.SetForegroundKey(BrushKeys.TextSecondary);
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
        _emptyStateText.SetForegroundKey(BrushKeys.TextSecondary);

        // These rows must be created before BuildTabbedContent runs, because the page-source tab
        // adds each row's Card; otherwise the fields would still be null at that point.
        _optionAnalysisPageSourceRow = CreateWebPageSourceRow("option-analysis");
        _optionScanPageSourceRow = CreateWebPageSourceRow("option-scan");
        _optionMarketOverviewPageSourceRow = CreateWebPageSourceRow("option-market-overview");
        _forexOverviewPageSourceRow = CreateWebPageSourceRow("forex-overview");
        _positionAnalysisPageSourceRow = CreateWebPageSourceRow("position-analysis");
        _sectorHeatmapPageSourceRow = CreateWebPageSourceRow("sector-heatmap");
        _transferHistoryPageSourceRow = CreateWebPageSourceRow("transfer-history");
        WindowContent = BuildTabbedContent();
        // LoadRows must precede RenderRows, which only filters and lays out the row states already
        // in _rows.
        LoadRows();
        RenderRows();
        SetStatus(BuildDefaultStatusText(), BrushKeys.TextSecondary);
    }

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

        // The panel receives a delegate rather than a bool, so it reads the checkbox state
        // whenever it calls it, not the value at construction.
        tabs.Items.Add(new FxTabItem
        {
            Header = "协议调试",
            Content = new WebBridgeDebugPanel(() => _webViewDevToolsCheckBox.IsChecked == true)
        });

        // The capture service is optional; when no instance is resolved, the capture tab shows a
        // fixed message and every capturePanel call below becomes a no-op through the
        // null-conditional.
        IHttpPacketCaptureService? capSvc = ServiceLocator.TryGetService<IHttpPacketCaptureService>();
        HttpCapturePanel? capturePanel = capSvc is not null ? new HttpCapturePanel(capSvc) : null;
        var unavailableText = new FxTextBlock
        {
            Text = "HTTP抓包服务未注册。",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        unavailableText.BindFontSize(FontKeys.Normal);
        unavailableText.BindForegroundBrush(BrushKeys.TextSecondary);
        var captureTab = new FxTabItem
        {
            Header = "HTTP抓包",
            Content = (object?)capturePanel ?? unavailableText
        };
        tabs.Items.Add(captureTab);

        // SelectionChanged is a routed event that bubbles, so selectors nested inside tab content
        // also raise it here; the Source check keeps only changes of this tab control.
        tabs.SelectionChanged += (_, e) =>
        {
            if (!ReferenceEquals(e.Source, tabs))
            {
                return;
            }

            // The capture panel is active only while its tab is selected and is deactivated on
            // every switch away.
            if (ReferenceEquals(tabs.SelectedItem, captureTab))
            {
                capturePanel?.Activate();
            }
            else
            {
                capturePanel?.Deactivate();
            }
        };

        // The panel is disposed with the window, because this method creates it and nothing else
        // holds it.
        Closed += (_, _) => capturePanel?.Dispose();

        return tabs;
    }

    private Control BuildHttpReplaceContent()
    {
        // Three rows: the toolbar card, the summary and status line, and the scrolling card list
        // that fills the remaining height.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*")
        };
        root.SetBackgroundKey(BrushKeys.SurfacePrimary);

        var toolbarBorder = new FxBorder
        {
            Margin = new Thickness(16, 12, 16, 8),
            Padding = new Thickness(16, 16, 16, 12),
            Child = BuildToolbar()
        };
        toolbarBorder.SetBackgroundKey(BrushKeys.SurfacePrimary);
        toolbarBorder.SetBorderBrushKey(BrushKeys.Border12);
        toolbarBorder.CornerRadius = new CornerRadius(10);
        Grid.SetRow(toolbarBorder, 0);
        root.Children.Add(toolbarBorder);

        var summaryGrid = new Grid
        {
            Margin = new Thickness(16, 0, 16, 10),
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        Grid.SetColumn(_summaryText, 0);
        summaryGrid.Children.Add(_summaryText);
        Grid.SetColumn(_statusText, 1);
        summaryGrid.Children.Add(_statusText);
        Grid.SetRow(summaryGrid, 1);
        root.Children.Add(summaryGrid);

        // The scroll viewer and the empty-state text share one grid cell, so the message overlays
        // the empty list instead of taking its own row.
        var contentGrid = new Grid();

        var contentScrollViewer = new ScrollViewer
        {
            Margin = new Thickness(16, 0, 16, 16),
            Content = _contentHost,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        contentGrid.Children.Add(contentScrollViewer);

        contentGrid.Children.Add(_emptyStateText);
        Grid.SetRow(contentGrid, 2);
        root.Children.Add(contentGrid);

        return root;
    }

    private Control BuildOptionAnalysisDebugContent()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        root.SetBackgroundKey(BrushKeys.SurfacePrimary);

        // The star column lets the status text wrap while the save button keeps its natural width
        // on the right.
        var statusToolbar = new Grid
        {
            Margin = new Thickness(16, 12, 16, 10),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        statusToolbar.Children.Add(_webPageSourceStatusText);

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
        statusToolbar.Children.Add(saveButton);
        root.Children.Add(statusToolbar);

        var pageSources = new StackPanel { Spacing = 12 };

        pageSources.Children.Add(_optionMarketOverviewPageSourceRow.Card);
        pageSources.Children.Add(_forexOverviewPageSourceRow.Card);
        pageSources.Children.Add(_optionAnalysisPageSourceRow.Card);
        pageSources.Children.Add(_optionScanPageSourceRow.Card);
        pageSources.Children.Add(_positionAnalysisPageSourceRow.Card);
        pageSources.Children.Add(_sectorHeatmapPageSourceRow.Card);
        pageSources.Children.Add(_transferHistoryPageSourceRow.Card);

        var scrollViewer = new ScrollViewer
        {
            Margin = new Thickness(16, 0, 16, 16),
            Content = pageSources,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        Grid.SetRow(scrollViewer, 1);
        root.Children.Add(scrollViewer);

        return root;
    }

    private Control BuildToolbar()
    {
        // Row 0 holds the search box, a star spacer in column 1 that pushes the buttons right,
        // then config, clear, dev-tools checkbox and save. Row 1 holds the futures one-click
        // button spanning all six columns.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto")
        };

        Grid.SetColumn(_searchBox, 0);
        grid.Children.Add(_searchBox);

        var configButton = new FxButton
        {
            Content = "可配置文件",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 104,
            Margin = new Thickness(12, 0, 0, 0)
        };
        configButton.Click += OnOpenVisibleUrlTypesConfigClick;
        Grid.SetColumn(configButton, 2);
        grid.Children.Add(configButton);

        var clearAllButton = new FxButton
        {
            Content = "清空",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 88,
            Margin = new Thickness(12, 0, 0, 0)
        };
        clearAllButton.Click += OnClearAllClick;
        Grid.SetColumn(clearAllButton, 3);
        grid.Children.Add(clearAllButton);

        var saveButton = new FxButton
        {
            Content = "保存",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 88,
            Margin = new Thickness(8, 0, 0, 0)
        };
        saveButton.Click += OnSaveClick;

        Grid.SetColumn(_webViewDevToolsCheckBox, 4);
        grid.Children.Add(_webViewDevToolsCheckBox);

        Grid.SetColumn(saveButton, 5);
        grid.Children.Add(saveButton);

        var replaceFuturesBackendButton = new FxButton
        {
            Content = "期货通后台一键替换测试",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 184,
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        replaceFuturesBackendButton.Click += OnReplaceFuturesBackendWithTestClick;
        Grid.SetRow(replaceFuturesBackendButton, 1);
        Grid.SetColumnSpan(replaceFuturesBackendButton, 6);
        grid.Children.Add(replaceFuturesBackendButton);

        return grid;
    }

    /// <summary>
    /// Rebuilds row states from the visible catalog, numbering them 0, 1, 2… in enumeration order
    /// so later sorting can restore that order.
    /// </summary>
    private void LoadRows()
    {
        _rows.Clear();

        var sortIndex = 0;
        foreach (HttpEndpointEntry entry in HttpEndpoints.GetVisibleEntries())
        {
            _rows.Add(CreateRowState(entry, sortIndex++));
        }
    }

    /// <summary>
    /// Reads the saved snapshot for pageKey and builds a card with a read-only default field, an
    /// editable override, a dev-tools checkbox and choose/clear buttons. The snapshot's override
    /// and flag become the row's saved baseline for the dirty check. ToDisplaySource turns the
    /// stored form into the text shown to the user.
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
        titleText.SetForegroundKey(BrushKeys.TextPrimary);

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

        var defaultTextBox = new FxTextBox
        {
            Text = GalvaRiaWebPageSourceSettings.ToDisplaySource(snapshot.DefaultSource),
            Variant = FxTextBoxVariant.Default,
            IsReadOnly = true,
            Height = 32
        };
        defaultTextBox.InnerRightContent = null;

        var overrideTextBox = new FxTextBox
        {
            Text = GalvaRiaWebPageSourceSettings.ToDisplaySource(snapshot.OverrideSource),
            Variant = FxTextBoxVariant.SingleLine,
            Height = 32,
            PlaceholderText = "本地 HTML、http://localhost:端口 或白名单测试 URL"
        };

        var devToolsCheckBox = new FxCheckBox
        {
            Content = "使用测试来源时启用开发者工具",
            IsChecked = snapshot.AutoOpenDevTools,
            VerticalAlignment = VerticalAlignment.Center
        };
        devToolsCheckBox.SetForegroundKey(BrushKeys.TextSecondary);

        var chooseButton = new FxButton
        {
            Content = "选择 HTML",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 88,
            Margin = new Thickness(8, 0, 0, 0)
        };

        var clearButton = new FxButton
        {
            Content = "清除",
            Variant = GalvaRiaButtonVariant.Danger,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 56,
            Margin = new Thickness(8, 0, 0, 0)
        };

        var overrideGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
        };
        overrideGrid.Children.Add(overrideTextBox);
        Grid.SetColumn(chooseButton, 1);
        overrideGrid.Children.Add(chooseButton);
        Grid.SetColumn(clearButton, 2);
        overrideGrid.Children.Add(clearButton);

        var defaultGrid = BuildFieldRow("默认页面", defaultTextBox);
        var overrideGridRow = BuildFieldRow("测试来源", overrideGrid);
        var hintText = new FxTextBlock
        {
            Text = "推荐前端使用 localhost 开发服务器以获得热更新和 Source Map；本地文件仅允许 .html/.htm，远程地址仅允许客户端维护的测试域名。",
            TextWrapping = TextWrapping.Wrap
        };
        hintText.SetFontSizeKey(FontKeys.Smallest);
        hintText.SetForegroundKey(BrushKeys.TextTertiary);

        var content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                headerGrid,
                defaultGrid,
                overrideGridRow,
                devToolsCheckBox,
                hintText
            }
        };

        var card = new FxBorder
        {
            Padding = new Thickness(16, 14),
            Child = content
        };
        card.SetBackgroundKey(BrushKeys.SurfaceSecondary);
        card.SetBorderBrushKey(BrushKeys.Border12);
        card.CornerRadius = new CornerRadius(10);

        // SavedOverrideSource keeps the stored form from the snapshot, not the display text;
        // IsDirty converts it with ToDisplaySource before comparing.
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

        // The task is discarded; ChooseWebPageSourceHtmlAsync catches its own exceptions and
        // reports them in the page-source status line.
        chooseButton.Click += (_, _) => _ = ChooseWebPageSourceHtmlAsync(rowState);
        clearButton.Click += (_, _) => ClearWebPageSource(rowState);
        overrideTextBox.TextChanged += (_, _) => UpdateWebPageSourceRowVisual(rowState);
        devToolsCheckBox.IsCheckedChanged += (_, _) => UpdateWebPageSourceRowVisual(rowState);

        // Sets the initial badge and button states, because the handlers above fire only on later
        // changes.
        UpdateWebPageSourceRowVisual(rowState);
        return rowState;
    }

    /// <summary>
    /// Lays out a label in an Auto column and stretches the field across the remaining star column.
    /// </summary>
    private static Grid BuildFieldRow(string labelText, Control field)
    {
        var label = CreateFieldLabel(labelText);
        label.Margin = new Thickness(0, 0, 10, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        field.HorizontalAlignment = HorizontalAlignment.Stretch;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        grid.Children.Add(label);
        Grid.SetColumn(field, 1);
        grid.Children.Add(field);
        return grid;
    }

    /// <summary>
    /// Builds one endpoint card: a title with a state badge, a read-only default URL and an
    /// editable override with a clear button. It returns the row state that ties these controls to
    /// the saved override baseline.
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
        titleText.SetForegroundKey(BrushKeys.TextPrimary);

        var savedStateText = new FxTextBlock
        {
            Text = string.Empty,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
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

        var defaultLabel = CreateFieldLabel("正式地址");
        var defaultTextBox = new FxTextBox
        {
            Text = entry.DefaultUrl,
            Variant = FxTextBoxVariant.Default,
            IsReadOnly = true,
            Height = 32
        };
        defaultTextBox.InnerRightContent = null;

        var overrideLabel = CreateFieldLabel("测试地址");
        var overrideTextBox = new FxTextBox
        {
            Text = entry.OverrideUrl,
            Variant = FxTextBoxVariant.SingleLine,
            Height = 32,
            PlaceholderText = "输入测试地址，留空则恢复正式地址"
        };

        // Declared before the clear button so its click lambda can capture the variable; it is
        // assigned further down, and the null check covers any click before that assignment.
        HttpEndpointRowState rowState = null!;

        var clearButton = new FxButton
        {
            Content = "清除",
            Variant = GalvaRiaButtonVariant.Danger,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 56,
            Margin = new Thickness(8, 0, 0, 0),
            IsEnabled = !string.IsNullOrWhiteSpace(entry.OverrideUrl)
        };
        clearButton.Click += (_, _) =>
        {
            if (rowState != null)
            {
                ClearOverride(rowState);
            }
        };

        var defaultGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        Grid.SetColumn(defaultLabel, 0);
        defaultLabel.Margin = new Thickness(0, 0, 10, 0);
        defaultLabel.VerticalAlignment = VerticalAlignment.Center;
        defaultGrid.Children.Add(defaultLabel);
        Grid.SetColumn(defaultTextBox, 1);
        defaultTextBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        defaultGrid.Children.Add(defaultTextBox);

        var overrideGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        Grid.SetColumn(overrideTextBox, 0);
        overrideGrid.Children.Add(overrideTextBox);
        Grid.SetColumn(clearButton, 1);
        overrideGrid.Children.Add(clearButton);

        var overrideRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        Grid.SetColumn(overrideLabel, 0);
        overrideLabel.Margin = new Thickness(0, 0, 10, 0);
        overrideLabel.VerticalAlignment = VerticalAlignment.Center;
        overrideRow.Children.Add(overrideLabel);
        Grid.SetColumn(overrideGrid, 1);
        overrideGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
        overrideRow.Children.Add(overrideGrid);

        var content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                headerGrid,
                defaultGrid,
                overrideRow
            }
        };

        var card = new FxBorder
        {
            Padding = new Thickness(16, 14),
            Child = content
        };
        card.SetBackgroundKey(BrushKeys.SurfaceSecondary);
        card.SetBorderBrushKey(BrushKeys.Border12);
        card.CornerRadius = new CornerRadius(10);

        rowState = new HttpEndpointRowState
        {
            SortIndex = sortIndex,
            UrlType = entry.UrlType,
            DisplayName = entry.DisplayName,
            DefaultUrl = entry.DefaultUrl,
            Card = card,
            DefaultUrlTextBox = defaultTextBox,
            OverrideInput = overrideTextBox,
            ClearButton = clearButton,
            SavedStateText = savedStateText,
            SavedOverrideUrl = NormalizeOverrideUrl(entry.OverrideUrl)
        };

        // Typing only refreshes this card's badge; the summary's unsaved count updates on the next
        // RenderRows.
        overrideTextBox.TextChanged += (_, _) => UpdateRowVisual(rowState);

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
        label.SetForegroundKey(BrushKeys.TextSecondary);
        return label;
    }

    /// <summary>
    /// Detaches all cards and re-adds the matching ones under two section headers. The same control
    /// instances are reused, so typed text survives re-rendering. For example, if the keyword
    /// matches four rows and one has a saved override, the host gets "已替换 (1)", that card, "未替换
    /// (3)" and three cards.
    /// </summary>
    private void RenderRows()
    {
        _contentHost.Children.Clear();

        string keyword = NormalizeOverrideUrl(_searchBox.Text);
        // Grouping uses the saved override, not the typed text, so a card moves between sections
        // only after save or clear. Within each group, cards keep catalog order through SortIndex.
        List<HttpEndpointRowState> filteredRows = _rows
            .Where(row => MatchesSearch(row, keyword))
            .OrderByDescending(row => row.HasSavedOverride)
            .ThenBy(row => row.SortIndex)
            .ToList();

        List<HttpEndpointRowState> enabledRows = filteredRows
            .Where(row => row.HasSavedOverride)
            .ToList();

        List<HttpEndpointRowState> disabledRows = filteredRows
            .Where(row => !row.HasSavedOverride)
            .ToList();

        if (enabledRows.Count > 0)
        {
            _contentHost.Children.Add(CreateSectionHeader($"已替换 ({enabledRows.Count})", "Brush.StatusSuccess100"));
            foreach (HttpEndpointRowState row in enabledRows)
            {
                _contentHost.Children.Add(row.Card);
            }
        }

        if (disabledRows.Count > 0)
        {
            _contentHost.Children.Add(CreateSectionHeader($"未替换 ({disabledRows.Count})", BrushKeys.TextPrimary));
            foreach (HttpEndpointRowState row in disabledRows)
            {
                _contentHost.Children.Add(row.Card);
            }
        }

        // The empty-state overlay shows only when no row matches; the section headers are skipped
        // when their group is empty.
        _emptyStateText.IsVisible = filteredRows.Count == 0;

        // Unsaved changes are counted over all rows, including rows the current filter hides.
        int dirtyCount = _rows.Count(row => row.IsDirty);

        _summaryText.Text = $"共 {filteredRows.Count} 项，当前已启用 {enabledRows.Count} 项测试地址"
                            + (dirtyCount > 0 ? $"，另有 {dirtyCount} 项未保存修改" : string.Empty);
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

    private void UpdateRowVisual(HttpEndpointRowState rowState)
    {
        // Clearing is offered whenever the box has non-blank text, whether that text is saved or
        // not.
        rowState.ClearButton.IsEnabled = !string.IsNullOrWhiteSpace(rowState.CurrentOverrideUrl);

        if (rowState.IsDirty)
        {
            rowState.Card.SetBorderBrushKey(BrushKeys.BorderActive);
            rowState.SavedStateText.Text = "未保存";
            rowState.SavedStateText.SetForegroundKey("Brush.StatusWarning100");
            return;
        }

        if (rowState.HasSavedOverride)
        {
            rowState.Card.SetBorderBrushKey(BrushKeys.BorderActive);
            rowState.SavedStateText.Text = "已启用测试地址";
            rowState.SavedStateText.SetForegroundKey("Brush.StatusSuccess100");
            return;
        }

        rowState.Card.SetBorderBrushKey(BrushKeys.Border12);
        rowState.SavedStateText.Text = "默认";
        rowState.SavedStateText.SetForegroundKey(BrushKeys.TextSecondary);
    }

    /// <summary>
    /// Same priority as UpdateRowVisual (dirty, then saved, then default). The dev-tools checkbox
    /// is enabled only when a typed or saved override exists. Clear stays enabled while the
    /// checkbox is checked, so a leftover flag can still be reset.
    /// </summary>
    private static void UpdateWebPageSourceRowVisual(WebPageSourceRowState rowState)
    {
        bool hasCurrentOverride = !string.IsNullOrWhiteSpace(rowState.CurrentOverrideSource);
        rowState.DevToolsCheckBox.IsEnabled = hasCurrentOverride || rowState.HasSavedOverride;
        rowState.ClearButton.IsEnabled = !string.IsNullOrWhiteSpace(rowState.CurrentOverrideSource)
                                         || rowState.HasSavedOverride
                                         || rowState.CurrentAutoOpenDevTools;

        if (rowState.IsDirty)
        {
            rowState.Card.SetBorderBrushKey(BrushKeys.BorderActive);
            rowState.SavedStateText.Text = "未保存";
            rowState.SavedStateText.SetForegroundKey("Brush.StatusWarning100");
            return;
        }

        if (rowState.HasSavedOverride)
        {
            rowState.Card.SetBorderBrushKey(BrushKeys.BorderActive);
            rowState.SavedStateText.Text = "已启用测试页面";
            rowState.SavedStateText.SetForegroundKey("Brush.StatusSuccess100");
            return;
        }

        rowState.Card.SetBorderBrushKey(BrushKeys.Border12);
        // With no override, the badge tells whether the page falls back to an empty default source
        // or to a real default page.
        rowState.SavedStateText.Text = string.IsNullOrWhiteSpace(rowState.DefaultSource)
            ? "默认空白页"
            : "正式默认页";
        rowState.SavedStateText.SetForegroundKey(BrushKeys.TextSecondary);
    }

    /// <summary>
    /// Only empties the text boxes; nothing is persisted until Save. Each TextChanged updates its
    /// card, and RenderRows then refreshes the summary, where the rows now count as unsaved.
    /// </summary>
    private void OnClearAllClick(object? sender, RoutedEventArgs e)
    {
        foreach (HttpEndpointRowState row in _rows)
        {
            row.OverrideInput.Text = string.Empty;
        }

        SetStatus("已清空当前 HTTP 测试地址，点击保存后将恢复正式地址。", BrushKeys.TextSecondary);
        RenderRows();
    }

    /// <summary>
    /// Builds candidates from every catalog entry, not only visible ones, and keeps only those
    /// BuildFuturesBackendTestUrl rewrites. It saves them at once, bypassing the typed text.
    /// Afterwards, only rows shown in this window are updated to the new values.
    /// </summary>
    private void OnReplaceFuturesBackendWithTestClick(object? sender, RoutedEventArgs e)
    {
        var testEntries = HttpEndpoints.GetAllEntries()
            .Select(entry => new HttpEndpointEntry
            {
                UrlType = entry.UrlType,
                DisplayName = entry.DisplayName,
                DefaultUrl = entry.DefaultUrl,
                OverrideUrl = BuildFuturesBackendTestUrl(entry.DefaultUrl)
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.OverrideUrl))
            .ToList();

        if (testEntries.Count == 0)
        {
            SetStatus("当前地址目录中没有可一键替换的期货通后台地址。", BrushKeys.TextSecondary);
            return;
        }

        try
        {
            HttpEndpoints.SaveOverrides(testEntries);

            // ToDictionary throws on a duplicate UrlType; that exception lands in the same catch
            // as a failed write.
            Dictionary<UrlType, string> savedOverrideMap = testEntries.ToDictionary(item => item.UrlType, item => item.OverrideUrl);
            foreach (HttpEndpointRowState row in _rows)
            {
                if (!savedOverrideMap.TryGetValue(row.UrlType, out string? replacedUrl))
                {
                    continue;
                }

                // Setting Text fires TextChanged while the old baseline is still in place, briefly
                // marking the row dirty; the baseline is then replaced and the visual refreshed.
                row.OverrideInput.Text = replacedUrl;
                row.SavedOverrideUrl = replacedUrl;
                UpdateRowVisual(row);
            }

            SetStatus($"已一键替换并保存 {testEntries.Count} 项期货通后台测试地址。", "Brush.StatusSuccess100");
            RenderRows();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[HttpReplaceDebugWindow] Replace futures backend URLs failed: " + ex);
            SetStatus("一键替换失败：未能写入本地覆盖配置，请检查文件权限或磁盘状态后重试。", "Brush.StatusError100");
        }
    }

    private static string BuildFuturesBackendTestUrl(string defaultUrl)
    {
        if (defaultUrl.Contains(FuturesLegacyBackendHost, StringComparison.OrdinalIgnoreCase))
        {
            return defaultUrl.Replace(FuturesLegacyBackendHost, "futures-test.quotes-host.example/legacyfutures",
                StringComparison.OrdinalIgnoreCase);
        }

        if (defaultUrl.Contains("ftapi.quotes-host.example/futgwapi/api/trade/pc_config", StringComparison.OrdinalIgnoreCase)
            || defaultUrl.Contains("ftapi.quotes-host.example/futgwapi/api/data/", StringComparison.OrdinalIgnoreCase))
        {
            return defaultUrl.Replace(FuturesProductionApiHost, FuturesTestHost, StringComparison.OrdinalIgnoreCase);
        }

        return string.Empty;
    }

    /// <summary>
    /// Opens the file that lists which URL types are visible; on success nothing else happens, and
    /// on failure the reason and path are logged.
    /// </summary>
    private void OnOpenVisibleUrlTypesConfigClick(object? sender, RoutedEventArgs e)
    {
        string configPath = HttpEndpoints.GetVisibleUrlTypesConfigPath();
        if (ExplorerHelper.TryOpenTextFile(configPath, out string? errorMessage))
        {
            return;
        }

        LogHelper.Quote.LogError($"[HttpReplaceDebugWindow] Open visible url types config failed: {errorMessage} Path: {configPath}");
        SetStatus("打开可配置文件失败，请检查本地文件是否存在以及系统默认文本编辑器是否可用。", "Brush.StatusError100");
    }

    /// <summary>
    /// Validates every row first, then writes all rows in one call, including those with an empty
    /// override. On success, each baseline becomes the current text, so every row turns clean.
    /// </summary>
    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        List<HttpEndpointEntry>? entries = BuildEntriesForSave();
        // Null means a row failed validation; BuildEntriesForSave has already set the status and
        // focused that row.
        if (entries == null)
        {
            return;
        }

        try
        {
            HttpEndpoints.SaveOverrides(entries);

            foreach (HttpEndpointRowState row in _rows)
            {
                row.SavedOverrideUrl = row.CurrentOverrideUrl;
                UpdateRowVisual(row);
            }

            // The count covers all rows with a non-blank saved override, not only rows changed by
            // this save.
            int savedCount = _rows.Count(row => row.HasSavedOverride);
            SetStatus($"已保存 {savedCount} 项 HTTP 测试地址。", "Brush.StatusSuccess100");
            RenderRows();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[HttpReplaceDebugWindow] SaveOverrides failed: " + ex);
            SetStatus("保存失败：未能写入本地覆盖配置，请检查文件权限或磁盘状态后重试。", "Brush.StatusError100");
        }
    }

    /// <summary>
    /// Runs in two phases. The first validates and normalizes every row, and stops at the first
    /// invalid one with that row focused and nothing written. The second saves row by row and stops
    /// at the first failed write, so rows saved before that point stay saved.
    /// </summary>
    private void OnSaveWebPageSourcesClick(object? sender, RoutedEventArgs e)
    {
        var validatedOverrideUrlMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (WebPageSourceRowState row in WebPageSourceRows)
        {
            if (GalvaRiaWebPageSourceSettings.TryNormalizeOverride(row.PageKey, row.CurrentOverrideSource, out string normalizedOverrideSource, out string validationMessage))
            {
                validatedOverrideUrlMap[row.PageKey] = normalizedOverrideSource;
                continue;
            }

            SetOptionAnalysisStatus($"{row.DisplayName}：{validationMessage}", "Brush.StatusError100");
            row.OverrideInput.Focus();
            row.OverrideInput.SelectAll();
            return;
        }

        foreach (WebPageSourceRowState row in WebPageSourceRows)
        {
            if (!GalvaRiaWebPageSourceSettings.TrySave(row.PageKey, validatedOverrideUrlMap[row.PageKey], row.CurrentAutoOpenDevTools, out bool requiresRestart, out string saveMessage))
            {
                SetOptionAnalysisStatus($"{row.DisplayName}保存失败：{saveMessage}", "Brush.StatusError100");
                return;
            }

            // After each save the snapshot is read back, so the box, checkbox and baseline show
            // what the settings actually stored rather than what was typed.
            GalvaRiaWebPageSourceSnapshot snapshot = GalvaRiaWebPageSourceSettings.GetSnapshot(row.PageKey);
            row.OverrideInput.Text = GalvaRiaWebPageSourceSettings.ToDisplaySource(snapshot.OverrideSource);
            row.DevToolsCheckBox.IsChecked = snapshot.AutoOpenDevTools;
            row.SavedOverrideSource = snapshot.OverrideSource;
            row.SavedAutoOpenDevTools = snapshot.AutoOpenDevTools;
            UpdateWebPageSourceRowVisual(row);
        }

        SetOptionAnalysisStatus("OPC 页面来源已保存，重新打开对应页面或重启客户端后生效。", "Brush.StatusSuccess100");
    }

    /// <summary>
    /// Returns null at the first row whose override fails IsValidOverrideUrl; otherwise it returns
    /// one entry per row in _rows order.
    /// </summary>
    private List<HttpEndpointEntry>? BuildEntriesForSave()
    {
        var result = new List<HttpEndpointEntry>(_rows.Count);

        foreach (HttpEndpointRowState row in _rows)
        {
            string overrideUrl = row.CurrentOverrideUrl;
            // An empty override passes, and is saved as an entry with an empty OverrideUrl.
            if (!IsValidOverrideUrl(overrideUrl))
            {
                SetStatus($"{row.DisplayName} 的测试地址必须以 http:// 或 https:// 开头。", "Brush.StatusError100");
                row.OverrideInput.Focus();
                row.OverrideInput.SelectAll();
                return null;
            }

            result.Add(new HttpEndpointEntry
            {
                UrlType = row.UrlType,
                DisplayName = row.DisplayName,
                DefaultUrl = row.DefaultUrl,
                OverrideUrl = overrideUrl
            });
        }

        return result;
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
    /// The dev-tools setting is persisted as soon as the box toggles. If the write fails, the box
    /// is flipped back under the guard so the UI keeps matching the stored value.
    /// </summary>
    private void OnWebViewDevToolsCheckBoxChanged(object? sender, RoutedEventArgs e)
    {
        if (_isSyncingWebViewDevToolsToggle)
        {
            return;
        }

        bool isEnabled = _webViewDevToolsCheckBox.IsChecked == true;
        if (GalvaRiaWebDebugSettings.TrySetDevToolsAutoOpenEnabled(isEnabled, out string? errorMessage))
        {
            SetStatus(BuildWebViewDevToolsStatusText(isEnabled), isEnabled ? "Brush.StatusSuccess100" : BrushKeys.TextSecondary);
            return;
        }

        _isSyncingWebViewDevToolsToggle = true;
        _webViewDevToolsCheckBox.IsChecked = !isEnabled;
        _isSyncingWebViewDevToolsToggle = false;
        SetStatus("保存 WebView 调试器开关失败：" + errorMessage, "Brush.StatusError100");
    }

    private string BuildDefaultStatusText()
    {
        return "保存后，HTTP Endpoint 会优先走当前页配置的测试地址。"
               + " 顶部开发者工具开关只影响协议调试页。"
               + " Windows 会自动弹出 DevTools，macOS 请在 Safari 的“开发”菜单连接当前页面。";
    }

    private string BuildWebViewDevToolsStatusText(bool enabled)
    {
        if (!enabled)
        {
            return "已关闭协议调试页的开发者工具。已加载页面不受影响，下次加载调试 WebView 时生效。";
        }

        return "已开启协议调试页的开发者工具。下次加载调试 WebView 时，Windows 会自动弹出 DevTools，macOS 可从 Safari 的“开发”菜单连接。";
    }

    /// <summary>
    /// Blank keywords match every row. Otherwise a row matches when any of five fields contains the
    /// keyword, ignoring case, including the unsaved typed override. UrlTypeKey is "UrlType." plus
    /// the enum name, so a search for "UrlType." matches every row.
    /// </summary>
    private static bool MatchesSearch(HttpEndpointRowState rowState, string keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return true;
        }

        return Contains(rowState.DisplayName, keyword)
               || Contains(rowState.UrlTypeKey, keyword)
               || Contains(rowState.DefaultUrl, keyword)
               || Contains(rowState.SavedOverrideUrl, keyword)
               || Contains(rowState.CurrentOverrideUrl, keyword);
    }

    /// <summary>
    /// Opens a single-file picker limited to .html/.htm and puts the local path into the override
    /// box; the choice is not saved until the save button. A cancelled picker, or an item without a
    /// local path, yields null and leaves the box unchanged.
    /// </summary>
    private async Task ChooseWebPageSourceHtmlAsync(WebPageSourceRowState row)
    {
        try
        {
            if (StorageProvider is null)
            {
                SetOptionAnalysisStatus("当前平台无法打开文件选择器。", "Brush.StatusError100");
                return;
            }

            string? selectedFilePath = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "选择" + row.DisplayName + " HTML",
                    AllowMultiple = false,
                    FileTypeFilter =
                    [
                        new FilePickerFileType("HTML")
                        {
                            Patterns = ["*.html", "*.htm"]
                        }
                    ]
                }))
                .FirstOrDefault()
                ?.TryGetLocalPath();

            if (!string.IsNullOrWhiteSpace(selectedFilePath))
            {
                row.OverrideInput.Text = selectedFilePath;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[HttpReplaceDebugWindow] Choose {row.PageKey} HTML failed: {ex}");
            SetOptionAnalysisStatus("选择 HTML 失败：" + ex.Message, "Brush.StatusError100");
        }
    }

    /// <summary>
    /// Unlike the endpoint clear button, this clears the stored override at once, saving an empty
    /// source with dev tools off. The input fields and baseline are reset only after the save
    /// succeeds.
    /// </summary>
    private void ClearWebPageSource(WebPageSourceRowState row)
    {
        if (!GalvaRiaWebPageSourceSettings.TrySave(row.PageKey, string.Empty, false, out bool requiresRestart, out string errorMessage))
        {
            SetOptionAnalysisStatus("恢复" + row.DisplayName + "默认页失败：" + errorMessage, "Brush.StatusError100");
            return;
        }

        // Changing the box and checkbox fires the row's handlers while the old baseline still
        // holds; the baseline is reset next and the visual refreshed explicitly.
        row.OverrideInput.Text = string.Empty;
        row.DevToolsCheckBox.IsChecked = false;
        row.SavedOverrideSource = string.Empty;
        row.SavedAutoOpenDevTools = false;
        UpdateWebPageSourceRowVisual(row);
        SetOptionAnalysisStatus(string.IsNullOrWhiteSpace(row.DefaultSource)
            ? row.DisplayName + "已彻底清除测试来源并恢复默认空白页，重新打开页面或重启客户端后生效。"
            : row.DisplayName + "已彻底清除测试来源并恢复正式默认页，重新打开页面或重启客户端后生效。", "Brush.StatusSuccess100");
    }

    /// <summary>
    /// Does nothing when the box is blank. With a saved override, it clears the stored value for
    /// this UrlType and empties the box. Otherwise it only empties the box, discarding the unsaved
    /// typing.
    /// </summary>
    private void ClearOverride(HttpEndpointRowState rowState)
    {
        if (string.IsNullOrWhiteSpace(rowState.CurrentOverrideUrl))
        {
            return;
        }

        try
        {
            if (rowState.HasSavedOverride)
            {
                HttpEndpoints.ClearOverride(rowState.UrlType);
                // The baseline is cleared before the text, so the TextChanged raised by emptying
                // the box already sees a clean row.
                rowState.SavedOverrideUrl = string.Empty;
                rowState.OverrideInput.Text = string.Empty;
                SetStatus($"{rowState.DisplayName} 已清除测试地址，并恢复正式地址。", "Brush.StatusSuccess100");
            }
            else
            {
                rowState.OverrideInput.Text = string.Empty;
                SetStatus($"{rowState.DisplayName} 的未保存测试地址已清空。", BrushKeys.TextSecondary);
            }

            UpdateRowVisual(rowState);
            RenderRows();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[HttpReplaceDebugWindow] ClearOverride failed: " + ex);
            SetStatus("清除失败：未能更新本地覆盖配置，请检查文件权限或磁盘状态后重试。", "Brush.StatusError100");
        }
    }

    /// <summary>
    /// Blank or null fields never match; otherwise the match is a substring test that ignores case.
    /// </summary>
    private static bool Contains(string? source, string keyword)
    {
        return !string.IsNullOrWhiteSpace(source)
               && source.Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only checks the scheme prefix, ignoring case; blank input is valid and means no override.
    /// </summary>
    private static bool IsValidOverrideUrl(string? overrideUrl)
    {
        return string.IsNullOrWhiteSpace(overrideUrl)
               || overrideUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               || overrideUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also used to trim the search keyword, so leading or trailing spaces in the search box do not
    /// affect matching.
    /// </summary>
    private static string NormalizeOverrideUrl(string? text)
    {
        return text?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Ties one endpoint's card controls to its saved override. Current values are read live from
    /// the text box, so HasSavedOverride, IsDirty and the filter always reflect what is typed at
    /// that moment.
    /// </summary>
    private sealed class HttpEndpointRowState
    {
        public required int SortIndex { get; init; }
        public required UrlType UrlType { get; init; }
        public required string DisplayName { get; init; }
        public required string DefaultUrl { get; init; }
        public required FxBorder Card { get; init; }
        public required FxTextBox DefaultUrlTextBox { get; init; }
        public required FxTextBox OverrideInput { get; init; }
        public required FxButton ClearButton { get; init; }
        public required FxTextBlock SavedStateText { get; init; }
        public string UrlTypeKey => "UrlType." + UrlType;
        public string CurrentOverrideUrl => NormalizeOverrideUrl(OverrideInput.Text);
        public bool HasSavedOverride => !string.IsNullOrWhiteSpace(SavedOverrideUrl);
        /// <summary>
        /// Compares trimmed typed text with the saved value exactly, so a change in letter case
        /// alone marks the row dirty.
        /// </summary>
        public bool IsDirty => !string.Equals(CurrentOverrideUrl, SavedOverrideUrl, StringComparison.Ordinal);
        public string SavedOverrideUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-page counterpart of HttpEndpointRowState, adding the dev-tools flag with its own saved
    /// baseline.
    /// </summary>
    private sealed class WebPageSourceRowState
    {
        public required string PageKey { get; init; }
        public required string DisplayName { get; init; }
        public required string DefaultSource { get; init; }
        public required FxBorder Card { get; init; }
        public required FxTextBox OverrideInput { get; init; }
        public required FxCheckBox DevToolsCheckBox { get; init; }
        public required FxButton ClearButton { get; init; }
        public required FxTextBlock SavedStateText { get; init; }
        public string CurrentOverrideSource => NormalizeOverrideUrl(OverrideInput.Text);
        public bool CurrentAutoOpenDevTools => DevToolsCheckBox.IsChecked == true;
        public bool HasSavedOverride => !string.IsNullOrWhiteSpace(SavedOverrideSource);
        public bool SavedAutoOpenDevTools { get; set; }

        /// <summary>
        /// Compares the typed text with the display form of the saved source, ignoring case, and
        /// also treats a changed dev-tools flag as unsaved.
        /// </summary>
        public bool IsDirty =>
            !string.Equals(CurrentOverrideSource, GalvaRiaWebPageSourceSettings.ToDisplaySource(SavedOverrideSource), StringComparison.OrdinalIgnoreCase)
            || CurrentAutoOpenDevTools != SavedAutoOpenDevTools;

        public string SavedOverrideSource { get; set; } = string.Empty;
    }
}
