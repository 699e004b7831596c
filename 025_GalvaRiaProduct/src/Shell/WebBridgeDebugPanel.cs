/*
 * Hosts a debugging WebView for a chosen bridge scenario, records the bridge calls it reports, and
 * lets the user run protocol calls by hand and copy or export the recorded calls as JSON. Traces
 * arrive through OnTrace, are filtered by the current debug session id, and wait in a bounded
 * concurrent queue. A 200 ms UI timer moves them in batches into an observable collection bound to
 * the data grid, where later entries replace earlier ones with the same Id. LoadCurrentTarget
 * starts a new session: it creates a fresh session id, clears all trace state, and builds a new
 * browser view that reports back to this panel.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.CompositeControl;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell;

/// <summary>
/// Acts as the trace sink for the browser views it creates, passing itself in the debug options of
/// each view.
/// </summary>
internal sealed class WebBridgeDebugPanel : FxContentControl, CalreVioWebBridgeTraceSink
{
    /// <summary>
    /// Maximum rows kept in the grid; older rows are removed first once this is exceeded.
    /// </summary>
    private const int MaxTraceCount = 1000;
    /// <summary>
    /// Maximum traces allowed to wait between timer ticks; beyond this the oldest waiting trace is
    /// discarded.
    /// </summary>
    private const int MaxQueuedTraceCount = 2000;
    /// <summary>
    /// Maximum traces moved into the grid per 200 ms tick, so at most 2500 per second; any
    /// remainder waits for later ticks.
    /// </summary>
    private const int MaxTraceFlushCount = 500;
    private readonly IReadOnlyList<GalvaRiaWebBridgeDebugScenario> _scenarios =
        GalvaRiaWebBridgeDebugScenarioCatalog.Items;
    /// <summary>
    /// Bound to the trace grid and changed only by the timer tick and by click and load handlers.
    /// </summary>
    private readonly ObservableCollection<GalvaRiaWebBridgeTraceEntry> _traceEntries = [];
    /// <summary>
    /// Producer side of the trace pipeline; OnTrace writes here without touching any UI control.
    /// </summary>
    private readonly ConcurrentQueue<GalvaRiaWebBridgeTraceEntry> _pendingTraces = [];
    private readonly DispatcherTimer _traceFlushTimer;
    private readonly Func<bool> _devToolsEnabledProvider;
    private readonly FxComboBox _scenarioBox;
    private readonly FxTextBox _addressBox;
    private readonly FxTextBox _methodBox;
    private readonly FxTextBox _parametersBox;
    private readonly FxTextBox _detailBox;
    private readonly FxTextBlock _statusText;
    private readonly FxContentControl _browserHost;
    private readonly FxDataGrid _traceGrid;
    private GalvaRiaBrowserView? _browserView;
    /// <summary>
    /// Empty until the first load; OnTrace also accepts entries whose own session id is blank.
    /// </summary>
    private string _activeDebugSessionId = string.Empty;
    private string _activeScenarioDisplayName = string.Empty;
    private string _activeScenario = string.Empty;
    private GalvaRiaWebBridgeMode _activeBridgeMode;
    private bool _activeDevToolsAutoOpen;
    /// <summary>
    /// Tracks how many entries sit in _pendingTraces: raised on each enqueue and lowered on each
    /// dequeue, so the queue is never counted directly.
    /// </summary>
    private int _queuedTraceCount;
    /// <summary>
    /// Counts traces lost both to queue overflow and to grid trimming; reset per session and
    /// reported in the export.
    /// </summary>
    private int _droppedTraceCount;

    public WebBridgeDebugPanel(Func<bool>? devToolsEnabledProvider = null)
    {
        // Without a provider, DevTools auto-open is always off.
        _devToolsEnabledProvider = devToolsEnabledProvider ?? (() => false);
        _scenarioBox = new FxComboBox
        {
            Variant = FxComboBoxVariant.PrimaryMedium,
            MinWidth = 150,
            SelectedIndex = 0,
            ItemsSource = _scenarios.Select(item => item.DisplayName).ToList()
        };

        _addressBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.Default,
            PlaceholderText = "输入白名单测试 URL，或本地 .html/.htm 绝对路径",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _methodBox = new FxTextBox
        {
            Variant = FxTextBoxVariant.Default,
            PlaceholderText = "协议方法，例如 Util.getHxVer"
        };
        _parametersBox = new FxTextBox
        {
            Text = "{}",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinHeight = 88,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        _detailBox = new FxTextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120,
            PlaceholderText = "选择一条调用记录后查看脱敏详情"
        };
        _statusText = new FxTextBlock
        {
            Text = "请选择场景并加载受控测试页面。本地 HTML 和调试白名单页面可调用所选场景的真实 Bridge；记录中会标明该来源是否也被正式业务场景放行。",
            TextWrapping = TextWrapping.Wrap
        };
        _statusText.SetFontSizeKey(FontKeys.Smaller);
        _statusText.SetForegroundKey("Brush.TextSecondary");
        _browserHost = new FxContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        _traceGrid = BuildTraceGrid();
        // Fires on the UI thread, so each flush can safely change the bound collection.
        _traceFlushTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _traceFlushTimer.Tick += OnTraceFlushTimerTick;
        // The timer runs only while the panel is in the visual tree; while detached, traces keep
        // queuing up to MaxQueuedTraceCount but are not flushed.
        AttachedToVisualTree += (_, _) => _traceFlushTimer.Start();
        DetachedFromVisualTree += (_, _) => _traceFlushTimer.Stop();

        Content = BuildLayout();
    }

    /// <summary>
    /// Entries tagged with a different non-blank session id, such as late traces from a replaced
    /// view, are ignored and not counted as dropped.
    /// </summary>
    public void OnTrace(GalvaRiaWebBridgeTraceEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.DebugSessionId) &&
            !string.Equals(entry.DebugSessionId, _activeDebugSessionId, StringComparison.Ordinal))
        {
            return;
        }

        // The entry is queued first and the count checked after. At 2000 queued, a new trace
        // raises the count to 2001, so the oldest entry is removed, the count returns to 2000 and
        // one drop is recorded.
        _pendingTraces.Enqueue(entry);
        if (Interlocked.Increment(ref _queuedTraceCount) <= MaxQueuedTraceCount)
        {
            return;
        }

        // Under concurrent calls the count can briefly run above the cap, so this trims one entry
        // per call instead of enforcing an exact size.
        if (_pendingTraces.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _queuedTraceCount);
            Interlocked.Increment(ref _droppedTraceCount);
        }
    }

    /// <summary>
    /// Root rows hold the toolbar, the status line, and a content area that fills the remaining
    /// height.
    /// </summary>
    private Control BuildLayout()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(16, 12, 16, 16)
        };

        var toolbar = new FxBorder
        {
            Padding = new Thickness(14, 12),
            Child = BuildAddressToolbar()
        };
        toolbar.SetBackgroundKey("Brush.SurfacePrimary");
        toolbar.SetBorderBrushKey("Brush.Border12");
        toolbar.CornerRadius = new CornerRadius(10);
        Grid.SetRow(toolbar, 0);
        root.Children.Add(toolbar);

        _statusText.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(_statusText, 1);
        root.Children.Add(_statusText);

        // Browser takes the remaining width, followed by a 6 px splitter column and a 460 px
        // sidebar; the splitter lets the user resize the two.
        var contentGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,6,460")
        };
        Grid.SetRow(contentGrid, 2);
        root.Children.Add(contentGrid);

        var browserFrame = new FxBorder
        {
            Child = _browserHost,
            MinWidth = 480
        };
        browserFrame.SetBackgroundKey("Brush.SurfaceSecondary");
        browserFrame.SetBorderBrushKey("Brush.Border12");
        browserFrame.CornerRadius = new CornerRadius(8);
        Grid.SetColumn(browserFrame, 0);
        contentGrid.Children.Add(browserFrame);

        var splitter = new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Columns,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(splitter, 1);
        contentGrid.Children.Add(splitter);

        // Sidebar rows: manual invocation panel, trace grid filling the middle, and the read-only
        // detail box.
        var sidebar = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(sidebar, 2);
        contentGrid.Children.Add(sidebar);

        var manualPanel = new FxBorder
        {
            Padding = new Thickness(12),
            Child = BuildManualInvocationPanel()
        };
        manualPanel.SetBackgroundKey("Brush.SurfaceSecondary");
        manualPanel.SetBorderBrushKey("Brush.Border12");
        manualPanel.CornerRadius = new CornerRadius(8);
        Grid.SetRow(manualPanel, 0);
        sidebar.Children.Add(manualPanel);

        var tracePanel = new FxBorder
        {
            Margin = new Thickness(0, 10),
            Child = BuildTracePanel()
        };
        tracePanel.SetBackgroundKey("Brush.SurfaceSecondary");
        tracePanel.SetBorderBrushKey("Brush.Border12");
        tracePanel.CornerRadius = new CornerRadius(8);
        Grid.SetRow(tracePanel, 1);
        sidebar.Children.Add(tracePanel);

        Grid.SetRow(_detailBox, 2);
        sidebar.Children.Add(_detailBox);

        return root;
    }

    /// <summary>
    /// Toolbar columns: scenario picker, stretching address box, then the file-pick and load
    /// buttons.
    /// </summary>
    private Control BuildAddressToolbar()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
        };

        Grid.SetColumn(_scenarioBox, 0);
        grid.Children.Add(_scenarioBox);

        _addressBox.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(_addressBox, 1);
        grid.Children.Add(_addressBox);

        var pickButton = CreateButton("选择 HTML", GalvaRiaButtonVariant.Secondary, OnChooseFileClick);
        pickButton.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(pickButton, 2);
        grid.Children.Add(pickButton);

        var loadButton = CreateButton("加载", GalvaRiaButtonVariant.Primary, OnLoadClick);
        loadButton.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(loadButton, 3);
        grid.Children.Add(loadButton);

        return grid;
    }

    /// <summary>
    /// The note states that calls go through the page's own JS bridge, which is why OnExecuteClick
    /// goes through the browser view instead of calling handlers directly.
    /// </summary>
    private Control BuildManualInvocationPanel()
    {
        var stack = new StackPanel
        {
            Spacing = 8
        };

        var title = CreateSectionTitle("手动协议调用");
        var note = new FxTextBlock
        {
            Text = "通过当前页面真实的 window.__galvariaBridge.call 执行，不直接绕过 JS transport 调用 C# Handler。",
            TextWrapping = TextWrapping.Wrap
        };
        note.SetFontSizeKey(FontKeys.Smaller);
        note.SetForegroundKey("Brush.TextSecondary");

        var executeButton = CreateButton("执行", GalvaRiaButtonVariant.Primary, OnExecuteClick);
        executeButton.HorizontalAlignment = HorizontalAlignment.Right;

        stack.Children.Add(title);
        stack.Children.Add(note);
        stack.Children.Add(_methodBox);
        stack.Children.Add(_parametersBox);
        stack.Children.Add(executeButton);
        return stack;
    }

    /// <summary>
    /// Header holds the title and the clear, copy and export buttons above the trace grid.
    /// </summary>
    private Control BuildTracePanel()
    {
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            MinHeight = 260
        };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
            Margin = new Thickness(10, 8)
        };

        var title = CreateSectionTitle("协议调用记录");
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        var clearButton = CreateButton("清空", GalvaRiaButtonVariant.Default, OnClearTraceClick);
        Grid.SetColumn(clearButton, 1);
        header.Children.Add(clearButton);

        var copyButton = CreateButton("复制全部", GalvaRiaButtonVariant.Default, OnCopyTraceClick);
        copyButton.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(copyButton, 2);
        header.Children.Add(copyButton);

        var exportButton = CreateButton("导出 JSON", GalvaRiaButtonVariant.Default, OnExportTraceClick);
        exportButton.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(exportButton, 3);
        header.Children.Add(exportButton);

        Grid.SetRow(header, 0);
        panel.Children.Add(header);
        Grid.SetRow(_traceGrid, 1);
        panel.Children.Add(_traceGrid);

        return panel;
    }

    /// <summary>
    /// Columns are fixed and bound through nameof, so renaming an entry property breaks the build
    /// instead of leaving a column silently empty.
    /// </summary>
    private FxDataGrid BuildTraceGrid()
    {
        var grid = new FxDataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserResizeColumns = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            ItemsSource = _traceEntries
        };
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "时间",
            Binding = new Avalonia.Data.Binding(nameof(GalvaRiaWebBridgeTraceEntry.TimeText)),
            Width = new DataGridLength(94)
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "方向",
            Binding = new Avalonia.Data.Binding(nameof(GalvaRiaWebBridgeTraceEntry.DirectionText)),
            Width = new DataGridLength(108)
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "方法",
            Binding = new Avalonia.Data.Binding(nameof(GalvaRiaWebBridgeTraceEntry.Method)),
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "状态",
            Binding = new Avalonia.Data.Binding(nameof(GalvaRiaWebBridgeTraceEntry.StatusText)),
            Width = new DataGridLength(74)
        });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = "耗时",
            Binding = new Avalonia.Data.Binding(nameof(GalvaRiaWebBridgeTraceEntry.ElapsedText)),
            Width = new DataGridLength(76)
        });
        // Selecting a row shows that entry serialized as indented JSON in the detail box.
        grid.SelectionChanged += OnTraceSelectionChanged;
        return grid;
    }

    /// <summary>
    /// Builds a small button with a minimum width of 72 and wires its click handler.
    /// </summary>
    private static FxButton CreateButton(
        string text,
        GalvaRiaButtonVariant variant,
        EventHandler<Avalonia.Interactivity.RoutedEventArgs> handler)
    {
        var button = new FxButton
        {
            Content = text,
            Variant = variant,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 72
        };
        button.Click += handler;
        return button;
    }

    private static FxTextBlock CreateSectionTitle(string text)
    {
        var title = new FxTextBlock
        {
            Text = text,
            FontWeight = FontWeight.SemiBold
        };
        title.SetFontSizeKey(FontKeys.Normal);
        title.SetForegroundKey("Brush.TextPrimary");
        return title;
    }

    /// <summary>
    /// Because the handler is async void, every failure is caught and logged here, since no caller
    /// can observe it.
    /// </summary>
    private async void OnChooseFileClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.StorageProvider == null)
            {
                SetStatus("当前平台无法打开文件选择器。", "Brush.StatusError100");
                return;
            }

            // When the picker is cancelled, the list is empty, so file and path come out null and
            // the address box keeps its text.
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择 WebView 调试 HTML",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("HTML")
                    {
                        Patterns = ["*.html", "*.htm"]
                    }
                ]
            });
            var file = files.FirstOrDefault();
            // TryGetLocalPath can return null for storage items without a local path; those are
            // ignored just like a cancel.
            var path = file?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path))
            {
                _addressBox.Text = path;
            }
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError($"[WebBridgeDebugPanel] Open HTML file failed: {ex}");
            SetStatus("选择文件失败：" + ex.Message, "Brush.StatusError100");
        }
    }

    private void OnLoadClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        LoadCurrentTarget();
    }

    /// <summary>
    /// Validates and normalizes the address through the access policy, then replaces any current
    /// browser view with one built for the selected scenario.
    /// </summary>
    private void LoadCurrentTarget()
    {
        if (!GalvaRiaWebBridgeDebugAccessPolicy.TryNormalizeTarget(
                _addressBox.Text,
                out var normalizedTarget,
                out var error))
        {
            // On a rejected target nothing is torn down; the current view and its traces stay as
            // they were.
            SetStatus(error, "Brush.StatusError100");
            _addressBox.Focus();
            return;
        }

        // An index of -1, meaning no selection, is clamped to 0, so the first scenario is used.
        var scenarioIndex = Math.Clamp(_scenarioBox.SelectedIndex, 0, _scenarios.Count - 1);
        var scenario = _scenarios[scenarioIndex];
        if (_browserView != null)
        {
            // Unhooks the old view so its navigation events no longer overwrite the status line.
            _browserView.NavigationStateChanged -= OnBrowserNavigationStateChanged;
        }

        // A new id is set before the queue is drained, so traces the old view still reports carry
        // a stale id and are dropped by OnTrace.
        _activeDebugSessionId = Guid.NewGuid().ToString("N");
        ResetTraceSession();
        _activeScenarioDisplayName = scenario.DisplayName;
        _activeScenario = scenario.Scenario;
        _activeBridgeMode = scenario.BridgeMode;
        // The DevTools flag is read once per load and kept so the export shows what this session
        // actually used.
        _activeDevToolsAutoOpen = _devToolsEnabledProvider();
        _browserHost.Content = null;
        // The debug options carry this panel, the auto-open flag and the session id, so the new
        // view's traces come back through OnTrace tagged with this session.
        _browserView = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            normalizedTarget,
            "Web 协议调试",
            "GalvaRiaWebDebugWindow",
            scenario.Scenario,
            0,
            0,
            0,
            0,
            GalvaRiaBrowserSurfaceStyle.Default,
            GalvaRiaDiscoverySkinMode.ForceLight,
            scenario.BridgeMode,
            false,
            true,
            null,
            new GalvaRiaWebBridgeDebugOptions(
                this,
                _activeDevToolsAutoOpen,
                _activeDebugSessionId)));
        _browserView.NavigationStateChanged += OnBrowserNavigationStateChanged;
        _browserHost.Content = _browserView;
        // Only the reduced target text from BuildSafeTargetText appears in the status line.
        SetStatus("已按“" + scenario.DisplayName + "”创建协议调试 WebView。地址：" +
                  BuildSafeTargetText(normalizedTarget), "Brush.StatusSuccess100");
    }

    /// <summary>
    /// Sends the method and raw parameter text through the loaded view; a missing method is sent as
    /// an empty string.
    /// </summary>
    private async void OnExecuteClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            if (_browserView == null)
            {
                SetStatus("请先加载页面，再执行协议调用。", "Brush.StatusError100");
                return;
            }

            var result = await _browserView.InvokeBridgeForDebugAsync(
                _methodBox.Text?.Trim() ?? string.Empty,
                _parametersBox.Text ?? string.Empty);
            // Success and Empty both count as completed; Pending is shown as a warning with its
            // message; every other status shows the error code and message.
            var success = result.Status is GalvaRiaWebBridgeTraceStatus.Success or
                GalvaRiaWebBridgeTraceStatus.Empty;
            var pending = result.Status == GalvaRiaWebBridgeTraceStatus.Pending;
            var message = success
                ? $"手动调用完成：{result.Status}，耗时 {result.ElapsedMilliseconds} ms。"
                : pending
                    ? "手动调用仍在执行：" + result.ErrorMessage
                    : "手动调用失败：" + result.ErrorCode + "，" + result.ErrorMessage;
            SetStatus(
                message,
                success ? "Brush.StatusSuccess100" :
                pending ? "Brush.StatusWarning100" :
                "Brush.StatusError100");
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError($"[WebBridgeDebugPanel] Manual invocation failed: {ex}");
            SetStatus("手动调用失败：" + ex.Message, "Brush.StatusError100");
        }
    }

    /// <summary>
    /// Also discards queued traces and resets the dropped count, not only the visible rows.
    /// </summary>
    private void OnClearTraceClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ResetTraceSession();
        SetStatus("已清空协议调用记录。", "Brush.TextSecondary");
    }

    private async void OnCopyTraceClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.Clipboard == null)
            {
                SetStatus("当前平台无法访问剪贴板。", "Brush.StatusError100");
                return;
            }

            // The model is built on the UI thread because it reads controls and the bound
            // collection; only serialization moves to the thread pool.
            var exportModel = BuildExportModel();
            // Captured before the await so the reported count matches the snapshot being copied.
            var recordCount = _traceEntries.Count;
            var json = await Task.Run(() => BuildExportJson(exportModel));
            await topLevel.Clipboard.SetTextAsync(json);
            SetStatus($"已复制 {recordCount} 条脱敏记录。", "Brush.StatusSuccess100");
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError($"[WebBridgeDebugPanel] Copy traces failed: {ex}");
            SetStatus("复制失败：" + ex.Message, "Brush.StatusError100");
        }
    }

    private async void OnExportTraceClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.StorageProvider == null)
            {
                SetStatus("当前平台无法打开导出文件选择器。", "Brush.StatusError100");
                return;
            }

            // The suggested file name uses local time down to the second.
            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "导出 WebView 协议调试记录",
                SuggestedFileName = $"galvaria-web-bridge-{DateTime.Now:yyyyMMdd-HHmmss}.json",
                DefaultExtension = "json",
                FileTypeChoices =
                [
                    new FilePickerFileType("JSON")
                    {
                        Patterns = ["*.json"]
                    }
                ]
            });
            var path = file?.TryGetLocalPath();
            // A cancelled save dialog ends quietly without changing the status line.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var exportModel = BuildExportModel();
            var recordCount = _traceEntries.Count;
            await Task.Run(() => JsonHelper.SaveJsonFileAllType(
                exportModel,
                path,
                new JsonSerializerOptions { WriteIndented = true }));
            SetStatus($"已导出 {recordCount} 条脱敏记录：{Path.GetFileName(path)}",
                "Brush.StatusSuccess100");
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError($"[WebBridgeDebugPanel] Export failed: {ex}");
            SetStatus("导出失败：" + ex.Message, "Brush.StatusError100");
        }
    }

    /// <summary>
    /// Moves at most MaxTraceFlushCount entries per tick; each dequeue lowers the shared counter,
    /// keeping it in step with OnTrace.
    /// </summary>
    private void OnTraceFlushTimerTick(object? sender, EventArgs e)
    {
        for (var flushed = 0; flushed < MaxTraceFlushCount; flushed++)
        {
            if (!_pendingTraces.TryDequeue(out var entry))
            {
                break;
            }

            Interlocked.Decrement(ref _queuedTraceCount);
            UpsertTrace(entry);
        }
    }

    private void OnTraceSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A null or foreign selection, such as after clearing, leaves the detail box unchanged.
        if (_traceGrid.SelectedItem is not GalvaRiaWebBridgeTraceEntry entry)
        {
            return;
        }

        _detailBox.Text = JsonHelper.SerializeObjectByModel(entry, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Refreshes the status line with the reduced form of the page address after each navigation
    /// state change.
    /// </summary>
    private void OnBrowserNavigationStateChanged(object? sender, EventArgs e)
    {
        if (_browserView == null)
        {
            return;
        }

        SetStatus("当前页面：" + BuildSafeTargetText(_browserView.CurrentUrl),
            "Brush.TextSecondary");
    }

    /// <summary>
    /// Pending and ClientPush entries start at index -1, so they are always appended. Any other
    /// status searches from the newest row backwards for the same Id and replaces it in place. For
    /// example, a Pending row with Id X is later overwritten by the Success entry with Id X.
    /// </summary>
    private void UpsertTrace(GalvaRiaWebBridgeTraceEntry entry)
    {
        var index = entry.Status == GalvaRiaWebBridgeTraceStatus.Pending ||
                    entry.Status == GalvaRiaWebBridgeTraceStatus.ClientPush
            ? -1
            : _traceEntries.Count - 1;
        while (index >= 0)
        {
            if (string.Equals(_traceEntries[index].Id, entry.Id, StringComparison.Ordinal))
            {
                break;
            }

            index--;
        }

        if (index >= 0)
        {
            _traceEntries[index] = entry;
        }
        else
        {
            _traceEntries.Add(entry);
        }

        // Trimming removes from the front, so the oldest rows go first and each removal counts as
        // a drop.
        while (_traceEntries.Count > MaxTraceCount)
        {
            _traceEntries.RemoveAt(0);
            Interlocked.Increment(ref _droppedTraceCount);
        }
    }

    /// <summary>
    /// The scenario name falls back to the current combo selection before any page has been loaded.
    /// </summary>
    private object BuildExportModel()
    {
        return new
        {
            ExportedAt = DateTimeOffset.Now,
            ScenarioDisplayName = string.IsNullOrWhiteSpace(_activeScenarioDisplayName)
                ? _scenarios[Math.Clamp(_scenarioBox.SelectedIndex, 0, _scenarios.Count - 1)].DisplayName
                : _activeScenarioDisplayName,
            ScenarioId = _activeScenario,
            BridgeMode = _activeBridgeMode.ToString(),
            DebugSessionId = _activeDebugSessionId,
            Platform = RuntimeInformation.OSDescription,
            Architecture = RuntimeInformation.ProcessArchitecture.ToString(),
            ApplicationVersion = System.Reflection.Assembly.GetEntryAssembly()?
                .GetName().Version?.ToString() ?? string.Empty,
            BrowserModuleVersion = typeof(GalvaRiaBrowserView).Assembly.GetName().Version?.ToString() ?? string.Empty,
            DevToolsAutoOpen = _activeDevToolsAutoOpen,
            CurrentUrl = BuildSafeTargetText(_browserView?.CurrentUrl ?? _addressBox.Text ?? string.Empty),
            RecordCount = _traceEntries.Count,
            DroppedRecordCount = Volatile.Read(ref _droppedTraceCount),
            HasTruncatedPayloads = _traceEntries.Any(entry => entry.PayloadTruncated),
            Traces = _traceEntries.ToList()
        };
    }

    /// <summary>
    /// Drains the queue one entry at a time, lowering the counter per entry, instead of zeroing the
    /// counter, so traces enqueued concurrently stay counted.
    /// </summary>
    private void ResetTraceSession()
    {
        while (_pendingTraces.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _queuedTraceCount);
        }

        _traceEntries.Clear();
        _detailBox.Text = string.Empty;
        Interlocked.Exchange(ref _droppedTraceCount, 0);
    }

    /// <summary>
    /// Static and given only the prebuilt model, so it can run on a pool thread without touching
    /// the panel.
    /// </summary>
    private static string BuildExportJson(object exportModel)
    {
        return JsonHelper.SerializeObjectByModel(exportModel, new JsonSerializerOptions
        {
            WriteIndented = true
        });
    }

    /// <summary>
    /// Sets the message and its brush key together so each status always carries its own color.
    /// </summary>
    private void SetStatus(string message, string foregroundKey)
    {
        _statusText.Text = message;
        _statusText.SetForegroundKey(foregroundKey);
    }

    private static string BuildSafeTargetText(string target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return string.Empty;
        }

        if (Uri.TryCreate(target, UriKind.Absolute, out var uri))
        {
            return uri.IsFile
                ? Path.GetFileName(uri.LocalPath)
                : uri.Host + uri.AbsolutePath;
        }

        return Path.GetFileName(target);
    }
}
