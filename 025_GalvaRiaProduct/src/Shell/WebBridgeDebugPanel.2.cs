/*
 * Hosts a browser view that loads a user-chosen page under one of the catalogued bridge scenarios,
 * and records the bridge traffic it reports back through OnTrace. Incoming trace entries are
 * filtered by the current debug session id and pushed onto a bounded concurrent queue. A
 * dispatcher timer drains that queue in batches into the observable collection behind the trace
 * grid, which is capped as well. Each load starts a new session: it resets all trace state,
 * remembers the scenario, bridge mode and dev-tools flag in use, and passes this panel in as the
 * trace sink. Copy and export take a snapshot of that state on the UI thread and then serialize it
 * on the thread pool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Business.Config;
using GalvaRia.CompositeControl;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.Shell
{
    /// <summary>
    /// Implements the trace sink interface so that the browser view created in LoadCurrentTarget
    /// can report entries back here, via the debug options it receives.
    /// </summary>
    internal sealed class WebBridgeDebugPanel : FxContentControl, CalreVioWebBridgeTraceSink
    {
        /// <summary>
        /// Upper bound on rows kept in the grid. When it is exceeded, the oldest rows are removed
        /// and counted as dropped.
        /// </summary>
        private const int MaxTraceCount = 1000;
        /// <summary>
        /// Upper bound on entries waiting for the flush timer. Each enqueue that goes past it
        /// discards one entry from the head of the queue.
        /// </summary>
        private const int MaxQueuedTraceCount = 2000;
        /// <summary>
        /// Batch size per timer tick. With the 200 ms interval, at most 500 × 5 = 2500 entries per
        /// second reach the grid, and the rest wait in the queue.
        /// </summary>
        private const int MaxTraceFlushCount = 500;

        private readonly DispatcherTimer _traceFlushTimer;
        /// <summary>
        /// The combo box items are built from this list in the same order, so a SelectedIndex can
        /// index straight into it.
        /// </summary>
        private readonly IReadOnlyList<GalvaRiaWebBridgeDebugScenario> _scenarios = GalvaRiaWebBridgeDebugScenarioCatalog.Items;
        /// <summary>
        /// Source of the trace grid. It is changed only from the timer tick and the click handlers,
        /// so it stays on the UI thread.
        /// </summary>
        private readonly ObservableCollection<GalvaRiaWebBridgeTraceEntry> _traceEntries = new();
        /// <summary>
        /// Hand-off point between OnTrace, which is written for concurrent callers, and the timer
        /// tick that drains it.
        /// </summary>
        private readonly ConcurrentQueue<GalvaRiaWebBridgeTraceEntry> _pendingTraces = new();
        /// <summary>
        /// Called once per load. The result is kept in _activeDevToolsAutoOpen for the view and for
        /// export.
        /// </summary>
        private readonly Func<bool> _devToolsEnabledProvider;
        private readonly FxComboBox _scenarioBox;
        private readonly FxTextBox _addressBox;
        private readonly FxTextBox _methodBox;
        private readonly FxTextBox _parametersBox;
        private readonly FxTextBox _detailBox;
        private readonly FxTextBlock _statusText;
        private readonly FxContentControl _browserHost;
        private readonly FxDataGrid _traceGrid;
        private GalvaRiaBrowserView _browserView;
        private GalvaRiaWebBridgeMode _activeBridgeMode;
        private bool _activeDevToolsAutoOpen;
        /// <summary>
        /// Stays empty until the first load. Until then, entries that carry a session id never
        /// match, and only entries without one get through.
        /// </summary>
        private string _activeDebugSessionId = string.Empty;
        /// <summary>
        /// Tracks the queue length with Interlocked. OnTrace uses it to test the bound cheaply on
        /// every enqueue.
        /// </summary>
        private int _queuedTraceCount;
        /// <summary>
        /// Counts both queue overflow in OnTrace and grid trimming in UpsertTrace. It is reset with
        /// each session and written out as droppedCount on export.
        /// </summary>
        private int _droppedTraceCount;
        /// <summary>
        /// Captured at load time, so an export reports the scenario actually running even if the
        /// combo box has been changed since.
        /// </summary>
        private string _activeScenarioDisplayName = string.Empty;
        private string _activeScenario = string.Empty;

        public WebBridgeDebugPanel(Func<bool> devToolsEnabledProvider = null)
        {
            // Without a provider, dev tools are never requested for the view.
            _devToolsEnabledProvider = devToolsEnabledProvider ?? (() => false);
            _scenarioBox = new FxComboBox
            {
                Variant = FxComboBoxVariant.Outline,
                MinWidth = 150,
                SelectedIndex = 0,
                ItemsSource = _scenarios.Select(item => item.DisplayName).ToList()
            };
            _addressBox = new FxTextBox
            {
                Variant = FxTextBoxVariant.Outline,
                PlaceholderText = "输入白名单测试 URL，或本地 .html/.htm 绝对路径",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            _methodBox = new FxTextBox
            {
                Variant = FxTextBoxVariant.Outline,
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
            // Must be built before BuildLayout runs, because BuildTracePanel places the _traceGrid
            // field into the layout.
            _traceGrid = BuildTraceGrid();

            _traceFlushTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            // Traces queued while the panel is detached stay in the queue, bounded by
            // MaxQueuedTraceCount, and are flushed once the panel is attached again.
            _traceFlushTimer.Tick += OnTraceFlushTimerTick;
            // The timer runs only while the panel is in the visual tree, so a hidden panel does no
            // UI work.
            AttachedToVisualTree += (_, _) => _traceFlushTimer.Start();
            DetachedFromVisualTree += (_, _) => _traceFlushTimer.Stop();

            Content = BuildLayout();
        }

        /// <summary>
        /// Accepts one entry from the bridge and queues it for the flush timer, dropping the oldest
        /// queued entry when the bound is exceeded.
        /// </summary>
        public void OnTrace(GalvaRiaWebBridgeTraceEntry entry)
        {
            // Entries stamped with another session id, such as late traffic from a previously
            // loaded view, are ignored. Entries with a blank id are always accepted.
            if (!string.IsNullOrWhiteSpace(entry.DebugSessionId) &&
                !string.Equals(entry.DebugSessionId, _activeDebugSessionId, StringComparison.Ordinal))
            {
                return;
            }

            // The entry is enqueued first and counted afterwards. Example: the 2001st pending
            // entry raises the count to 2001, which is above 2000, so the head is dequeued, the
            // count returns to 2000 and the dropped count rises by 1.
            _pendingTraces.Enqueue(entry);
            if (Interlocked.Increment(ref _queuedTraceCount) <= MaxQueuedTraceCount)
            {
                return;
            }

            // If the timer emptied the queue in the meantime, nothing is removed and the counters
            // are left unchanged.
            if (_pendingTraces.TryDequeue(out _))
            {
                Interlocked.Decrement(ref _queuedTraceCount);
                Interlocked.Increment(ref _droppedTraceCount);
            }
        }

        /// <summary>
        /// Lays out the page in three rows: toolbar, status text, and content. The content row is a
        /// stretching browser column, a 6-pixel splitter and a fixed 460-pixel side column.
        /// </summary>
        private Control BuildLayout()
        {
            var page = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*"),
                Margin = new Thickness(16, 12, 16, 16)
            };

            var addressBar = new FxBorder
            {
                Padding = new Thickness(14, 12),
                Child = BuildAddressToolbar()
            };
            addressBar.SetBackgroundKey("Brush.SurfacePrimary");
            addressBar.SetBorderBrushKey("Brush.Border12");
            addressBar.CornerRadius = new CornerRadius(10);
            Grid.SetRow(addressBar, 0);
            page.Children.Add(addressBar);

            _statusText.Margin = new Thickness(0, 8, 0, 8);
            Grid.SetRow(_statusText, 1);
            page.Children.Add(_statusText);

            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,6,460")
            };
            Grid.SetRow(content, 2);
            page.Children.Add(content);

            var browserCard = new FxBorder
            {
                Child = _browserHost,
                MinWidth = 480
            };
            browserCard.SetBackgroundKey("Brush.SurfaceSecondary");
            browserCard.SetBorderBrushKey("Brush.Border12");
            browserCard.CornerRadius = new CornerRadius(8);
            Grid.SetColumn(browserCard, 0);
            content.Children.Add(browserCard);

            var splitter = new GridSplitter
            {
                ResizeDirection = GridResizeDirection.Columns,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Grid.SetColumn(splitter, 1);
            content.Children.Add(splitter);

            // The side column stacks the manual invocation card, the trace list (which takes the
            // remaining height) and the detail box.
            var sidePanel = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Margin = new Thickness(10, 0, 0, 0)
            };
            Grid.SetColumn(sidePanel, 2);
            content.Children.Add(sidePanel);

            var invocationCard = new FxBorder
            {
                Padding = new Thickness(12),
                Child = BuildManualInvocationPanel()
            };
            invocationCard.SetBackgroundKey("Brush.SurfaceSecondary");
            invocationCard.SetBorderBrushKey("Brush.Border12");
            invocationCard.CornerRadius = new CornerRadius(8);
            Grid.SetRow(invocationCard, 0);
            sidePanel.Children.Add(invocationCard);

            var traceCard = new FxBorder
            {
                Margin = new Thickness(0, 10, 0, 10),
                Child = BuildTracePanel()
            };
            traceCard.SetBackgroundKey("Brush.SurfaceSecondary");
            traceCard.SetBorderBrushKey("Brush.Border12");
            traceCard.CornerRadius = new CornerRadius(8);
            Grid.SetRow(traceCard, 1);
            sidePanel.Children.Add(traceCard);

            Grid.SetRow(_detailBox, 2);
            sidePanel.Children.Add(_detailBox);
            return page;
        }

        /// <summary>
        /// Scenario picker, address box (which takes the remaining width), a file chooser button
        /// and the load button, left to right.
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

            var chooseButton = CreateButton("选择 HTML", GalvaRiaButtonVariant.Outline, OnChooseFileClick);
            chooseButton.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(chooseButton, 2);
            grid.Children.Add(chooseButton);

            var loadButton = CreateButton("加载", GalvaRiaButtonVariant.Primary, OnLoadClick);
            loadButton.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(loadButton, 3);
            grid.Children.Add(loadButton);
            return grid;
        }

        /// <summary>
        /// Builds the manual call section. It reads _methodBox and _parametersBox when the execute
        /// button is clicked.
        /// </summary>
        private Control BuildManualInvocationPanel()
        {
            var panel = new StackPanel
            {
                Spacing = 8
            };

            var title = CreateSectionTitle("手动协议调用");
            var description = new FxTextBlock
            {
                Text = "通过当前页面真实的 window.__galvariaBridge.call 执行，不直接绕过 JS transport 调用 C# Handler。",
                TextWrapping = TextWrapping.Wrap
            };
            description.SetFontSizeKey(FontKeys.Smaller);
            description.SetForegroundKey("Brush.TextSecondary");

            var executeButton = CreateButton("执行", GalvaRiaButtonVariant.Primary, OnExecuteClick);
            executeButton.HorizontalAlignment = HorizontalAlignment.Right;

            panel.Children.Add(title);
            panel.Children.Add(description);
            panel.Children.Add(_methodBox);
            panel.Children.Add(_parametersBox);
            panel.Children.Add(executeButton);
            return panel;
        }

        /// <summary>
        /// Trace card: a header with clear, copy and export buttons above the grid. The 260-pixel
        /// minimum keeps the list visible when the side column is short.
        /// </summary>
        private Control BuildTracePanel()
        {
            var grid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*")
            };
            grid.MinHeight = 260;

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                Margin = new Thickness(10, 8)
            };
            var title = CreateSectionTitle("协议调用记录");
            Grid.SetColumn(title, 0);
            header.Children.Add(title);

            var clearButton = CreateButton("清空", GalvaRiaButtonVariant.Ghost, OnClearTraceClick);
            Grid.SetColumn(clearButton, 1);
            header.Children.Add(clearButton);

            var copyButton = CreateButton("复制全部", GalvaRiaButtonVariant.Ghost, OnCopyTraceClick);
            copyButton.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(copyButton, 2);
            header.Children.Add(copyButton);

            var exportButton = CreateButton("导出 JSON", GalvaRiaButtonVariant.Ghost, OnExportTraceClick);
            exportButton.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(exportButton, 3);
            header.Children.Add(exportButton);

            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            Grid.SetRow(_traceGrid, 1);
            grid.Children.Add(_traceGrid);
            return grid;
        }

        /// <summary>
        /// Columns are bound by property name to the entry's display texts. Selecting a row fills
        /// the detail box through OnTraceSelectionChanged.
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
            grid.Columns.Add(new DataGridTextColumn { Header = "时间", Binding = new Avalonia.Data.Binding(nameof(GalvaRiaWebBridgeTraceEntry.TimeText)), Width = new DataGridLength(94) });
            grid.Columns.Add(new DataGridTextColumn { Header = "方向", Binding = new Avalonia.Data.Binding(nameof(GalvaRiaWebBridgeTraceEntry.DirectionText)), Width = new DataGridLength(108) });
            grid.Columns.Add(new DataGridTextColumn { Header = "方法", Binding = new Avalonia.Data.Binding(nameof(GalvaRiaWebBridgeTraceEntry.Method)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            grid.Columns.Add(new DataGridTextColumn { Header = "状态", Binding = new Avalonia.Data.Binding(nameof(GalvaRiaWebBridgeTraceEntry.StatusText)), Width = new DataGridLength(74) });
            grid.Columns.Add(new DataGridTextColumn { Header = "耗时", Binding = new Avalonia.Data.Binding(nameof(GalvaRiaWebBridgeTraceEntry.ElapsedText)), Width = new DataGridLength(76) });
            grid.SelectionChanged += OnTraceSelectionChanged;
            return grid;
        }

        /// <summary>
        /// Every button shares the small size and a 72-pixel minimum width. The handler is attached
        /// once, at creation.
        /// </summary>
        private static FxButton CreateButton(string text, GalvaRiaButtonVariant variant, EventHandler<RoutedEventArgs> handler)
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
        /// Only fills the address box; the page is loaded when the user clicks load. A cancelled
        /// picker returns no files, and a file without a local path yields null, so in both cases
        /// the box is left unchanged.
        /// </summary>
        private async void OnChooseFileClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel?.StorageProvider is null)
                {
                    SetStatus("当前平台无法打开文件选择器。", "Brush.StatusError100");
                    return;
                }

                var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "选择 WebView 调试 HTML",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("HTML")
                        {
                            Patterns = new[] { "*.html", "*.htm" }
                        }
                    }
                });

                var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    _addressBox.Text = path;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[WebBridgeDebugPanel] Open HTML file failed: {ex}");
                SetStatus($"选择文件失败：{ex.Message}", "Brush.StatusError100");
            }
        }

        private void OnLoadClick(object sender, RoutedEventArgs e)
        {
            LoadCurrentTarget();
        }

        /// <summary>
        /// Replaces the hosted view with a new one for the chosen scenario and starts a new trace
        /// session. An invalid target stops the load before any state is changed.
        /// </summary>
        private void LoadCurrentTarget()
        {
            // The access policy both validates and normalizes the text. Its error message is shown
            // as is, and focus returns to the box.
            if (!GalvaRiaWebBridgeDebugAccessPolicy.TryNormalizeTarget(_addressBox.Text, out var target, out var error))
            {
                SetStatus(error, "Brush.StatusError100");
                _addressBox.Focus();
                return;
            }

            // Clamping maps a SelectedIndex of -1 (no selection) to the first scenario.
            var scenarioIndex = Math.Clamp(_scenarioBox.SelectedIndex, 0, _scenarios.Count - 1);
            var scenario = _scenarios[scenarioIndex];

            if (_browserView != null)
            {
                // Unsubscribes the old view so that its navigation events can no longer overwrite
                // the status text.
                _browserView.NavigationStateChanged -= OnBrowserNavigationStateChanged;
            }

            // The new id is set before the reset. Entries from the old view that arrive after the
            // reset then fail the session check in OnTrace.
            _activeDebugSessionId = Guid.NewGuid().ToString("N");
            ResetTraceSession();
            _activeScenarioDisplayName = scenario.DisplayName;
            _activeScenario = scenario.Scenario;
            _activeBridgeMode = scenario.BridgeMode;
            // Sampled once here, then used both for the view and for the devToolsAutoOpen export
            // field.
            _activeDevToolsAutoOpen = _devToolsEnabledProvider();
            _browserHost.Content = null;
            // Passing this panel and the new session id in the debug options is what connects the
            // view's traces to OnTrace.
            _browserView = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
                target,
                "Web 协议调试",
                "GalvaRiaWebDebugWindow",
                BridgeScene: scenario.Scenario,
                BridgeMode: scenario.BridgeMode,
                DebugBridge: new GalvaRiaWebBridgeDebugOptions(
                    this,
                    _activeDevToolsAutoOpen,
                    _activeDebugSessionId)));
            _browserView.NavigationStateChanged += OnBrowserNavigationStateChanged;
            _browserHost.Content = _browserView;
            // The status shows only the reduced form of the target produced by
            // BuildSafeTargetText.
            SetStatus($"已按“{scenario.DisplayName}”创建协议调试 WebView。地址：{BuildSafeTargetText(target)}", "Brush.StatusSuccess100");
        }

        /// <summary>
        /// Sends the call through the loaded page's bridge via the view. The method name is
        /// trimmed, and the parameter text is passed unchanged.
        /// </summary>
        private async void OnExecuteClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_browserView is null)
                {
                    SetStatus("请先加载页面，再执行协议调用。", "Brush.StatusError100");
                    return;
                }

                var result = await _browserView.InvokeBridgeForDebugAsync(_methodBox.Text?.Trim() ?? string.Empty,
                    _parametersBox.Text ?? string.Empty);
                // Notification counts as a success. Pending is shown as a warning using the error
                // message text. Every other status is reported as a failure with its code and
                // message.
                var success = result.Status == GalvaRiaWebBridgeTraceStatus.Success ||
                              result.Status == GalvaRiaWebBridgeTraceStatus.Notification;
                var pending = result.Status == GalvaRiaWebBridgeTraceStatus.Pending;
                var message = success
                    ? $"手动调用完成：{result.Status}，耗时 {result.ElapsedMilliseconds} ms。"
                    : pending
                        ? $"手动调用仍在执行：{result.ErrorMessage}"
                        : $"手动调用失败：{result.ErrorCode}，{result.ErrorMessage}";
                SetStatus(message,
                    success ? "Brush.StatusSuccess100" : pending ? "Brush.StatusWarning100" : "Brush.StatusError100");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[WebBridgeDebugPanel] Manual invocation failed: {ex}");
                SetStatus($"手动调用失败：{ex.Message}", "Brush.StatusError100");
            }
        }

        /// <summary>
        /// Also resets the dropped count and the detail box, and discards queued entries, but keeps
        /// the current session id.
        /// </summary>
        private void OnClearTraceClick(object sender, RoutedEventArgs e)
        {
            ResetTraceSession();
            SetStatus("已清空协议调用记录。", "Brush.TextSecondary");
        }

        /// <summary>
        /// The model and the record count are taken on the UI thread, because they read controls
        /// and the live collection. Only the serialization runs on the thread pool.
        /// </summary>
        private async void OnCopyTraceClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel?.Clipboard is null)
                {
                    SetStatus("当前平台无法访问剪贴板。", "Brush.StatusError100");
                    return;
                }

                var exportModel = BuildExportModel();
                var recordCount = _traceEntries.Count;
                var json = await Task.Run(() => BuildExportJson(exportModel));
                await topLevel.Clipboard.SetTextAsync(json);
                SetStatus($"已复制 {recordCount} 条脱敏记录。", "Brush.StatusSuccess100");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[WebBridgeDebugPanel] Copy traces failed: {ex}");
                SetStatus($"复制失败：{ex.Message}", "Brush.StatusError100");
            }
        }

        /// <summary>
        /// A cancelled save dialog gives a null file, and the handler returns without any status
        /// message.
        /// </summary>
        private async void OnExportTraceClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel?.StorageProvider is null)
                {
                    SetStatus("当前平台无法打开导出文件选择器。", "Brush.StatusError100");
                    return;
                }

                var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "导出 WebView 协议调试记录",
                    SuggestedFileName = $"galvaria-web-bridge-{DateTime.Now:yyyyMMdd-HHmmss}.json",
                    DefaultExtension = "json",
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("JSON")
                        {
                            Patterns = new[] { "*.json" }
                        }
                    }
                });

                var path = file?.TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                // Built on the UI thread before the background write. Its records list is a copy,
                // so the background work never touches _traceEntries.
                var exportModel = BuildExportModel();
                var recordCount = _traceEntries.Count;
                await Task.Run(() =>
                {
                    JsonHelper.SaveJsonFileAllType(exportModel, path, new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });
                });
                SetStatus($"已导出 {recordCount} 条脱敏记录：{System.IO.Path.GetFileName(path)}", "Brush.StatusSuccess100");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[WebBridgeDebugPanel] Export failed: {ex}");
                SetStatus($"导出失败：{ex.Message}", "Brush.StatusError100");
            }
        }

        /// <summary>
        /// Drains up to MaxTraceFlushCount entries per tick and decrements the counter once per
        /// dequeued entry. Anything left over waits for the next tick.
        /// </summary>
        private void OnTraceFlushTimerTick(object sender, EventArgs e)
        {
            for (var index = 0; index < MaxTraceFlushCount; index++)
            {
                if (!_pendingTraces.TryDequeue(out var entry))
                {
                    break;
                }

                Interlocked.Decrement(ref _queuedTraceCount);
                UpsertTrace(entry);
            }
        }

        /// <summary>
        /// When the selection is cleared or is not an entry, the detail box keeps its previous
        /// text.
        /// </summary>
        private void OnTraceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(_traceGrid.SelectedItem is GalvaRiaWebBridgeTraceEntry entry))
            {
                return;
            }

            // Shows the full entry as indented JSON, including fields the grid columns do not
            // display.
            _detailBox.Text = JsonHelper.SerializeObjectByModel(entry, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        /// <summary>
        /// Each navigation of the current view replaces the status with the reduced form of its
        /// URL.
        /// </summary>
        private void OnBrowserNavigationStateChanged(object sender, EventArgs e)
        {
            if (_browserView is null)
            {
                return;
            }

            SetStatus($"当前页面：{BuildSafeTargetText(_browserView.CurrentUrl)}", "Brush.TextSecondary");
        }

        /// <summary>
        /// Applies one flushed entry to the grid, either replacing an earlier row with the same Id
        /// or appending a new row.
        /// </summary>
        private void UpsertTrace(GalvaRiaWebBridgeTraceEntry entry)
        {
            var existingIndex = -1;
            // Outbound and Inbound entries are always appended. Any other status replaces the most
            // recent row with the same Id. Example: a Pending row with Id "a" is later replaced in
            // place by the Success entry with Id "a".
            if (entry.Status != GalvaRiaWebBridgeTraceStatus.Outbound &&
                entry.Status != GalvaRiaWebBridgeTraceStatus.Inbound)
            {
                // Searching from the end finds the most recent row with a matching Id first.
                for (var index = _traceEntries.Count - 1; index >= 0; index--)
                {
                    if (string.Equals(_traceEntries[index].Id, entry.Id, StringComparison.Ordinal))
                    {
                        existingIndex = index;
                        break;
                    }
                }
            }

            if (existingIndex >= 0)
            {
                _traceEntries[existingIndex] = entry;
            }
            else
            {
                _traceEntries.Add(entry);
            }

            // Example: with 1000 rows, appending one more gives 1001, so the row at index 0 is
            // removed and the dropped count goes up by 1.
            while (_traceEntries.Count > MaxTraceCount)
            {
                _traceEntries.RemoveAt(0);
                Interlocked.Increment(ref _droppedTraceCount);
            }
        }

        /// <summary>
        /// Snapshots the session for copy and export. Before the first load, the scenario name
        /// falls back to the current combo selection, and bridgeScene is empty.
        /// </summary>
        private object BuildExportModel()
        {
            var scenarioIndex = Math.Clamp(_scenarioBox.SelectedIndex, 0, _scenarios.Count - 1);
            var scenario = string.IsNullOrWhiteSpace(_activeScenarioDisplayName)
                ? _scenarios[scenarioIndex].DisplayName
                : _activeScenarioDisplayName;
            var scenarioValue = _activeScenario;
            var bridgeMode = _activeBridgeMode.ToString();
            var debugSessionId = _activeDebugSessionId;
            var operatingSystem = RuntimeInformation.OSDescription;
            var architecture = RuntimeInformation.ProcessArchitecture.ToString();
            // Both versions come from assembly metadata and become empty strings when no version
            // is available.
            var applicationVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;
            var hostedWebVersion = typeof(GalvaRiaBrowserView).Assembly.GetName().Version?.ToString() ?? string.Empty;
            var devToolsAutoOpen = _activeDevToolsAutoOpen;
            return new
            {
                exportedAt = DateTimeOffset.Now,
                scenario,
                bridgeScene = scenarioValue,
                bridgeMode,
                debugSessionId,
                operatingSystem,
                architecture,
                applicationVersion,
                hostedWebVersion,
                devToolsAutoOpen,
                currentUrl = BuildSafeTargetText(_browserView?.CurrentUrl ?? _addressBox.Text ?? string.Empty),
                recordedCount = _traceEntries.Count,
                droppedCount = Volatile.Read(ref _droppedTraceCount),
                containsTruncatedPayload = _traceEntries.Any(entry => entry.PayloadTruncated),
                records = _traceEntries.ToList()
            };
        }

        /// <summary>
        /// Empties the queue with one decrement per removed entry, which keeps _queuedTraceCount
        /// equal to the queue length. It then clears the rows, the detail text and the dropped
        /// count.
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
        /// Static and touches no fields, so it can run on the thread pool with only the snapshot it
        /// is given.
        /// </summary>
        private static string BuildExportJson(object exportModel)
        {
            return JsonHelper.SerializeObjectByModel(exportModel, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        /// <summary>
        /// Every status update sets the text and its brush key together, so the colour always
        /// belongs to the current message.
        /// </summary>
        private void SetStatus(string message, string foregroundKey)
        {
            _statusText.Text = message;
            _statusText.SetForegroundKey(foregroundKey);
        }

        /// <summary>
        /// Reduces a target to host plus path, or to just the file name, dropping scheme, port,
        /// query and fragment. Blank input gives an empty string.
        /// </summary>
        private static string BuildSafeTargetText(string target)
        {
            if (string.IsNullOrWhiteSpace(target))
            {
                return string.Empty;
            }

            if (Uri.TryCreate(target, UriKind.Absolute, out var uri))
            {
                return uri.IsFile ? System.IO.Path.GetFileName(uri.LocalPath) : uri.Host + uri.AbsolutePath;
            }

            // Text that is not an absolute URI is reduced to its last path segment, for example
            // "dir/page.htm" gives "page.htm".
            return System.IO.Path.GetFileName(target);
        }
    }
}
