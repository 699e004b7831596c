/*
 * Batches cloud warning trigger notifications into one toast. Each event from the service may
 * arrive on any thread, so it is logged and then posted to the UI thread. There it is appended to
 * a pending list and restarts a single debounce timer. When the timer ticks after a quiet window,
 * the whole list is copied, cleared and handed to the toast, whose click marks every batched
 * notification as read and opens the first one. Dispose unsubscribes and stops the timer on the UI
 * thread, after which queued and ticking work returns early.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Logging;

namespace GalvaRia.Product.Shell.CloudWarn
{
    internal sealed class CloudWarnTriggerPresenter : IDisposable
    {
        /// <summary>
        /// Debounce window: events at 0, 100 and 200 ms produce one toast of three at about 450 ms,
        /// because each arrival restarts the countdown.
        /// </summary>
        private const int TriggerAggregationWindowMs = 250;

        /// <summary>
        /// Touched only on the UI thread, which is why events are posted there before being added.
        /// </summary>
        private readonly List<CloudWarnTriggerNotification> _pendingNotifications = [];
        private readonly ICloudWarnService _cloudWarnService;
        private readonly Func<Window> _anchorWindowProvider;
        private readonly Action<CloudWarnTriggerNotification> _openTriggeredResult;

        private DispatcherTimer? _aggregationTimer;
        private bool _disposed;

        public CloudWarnTriggerPresenter(
            ICloudWarnService cloudWarnService,
            Func<Window> anchorWindowProvider,
            Action<CloudWarnTriggerNotification> openTriggeredResult)
        {
            _cloudWarnService = cloudWarnService ?? throw new ArgumentNullException(nameof(cloudWarnService));
            _anchorWindowProvider = anchorWindowProvider ?? throw new ArgumentNullException(nameof(anchorWindowProvider));
            _openTriggeredResult = openTriggeredResult ?? throw new ArgumentNullException(nameof(openTriggeredResult));
            _cloudWarnService.CloudWarnTriggered += OnCloudWarnTriggered;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _cloudWarnService.CloudWarnTriggered -= OnCloudWarnTriggered;
            // The timer and the pending list belong to the UI thread, so stopping them from
            // another thread is deferred through the dispatcher.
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

            LogHelper.Quote.LogDebug($"[CloudWarn] Trigger presenter received: warnId={notification.WarnId}, market={notification.MarketId}, code={notification.Code}, type={notification.TriggerType}");
            Dispatcher.UIThread.Post(() => QueueNotification(notification));
        }

        private void QueueNotification(CloudWarnTriggerNotification notification)
        {
            if (_disposed)
            {
                return;
            }

            _pendingNotifications.Add(notification);
            // Created lazily on first use and then reused; Stop before Start resets the countdown
            // so the window is measured from the latest arrival.
            _aggregationTimer ??= CreateAggregationTimer();
            _aggregationTimer.Stop();
            _aggregationTimer.Start();
        }

        private DispatcherTimer CreateAggregationTimer()
        {
            DispatcherTimer timer = new()
            {
                Interval = TimeSpan.FromMilliseconds(TriggerAggregationWindowMs),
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

            // Stopping makes each burst tick once; the next queued notification starts the timer
            // again.
            _aggregationTimer.Stop();
            if (_pendingNotifications.Count == 0)
            {
                return;
            }

            // Copying before clearing gives the click callback its own fixed batch, unaffected by
            // notifications queued after this toast.
            CloudWarnTriggerNotification[] notifications = _pendingNotifications.ToArray();
            _pendingNotifications.Clear();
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

        private void OpenTriggeredResults(IReadOnlyList<CloudWarnTriggerNotification> notifications)
        {
            if (notifications.Count == 0)
            {
                return;
            }

            for (int i = 0; i < notifications.Count; i++)
            {
                _cloudWarnService.MarkCloudWarnTriggerAsRead(notifications[i]);
            }

            // All batched notifications are marked read, but only the first is opened.
            _openTriggeredResult(notifications[0]);
        }
    }
}
