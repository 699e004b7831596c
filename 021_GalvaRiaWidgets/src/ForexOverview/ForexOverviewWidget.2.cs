/*
 * Hosts a web page in a browser view and feeds it forex quotes over a script bridge. A quote
 * subscription runs only when three conditions hold: the widget is active, the page document is
 * ready, and the page has sent a subscribe request. Every start and stop bumps a version counter,
 * so async work from an older attempt discards itself. Pushed quotes are merged into a pending set
 * and flushed as one delta script per 200 ms timer tick. A full snapshot is sent after subscribing
 * or after a failure. Selections made in the page are re-raised as SecuritySelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business.Forex;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Widgets.ForexOverview;

/// <summary>
/// 外汇概览 Widget，负责 WebView、快照、订阅和 resting 生命周期。
/// </summary>
internal sealed class ForexOverviewWidget : Widget, ISecuritySelectionObservable
{
    /// <summary>
    /// Pushes arriving within this window after the first one are sent to the page as one batch.
    /// </summary>
    private static readonly TimeSpan PushCoalescingInterval = TimeSpan.FromMilliseconds(200);

    private readonly GalvaRiaBrowserView _browserView;
    private readonly string _pageSource;
    private readonly WidgetFeedScope _feedScope;
    private readonly ForexOverviewDataService _dataService = new();
    private readonly DispatcherTimer _pushTimer;
    /// <summary>
    /// Guards _pendingSecurities and _flushScheduled, which the push callback writes and the
    /// UI-thread timer tick drains.
    /// </summary>
    private readonly object _pendingSync = new();
    private readonly HashSet<Security> _pendingSecurities = [];
    /// <summary>
    /// Null is compared as an empty list when a repeated subscribe request is checked.
    /// </summary>
    private IReadOnlyList<string>? _requestedCurrencies;
    private Security _selectedSecurity = Security.BadSecurity;
    /// <summary>
    /// These flags are volatile because IsCurrent reads them from push callbacks.
    /// </summary>
    private volatile bool _isDisposed;
    private volatile bool _isFeedActive;
    private bool _documentReady;
    private volatile bool _pageSubscribed;
    private bool _feedStarting;
    private bool _feedConnected;
    private bool _flushScheduled;
    private bool _pushSending;
    /// <summary>
    /// Generation counter, incremented by EnsureFeed and StopFeed. Async work captures the value
    /// and stops acting once it no longer matches.
    /// </summary>
    private int _feedVersion;
    /// <summary>
    /// 0/1 flag so that a push failure is logged only once per feed; StopFeed resets it to 0.
    /// </summary>
    private int _pushErrorLogged;

    public Security SelectedSecurity => _selectedSecurity;
    public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;

    /// <summary>
    /// 初始化外汇概览浏览器宿主。
    /// </summary>
    public ForexOverviewWidget()
    {
        _feedScope = new WidgetFeedScope(this);
        _pushTimer = new DispatcherTimer { Interval = PushCoalescingInterval };
        _pushTimer.Tick += OnPushTimerTick;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // Dev tools open only when the page source has an override and that override asks for
        // them.
        var pageSourceSettings = GalvaRiaWebPageSourceSettings.GetSnapshot("forex-overview");
        _pageSource = pageSourceSettings.ResolvedSource;
        _browserView = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            _pageSource,
            "外汇概览",
            "ForexOverviewWidget",
            BridgeHandlerName: "ForexOverview",
            SurfaceStyle: GalvaRiaBrowserSurfaceStyle.Translucent,
            SkinMode: GalvaRiaDiscoverySkinMode.System,
            BridgeMode: GalvaRiaWebBridgeMode.Arena | GalvaRiaWebBridgeMode.Persist,
            AllowInteractiveHitTest: true,
            AllowInteractiveKeyboard: true,
            Callbacks: new GalvaRiaBrowserBridgeCallbacks(
                OnBrowserBridgeEvent,
                OnBrowserBridgeQuery),
            ManualViewport: null,
            AutoOpenDevTools: pageSourceSettings.HasOverride && pageSourceSettings.AutoOpenDevTools));
        _browserView.HorizontalAlignment = HorizontalAlignment.Stretch;
        _browserView.VerticalAlignment = VerticalAlignment.Stretch;
        // A reattached view reloads the page and resets its subscription state.
        _browserView.ReattachedToVisualTree += OnBrowserReattachedToVisualTree;
        _browserView.DocumentReady += OnDocumentReady;
        Content = _browserView;
    }

    /// <summary>
    /// 窗口可见后启动行情订阅。
    /// </summary>
    public override void StartDataFeed()
    {
        // A disposed widget never becomes active again.
        _isFeedActive = !_isDisposed;
        // The page is told it is active, but EnsureFeed still waits until the page is ready and
        // has subscribed.
        NotifyActivity();
        EnsureFeed();
    }

    /// <summary>
    /// 窗口隐藏时停止行情订阅并释放原生句柄。
    /// </summary>
    public override void StopDataFeed()
    {
        // Clearing this first makes IsCurrent false for any in-flight start or push before
        // StopFeed runs.
        _isFeedActive = false;
        StopFeed();
        NotifyActivity();
    }

    /// <summary>
    /// resting 窗口隐藏不会触发布局尺寸重订阅。
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
    {
        // While the feed is active, a size change does not ask for a restart; only an inactive
        // widget returns true.
        return !_isFeedActive;
    }

    /// <summary>
    /// 释放浏览器和订阅资源。
    /// </summary>
    public override void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        // Jobs are stopped while the feed scope is still alive; the scope is disposed only
        // afterwards.
        StopFeed();
        _pushTimer.Tick -= OnPushTimerTick;
        _feedScope.Dispose();
        _browserView.ReattachedToVisualTree -= OnBrowserReattachedToVisualTree;
        _browserView.DocumentReady -= OnDocumentReady;
        base.Dispose();
    }

    private object? OnBrowserBridgeQuery(GalvaRiaBrowserBridgeEvent query)
    {
        // Answers the page's activity query with a boolean. Any other query gets null.
        return query.EventName == "ForexOverview.ActivityRequested"
            ? _isFeedActive && !_isDisposed
            : null;
    }

    /// <summary>
    /// 页面首次加载或重新挂载后通知活跃状态，并按窗口活跃状态启动订阅。
    /// </summary>
    private void OnDocumentReady(object? sender, EventArgs e)
    {
        // Set before NotifyActivity, which returns early while the document is not ready.
        _documentReady = true;
        NotifyActivity();
        EnsureFeed();
    }

    /// <summary>
    /// 页面就绪后通知页面当前的活跃状态。
    /// </summary>
    private void NotifyActivity()
    {
        if (!_documentReady || _isDisposed)
        {
            return;
        }

        // The script result is not awaited. The page callback is invoked only if it is defined.
        _ = _browserView.ExecuteScriptAsync(_isFeedActive
            ? "window.onGalvaRiaForexOverviewActiveChanged?.(true);"
            : "window.onGalvaRiaForexOverviewActiveChanged?.(false);");
    }

    private void OnBrowserBridgeEvent(GalvaRiaBrowserBridgeEvent bridgeEvent)
    {
        if (_isDisposed)
        {
            return;
        }

        switch (bridgeEvent.EventName)
        {
            case "ForexOverview.SubscribeRequested":
                // A payload that is not a string list becomes null and is treated as an empty
                // list.
                var currencies = bridgeEvent.Payload as IReadOnlyList<string>;
                // If the page repeats the same list while already subscribed (for example A, B
                // then A, B again), the feed is only ensured, not restarted.
                if (_pageSubscribed && (_requestedCurrencies ?? Array.Empty<string>()).SequenceEqual(
                    currencies ?? Array.Empty<string>()))
                {
                    EnsureFeed();
                    break;
                }

                // StopFeed bumps the version, so a start still in flight for the old list discards
                // its results.
                StopFeed();
                _requestedCurrencies = currencies;
                _pageSubscribed = true;
                EnsureFeed();
                break;
            case "ForexOverview.UnsubscribeRequested":
                _pageSubscribed = false;
                StopFeed();
                break;
            // This case is taken only when the payload has the selection type and a valid
            // security; otherwise the event is ignored.
            case "ForexOverview.SelectionChanged"
                when bridgeEvent.Payload is GalvaRiaForexOverviewSelectionPayload selectionPayload
                && !Security.IsNullOrBad(selectionPayload.Security):
                var security = selectionPayload.Security;
                _selectedSecurity = security;
                SecuritySelectionChanged?.Invoke(
                    this,
                    new SecuritySelectionChangedEventArgs(security));
                break;
        }
    }

    private void OnBrowserReattachedToVisualTree(object? sender, EventArgs e)
    {
        if (_isDisposed)
        {
            return;
        }

        // The reloaded page must raise DocumentReady and send SubscribeRequested again before the
        // feed restarts.
        StopFeed();
        _pageSubscribed = false;
        _documentReady = false;
        _browserView.Navigate(_pageSource);
    }

    /// <summary>
    /// 行情订阅必须同时满足：窗口活跃、页面已 mounted、页面已声明需求。
    /// </summary>
    private void EnsureFeed()
    {
        // _feedStarting and _feedConnected keep repeated calls from starting a second
        // subscription.
        if (_isDisposed
            || !_isFeedActive
            || !_pageSubscribed
            || !_documentReady
            || _feedStarting
            || _feedConnected)
        {
            return;
        }

        _feedStarting = true;
        var version = Interlocked.Increment(ref _feedVersion);
        // Not awaited; StartFeedAsync handles its own exceptions.
        _ = StartFeedAsync(version);
    }

    /// <summary>
    /// 先构造品种快照，再登记订阅；异常时清理句柄请求并发送快照避免页面永久 loading。
    /// </summary>
    private async Task StartFeedAsync(int version)
    {
        try
        {
            // Every await is followed by a version check, because StopFeed may have run in the
            // meantime.
            var securities = await _dataService.RefreshSnapshotAsync(_requestedCurrencies);
            if (!IsCurrent(version))
            {
                return;
            }

            // With no securities, nothing is subscribed and _feedConnected stays false. Because
            // finally clears _feedStarting, a later EnsureFeed tries again.
            if (securities.Count == 0)
            {
                await PublishSnapshotAsync();
                return;
            }

            var dataCore = ServiceLocator.GetService<IQuoteDataCore>();
            var index = 0;
            // Job i is paired with securities[i]. Once the version changes, the remaining jobs are
            // stopped instead of registered.
            foreach (var job in dataCore.SubscribeRealtimeV2(
                securities,
                ForexOverviewDataService.SubscriptionFields))
            {
                if (!IsCurrent(version))
                {
                    job.Stop();
                    continue;
                }

                // Keys run forex:quote:0, forex:quote:1, and so on. A job beyond the security
                // count is paired with BadSecurity.
                var targetIndex = index++;
                var security = targetIndex < securities.Count
                    ? securities[targetIndex]
                    : Security.BadSecurity;
                _feedScope.TryRegisterPushJob<IRealTimePushData>(
                    $"forex:quote:{targetIndex}",
                    security,
                    job,
                    (_, data) => OnRealtimePushed(version, data));
            }

            // No active registration is treated as a failure and sent through the catch path.
            if (_feedScope.ActiveCount == 0)
            {
                throw new InvalidOperationException("外汇行情订阅未返回有效句柄");
            }

            // _feedConnected is set only after the snapshot is sent, so timer ticks before that
            // keep deltas pending instead of sending them ahead of the snapshot.
            await PublishSnapshotAsync();
            if (!IsCurrent(version))
            {
                return;
            }

            _feedConnected = true;
        }
        catch (Exception ex)
        {
            // A stale attempt leaves all state to the newer feed.
            if (!IsCurrent(version))
            {
                return;
            }

            // This cleanup mirrors StopFeed but keeps the version, so finally still clears
            // _feedStarting and a later EnsureFeed can retry.
            _feedScope.StopAll();
            _feedConnected = false;
            _pushTimer.Stop();
            lock (_pendingSync)
            {
                _pendingSecurities.Clear();
                _flushScheduled = false;
            }

            _dataService.ReportSubscriptionFailure();
            LogHelper.Quote.LogWarn($"[ForexOverview] Subscribe failed: {ex.Message}");
            try
            {
                // The nested try keeps a failed snapshot send from escaping the catch block.
                await PublishSnapshotAsync();
            }
            catch (Exception notifyEx)
            {
                LogHelper.Quote.LogWarn($"[ForexOverview] Error notification failed: {notifyEx.Message}");
            }
        }
        finally
        {
            // Only the current attempt clears _feedStarting. After a version change, StopFeed has
            // already cleared it, and a newer start may own it.
            if (IsCurrent(version))
            {
                _feedStarting = false;
            }
        }
    }

    private bool IsCurrent(int version)
    {
        // Current means: not disposed, still active, still subscribed, and no StopFeed or
        // EnsureFeed has run since the version was captured.
        return !_isDisposed
            && _isFeedActive
            && _pageSubscribed
            && version == Volatile.Read(ref _feedVersion);
    }

    /// <summary>
    /// 停止订阅并递增世代，旧订阅的异步晚到推送会被丢弃。
    /// </summary>
    private void StopFeed()
    {
        // The version is bumped first, so callbacks racing with this stop already fail IsCurrent.
        Interlocked.Increment(ref _feedVersion);
        _feedScope.StopAll();
        _feedStarting = false;
        _feedConnected = false;
        Interlocked.Exchange(ref _pushErrorLogged, 0);
        _pushTimer.Stop();
        lock (_pendingSync)
        {
            _pendingSecurities.Clear();
            _flushScheduled = false;
        }
    }

    private void OnRealtimePushed(int version, IRealTimePushData data)
    {
        try
        {
            if (!IsCurrent(version))
            {
                return;
            }

            // ApplyPush returns the securities whose data changed; if it returns none, there is
            // nothing to flush.
            var changedSecurities = _dataService.ApplyPush(data);
            if (changedSecurities.Count == 0 || !IsCurrent(version))
            {
                return;
            }

            bool shouldSchedule;
            // Rechecking inside the lock ensures that stale securities added here are removed by
            // StopFeed's later clear, or are never added once StopFeed has bumped the version.
            lock (_pendingSync)
            {
                if (!IsCurrent(version))
                {
                    return;
                }

                _pendingSecurities.UnionWith(changedSecurities);
                // Only the first push of a batch schedules the timer. For example, three pushes
                // inside the window cause one Post and one tick.
                shouldSchedule = !_flushScheduled;
                _flushScheduled = true;
            }

            if (shouldSchedule)
            {
                // The DispatcherTimer is started on the UI thread.
                Dispatcher.UIThread.Post(() =>
                {
                    if (IsCurrent(version))
                    {
                        _pushTimer.Start();
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // Only the first failure since the last StopFeed is logged.
            if (Interlocked.Exchange(ref _pushErrorLogged, 1) == 0)
            {
                LogHelper.Quote.LogWarn($"[ForexOverview] Quote push failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// This is an async void handler, so every exception is caught here rather than reaching the
    /// dispatcher.
    /// </summary>
    private async void OnPushTimerTick(object? sender, EventArgs e)
    {
        try
        {
            // Stopped at once so each batch produces a single tick.
            _pushTimer.Stop();
            // If the feed is not connected yet or a previous script is still running, pending
            // securities are kept and the timer is re-armed. _flushScheduled stays true, so new
            // pushes do not post again.
            if (!_feedConnected || _pushSending)
            {
                lock (_pendingSync)
                {
                    if (_pendingSecurities.Count > 0 && _isFeedActive && _pageSubscribed)
                    {
                        _pushTimer.Start();
                    }
                }

                return;
            }

            Security[] securities;
            lock (_pendingSync)
            {
                // Draining and clearing _flushScheduled together lets the next push start a new
                // batch.
                securities = _pendingSecurities.ToArray();
                _pendingSecurities.Clear();
                _flushScheduled = false;
            }

            // The drained securities are dropped when the page no longer wants them.
            if (!_isFeedActive || !_pageSubscribed || !_documentReady)
            {
                return;
            }

            var delta = _dataService.GetDelta(securities);
            if (delta is null)
            {
                return;
            }

            // Blocks overlapping sends while the script is awaited; finally resets the flag even
            // when the script fails.
            _pushSending = true;
            try
            {
                await _browserView.ExecuteScriptAsync(
                    "window.onGalvaRiaForexOverviewQuotes?.("
                    + JsonSerializer.Serialize(delta)
                    + ");");
            }
            finally
            {
                _pushSending = false;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[ForexOverview] Push to page failed: {ex.Message}");
        }
    }

    private async Task PublishSnapshotAsync()
    {
        if (!_documentReady || !_isFeedActive || !_pageSubscribed)
        {
            return;
        }

        // A callback is passed rather than a value, so the active state is read at the moment the
        // service invokes it.
        var snapshot = _dataService.GetSnapshot(
            () => _isFeedActive && !_isDisposed,
            _requestedCurrencies);
        await _browserView.ExecuteScriptAsync(
            "window.onGalvaRiaForexOverviewSnapshot?.("
            + JsonSerializer.Serialize(snapshot)
            + ");");
    }
}
