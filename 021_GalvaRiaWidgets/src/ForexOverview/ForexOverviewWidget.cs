/*
 * Hosts the forex overview web page in a browser view and feeds it live quotes. The page drives
 * the subscription through bridge events, and a feed starts only when the widget is active, the
 * page has subscribed, the document is ready and the widget isn't disposed. StartFeedAsync
 * refreshes a snapshot, subscribes realtime quotes, registers one push job per response and
 * publishes the snapshot. Pushed changes collect in a locked pending set and are flushed by a 200
 * ms timer as one delta script call. A version counter, bumped by every start and every StopFeed,
 * lets stale async work and callbacks drop out.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.Business.Forex;
using GalvaRia.Interface.Selection;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using System.Collections.Generic;
using System.Text.Json;

namespace GalvaRia.Widgets.ForexOverview;

internal sealed class ForexOverviewWidget : Widget, ISecuritySelectionObservable
{
    private readonly GalvaRiaBrowserView _browserView;
    private readonly ForexOverviewDataService _dataService = new();
    /// <summary>
    /// Guards _pendingSecurities and _flushScheduled, which are shared between push callbacks and
    /// the UI-thread timer.
    /// </summary>
    private readonly object _pendingSync = new();
    private readonly string _pageSource;
    private readonly HashSet<Security> _pendingSecurities = new();
    private readonly WidgetFeedScope _feedScope;
    private readonly DispatcherTimer _pushTimer;
    /// <summary>
    /// Changes arriving within one interval merge into a single page call.
    /// </summary>
    private static readonly TimeSpan PushCoalescingInterval = TimeSpan.FromMilliseconds(200);
    private IReadOnlyList<string>? _requestedCurrencies;
    private volatile bool _isDisposed;
    private volatile bool _isFeedActive;
    private bool _documentReady;
    private volatile bool _pageSubscribed;
    private bool _feedStarting;
    private bool _feedConnected;
    private bool _flushScheduled;
    private bool _pushSending;
    /// <summary>
    /// Each feed run captures its value. Any later increment marks that run's awaits and callbacks
    /// as stale.
    /// </summary>
    private int _feedVersion;
    /// <summary>
    /// Works as a 0/1 flag so only the first push failure per feed is logged. StopFeed resets it.
    /// </summary>
    private int _pushErrorLogged;
    private Security _selectedSecurity = Security.BadSecurity;

    public Security SelectedSecurity => _selectedSecurity;
    public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;

    public ForexOverviewWidget()
    {
        _feedScope = new WidgetFeedScope(this);
        _pushTimer = new DispatcherTimer { Interval = PushCoalescingInterval };
        _pushTimer.Tick += OnPushTimerTick;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // Developer tools open automatically only when the settings snapshot carries an override
        // that asks for them.
        var resolution = GalvaRiaWebPageSourceSettings.GetSnapshot("forex-overview");
        _pageSource = resolution.ResolvedSource;
        _browserView = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            Url: _pageSource,
            Title: "外汇概览",
            Source: "ForexOverviewWidget",
            Scenario: "ForexOverview",
            SurfaceStyle: GalvaRiaBrowserSurfaceStyle.Default,
            DiscoverySkinMode: GalvaRiaDiscoverySkinMode.Auto,
            BridgeMode: GalvaRiaWebBridgeMode.ForexOverview,
            BridgeCallbacks: new GalvaRiaBrowserBridgeCallbacks(OnBrowserBridgeEvent, OnBrowserBridgeQuery),
            PagePatches: new[] { new ForexOverviewNavigationPatch() },
            AutoOpenDevTools: resolution.HasOverride && resolution.AutoOpenDevTools));
        _browserView.HorizontalAlignment = HorizontalAlignment.Stretch;
        _browserView.VerticalAlignment = VerticalAlignment.Stretch;
        _browserView.ReattachedToVisualTree += OnBrowserReattachedToVisualTree;
        _browserView.DocumentReady += OnDocumentReady;
        Content = _browserView;
    }

    public override void StartDataFeed()
    {
        // Once disposed, starting leaves the feed inactive.
        _isFeedActive = !_isDisposed;
        NotifyActivity();
        EnsureFeed();
    }

    public override void StopDataFeed()
    {
        _isFeedActive = false;
        StopFeed();
        NotifyActivity();
    }

    /// <summary>
    /// The feed restarts on resize only while it isn't already active.
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize) =>
        !_isFeedActive;

    public override void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
        StopFeed();
        _pushTimer.Tick -= OnPushTimerTick;
        _feedScope.Dispose();
        _browserView.ReattachedToVisualTree -= OnBrowserReattachedToVisualTree;
        _browserView.DocumentReady -= OnDocumentReady;
        base.Dispose();
    }

    /// <summary>
    /// Lets the page ask whether it should be active. Any other query name answers null.
    /// </summary>
    private object? OnBrowserBridgeQuery(
        GalvaRiaBrowserBridgeEvent query) => query.EventName switch
        {
            "ForexOverview.ActivityRequested" => _isFeedActive && !_isDisposed,
            _ => null
        };

    private void OnDocumentReady(object? sender, EventArgs e)
    {
        _documentReady = true;
        NotifyActivity();
        EnsureFeed();
    }

    private void NotifyActivity()
    {
        // Before the document is ready the script is skipped. OnDocumentReady calls this again, so
        // the page still receives the current state.
        if (!_documentReady || _isDisposed) return;
        _ = _browserView.ExecuteScriptAsync(_isFeedActive
            ? "window.onGalvaRiaForexOverviewActiveChanged?.(true);"
            : "window.onGalvaRiaForexOverviewActiveChanged?.(false);");
    }

    private void OnBrowserBridgeEvent(GalvaRiaBrowserBridgeEvent bridgeEvent)
    {
        if (_isDisposed) return;
        if (bridgeEvent.EventName == "ForexOverview.SubscribeRequested")
        {
            var payloadCurrencies = bridgeEvent.Payload as IReadOnlyList<string>;
            // A repeat request with the same currencies, compared in order with null treated as
            // empty, keeps the running feed. A reordered list counts as a change and restarts it.
            if (_pageSubscribed && (_requestedCurrencies ?? []).SequenceEqual(payloadCurrencies ?? []))
            {
                EnsureFeed();
                return;
            }

            // Stop the old feed before replacing its subscription identity.
            StopFeed();
            _requestedCurrencies = payloadCurrencies;
            _pageSubscribed = true;
            EnsureFeed();
        }
        else if (bridgeEvent.EventName == "ForexOverview.UnsubscribeRequested")
        {
            _pageSubscribed = false;
            StopFeed();
        }
        else if (bridgeEvent.EventName == "ForexOverview.SelectionChanged" &&
            bridgeEvent.Payload is GalvaRiaForexOverviewSelectionPayload payload &&
            !Security.IsNullOrBad(payload.Security))
        {
            var selected = payload.Security;
            _selectedSecurity = selected;
            SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(selected));
        }
    }

    private void OnBrowserReattachedToVisualTree(object? sender, EventArgs e)
    {
        if (_isDisposed) return;
        // A reattached view reloads the page. Subscription and readiness are cleared so no feed
        // starts until the reloaded page signals ready and subscribes again.
        StopFeed();
        _pageSubscribed = false;
        _documentReady = false;
        _browserView.Navigate(_pageSource);
    }

    private void EnsureFeed()
    {
        // _feedStarting and _feedConnected stop a second concurrent start while one is in flight
        // or running.
        if (_isDisposed || !_isFeedActive || !_pageSubscribed || !_documentReady ||
            _feedStarting || _feedConnected) return;
        _feedStarting = true;
        var version = Interlocked.Increment(ref _feedVersion);
        _ = StartFeedAsync(version);
    }

    private async Task StartFeedAsync(int version)
    {
        try
        {
            var securities = await _dataService.RefreshSnapshotAsync(_requestedCurrencies);
            if (!IsCurrent(version)) return;
            // With no securities, the snapshot is still published but nothing is subscribed. The
            // finally block clears _feedStarting, so a later EnsureFeed may retry.
            if (securities.Count == 0)
            {
                await PublishSnapshotAsync();
                return;
            }
            var quoteDataCore = GalvaRia.ServiceBase.Infrastructure.ServiceLocator
                .GetService<IQuoteDataCore>();
            var responses = quoteDataCore.SubscribeRealtimeV2(
                securities, ForexOverviewDataService.SubscriptionFields);
            var index = 0;
            foreach (var response in responses)
            {
                // Responses that arrive after the run went stale are stopped instead of
                // registered.
                if (!IsCurrent(version))
                {
                    response.Stop();
                    continue;
                }

                // Responses are paired with securities by position. Any response beyond the
                // security count gets BadSecurity.
                var currentIndex = index++;
                var security = currentIndex < securities.Count
                    ? securities[currentIndex] : Security.BadSecurity;
                _feedScope.TryRegisterPushJob<IRealTimePushData>(
                    $"forex:quote:{currentIndex}",
                    security,
                    response,
                    (_, data) =>
                    {
                        OnRealtimePushed(version, data);
                    });
            }

            // Zero registered jobs counts as failure. If every response was stopped as stale, the
            // catch block finds the version outdated and does nothing.
            if (_feedScope.ActiveCount == 0)
                throw new InvalidOperationException("外汇行情订阅未返回有效句柄");
            await PublishSnapshotAsync();
            // State may have changed during the await, so the version is checked again before the
            // feed is marked connected.
            if (!IsCurrent(version)) return;
            _feedConnected = true;
        }
        catch (Exception exception)
        {
            // Only the current run cleans up. A stale failure leaves things alone because StopFeed
            // or a newer run already owns the state.
            if (IsCurrent(version))
            {
                _feedScope.StopAll();
                _feedConnected = false;
                _pushTimer.Stop();
                lock (_pendingSync)
                {
                    _pendingSecurities.Clear();
                    _flushScheduled = false;
                }
                _dataService.ReportSubscriptionFailure();
                LogHelper.Quote.LogWarn(
                    "[ForexOverview] Subscribe failed: " + exception.Message);
                try { await PublishSnapshotAsync(); }
                catch (Exception notifyException)
                {
                    LogHelper.Quote.LogWarn(
                        "[ForexOverview] Error notification failed: " + notifyException.Message);
                }
            }
        }
        finally
        {
            // A stale run leaves _feedStarting untouched, since a newer start or StopFeed has
            // already set it.
            if (IsCurrent(version)) _feedStarting = false;
        }
    }

    private bool IsCurrent(int version) =>
        !_isDisposed && _isFeedActive && _pageSubscribed &&
        version == Volatile.Read(in _feedVersion);

    private void StopFeed()
    {
        // Bumping the version first makes in-flight callbacks and awaits see themselves as stale
        // before anything is torn down.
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
            // Validity is checked before applying the push, after applying it and again under the
            // lock, because the feed can stop between these steps.
            if (!IsCurrent(version)) return;
            var changed = _dataService.ApplyPush(data);
            if (changed.Count == 0 || !IsCurrent(version)) return;
            bool start;
            lock (_pendingSync)
            {
                if (!IsCurrent(version)) return;
                _pendingSecurities.UnionWith(changed);
                start = !_flushScheduled;
                _flushScheduled = true;
            }

            // Only the first change in a batch schedules the timer. For example, three pushes
            // within 200 ms cause one Post, one tick and one page call carrying their union.
            if (start)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (IsCurrent(version)) _pushTimer.Start();
                });
            }
        }
        catch (Exception exception)
        {
            if (Interlocked.Exchange(ref _pushErrorLogged, 1) == 0)
            {
                LogHelper.Quote.LogWarn(
                    "[ForexOverview] Quote push failed: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Runs as an async void timer handler, so every exception is caught and logged here.
    /// </summary>
    private async void OnPushTimerTick(object? sender, EventArgs e)
    {
        try
        {
            _pushTimer.Stop();
            // _flushScheduled stays true in this branch, so new pushes won't schedule the timer.
            // Restarting it here while changes are pending is what keeps them from being stranded.
            if (!_feedConnected || _pushSending)
            {
                lock (_pendingSync)
                {
                    if (_pendingSecurities.Count > 0 && _isFeedActive && _pageSubscribed)
                        _pushTimer.Start();
                }
                return;
            }

            Security[] changed;
            lock (_pendingSync)
            {
                changed = _pendingSecurities.ToArray();
                _pendingSecurities.Clear();
                _flushScheduled = false;
            }
            // The batch has already been drained, so changes dropped here are not resent.
            if (!_isFeedActive || !_pageSubscribed || !_documentReady) return;
            var quotes = _dataService.GetDelta(changed);
            if (quotes is null) return;

            // Marks a send in flight so a tick arriving during the await reschedules instead of
            // overlapping it.
            _pushSending = true;
            try
            {
                await _browserView.ExecuteScriptAsync(
                    "window.onGalvaRiaForexOverviewQuotes?.(" +
                    JsonSerializer.Serialize(quotes) + ");");
            }
            finally
            {
                _pushSending = false;
            }
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogWarn(
                "[ForexOverview] Push to page failed: " + exception.Message);
        }
    }

    private async Task PublishSnapshotAsync()
    {
        if (!_documentReady || !_isFeedActive || !_pageSubscribed) return;
        // The data service receives a live activity check along with the requested currency list.
        var snapshot = _dataService.GetSnapshot(() => _isFeedActive && !_isDisposed,
            _requestedCurrencies);
        await _browserView.ExecuteScriptAsync(
            "window.onGalvaRiaForexOverviewSnapshot?.(" +
            JsonSerializer.Serialize(snapshot) + ");");
    }
}
