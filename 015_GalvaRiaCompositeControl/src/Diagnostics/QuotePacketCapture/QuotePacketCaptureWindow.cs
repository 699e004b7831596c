/*
 * Builds a diagnostic window with three main tabs: a packet list with a detail area, a list of
 * subscriptions that may be leaking, and a daemon debug panel. The constructor first scopes
 * smaller font styles to the window, then creates the view models and controls, and then assembles
 * the layout. Selecting a packet row stores its sequence and clears every detail view.
 * RefreshActiveDetailTab then renders only the visible detail tab, and only when that view is
 * still empty, so each view is filled at most once per selection. Time-converted tables are cached
 * by sequence in a bounded FIFO cache. Closing the window pauses capture and disposes both view
 * models.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.Business;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.UI;
using System;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl.Diagnostics.QuotePacketCapture
{
    /// <summary>
    /// 行情抓包工具主窗口：行情抓包（左侧包表格 + 右侧详情 Tab）、订阅泄露检测与 HDP 守护进程三个主 Tab。
    /// 复用 GalvaRia 现有 Fx* 控件体系（FxButton/FxTextBox/FxTabControl/FxDataGrid/FxCheckBox/FxComboBox...）。
    /// 关闭时暂停抓包并释放 ViewModel。
    /// </summary>
    public sealed class QuotePacketCaptureWindow : GalvaRiaWindow
    {
        /// <summary>
        /// Style class that marks the three read-only detail text boxes, so the pointer-over border
        /// styles in ApplyLocalTextBoxStyles reach them and no other TextBox.
        /// </summary>
        private const string CaptureDetailTextBoxClass = "capture-detail-box";
        /// <summary>
        /// Name given to the request/signature box at the top of the detail panel.
        /// </summary>
        private const string RequestTextBoxName = "CaptureRequestTextBox";
        /// <summary>
        /// Owns the captured rows, the filters, the traffic text and the payload lookup by
        /// sequence; it is disposed when the window closes.
        /// </summary>
        private readonly QuotePacketCaptureViewModel _vm;
        private readonly WidgetFeedLeakDiagnosticsViewModel _feedLeakVm;
        /// <summary>
        /// Left-hand packet list; its SelectionChanged drives the whole detail area through
        /// OnPacketSelected.
        /// </summary>
        private readonly DataGrid _packetGrid;
        private readonly DataGrid _feedLeakGrid;
        /// <summary>
        /// Shows the request text or the signature of the selected packet; it is filled on
        /// selection, not by lazy tab rendering.
        /// </summary>
        private readonly TextBox _signatureBox;
        private readonly TextBox _xmlBox;
        private readonly TextBox _stringBox;
        /// <summary>
        /// Grid for the "表格" tab; a null ItemsSource means it has not yet been rendered for the
        /// current selection.
        /// </summary>
        private readonly DataGrid _detailTable;
        /// <summary>
        /// Grid for the time-converted table tab; it uses the same null-ItemsSource check as
        /// _detailTable.
        /// </summary>
        private readonly DataGrid _detailTableTime;
        private readonly TabControl _detailTabs;
        private readonly TabItem _tabTable;
        private readonly TabItem _tabXml;
        private readonly TabItem _tabString;
        private readonly TabItem _tabTableTime;
        private readonly TextBlock _trafficText;
        private readonly TextBlock _feedLeakSummaryText;
        /// <summary>
        /// Top-right checkbox that toggles the window's Topmost flag.
        /// </summary>
        private readonly CheckBox _topMostBox;
        /// <summary>时间列换算缓存容量。每条换算结果对应一份独立的 <see cref="QuotePacketTablePayload"/>。</summary>
        private const int TimeTableCacheCapacity = 64;
        /// <summary>
        /// Resource key that every font-size style in this window resolves dynamically, so a theme
        /// change to this key applies without rebuilding.
        /// </summary>
        private const string SmallerFontSizeKey = "FontSize.Smaller";
        /// <summary>
        /// 按 sequence 缓存已换算的时间表格。只换算一次；过期项由 RefreshActiveDetailTab 中的
        /// _timeTableCacheOrder 维护。
        /// </summary>
        private readonly Dictionary<long, QuotePacketTablePayload> _timeTableCache = new();
        /// <summary>
        /// Insertion order of the keys in _timeTableCache; a sequence is enqueued only on a cache
        /// miss, so the oldest entry is dequeued first when the count passes
        /// TimeTableCacheCapacity.
        /// </summary>
        private readonly Queue<long> _timeTableCacheOrder = new();
        /// <summary>
        /// Maps the keys in ColumnSpecs to the packet grid's column objects, so the column picker
        /// can show and hide columns by key.
        /// </summary>
        private readonly Dictionary<string, DataGridColumn> _columnByKey = new();
        /// <summary>
        /// Sequence of the selected packet, or -1 when nothing is selected; RefreshActiveDetailTab
        /// does nothing while it is negative.
        /// </summary>
        private long _selectedSequence = -1;

        /// <summary>
        /// A null service is passed straight to QuotePacketCaptureViewModel; the window does not
        /// handle the null case itself.
        /// </summary>
        public QuotePacketCaptureWindow(IQuotePacketCaptureService? service)
            : base(
                title: "行情抓包工具",
                content: null,
                width: 1280,
                height: 760,
                canResize: true,
                GalvaRiaWindowCloseMode.Dispose,
                true,
                true,
                null)
        {
            // 行情抓包工具需要更小字号（诊断用高密度展示）。
            // 通过 DynamicResource 把窗口内关键控件的字号整体下调一档，
            // 避免侵入共享控件默认尺寸、影响其他业务页面。
            // 覆盖范围：按钮、复选框、下拉、表格及单元格、Tab、文本、文本框、窗口自身，
            // 确保从根容器到细节展示统一使用 FontSize.Smaller。
            Styles.Add(new Style(x => x.OfType<QuotePacketCaptureWindow>())
            {
                Setters = { new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension(SmallerFontSizeKey)) }
            });
            // Each call adds a window-scoped style for one templated control type, so shared
            // controls elsewhere keep their default size.
            AddTemplatedFontStyle<FxButton>(this, SmallerFontSizeKey);
            AddTemplatedFontStyle<ToggleButton>(this, SmallerFontSizeKey);
            AddTemplatedFontStyle<CheckBox>(this, SmallerFontSizeKey);
            AddTemplatedFontStyle<ComboBox>(this, SmallerFontSizeKey);
            AddTemplatedFontStyle<ComboBoxItem>(this, SmallerFontSizeKey);
            AddTemplatedFontStyle<TabItem>(this, SmallerFontSizeKey);
            AddTemplatedFontStyle<TextBox>(this, SmallerFontSizeKey);
            AddTemplatedFontStyle<DataGrid>(this, SmallerFontSizeKey);
            AddTemplatedFontStyle<DataGridColumnHeader>(this, SmallerFontSizeKey);
            AddTemplatedFontStyle<DataGridCell>(this, SmallerFontSizeKey);
            // TextBlock is not a TemplatedControl, so it cannot use AddTemplatedFontStyle and gets
            // its own style on TextBlock.FontSizeProperty.
            Styles.Add(new Style(x => x.OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.FontSizeProperty, new DynamicResourceExtension(SmallerFontSizeKey)) }
            });

            // Adds the pointer-over styles before the detail boxes exist; the styles match by
            // class, so the order only needs the class to be added to each box.
            ApplyLocalTextBoxStyles();
            _vm = new QuotePacketCaptureViewModel(service);
            _feedLeakVm = new WidgetFeedLeakDiagnosticsViewModel();
            _packetGrid = BuildPacketGrid();
            _feedLeakGrid = BuildFeedLeakGrid();

            // Fixed at 240 pixels high with no wrapping, so long request lines scroll sideways
            // instead of pushing the tabs below.
            _signatureBox = new FxTextBox
            {
                Name = RequestTextBoxName,
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas, PingFang SC, Hiragino Sans GB, Arial Unicode MS, Noto Sans CJK SC, monospace"),
                TextWrapping = TextWrapping.NoWrap,
                Height = 240,
                AcceptsReturn = true,
            };
            // The PART_ScrollViewer template part exists only after the template is applied, so
            // its scroll bars are set here: always shown when needed, with no auto-hide and no
            // hover-only display.
            _signatureBox.TemplateApplied += (_, e) =>
            {
                if (e.NameScope.Find<ScrollViewer>("PART_ScrollViewer") is { } scrollViewer)
                {
                    FxScrollViewer.SetShowScrollBarsOnPointerOver(scrollViewer, false);
                    scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                    scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    scrollViewer.AllowAutoHide = false;
                }
            };
            _signatureBox.Classes.Add(CaptureDetailTextBoxClass);
            // The Xml and raw-byte boxes are not wrapped and are placed inside an FxScrollViewer
            // below, so wide lines scroll horizontally.
            _xmlBox = new FxTextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                FontFamily = new FontFamily("Consolas, PingFang SC, Hiragino Sans GB, Arial Unicode MS, Noto Sans CJK SC, monospace"),
                TextWrapping = TextWrapping.NoWrap,
            };
            _xmlBox.Classes.Add(CaptureDetailTextBoxClass);
            _stringBox = new FxTextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                FontFamily = new FontFamily("Consolas, PingFang SC, Hiragino Sans GB, Arial Unicode MS, Noto Sans CJK SC, monospace"),
                TextWrapping = TextWrapping.NoWrap,
            };
            _stringBox.Classes.Add(CaptureDetailTextBoxClass);
            // 表格详情使用 FxDataGrid；字号由 AddTemplatedFontStyle<DataGrid> 下调。
            _detailTable = new FxDataGrid { IsReadOnly = true, AutoGenerateColumns = false,
                GridLinesVisibility = DataGridGridLinesVisibility.All, CanUserResizeColumns = true };
            _detailTableTime = new FxDataGrid { IsReadOnly = true, AutoGenerateColumns = false,
                GridLinesVisibility = DataGridGridLinesVisibility.All, CanUserResizeColumns = true };
            // The status line under the packet list shows TrafficText from the view model through
            // a binding.
            _trafficText = new FxTextBlock
            {
                Margin = new Thickness(8, 4),
            };
            _trafficText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(QuotePacketCaptureViewModel.TrafficText)) { Source = _vm });
            _feedLeakSummaryText = new FxTextBlock
            {
                Margin = new Thickness(8, 4),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            // The leak tab's summary text is bound the same way, to the leak view model's
            // SummaryText.
            _feedLeakSummaryText.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(WidgetFeedLeakDiagnosticsViewModel.SummaryText)) { Source = _feedLeakVm });
            // 置顶复选框：直接成员变量，供 BuildWindowContent 放入 Grid 右上角。
            _topMostBox = new FxCheckBox { Content = "置顶" };
            // A named handler is used here, not a lambda; OnTopMostCheckedChanged copies the
            // checked state to Topmost.
            _topMostBox.IsCheckedChanged += OnTopMostCheckedChanged;
            // 详情 Tab 复用 FxTabItem。
            _tabTable = new FxTabItem { Header = "表格", Content = WrapBorder(_detailTable) };
            _tabXml = new FxTabItem { Header = "Xml", Content = WrapBorder(new FxScrollViewer { Content = _xmlBox, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto }) };
            _tabString = new FxTabItem { Header = "原始字节", Content = WrapBorder(new FxScrollViewer { Content = _stringBox, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto }) };
            // 表格（时间转换）Tab：最后一个 Tab，切换到该 Tab 时按需换算。
            _tabTableTime = new FxTabItem { Header = "表格(时间转换)", Content = WrapBorder(_detailTableTime) };
            // The tab order here sets the order shown to the user; RefreshActiveDetailTab compares
            // against the four TabItem fields, not against indexes.
            _detailTabs = new FxTabControl();
            _detailTabs.Items.Add(_tabTable);
            _detailTabs.Items.Add(_tabXml);
            _detailTabs.Items.Add(_tabString);
            _detailTabs.Items.Add(_tabTableTime);
            // Switching tabs renders the newly visible tab on demand; tabs that were already
            // filled for this selection are left as they are.
            _detailTabs.SelectionChanged += (_, _) => RefreshActiveDetailTab();

            // Layout is built only after all fields are set, because the builders read
            // _packetGrid, _detailTabs, _topMostBox and the view models.
            WindowContent = BuildWindowContent();
            DataContext = _vm;

            // Resets the immediate-send switch first, then pauses capture before disposing the
            // view model, so capture stops before its resources are released.
            Closed += (_, _) =>
            {
                // 埋点「立即发送」开关随工具窗口关闭复位，
                // 避免用户关掉窗口后埋点仍在绕过队列强制直发。
                Cbas.SetImmediateSending(false);
                _vm.PauseCapturing();
                _vm.Dispose();
                _feedLeakVm.Dispose();
            };
        }

        /// <summary>
        /// Adds two pointer-over rules for the detail boxes: one on the TextBox BorderBrush, and
        /// one that reaches into the control template to the Border named PART_BorderElement.
        /// </summary>
        private void ApplyLocalTextBoxStyles()
        {
            Styles.Add(new Style(x => x.OfType<TextBox>()
                .Class(CaptureDetailTextBoxClass)
                .Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(
                        TemplatedControl.BorderBrushProperty,
                        new DynamicResourceExtension("Component.avalonia.input.textBox.border.Brush"))
                }
            });
            // This selector goes through Template() to the border element itself, so the
            // template's own hover border also takes the resource brush, not just the TextBox
            // property.
            Styles.Add(new Style(x => x.OfType<TextBox>()
                .Class(CaptureDetailTextBoxClass)
                .Class(":pointerover")
                .Template()
                .OfType<Border>()
                .Name("PART_BorderElement"))
            {
                Setters =
                {
                    new Setter(
                        Border.BorderBrushProperty,
                        new DynamicResourceExtension("Component.avalonia.input.textBox.border.Brush"))
                }
            });
        }

        /// <summary>恢复抓包。</summary>
        public void EnsureCapturing()
        {
            // Public entry point for callers that reopen or reuse the window; it resumes capture
            // in the view model.
            _vm.ResumeCapturing();
        }

        // 标题条使用主题的辅表面色 Brush.SurfaceTertiary。
        protected override Control BuildTitleBar()
        {
            // Takes the base title bar and only changes its background resource key.
            var bar = base.BuildTitleBar();
            bar.SetBackgroundKey("Brush.SurfaceTertiary");
            return bar;
        }

        private Control BuildWindowContent()
        {
            // Tabs and the top-most checkbox share one Grid cell; the checkbox is added later, so
            // it draws above the tab strip and stays aligned top-right.
            var root = new Grid();
            var tabMain = new FxTabControl();
            // 主 Tab 1：行情抓包（BuildLayout）。
            tabMain.Items.Add(new FxTabItem
            {
                Header = "行情抓包",
                Content = BuildLayout(),
            });
            // 主 Tab 2：订阅泄露检测。
            tabMain.Items.Add(new FxTabItem { Header = "订阅泄露检测", Content = BuildFeedLeakDiagnosticsPanel() });
            // 主 Tab 3：HDP 守护进程调试页。
            tabMain.Items.Add(new FxTabItem { Header = "HDP守护进程", Content = new Diagnostics.HdpDaemon.HdpDaemonDebugPanel() });
            // Each main tab's content is built once, here, when the window is constructed.
            root.Children.Add(tabMain);
            // 置顶复选框放在 Grid 右上角。
            var topMostHost = new Border
            {
                Child = _topMostBox,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top
            };
            // The margin comes from theme metric keys rather than fixed numbers, which keeps the
            // checkbox clear of the window edge.
            topMostHost.SetMarginMetrics("0", ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginLg, "0");
            root.Children.Add(topMostHost);
            return root;
        }

        private Control BuildLayout()
        {
            // Three rows: toolbar (Auto), packet list with details (*), status line (Auto).
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            };

            var toolbar = BuildToolbar();
            Grid.SetRow(toolbar, 0);
            root.Children.Add(toolbar);

            // The star widths split the space left after the splitter 3:5; for example, 800 pixels
            // of star space gives the list 300 and the detail panel 500.
            var middle = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("3*,Auto,5*"),
            };
            var packetBorder = WrapBorder(_packetGrid);
            Grid.SetColumn(packetBorder, 0);
            middle.Children.Add(packetBorder);
            // A 4-pixel splitter in the Auto column lets the user move the 3:5 split.
            var splitter = new FxGridSplitter
            {
                Width = 4,
            };
            splitter.SetBackgroundKey("Brush.SurfacePrimary");
            Grid.SetColumn(splitter, 1);
            middle.Children.Add(splitter);
            var detailPanel = BuildDetailPanel();
            Grid.SetColumn(detailPanel, 2);
            middle.Children.Add(detailPanel);
            Grid.SetRow(middle, 1);
            root.Children.Add(middle);

            var trafficBorder = new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = _trafficText,
            };
            Grid.SetRow(trafficBorder, 2);
            root.Children.Add(trafficBorder);
            return root;
        }

        private Control BuildToolbar()
        {
            var bar = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Margin = new Thickness(8, 6),
                Spacing = 12,
            };

            // The toggle's initial label is read once from IsCapturing; later changes update it
            // through IsCheckedChanged.
            var currentState = _vm.IsCapturing ? "抓包中" : "已暂停";
            var captureToggle = new FxToggleButton { Content = currentState };
            // Two-way binding, so the toggle both reflects and changes IsCapturing; the label
            // handler below reacts in both directions.
            captureToggle.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(nameof(QuotePacketCaptureViewModel.IsCapturing)) { Source = _vm, Mode = Avalonia.Data.BindingMode.TwoWay });
            captureToggle.IsCheckedChanged += (_, _) => captureToggle.Content = captureToggle.IsChecked == true ? "抓包中" : "已暂停";
            bar.Children.Add(captureToggle);

            // The 请求 and 推送 checkboxes two-way bind ShowRequest and ShowPush; the filtering itself
            // happens in the view model.
            var showRequest = new FxCheckBox { Content = "请求" };
            showRequest.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(nameof(QuotePacketCaptureViewModel.ShowRequest)) { Source = _vm, Mode = Avalonia.Data.BindingMode.TwoWay });
            bar.Children.Add(showRequest);

            var showPush = new FxCheckBox { Content = "推送" };
            showPush.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(nameof(QuotePacketCaptureViewModel.ShowPush)) { Source = _vm, Mode = Avalonia.Data.BindingMode.TwoWay });
            bar.Children.Add(showPush);

            var clearBtn = new FxButton { Content = "清空" };
            // Clearing also empties the time-table cache and its order queue, and resets the
            // detail area, so no cached conversion or stale detail outlives the cleared rows.
            clearBtn.Click += (_, _) =>
            {
                _vm.Clear();
                // 换算缓存按 sequence 缓存，随 Clear 一起失效。
                _timeTableCache.Clear();
                _timeTableCacheOrder.Clear();
                ResetDetail();
            };
            bar.Children.Add(clearBtn);

            var businessLabel = new FxTextBlock { Text = "业务过滤：", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            bar.Children.Add(businessLabel);

            // The business filter lists BusinessOptions and two-way binds the chosen item to
            // SelectedBusiness.
            var businessBox = new FxComboBox { Width = 300 };
            businessBox.ItemsSource = _vm.BusinessOptions;
            businessBox.Bind(SelectingItemsControl.SelectedItemProperty, new Avalonia.Data.Binding(nameof(QuotePacketCaptureViewModel.SelectedBusiness)) { Source = _vm, Mode = Avalonia.Data.BindingMode.TwoWay });
            bar.Children.Add(businessBox);

            bar.Children.Add(BuildColumnPickerButton());

            // 埋点「立即发送」开关：勾选即绕队列直发，窗口关闭复位。
            bar.Children.Add(BuildImmediateCbasCheckBox());

            return bar;
        }

        /// <summary>订阅泄露检测 Tab 的根布局：Grid 行 "Auto,*"——工具栏 + 清单表格。</summary>
        private Control BuildFeedLeakDiagnosticsPanel()
        {
            var panel = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
            };
            // Same toolbar layout as the capture tab: horizontal, 12-pixel spacing.
            var toolbar = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Margin = new Thickness(8, 6),
                Spacing = 12,
            };
            var refreshButton = new FxButton { Content = "刷新" };
            // Manual refresh asks the leak view model to rebuild its Rows.
            refreshButton.Click += (_, _) => _feedLeakVm.Refresh();
            toolbar.Children.Add(refreshButton);
            // Label and checked state work like the capture toggle: the initial text is read once
            // and then updated on IsCheckedChanged.
            var autoRefresh = new FxToggleButton { Content = _feedLeakVm.IsAutoRefreshEnabled ? "自动刷新" : "手动刷新" };
            autoRefresh.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(nameof(WidgetFeedLeakDiagnosticsViewModel.IsAutoRefreshEnabled)) { Source = _feedLeakVm, Mode = Avalonia.Data.BindingMode.TwoWay });
            autoRefresh.IsCheckedChanged += (_, _) => autoRefresh.Content = autoRefresh.IsChecked == true ? "自动刷新" : "手动刷新";
            toolbar.Children.Add(autoRefresh);
            toolbar.Children.Add(_feedLeakSummaryText);
            Grid.SetRow(toolbar, 0);
            panel.Children.Add(toolbar);
            var gridBorder = WrapBorder(_feedLeakGrid);
            Grid.SetRow(gridBorder, 1);
            panel.Children.Add(gridBorder);
            return panel;
        }

        private DataGrid BuildPacketGrid()
        {
            // Sorting is off, and rows appear in the order of _vm.Rows.
            var grid = new FxDataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserResizeColumns = true,
                CanUserSortColumns = false,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
            };

            // Columns are created up front and registered by key; ColumnSpecs then decides their
            // order and initial visibility.
            var c1 = new DataGridTextColumn { Header = "ID", Binding = new Avalonia.Data.Binding(nameof(PacketRow.IdText)), Width = new DataGridLength(80) };
            var c2 = new DataGridTextColumn { Header = "类型", Binding = new Avalonia.Data.Binding(nameof(PacketRow.KindText)), Width = new DataGridLength(60) };
            var c3 = new DataGridTextColumn { Header = "协议", Binding = new Avalonia.Data.Binding(nameof(PacketRow.ProtocolText)), Width = new DataGridLength(50) };
            var c4 = new DataGridTextColumn { Header = "业务", Binding = new Avalonia.Data.Binding(nameof(PacketRow.BusinessText)), Width = new DataGridLength(220) };
            var c5 = new DataGridTextColumn { Header = "状态", Binding = new Avalonia.Data.Binding(nameof(PacketRow.StatusText)), Width = new DataGridLength(70) };
            var c6 = new DataGridTextColumn { Header = "结构", Binding = new Avalonia.Data.Binding(nameof(PacketRow.StructureText)), Width = new DataGridLength(100) };
            var c7 = new DataGridTextColumn { Header = "大小", Binding = new Avalonia.Data.Binding(nameof(PacketRow.SizeText)), Width = new DataGridLength(90) };
            var c8 = new DataGridTextColumn { Header = "回包时长", Binding = new Avalonia.Data.Binding(nameof(PacketRow.RoundTripText)), Width = new DataGridLength(100) };
            var c9 = new DataGridTextColumn { Header = "时间", Binding = new Avalonia.Data.Binding(nameof(PacketRow.TimestampText)), Width = new DataGridLength(110) };

            // These keys must match the keys in ColumnSpecs exactly; the indexer in the loop below
            // throws for any spec key that is not registered here.
            _columnByKey["id"] = c1;
            _columnByKey["kind"] = c2;
            _columnByKey["protocol"] = c3;
            _columnByKey["business"] = c4;
            _columnByKey["status"] = c5;
            _columnByKey["structure"] = c6;
            _columnByKey["size"] = c7;
            _columnByKey["rt"] = c8;
            _columnByKey["time"] = c9;

            // Iterating ColumnSpecs sets both the display order and the default visibility; for
            // example, "protocol", "structure" and "time" start hidden.
            foreach (var (key, _, isVisible) in ColumnSpecs)
            {
                var column = _columnByKey[key];
                column.IsVisible = isVisible;
                grid.Columns.Add(column);
            }

            // Rows come straight from the view model collection, so adding or removing rows there
            // updates the grid.
            grid.ItemsSource = _vm.Rows;
            grid.SelectionChanged += OnPacketSelected;
            return grid;
        }

        private DataGrid BuildFeedLeakGrid()
        {
            // Read-only grid over the leak view model's Rows, with fixed columns and no selection
            // handling.
            var grid = new FxDataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserResizeColumns = true,
                CanUserSortColumns = false,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HeadersVisibility = DataGridHeadersVisibility.Column,
            };
            grid.Columns.Add(new DataGridTextColumn { Header = "OwnerName", Binding = new Avalonia.Data.Binding(nameof(WidgetFeedLeakDiagnosticRow.OwnerName)), Width = new DataGridLength(280) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Key", Binding = new Avalonia.Data.Binding(nameof(WidgetFeedLeakDiagnosticRow.Key)), Width = new DataGridLength(180) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Security", Binding = new Avalonia.Data.Binding(nameof(WidgetFeedLeakDiagnosticRow.Security)), Width = new DataGridLength(180) });
            grid.Columns.Add(new DataGridTextColumn { Header = "StartedAt", Binding = new Avalonia.Data.Binding(nameof(WidgetFeedLeakDiagnosticRow.StartedAtText)), Width = new DataGridLength(180) });
            grid.Columns.Add(new DataGridTextColumn { Header = "存活时长", Binding = new Avalonia.Data.Binding(nameof(WidgetFeedLeakDiagnosticRow.LifetimeText)), Width = new DataGridLength(120) });
            grid.ItemsSource = _feedLeakVm.Rows;
            return grid;
        }

        /// <summary>
        /// Builds one checkbox per ColumnSpecs entry inside a flyout; each checkbox starts with the
        /// same default visibility as its column.
        /// </summary>
        private Control BuildColumnPickerButton()
        {
            var btn = new FxButton { Content = "显示列 ▾" };
            var flyoutPanel = new StackPanel { Margin = new Thickness(8) };
            foreach (var (key, header, isVisible) in ColumnSpecs)
            {
                // The key is stored in Tag, and the handler reads it back to find the column in
                // _columnByKey.
                var chk = new FxCheckBox { Content = header, IsChecked = isVisible, Tag = key };
                chk.IsCheckedChanged += (_, _) =>
                {
                    // An unknown key or a missing Tag is ignored; otherwise the column's
                    // visibility follows the checkbox exactly.
                    if (chk.Tag is string k && _columnByKey.TryGetValue(k, out var col))
                    {
                        col.IsVisible = chk.IsChecked == true;
                    }
                };
                flyoutPanel.Children.Add(chk);
            }
            btn.Flyout = new Flyout { Content = flyoutPanel };
            return btn;
        }

        /// <summary>
        /// 「立即发送」开关：勾选后调 <see cref="Cbas.SetImmediateSending"/>，埋点绕队列直发。
        /// </summary>
        private static Control BuildImmediateCbasCheckBox()
        {
            // Always starts unchecked; the Closed handler also sets immediate sending to false, so
            // the switch and the setting agree on every new window.
            var immediateCbas = new FxCheckBox { Content = "埋点立即发送", IsChecked = false };
            immediateCbas.IsCheckedChanged += (_, _) => Cbas.SetImmediateSending(immediateCbas.IsChecked == true);
            return immediateCbas;
        }

        private Control BuildDetailPanel()
        {
            // Two rows: the fixed-height request box on top, and the detail tabs filling the rest.
            var panel = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
            };

            var sigBorder = new Border
            {
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(6),
                Child = _signatureBox,
            };
            Grid.SetRow(sigBorder, 0);
            panel.Children.Add(sigBorder);

            Grid.SetRow(_detailTabs, 1);
            panel.Children.Add(_detailTabs);

            return panel;
        }

        private static void AddTemplatedFontStyle<T>(StyledElement host, string fontSizeResourceKey)
            where T : TemplatedControl
        {
            // Uses a DynamicResourceExtension, so the size follows later changes to the resource
            // value.
            var style = new Style(x => x.OfType<T>())
            {
                Setters = { new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension(fontSizeResourceKey)) }
            };
            host.Styles.Add(style);
        }

        /// <summary>
        /// 详情区的透明 Border 包裹：负责为滚动容器提供稳定视觉边界（轻量壳层）。
        /// </summary>
        /// <param name="inner">需要被包裹展示的内层控件。</param>
        /// <returns>已注入 BorderThickness=0 的透明容器。</returns>
        private static Border WrapBorder(Control inner)
        {
            // Zero border thickness: the wrapper adds no visible edge, only a container for the
            // content.
            return new Border
            {
                BorderThickness = new Thickness(0),
                Child = inner,
            };
        }

        private void OnPacketSelected(object? sender, SelectionChangedEventArgs e)
        {
            // Deselection, or a selected item that is not a PacketRow, clears the whole detail
            // area and the selected sequence.
            if (_packetGrid.SelectedItem is not PacketRow row)
            {
                ResetDetail();
                return;
            }
            _selectedSequence = row.Sequence;
            // The request box is filled right away on every selection, while the tabs are filled
            // lazily below.
            _signatureBox.Text = BuildSignatureText(row.Source);
            // 先清空各 Tab，再只渲染当前可视 Tab。
            ClearTabs();
            RefreshActiveDetailTab();
        }

        /// <summary>
        /// 按当前选中 Tab 类型渲染详情内容；惰性构造 + Xml/Str 等昂贵渲染均避免重复构建。
        /// </summary>
        private void RefreshActiveDetailTab()
        {
            if (_selectedSequence < 0)
            {
                return;
            }
            // If the payload cannot be found, or is null, the tabs stay empty; nothing is shown
            // and no error is displayed.
            if (!_vm.TryGetPayload(_selectedSequence, out var payload) || payload == null)
            {
                return;
            }
            // The structure is read from the selected row; if none is selected it falls back to
            // Unknown, and it is passed only to BuildStringTabText.
            var structure = (_packetGrid.SelectedItem as PacketRow)?.Source.Structure ?? QuotePacketStructure.Unknown;
            var active = _detailTabs.SelectedItem;
            if (active == _tabXml)
            {
                // The Xml tab shows the Xml when present, otherwise the error text, otherwise
                // nothing; empty text means this check runs again on the next visit.
                if (string.IsNullOrEmpty(_xmlBox.Text))
                {
                    _xmlBox.Text = !string.IsNullOrEmpty(payload.Xml) ? payload.Xml : (payload.Error ?? string.Empty);
                }
                return;
            }
            if (active == _tabString)
            {
                // The hex dump is built only once per selection, because formatting up to 8 KiB
                // can be expensive.
                if (string.IsNullOrEmpty(_stringBox.Text))
                {
                    _stringBox.Text = BuildStringTabText(payload, structure);
                }
                return;
            }
            if (active == _tabTable)
            {
                // When payload.Table is null the grid stays unbound, and each later visit checks
                // again.
                if (_detailTable.ItemsSource == null && payload.Table != null)
                {
                    BindTablePayloadToGrid(_detailTable, payload.Table);
                }
                return;
            }
            if (active == _tabTableTime)
            {
                // 时间转换表格：仅在该 Tab 激活时按需换算，
                // 时间列直接从已解析好的表格结构读取。
                if (_detailTableTime.ItemsSource == null && payload.Table != null)
                {
                    // Example: selecting sequence 5 for the first time converts and caches it;
                    // selecting 5 again later binds the cached copy without converting. The 65th
                    // distinct entry evicts the oldest one.
                    if (!_timeTableCache.TryGetValue(_selectedSequence, out var converted))
                    {
                        // 有上限的缓存：超出容量时按插入顺序淘汰最早的条目（FIFO）。
                        converted = BuildTimestampTable(payload.Table);
                        _timeTableCache[_selectedSequence] = converted;
                        _timeTableCacheOrder.Enqueue(_selectedSequence);
                        // A while loop rather than an if, so the count is always brought back to
                        // the capacity of 64.
                        while (_timeTableCacheOrder.Count > TimeTableCacheCapacity)
                        {
                            _timeTableCache.Remove(_timeTableCacheOrder.Dequeue());
                        }
                    }
                    BindTablePayloadToGrid(_detailTableTime, converted);
                }
            }
        }

        /// <summary>
        /// 复用<see cref="TableRowValueConverter"/>的统一列模板，将结构化表格数据（行集合）绑定到详情区 DataGrid。
        /// </summary>
        /// <param name="grid">详情 DataGrid（表格 / 表格(时间转换) Tab）。</param>
        /// <param name="table">已解析完成的表格结构。</param>
        private static void BindTablePayloadToGrid(DataGrid grid, QuotePacketTablePayload table)
        {
            // Old columns are removed first, because each packet can have a different column set.
            grid.Columns.Clear();
            // 每列绑定整行，由转换器按列序号取值。
            for (var i = 0; i < table.Columns.Count; i++)
            {
                var col = table.Columns[i];
                // Each column binds the whole row ("."), and the converter picks cell i; this
                // avoids needing a property per column on the row type.
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = col.Header,
                    Binding = new Avalonia.Data.Binding(".")
                    {
                        Converter = TableRowValueConverter.Instance,
                        ConverterParameter = i,
                    },
                });
            }
            // Rows are set last, after the columns exist; a non-null ItemsSource is also what
            // marks the tab as rendered.
            grid.ItemsSource = table.Rows;
        }

        /// <summary>
        /// "原始字节" Tab 的文本生成：原始字节的十六进制转储 > 错误信息 > "(无原始字节)"。
        /// </summary>
        /// <param name="payload">已被选中包的详情数据。</param>
        /// <param name="structure">当前选中包的结构标记（当前未参与文本生成）。</param>
        /// <returns>原始字节 Tab 实际展示文本。</returns>
        private static string BuildStringTabText(QuotePacketPayload payload, QuotePacketStructure structure)
        {
            // Priority order: a hex dump of non-empty raw bytes, then the error text, then a fixed
            // placeholder. An empty array falls through to the error text.
            if (payload.RawBytes is { Length: > 0 })
            {
                return FormatHexDump(payload.RawBytes);
            }
            if (!string.IsNullOrEmpty(payload.Error))
            {
                return payload.Error!;
            }
            return "(无原始字节)";
        }

        /// <summary>
        /// Returns every lazy view to its "not rendered" state: empty text for the text tabs and a
        /// null ItemsSource for the grids.
        /// </summary>
        private void ClearTabs()
        {
            _xmlBox.Text = string.Empty;
            _stringBox.Text = string.Empty;
            _detailTable.ItemsSource = null;
            _detailTableTime.ItemsSource = null;
        }

        /// <summary>
        /// 顶栏 Request 框优先展示原始请求报文；缺失时回退协议签名文本。
        /// </summary>
        private static string BuildSignatureText(QuotePacketRecord r)
        {
            // An empty request string falls back to the signature; a null signature gives empty
            // text.
            if (!string.IsNullOrEmpty(r.RequestString)) return r.RequestString;
            return r.Signature ?? string.Empty;
        }

        /// <summary>
        /// 在已解析的表格结构基础上，构造一份专门给「表格(时间转换)」Tab 使用的副本：
        /// 时间列的整数时间戳换算为日期串，其余列直接透传。
        /// </summary>
        /// <param name="src">解析完成的表格结构（表格 Tab 直接渲染的那一份）。</param>
        /// <returns>参与了时间换算的独立副本，列集合与原集合一致、可直接被 UI 绑定。</returns>
        private static QuotePacketTablePayload BuildTimestampTable(QuotePacketTablePayload src)
        {
            // New column objects copy the name, header and time flag, so the cached copy does not
            // share column instances with the source table.
            var columns = new List<QuotePacketTableColumnPayload>(src.Columns.Count);
            foreach (var c in src.Columns)
            {
                columns.Add(new QuotePacketTableColumnPayload { Name = c.Name, Header = c.Header, IsTimeColumn = c.IsTimeColumn });
            }
            var rows = new List<IReadOnlyList<object?>>(src.Rows.Count);
            foreach (var row in src.Rows)
            {
                // Each output row has exactly one cell per column: shorter source rows leave
                // trailing nulls, and extra source values are dropped.
                var plain = new object?[columns.Count];
                for (var i = 0; i < columns.Count; i++)
                {
                    var v = i < row.Count ? row[i] : null;
                    // Null cells stay null, and the converter later shows them as empty text.
                    if (v == null)
                    {
                        continue;
                    }
                    if (columns[i].IsTimeColumn)
                    {
                        // 仅时间列换算为可读的日期串。
                        try
                        {
                            // Convert.ToInt64 throws on values it cannot convert, such as a
                            // non-numeric string; the catch then shows the value's own text, so
                            // "abc" stays "abc".
                            plain[i] = TryFormatTimestamp(System.Convert.ToInt64(v));
                        }
                        catch
                        {
                            plain[i] = v?.ToString() ?? string.Empty;
                        }
                        continue;
                    }
                    // Values that are not in time columns are passed through as the same object,
                    // without conversion.
                    plain[i] = v;
                }
                rows.Add(plain);
            }
            return new QuotePacketTablePayload { Columns = columns, Rows = rows };
        }

        /// <summary>
        /// 将微秒/毫秒/秒 Unix 时间戳（int64）格式化为本地日期时间字符串；
        /// 数值小于合理时间范围时原样返回 <c>value.ToString()</c>。
        /// </summary>
        /// <param name="value">原始时间戳。</param>
        /// <returns>可读的本地时间字符串；无法识别或解析异常时为 <c>ToString()</c>。</returns>
        private static string TryFormatTimestamp(long value)
        {
            try
            {
                // Magnitude decides the unit: above 1e13 it is treated as microseconds and divided
                // by 1000 to get milliseconds, shown to the second. Example: 1,700,000,000,000,000
                // becomes 1,700,000,000,000 ms.
                if (value > 10000000000000L)
                {
                    return DateTimeOffset.FromUnixTimeMilliseconds(value / 1000).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
                // Between 1e10 and 1e13 it is treated as milliseconds and shown with a .fff
                // fraction; for example, 1,700,000,000,123 keeps its 123 ms.
                if (value > 10000000000L)
                {
                    return DateTimeOffset.FromUnixTimeMilliseconds(value).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
                // Between 1e9 and 1e10 it is treated as seconds. Any value of 1e9 or less,
                // including zero and negatives, falls through and is returned as plain number
                // text.
                if (value > 1000000000L)
                {
                    return DateTimeOffset.FromUnixTimeSeconds(value).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
            }
            catch
            {
                // 超出 DateTimeOffset 可表示范围时退化为原始数值文本。
            }
            // Reached both by values below every threshold and by conversions that threw inside
            // the try.
            return value.ToString();
        }

        /// <summary>
        /// Each line is an 8-digit hex offset, two spaces, 16 two-digit hex bytes each followed by
        /// a space, one more space, then the same bytes as ASCII.
        /// </summary>
        private static string FormatHexDump(byte[] bytes)
        {
            // 文本 Tab 单值上限 8 KiB。超额会把 UI 单个 TextBox 节点撑到过大，
            // 滚动和布局时主线程同步计算会被阻塞。
            var maxLength = Math.Min(bytes.Length, 8192);
            // 预留容量，减少循环内反复扩容。
            var sb = new System.Text.StringBuilder(maxLength * 4 + 64);
            // One line per 16 bytes; the 8192-byte limit gives at most 512 lines.
            for (var offset = 0; offset < maxLength; offset += 16)
            {
                sb.Append(offset.ToString("X8")).Append("  ");
                var chunkEnd = Math.Min(offset + 16, maxLength);
                for (var i = offset; i < chunkEnd; i++)
                {
                    sb.Append(bytes[i].ToString("X2")).Append(' ');
                }
                // Pads a short last line with three spaces per missing byte, so the ASCII column
                // lines up; for example, 4 bytes get 12 pads.
                for (var i = chunkEnd; i < offset + 16; i++)
                {
                    sb.Append("   ");
                }
                sb.Append(' ');
                for (var i = offset; i < chunkEnd; i++)
                {
                    var b = bytes[i];
                    // Only bytes from 32 to 126 are shown as characters; control bytes and bytes
                    // of 127 and above become '.'.
                    sb.Append(b is >= 32 and < 127 ? (char)b : '.');
                }
                sb.AppendLine();
            }
            // When the input was cut at 8192 bytes, a note after a blank line gives the full
            // length.
            if (bytes.Length > maxLength)
            {
                sb.AppendLine().Append($"... (truncated, total {bytes.Length} bytes)");
            }
            return sb.ToString();
        }

        private void ResetDetail()
        {
            // Clears the sequence, the request box and every tab together, leaving the same state
            // as a fresh window with no selection.
            _selectedSequence = -1;
            _signatureBox.Text = string.Empty;
            ClearTabs();
        }

        /// <summary>
        /// 表格列声明：key、表头、是否为默认可见列。列选择 Flyout 的复选列表也据此生成。
        /// </summary>
        private static readonly (string Key, string Header, bool Visible)[] ColumnSpecs =
        [
            ("id", "ID", true),
            ("kind", "类型", true),
            ("protocol", "协议", false),
            ("business", "业务", true),
            ("status", "状态", true),
            ("structure", "结构", false),
            ("size", "大小", true),
            ("rt", "回包时长", true),
            ("time", "时间", false),
        ];

        /// <summary>
        /// Keeps Topmost equal to the checkbox; an indeterminate or unchecked state both give
        /// false.
        /// </summary>
        private void OnTopMostCheckedChanged(object? sender, RoutedEventArgs e)
        {
            Topmost = _topMostBox.IsChecked == true;
        }

        /// <summary>
        /// 绑定整行（IReadOnlyList）时按列序号取值并转为文本的转换器。
        /// </summary>
        private sealed class TableRowValueConverter : Avalonia.Data.Converters.IValueConverter
        {
            /// <summary>
            /// A single shared instance; the converter keeps no state, and the column index arrives
            /// through ConverterParameter.
            /// </summary>
            public static readonly TableRowValueConverter Instance = new();

            public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            {
                // Returns null when the parameter is not an int, when the value is not a row list,
                // or when the index is out of range, so bad bindings show blank cells.
                if (parameter is not int colIdx)
                {
                    return null;
                }
                if (value is IReadOnlyList<object?> row && colIdx >= 0 && colIdx < row.Count)
                {
                    return FormatCell(row[colIdx]);
                }
                return null;
            }

            /// <summary>
            /// The grids are read-only, so converting back always yields null.
            /// </summary>
            public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => null;

            /// <summary>
            /// Null and DBNull both show as empty text; anything else shows its ToString result,
            /// and a null result also becomes empty text.
            /// </summary>
            private static string FormatCell(object? raw) => raw switch
            {
                null => string.Empty,
                DBNull => string.Empty,
                _ => raw.ToString() ?? string.Empty,
            };
        }
    }
}
