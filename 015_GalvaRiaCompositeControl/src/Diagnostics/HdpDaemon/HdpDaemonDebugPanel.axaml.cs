/*
 * Shows the HDP daemon's runtime state and traces of recent commands, read from its diagnostic
 * logs. While the control is attached to the visual tree, both the attach event and a five-second
 * timer call RefreshSafelyAsync, which wraps CheckRuntimeAsync. CheckRuntimeAsync reads a log
 * snapshot off the UI thread, queries the environment service with a three-second timeout, and
 * then fills the status texts and the command list. Choosing a command shows its matching events
 * in a read-only trace box. A generation counter and a refreshing flag stop stale or overlapping
 * refreshes from writing to the controls.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Gms;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Diagnostics.HdpDaemon;

public sealed class HdpDaemonDebugPanel : UserControl
{
    /// <summary>
    /// Reference holds the group key that ShowCommand compares against each event's Identity.
    /// ToString returns Title, so the combo box displays the title.
    /// </summary>
    private sealed record RecentCommand(string Reference, string Title)
    {
        public override string ToString() => Title;
    }

    private readonly FxTextBlock _runtime = new()
    {
        Text = "尚未刷新运行状态",
        TextWrapping = TextWrapping.Wrap,
    };
    private readonly FxTextBlock _capture = new() { TextWrapping = TextWrapping.Wrap };
    private readonly FxComboBox _commands = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly FxTextBox _trace = new() { IsReadOnly = true, AcceptsReturn = true };
    private readonly global::Avalonia.Threading.DispatcherTimer _refreshTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };
    /// <summary>
    /// Holds the events of the last accepted snapshot and is replaced whole on each refresh.
    /// ShowCommand and Latest read it.
    /// </summary>
    private HdpDiagnosticReader.Event[] _events = [];
    private bool _attached;
    /// <summary>
    /// True while CheckRuntimeAsync runs. A timer tick or click arriving meanwhile returns at once
    /// instead of queueing a second refresh.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Bumped on every attach and detach. A refresh captures it before its awaits and drops its
    /// results if it changed.
    /// </summary>
    private int _generation;
    private readonly FxTextBlock _status = new();

    public HdpDaemonDebugPanel()
    {
        // Three rows: the status header, the tabs taking the remaining height, and the footer
        // status line.
        var root = new FxGrid { RowDefinitions = new global::Avalonia.Controls.RowDefinitions("Auto,*,Auto") };
        root.SetRowSpacingMetric(ComponentMetricKeys.GapMd);
        root.SetMarginMetrics(
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginLg);

        var status = Stack();
        status.Children.Add(Label("HDP 运行与联调", FontKeys.Big));
        _runtime.BindForegroundBrush("Brush.TextPrimary");
        _runtime.BindFontSize(FontKeys.Smaller);
        _capture.BindForegroundBrush("Brush.TextSecondary");
        _capture.BindFontSize(FontKeys.Smaller);
        status.Children.Add(_runtime);
        status.Children.Add(_capture);
        var actions = Stack(Orientation.Horizontal);
        actions.Children.Add(Button("刷新状态与指令", CheckRuntimeAsync, false));
        actions.Children.Add(Button("定位完整采集文件", RevealCaptureAsync, false));
        status.Children.Add(actions);
        status.Children.Add(Label(
            "每 5 秒刷新；环境仅展示，切换请到登录设置。原文可能含敏感信息，不自动打开或导出。",
            FontKeys.Smallest));
        root.Children.Add(status);

        var tabs = new FxTabControl();
        tabs.Items.Add(new FxTabItem { Header = "最近指令 / 真实链路", Content = BuildCommands() });
        Grid.SetRow(tabs, 1);
        root.Children.Add(tabs);

        var footer = Stack();
        footer.Children.Add(_status);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        Content = root;
        AutomationProperties.SetAutomationId(this, nameof(HdpDaemonDebugPanel));

        // Exceptions from the refresh are caught inside RefreshSafelyAsync, so this async handler
        // does not fault.
        _refreshTimer.Tick += async (_, _) => await RefreshSafelyAsync();
        AttachedToVisualTree += async (_, _) =>
        {
            // The bump comes first, so a refresh still running from an earlier attachment is
            // discarded. The refresh then runs immediately rather than waiting for the first tick.
            _generation++;
            _attached = true;
            _refreshTimer.Start();
            await RefreshSafelyAsync();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Stopping the timer ends periodic refreshes. A refresh already awaiting will return
            // at its generation check.
            _generation++;
            _attached = false;
            _refreshTimer.Stop();
        };
    }

    private static FxStackPanel Stack(Orientation orientation = Orientation.Vertical)
    {
        var value = new FxStackPanel { Orientation = orientation };
        value.SetSpacingMetric(ComponentMetricKeys.GapMd);
        return value;
    }

    private Control BuildCommands()
    {
        var root = new FxGrid { RowDefinitions = new global::Avalonia.Controls.RowDefinitions("Auto,Auto,*") };
        root.SetRowSpacingMetric(ComponentMetricKeys.GapMd);
        root.Children.Add(Label("最近 50 条指令（脱敏关联标识）；详情合并守护进程与客户端记录。缺少某阶段表示无日志证据，并非已成功。"));
        Grid.SetRow(_commands, 1);
        root.Children.Add(_commands);
        Grid.SetRow(_trace, 2);
        root.Children.Add(_trace);
        _commands.SelectionChanged += (_, _) => ShowCommand();
        return root;
    }

    private void ShowCommand()
    {
        // Joins the Display text of every event whose Identity matches, in snapshot order. With no
        // selection, for example an empty list, it shows the explanatory text instead.
        _trace.Text = _commands.SelectedItem is RecentCommand command
            ? string.Join(Environment.NewLine, _events
                .Where(e => e.Identity == command.Reference)
                .Select(e => e.Display))
            : "当前读取范围内没有指令记录。仅读取两份生命周期日志各自最后 512 KiB，最多合并 1500 条事件。";
    }

    /// <summary>
    /// Only the exception type name is logged. The runtime text is overwritten only while the
    /// control is still attached.
    /// </summary>
    private async Task RefreshSafelyAsync()
    {
        try
        {
            await CheckRuntimeAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[HdpDiagnostics] refresh: {ex.GetType().Name}");
            if (_attached)
                _runtime.Text = $"状态刷新失败：{ex.GetType().Name}";
        }
    }

    /// <summary>
    /// Failures are logged by type name and reported in the footer status rather than propagating
    /// out of the click handler.
    /// </summary>
    private FxButton Button(string title, Func<Task> action, bool testAction = true)
    {
        var button = new FxButton { Content = title, Variant = GalvaRiaButtonVariant.Secondary };
        button.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[HdpDiagnostics] {ex.GetType().Name}");
                _status.Text = $"操作异常：{ex.GetType().Name}";
            }
        };
        return button;
    }

    private static FxTextBlock Label(string text, string? size = null)
    {
        var label = new FxTextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        label.BindFontSize(size is null ? FontKeys.Smaller : size);
        label.BindForegroundBrush("Brush.TextPrimary");
        return label;
    }

    private async Task CheckRuntimeAsync()
    {
        // Returns without work if a refresh is in flight or the control is detached.
        if (_refreshing || !_attached)
            return;
        _refreshing = true;
        var generation = _generation;
        try
        {
        // Log reading runs on the thread pool. The directory is taken from the second path that
        // ResolveDefaultPaths returns.
        var snapshot = await Task.Run(() => HdpDiagnosticReader.Read(
            Path.GetDirectoryName(HdpCommandDaemonClient.ResolveDefaultPaths(AppContext.BaseDirectory).Item2)));
        // Stays as the shown text when no environment service is registered.
        var runtime = "实时连接未知（只读查询不可用）";
        using var queryTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            var service = ServiceLocator.TryGetService<GalvaRia.Interface.Gms.IHdpDaemonEnvironmentService>();
            if (service is not null)
            {
                var environment = await service.GetEnvironmentAsync(queryTimeout.Token);
                runtime = !environment.Accepted
                    ? "实时查询未被接受，状态未知"
                    : $"环境：{(environment.Configuration.TestMode ? "测试" : "正式")}  GMS：{(environment.GmsConnected ? "已连接" : "未连接")}  客户端 IPC：已注册";
            }
        }
        catch (Exception ex) when (
            ex is IOException or OperationCanceledException or
            InvalidOperationException or System.Net.Sockets.SocketException)
        {
            // Only these four exception kinds become "unknown". Any other exception propagates to
            // RefreshSafelyAsync or to the button handler.
            runtime = "实时查询失败或超时，连接未知";
        }
        // Drops everything gathered if the control detached or reattached during the awaits. The
        // finally block still clears _refreshing.
        if (!_attached || generation != _generation)
            return;
        _events = snapshot.Events;
        // _events must be assigned first, because Latest reads it for the three history stages.
        _runtime.Text = $"{runtime}  · 刷新 {DateTime.Now:HH:mm:ss}\n历史证据：订阅后的连接 {Latest("gms_connected")} / 客户端注册 {Latest("client_registered")} / 最近接收 {Latest("received")}";
        // CaptureEnabled has three states: true, false and null (unknown). CaptureBytes uses
        // integer division, so 1536 bytes shows as 1 KiB.
        _capture.Text = $"日志级别（配置）：{snapshot.LogLevel}  · 完整采集：{(snapshot.CaptureEnabled == true ? "开关已开启（无时间期限）" : snapshot.CaptureEnabled == false ? "未开启" : "未知")}  · 采集文件合计 {snapshot.CaptureBytes / 1024} KiB / 最近写入 {snapshot.CaptureWritten?.ToString("MM-dd HH:mm:ss") ?? "无记录"}  {snapshot.Warning}";
        // The current reference is captured before ItemsSource is replaced, so the selection can
        // survive the refresh.
        var selected = (_commands.SelectedItem as RecentCommand)?.Reference;
        // Events with a non-empty Reference are grouped by Identity and ordered by each group's
        // newest Time (Unix milliseconds). The 50 newest groups are kept. Each title uses the
        // time, stage and status of the last event, the first environment, the first key that is
        // not CUSTOM, and the first 12 characters of the reference.
        var recent = _events
            .Where(e => e.Reference.Length > 0)
            .GroupBy(e => e.Identity)
            .OrderByDescending(g => g.Max(e => e.Time))
            .Take(50)
            .Select(g => new RecentCommand(
                g.Key,
                $"{DateTimeOffset.FromUnixTimeMilliseconds(g.Last().Time).LocalDateTime:HH:mm:ss}  {g.First().Environment}  {g.FirstOrDefault(e => e.Key != "CUSTOM")?.Key ?? "CUSTOM"}  {g.First().Reference[..12]}  {g.Last().Stage}/{g.Last().Status}"))
            .ToArray();
        _commands.ItemsSource = recent;
        // Reselects the previous command if it is still listed, otherwise the newest one. The
        // result is null when the list is empty.
        _commands.SelectedItem = recent.FirstOrDefault(c => c.Reference == selected)
            ?? recent.FirstOrDefault();
        // Redraws the trace explicitly so it shows the new snapshot even if no selection-changed
        // event fires.
        ShowCommand();
        }
        finally
        {
            _refreshing = false;
        }
    }

    private async Task RevealCaptureAsync()
    {
        // Builds the logs/gms path under the same directory that the refresh reads from.
        var directory = await Task.Run(() => Path.Combine(
            Path.GetDirectoryName(HdpCommandDaemonClient.ResolveDefaultPaths(AppContext.BaseDirectory).Item2)!, "logs", "gms"));
        // On other platforms only a status message is shown.
        if (!OperatingSystem.IsMacOS())
        {
            _status.Text = "原文定位目前仅支持 macOS。";
            return;
        }
        // The directory goes in as a single argument without a shell, so spaces in the path need
        // no quoting.
        var info = new System.Diagnostics.ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
        info.ArgumentList.Add(directory);
        // The process handle is disposed right away; the method does not wait for it to finish.
        using var process = System.Diagnostics.Process.Start(info);
        _status.Text = "已打开采集目录；完整原文含敏感信息，请勿上传仓库或公开分享。";
    }

    private string Latest(string stage)
    {
        // Takes the last matching event in snapshot order and formats its Unix-millisecond time as
        // local MM-dd HH:mm:ss.
        var entry = _events.LastOrDefault(e => e.Stage == stage);
        return entry is null
            ? "无证据"
            : DateTimeOffset.FromUnixTimeMilliseconds(entry.Time).LocalDateTime.ToString("MM-dd HH:mm:ss");
    }
}
