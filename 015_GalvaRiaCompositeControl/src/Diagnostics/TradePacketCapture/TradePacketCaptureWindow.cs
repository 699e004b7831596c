/*
 * Builds a window that lists captured trade packets in a grid and shows the selected packet's
 * request and response JSON in two stacked panes. The view model owns the row collection the grid
 * is bound to and raises RowUpdated with a row. The window compares that row's Sequence with the
 * one it last displayed, so only the shown packet is re-rendered. Toolbar controls bind two-way to
 * the view model's capture and request/push flags, and Clear empties both the rows and the detail
 * panes. The Closed handler unhooks RowUpdated and then disposes the view model.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.UI;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.CompositeControl.Diagnostics.TradePacketCapture;

public sealed class TradePacketCaptureWindow : GalvaRiaWindow
{
    private readonly TradePacketCaptureViewModel _vm;
    private readonly DataGrid _packetGrid;
    private readonly TextBox _requestBox;
    private readonly TextBox _responseBox;
    private readonly TextBlock _trafficText;
    private readonly CheckBox _topMostBox;
    private const string SmallerFontSizeKey = "FontSize.Smaller";
    /// <summary>
    /// Sequence of the row currently rendered in the detail panes; -1 means nothing is shown, and
    /// ResetDetail puts it back to -1.
    /// </summary>
    private long _selectedSequence = -1;

    /// <summary>
    /// Construction order matters: _vm must exist before BuildPacketGrid and BuildToolbar run,
    /// because they bind ItemsSource and toggle states to _vm directly as the binding Source.
    /// </summary>
    public TradePacketCaptureWindow(ITradePacketCaptureService service)
        : base(
            "TradeCenter 交易抓包工具",
            null,
            1400,
            800,
            true,
            GalvaRiaWindowCloseMode.Hide,
            true,
            true,
            null)
    {
        // 只把本窗口的字号收紧到 Smaller，避免影响主窗口的其他界面。
        Styles.Add(new Style(x => x.OfType<TradePacketCaptureWindow>())
        {
            Setters = { new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension(SmallerFontSizeKey)) },
        });

        // 模板化控件逐类型设置字号。
        AddTemplatedFontStyle<FxButton>(this, SmallerFontSizeKey);
        AddTemplatedFontStyle<ToggleButton>(this, SmallerFontSizeKey);
        AddTemplatedFontStyle<CheckBox>(this, SmallerFontSizeKey);
        AddTemplatedFontStyle<TabItem>(this, SmallerFontSizeKey);
        AddTemplatedFontStyle<TextBox>(this, SmallerFontSizeKey);
        AddTemplatedFontStyle<DataGrid>(this, SmallerFontSizeKey);
        AddTemplatedFontStyle<DataGridColumnHeader>(this, SmallerFontSizeKey);
        AddTemplatedFontStyle<DataGridCell>(this, SmallerFontSizeKey);

        // TextBlock is not a TemplatedControl, so the generic helper cannot take it and it gets
        // its own setter on TextBlock.FontSizeProperty.
        Styles.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.FontSizeProperty, new DynamicResourceExtension(SmallerFontSizeKey)) },
        });

        _vm = new TradePacketCaptureViewModel(service);
        // Paired with the unsubscribe in the Closed handler, which runs before the view model is
        // disposed.
        _vm.RowUpdated += OnRowUpdated;

        _packetGrid = BuildPacketGrid();
        // Both panes are read-only and unwrapped so indented JSON keeps its shape. The font list
        // puts a monospace face first and falls back to CJK-capable fonts.
        _requestBox = new FxTextBox { IsReadOnly = true, AcceptsReturn = true, FontFamily = new FontFamily("Consolas, PingFang SC, Hiragino Sans GB, Arial Unicode MS, Noto Sans CJK SC, monospace"), TextWrapping = Avalonia.Media.TextWrapping.NoWrap };
        _responseBox = new FxTextBox { IsReadOnly = true, AcceptsReturn = true, FontFamily = new FontFamily("Consolas, PingFang SC, Hiragino Sans GB, Arial Unicode MS, Noto Sans CJK SC, monospace"), TextWrapping = Avalonia.Media.TextWrapping.NoWrap };
        _trafficText = new FxTextBlock { Margin = new Avalonia.Thickness(8, 4) };
        // Source is set explicitly to _vm, so the binding does not wait for DataContext, which is
        // assigned only after the layout is built.
        _trafficText.Bind(TextBlock.TextProperty, new Binding("TrafficText") { Source = _vm });
        _topMostBox = new FxCheckBox { Content = "置顶" };
        // An indeterminate (null) check state counts as unchecked, leaving the window not topmost.
        _topMostBox.IsCheckedChanged += (_, _) => Topmost = _topMostBox.IsChecked ?? false;

        WindowContent = BuildLayout();
        DataContext = _vm;

        Closed += (_, _) =>
        {
            _vm.RowUpdated -= OnRowUpdated;
            _vm.Dispose();
        };
    }

    private Control BuildLayout()
    {
        // Three rows: an auto-sized toolbar, the packet and detail area taking all remaining
        // height, and an auto-sized traffic line at the bottom.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var toolbar = BuildToolbar();
        Grid.SetRow(toolbar, 0);
        root.Children.Add(toolbar);

        // The remaining width is split 3:4 around a 4 px splitter in the Auto column. For example,
        // 700 px available leaves 696 px, which becomes about 298 px for the packet list and 398
        // px for the details.
        var mainGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,Auto,4*") };
        var leftBorder = WrapBorder(_packetGrid);
        Grid.SetColumn(leftBorder, 0);
        mainGrid.Children.Add(leftBorder);

        var splitter = new FxGridSplitter { Width = 4 };
        GridSplitterExtension.SetBackgroundKey(splitter, "Brush.SurfacePrimary");
        Grid.SetColumn(splitter, 1);
        mainGrid.Children.Add(splitter);

        var rightPanel = BuildDetailPanel();
        Grid.SetColumn(rightPanel, 2);
        mainGrid.Children.Add(rightPanel);

        Grid.SetRow(mainGrid, 1);
        root.Children.Add(mainGrid);

        // Only a top edge is drawn, separating the traffic text from the main area.
        var trafficBorder = new Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Child = _trafficText,
        };
        Grid.SetRow(trafficBorder, 2);
        root.Children.Add(trafficBorder);

        return root;
    }

    private Control BuildToolbar()
    {
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(8, 6) };
        toolbar.Spacing = 12;

        var captureToggle = new FxToggleButton { Content = "抓包中" };
        captureToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsCapturing") { Source = _vm, Mode = BindingMode.TwoWay });
        // Keeps the label in step with the check state whenever it changes, whether from a click
        // or from IsCapturing being changed through the two-way binding.
        captureToggle.IsCheckedChanged += (_, _) => captureToggle.Content = captureToggle.IsChecked == true ? "抓包中" : "已暂停";
        toolbar.Children.Add(captureToggle);

        var requestToggle = new FxCheckBox { Content = "请求" };
        // These toggles only write ShowRequest and ShowPush to the view model; this window applies
        // no filtering of its own.
        requestToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowRequest") { Source = _vm, Mode = BindingMode.TwoWay });
        toolbar.Children.Add(requestToggle);

        var pushToggle = new FxCheckBox { Content = "推送" };
        pushToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowPush") { Source = _vm, Mode = BindingMode.TwoWay });
        toolbar.Children.Add(pushToggle);

        var clearBtn = new FxButton { Content = "清空" };
        // ResetDetail follows Clear so the panes and _selectedSequence no longer refer to a packet
        // that has been removed.
        clearBtn.Click += (_, _) =>
        {
            _vm.Clear();
            ResetDetail();
        };
        toolbar.Children.Add(clearBtn);

        toolbar.Children.Add(_topMostBox);

        return toolbar;
    }

    private DataGrid BuildPacketGrid()
    {
        // Columns are defined explicitly, are read-only and cannot be sorted. Each one binds to a
        // preformatted string property of TradePacketRow rather than to the raw record.
        var grid = new FxDataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = true,
            CanUserSortColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
        };

        grid.Columns.Add(new DataGridTextColumn { Header = "ID", Width = new DataGridLength(50), Binding = new Binding("IdText") });
        grid.Columns.Add(new DataGridTextColumn { Header = "时间", Width = new DataGridLength(100), Binding = new Binding("TimeText") });
        grid.Columns.Add(new DataGridTextColumn { Header = "类型", Width = new DataGridLength(80), Binding = new Binding("KindText") });
        grid.Columns.Add(new DataGridTextColumn { Header = "业务", Width = new DataGridLength(150), Binding = new Binding("BusinessText") });
        grid.Columns.Add(new DataGridTextColumn { Header = "状态", Width = new DataGridLength(60), Binding = new Binding("StatusText") });
        grid.Columns.Add(new DataGridTextColumn { Header = "耗时", Width = new DataGridLength(70), Binding = new Binding("ElapsedText") });
        grid.Columns.Add(new DataGridTextColumn { Header = "账户", Width = new DataGridLength(120), Binding = new Binding("AccountIdText") });
        grid.Columns.Add(new DataGridTextColumn { Header = "期商", Width = new DataGridLength(100), Binding = new Binding("BrokerNameText") });
        grid.Columns.Add(new DataGridTextColumn { Header = "地址", Width = new DataGridLength(160), Binding = new Binding("ServerAddressText") });

        // The grid shows the view model's Rows directly, and selection changes drive the detail
        // panes.
        grid.ItemsSource = _vm.Rows;
        grid.SelectionChanged += OnPacketGridSelectionChanged;

        return grid;
    }

    private Control BuildDetailPanel()
    {
        // The request pane gets one share of the height and the response pane two, with a 4 px
        // splitter between them. For example, 600 px leaves 596 px, split into about 199 px and
        // 397 px.
        var panel = new Grid { RowDefinitions = new RowDefinitions("*,Auto,2*") };

        var requestBorder = new Border
        {
            BorderThickness = new Avalonia.Thickness(1),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    BuildDetailHeader("入参 (Request)", 0),
                    WrapScrollViewer(_requestBox, 1),
                },
            },
        };
        Grid.SetRow(requestBorder, 0);
        panel.Children.Add(requestBorder);

        var splitter = new FxGridSplitter { Height = 4 };
        GridSplitterExtension.SetBackgroundKey(splitter, "Brush.SurfacePrimary");
        Grid.SetRow(splitter, 1);
        panel.Children.Add(splitter);

        var responseBorder = new Border
        {
            BorderThickness = new Avalonia.Thickness(1),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    BuildDetailHeader("出参 (Response)", 0),
                    WrapScrollViewer(_responseBox, 1),
                },
            },
        };
        Grid.SetRow(responseBorder, 2);
        panel.Children.Add(responseBorder);

        return panel;
    }

    private static Control BuildDetailHeader(string title, int row)
    {
        var header = new FxTextBlock { Text = title, Margin = new Avalonia.Thickness(6, 4), FontWeight = Avalonia.Media.FontWeight.SemiBold };
        Grid.SetRow(header, row);
        return header;
    }

    /// <summary>
    /// Scroll bars appear only when needed, so long unwrapped JSON lines scroll horizontally
    /// instead of being clipped.
    /// </summary>
    private static Control WrapScrollViewer(Control content, int row)
    {
        var sv = new FxScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid.SetRow(sv, row);
        return sv;
    }

    private static Border WrapBorder(Control child)
    {
        return new Border { BorderBrush = Brushes.Gray, BorderThickness = new Avalonia.Thickness(1), Child = child };
    }

    /// <summary>只针对一个「模板化字号控件」类型追加 Style,应用到 host 上。</summary>
    private static void AddTemplatedFontStyle<T>(StyledElement host, string fontSizeResourceKey) where T : TemplatedControl
    {
        // DynamicResourceExtension ties the setter to the resource key, so a later change to the
        // FontSize.Smaller resource also resizes these controls.
        var style = new Style(x => x.OfType<T>())
        {
            Setters = { new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension(fontSizeResourceKey)) },
        };
        host.Styles.Add(style);
    }

    private void OnPacketGridSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Anything other than a TradePacketRow, including a cleared selection, empties the panes
        // and forgets the shown sequence.
        if (_packetGrid.SelectedItem is not TradePacketRow row)
        {
            ResetDetail();
            return;
        }

        // Selecting the packet already on display is ignored, which avoids parsing and
        // reformatting its JSON again.
        if (row.Sequence == _selectedSequence)
        {
            return;
        }

        _selectedSequence = row.Sequence;
        ShowDetail(row);
    }

    /// <summary>
    /// Only an update to the displayed packet is redrawn. For example, with sequence 42 shown, an
    /// update to row 43 returns immediately, while an update to 42 refreshes both panes.
    /// </summary>
    private void OnRowUpdated(TradePacketRow row)
    {
        if (row.Sequence != _selectedSequence)
        {
            return;
        }

        ShowDetail(row);
    }

    private void ShowDetail(TradePacketRow row)
    {
        // An empty request shows a no-input placeholder. An empty response shows a waiting
        // placeholder, which a later RowUpdated for the same sequence replaces once a response
        // arrives.
        _requestBox.Text = string.IsNullOrEmpty(row.Source.RequestJson) ? "(无入参)" : FormatJsonForDisplay(row.Source.RequestJson);
        _responseBox.Text = string.IsNullOrEmpty(row.Source.ResponseJson) ? "(等待响应...)" : FormatJsonForDisplay(row.Source.ResponseJson);
    }

    private void ResetDetail()
    {
        _selectedSequence = -1;
        _requestBox.Text = string.Empty;
        _responseBox.Text = string.Empty;
    }

    /// <summary>
    /// Parses the text and re-serializes it with indentation. Any parse or serialization failure is
    /// caught and the original text is returned unchanged, so non-JSON payloads still display.
    /// </summary>
    private static string FormatJsonForDisplay(string json)
    {
        try
        {
            using var doc = GalvaRia.Util.JsonHelper.ParseDocument(json);
            return JsonSerializer.Serialize(doc.RootElement, DisplayJsonOptions);
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Copies JsonHelper's default options and only turns on indentation, so every other setting
    /// matches the shared defaults.
    /// </summary>
    private static readonly JsonSerializerOptions DisplayJsonOptions = new(GalvaRia.Util.JsonHelper.DefaultSerializerOptions)
    {
        WriteIndented = true,
    };
}
