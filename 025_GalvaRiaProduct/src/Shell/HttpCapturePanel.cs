using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Logging;
using GalvaRia.Model.Diagnostics;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell;

/// <summary>
/// The "HTTP抓包" tab of the debug window: the captured requests, newest as the service orders
/// them, and the detail of the selected one. Capture runs only while the tab is shown (Activate /
/// Deactivate); the list is refreshed by polling the service's revision.
/// </summary>
internal sealed class HttpCapturePanel : UserControl, IDisposable
{
    private readonly IHttpPacketCaptureService _service;
    /// <summary>
    /// 500 ms between polls. The timer runs only between Activate and Deactivate.
    /// </summary>
    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly ListBox _list = new();
    private readonly TextBox _detail = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly FxTextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center };
    private IReadOnlyList<HttpPacketRecord> _records = Array.Empty<HttpPacketRecord>();
    /// <summary>
    /// Starts at -1, so the first snapshot is taken unless the service reports that same revision.
    /// </summary>
    private long _revision = -1;
    private long _detailRequest;
    private bool _disposed;

    public HttpCapturePanel(IHttpPacketCaptureService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _pollTimer.Tick += (_, _) => Poll();

        var clear = new FxButton { Content = "清空", Variant = GalvaRiaButtonVariant.Secondary, Margin = new Thickness(0, 0, 8, 0) };
        clear.Click += (_, _) =>
        {
            _service.Clear();
            _detail.Text = string.Empty;
            // Polls at once, so the list and the count update without waiting for the next tick.
            Poll();
        };
        var toolbar = new FxStackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        toolbar.Children.Add(clear);
        toolbar.Children.Add(_status);

        // The task is discarded; ShowDetailAsync catches and logs its own failures.
        _list.SelectionChanged += (_, _) => _ = ShowDetailAsync(_list.SelectedIndex);
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        body.Children.Add(_list);
        Grid.SetColumn(_detail, 1);
        _detail.Margin = new Thickness(8, 0, 0, 0);
        body.Children.Add(_detail);

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(12) };
        root.Children.Add(toolbar);
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        Content = root;
        UpdateStatus();
    }

    /// <summary>Starts capturing and polling, when the tab comes to the front.</summary>
    public void Activate()
    {
        // After Dispose, Activate and Deactivate do nothing, so a late tab switch cannot restart
        // capture.
        if (_disposed) return;
        _service.Start();
        Poll();
        _pollTimer.Start();
    }

    /// <summary>Pauses capturing and polling, when the tab is left.</summary>
    public void Deactivate()
    {
        if (_disposed) return;
        _pollTimer.Stop();
        _service.Pause();
        UpdateStatus();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Deactivate runs before the flag is set, because it returns early once the panel is
        // disposed.
        Deactivate();
        _disposed = true;
    }

    private void Poll()
    {
        // An unchanged revision yields no snapshot, so idle polls allocate nothing.
        if (_service.TrySnapshot(out var revision, out var records) && revision != _revision)
        {
            _revision = revision;
            _records = records;
            // The selection is remembered by record sequence, not by index, so it can be found
            // again in the new snapshot even if the record moved position.
            var selected = _list.SelectedIndex >= 0 && _list.SelectedIndex < _list.ItemCount
                ? (_list.SelectedItem as ListBoxItem)?.Tag as long?
                : null;
            _list.ItemsSource = records.Select(record => new ListBoxItem { Content = FormatRow(record), Tag = record.Sequence }).ToArray();
            if (selected is { } sequence)
            {
                var index = records.ToList().FindIndex(record => record.Sequence == sequence);
                if (index >= 0) _list.SelectedIndex = index;
            }
        }
        UpdateStatus();
    }

    private void UpdateStatus()
        => _status.Text = $"{(_service.IsCapturing ? "抓包中" : "已暂停")} · {_records.Count}/{_service.Capacity} 条";

    private static string FormatRow(HttpPacketRecord record)
        => $"{record.SentAt:HH:mm:ss.fff}  {record.Method} {record.StatusCode?.ToString() ?? record.Status}  {record.ElapsedMilliseconds}ms  {record.Url}";

    private async Task ShowDetailAsync(int index)
    {
        // An index outside the cached records clears the detail. This includes -1, which means
        // nothing is selected.
        if (index < 0 || index >= _records.Count)
        {
            _detail.Text = string.Empty;
            return;
        }
        // Only the latest selection may write the detail; an older lookup that finishes late is dropped.
        var request = ++_detailRequest;
        try
        {
            var detail = await _service.GetDetailAsync(_records[index].Sequence);
            if (request != _detailRequest || _disposed) return;
            _detail.Text = detail is null
                ? "未找到该请求的详情。"
                : string.Join("\n\n", detail.Overview, detail.Request, detail.Response, detail.Processing);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("[HttpCapturePanel] 读取抓包详情失败：" + ex.GetType().Name);
            if (request == _detailRequest) _detail.Text = "读取详情失败。";
        }
    }
}
