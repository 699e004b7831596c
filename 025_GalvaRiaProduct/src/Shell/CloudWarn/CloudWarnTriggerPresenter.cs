/*
 * Receives cloud-warning trigger events and batches those arriving close together into one toast.
 * When the user clicks the toast, it opens the analysis for the first notification and marks that
 * notification read. The service event is marshalled to the UI thread, which owns the pending list
 * and the aggregation timer. Every arrival restarts the timer, so a batch closes only after a
 * quiet gap. _disposed is checked at each step, because posted callbacks and awaited openers can
 * finish after Dispose.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalvaRia.Product.Shell.CloudWarn;

/// <summary>
/// 负责展示云预警触发提示，用户确认后再打开AI分析界面。
/// </summary>
internal sealed class CloudWarnTriggerPresenter : IDisposable
{
    /// <summary>
    /// Quiet period in milliseconds. Because each arrival restarts the timer, events at 0, 100 and
    /// 200 ms give a single toast of three notifications at about 450 ms.
    /// </summary>
    private const int TriggerAggregationWindowMs = 250;
    private readonly ICloudWarnService _cloudWarnService;
    private readonly Func<Window> _anchorWindowProvider;
    private readonly Func<CloudWarnTriggerNotification, Task<bool>> _openTriggeredResult;
    /// <summary>
    /// Only touched from UI-thread code (QueueNotification, the timer tick and
    /// StopAggregationTimer), so it has no lock.
    /// </summary>
    private readonly List<CloudWarnTriggerNotification> _pendingNotifications = new();
    private DispatcherTimer? _aggregationTimer;
    private bool _disposed;

    public CloudWarnTriggerPresenter(
        ICloudWarnService cloudWarnService,
        Func<Window> anchorWindowProvider,
        Func<CloudWarnTriggerNotification, Task<bool>> openTriggeredResult)
    {
        _cloudWarnService = cloudWarnService ?? throw new ArgumentNullException(nameof(cloudWarnService));
        _anchorWindowProvider = anchorWindowProvider ?? throw new ArgumentNullException(nameof(anchorWindowProvider));
        _openTriggeredResult = openTriggeredResult ?? throw new ArgumentNullException(nameof(openTriggeredResult));
        _cloudWarnService.CloudWarnTriggered += OnCloudWarnTriggered;
    }

    /// <summary>
    /// Adapter for synchronous openers. The action is wrapped so it always reports success, so the
    /// first notification is marked read once the action returns, unless the presenter was disposed
    /// meanwhile.
    /// </summary>
    public CloudWarnTriggerPresenter(
        ICloudWarnService cloudWarnService,
        Func<Window> anchorWindowProvider,
        Action<CloudWarnTriggerNotification> openTriggeredResult)
        : this(cloudWarnService, anchorWindowProvider, notification =>
        {
            openTriggeredResult(notification);
            return Task.FromResult(true);
        })
    {
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so a handler already posted to the dispatcher sees it and returns
        // instead of queueing.
        _disposed = true;
        _cloudWarnService.CloudWarnTriggered -= OnCloudWarnTriggered;
        // The DispatcherTimer belongs to the UI thread, so from another thread the stop, and the
        // clearing of pending notifications, is posted there.
        if (Dispatcher.UIThread.CheckAccess())
        {
            StopAggregationTimer();
        }
        else
        {
            Dispatcher.UIThread.Post(StopAggregationTimer);
        }
    }

    private void OnCloudWarnTriggered(CloudWarnTriggerNotification notification)
    {
        if (_disposed)
        {
            return;
        }

        // Identifiers go only to the debug log; the info line records just that a notification
        // arrived.
        LogHelper.Quote.LogDebug($"[CloudWarn] Trigger presenter received: warnId={notification.WarnId}, market={notification.MarketId}, code={notification.Code}, type={notification.TriggerType}");
        LogHelper.Quote.LogInfo("[CloudWarn] Trigger presenter received notification.");
        // Posting keeps every access to the pending list and the timer on the UI thread, whatever
        // thread raised the event.
        Dispatcher.UIThread.Post(() => QueueNotification(notification));
    }

    private void QueueNotification(CloudWarnTriggerNotification notification)
    {
        if (_disposed)
        {
            return;
        }

        _pendingNotifications.Add(notification);
        // The timer is created lazily on the first notification. Stop followed by Start resets the
        // countdown, which makes the window slide.
        _aggregationTimer ??= CreateAggregationTimer();
        _aggregationTimer.Stop();
        _aggregationTimer.Start();
    }

    private DispatcherTimer CreateAggregationTimer()
    {
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(TriggerAggregationWindowMs)
        };
        timer.Tick += OnAggregationTimerTick;
        return timer;
    }

    private void OnAggregationTimerTick(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            StopAggregationTimer();
            return;
        }

        if (_aggregationTimer is null)
        {
            return;
        }

        // The timer is stopped so each batch fires once; the next QueueNotification starts it
        // again.
        _aggregationTimer.Stop();
        if (_pendingNotifications.Count == 0)
        {
            return;
        }

        // The batch is copied before clearing, so the toast's click callback keeps this batch
        // while new arrivals gather for the next toast.
        var notifications = _pendingNotifications.ToArray();
        _pendingNotifications.Clear();

        LogHelper.Quote.LogInfo($"[CloudWarn] Trigger toast requested: count={notifications.Length}");
        // The anchor provider is called at show time, so the toast attaches to whichever window is
        // current then.
        CloudWarnTriggerToastWindow.Show(
            notifications,
            () => OpenTriggeredResults(notifications),
            _anchorWindowProvider());
    }

    private void StopAggregationTimer()
    {
        if (_aggregationTimer is not null)
        {
            _aggregationTimer.Stop();
            _aggregationTimer.Tick -= OnAggregationTimerTick;
            _aggregationTimer = null;
        }

        _pendingNotifications.Clear();
    }

    /// <summary>
    /// async void, so nothing here may escape: any exception, including one from the opener, is
    /// caught and only its type name is logged.
    /// </summary>
    private async void OpenTriggeredResults(IReadOnlyList<CloudWarnTriggerNotification> notifications)
    {
        try
        {
            if (_disposed || notifications.Count == 0)
            {
                return;
            }

            // Only the first notification of a batch is opened. It is marked read only when the
            // opener returns true and the presenter was not disposed during the await.
            if (!await _openTriggeredResult(notifications[0]) || _disposed)
            {
                return;
            }

            _cloudWarnService.MarkCloudWarnTriggerAsRead(notifications[0]);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[CloudWarn] Open alert analysis failed: {ex.GetType().Name}");
        }
    }
}
