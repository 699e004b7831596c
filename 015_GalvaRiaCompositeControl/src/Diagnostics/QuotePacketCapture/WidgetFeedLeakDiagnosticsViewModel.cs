/*
 * Shows a list of active widget-feed subscriptions, refreshed once a second. The view model starts
 * a dispatcher timer at construction; each tick calls Refresh, which snapshots
 * WidgetFeedDiagnostics and rebuilds the rows. Each row stores the refresh instant to compute its
 * lifetime. Turning auto-refresh off stops the timer, and Dispose stops it and unhooks the tick
 * handler.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl.Diagnostics.QuotePacketCapture;

public sealed class WidgetFeedLeakDiagnosticRow
{
    /// <summary>
    /// Every row built in one Refresh shares this instant, so lifetimes are measured consistently
    /// and stay fixed until the next rebuild.
    /// </summary>
    private readonly DateTimeOffset _now;

    public WidgetFeedLeakDiagnosticRow(WidgetFeedDiagnosticEntry entry, DateTimeOffset now)
    {
        OwnerName = entry.OwnerName;
        Key = entry.Key;
        Security = entry.Security;
        StartedAt = entry.StartedAt;
        _now = now;
    }

    public string OwnerName { get; }

    public string Key { get; }

    public string Security { get; }

    public DateTimeOffset StartedAt { get; }

    public string StartedAtText => StartedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");

    public string LifetimeText => FormatLifetime(_now - StartedAt);

    private static string FormatLifetime(TimeSpan lifetime)
    {
        // A start time later than the captured instant is shown as zero instead of a negative
        // span.
        if (lifetime < TimeSpan.Zero)
            lifetime = TimeSpan.Zero;

        // For example, 1 day 2h 3m 4s gives "1天 02:03:04".
        if (lifetime.TotalDays >= 1)
            return $"{(int)lifetime.TotalDays}天 {lifetime.Hours:00}:{lifetime.Minutes:00}:{lifetime.Seconds:00}";

        // Below one day TotalHours stays under 24, so 5h 6m 7s gives "05:06:07".
        return $"{(int)lifetime.TotalHours:00}:{lifetime.Minutes:00}:{lifetime.Seconds:00}";
    }
}

public sealed class WidgetFeedLeakDiagnosticsViewModel : INotifyPropertyChanged, IDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(1);

    private readonly DispatcherTimer _refreshTimer;
    private bool _disposed;
    private bool _isAutoRefreshEnabled = true;
    private string _summaryText = string.Empty;

    public WidgetFeedLeakDiagnosticsViewModel()
    {
        Rows = new ObservableCollection<WidgetFeedLeakDiagnosticRow>();

        _refreshTimer = new DispatcherTimer
        {
            Interval = RefreshInterval
        };
        _refreshTimer.Tick += OnRefreshTimerTick;
        _refreshTimer.Start();

        // Fills the rows immediately instead of waiting for the first tick.
        Refresh();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public ObservableCollection<WidgetFeedLeakDiagnosticRow> Rows { get; }

    public bool IsAutoRefreshEnabled
    {
        get => _isAutoRefreshEnabled;
        set
        {
            if (_isAutoRefreshEnabled == value)
                return;

            _isAutoRefreshEnabled = value;
            if (value)
            {
                _refreshTimer.Start();
                // Re-enabling refreshes at once instead of waiting up to a full interval.
                Refresh();
            }
            else
            {
                _refreshTimer.Stop();
            }

            Raise(nameof(IsAutoRefreshEnabled));
        }
    }

    public string SummaryText
    {
        get => _summaryText;
        private set
        {
            if (_summaryText == value)
                return;

            _summaryText = value;
            Raise(nameof(SummaryText));
        }
    }

    public void Refresh()
    {
        var now = DateTimeOffset.Now;
        var entries = WidgetFeedDiagnostics.Snapshot();

        // Rows are cleared and re-added, not merged, so bound views see a reset and then one add
        // per entry.
        Rows.Clear();
        foreach (var entry in entries)
            Rows.Add(new WidgetFeedLeakDiagnosticRow(entry, now));

        SummaryText = $"活跃订阅: {Rows.Count} 条    最近刷新: {now.LocalDateTime:HH:mm:ss}";
    }

    public void Dispose()
    {
        // Repeated calls do nothing; removing the handler keeps the timer from calling back into
        // this instance.
        if (_disposed)
            return;

        _disposed = true;
        _refreshTimer.Stop();
        _refreshTimer.Tick -= OnRefreshTimerTick;
    }

    private void OnRefreshTimerTick(object sender, EventArgs e)
    {
        // Errors are logged and swallowed so they do not propagate out of the timer tick.
        try
        {
            Refresh();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError("WidgetFeedLeakDiagnosticsViewModel.Refresh error: " + ex);
        }
    }

    private void Raise(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
