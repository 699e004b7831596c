/*
 * Shows the option market overview as an embedded web page and relays state between that page and
 * the host. The constructor resolves the page source; if the source is blank, it shows an
 * empty-state panel and creates no browser, bridge or event subscription. Otherwise, script calls
 * tell the page whether the feed is active and when a rise-type change calls for a refresh, but
 * only after DocumentReady has fired. The page can query the activity state and can report a
 * chosen security, which becomes SelectedSecurity and raises SecuritySelectionChanged. Reattaching
 * the view reloads the page and waits for readiness again.
 */
using System;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.Events;
using GalvaRia.UI;

namespace GalvaRia.Widgets.OptionMarketOverview;

/// <summary>
/// Hosts the option market overview static page.
/// </summary>
internal sealed class OptionMarketOverviewWidget : Widget, ISecuritySelectionObservable
{
    private readonly GalvaRiaBrowserView _browserView;
    private readonly string _pageSource;
    private IDisposable? _riseTypeSubscription;
    private volatile bool _isDisposed;
    private volatile bool _isFeedActive;
    /// <summary>
    /// This flag is set by DocumentReady and cleared on reattachment; while it is false, no script
    /// is sent to the page.
    /// </summary>
    private bool _documentReady;
    /// <summary>
    /// Starts as Security.BadSecurity and changes only when the page reports a valid security.
    /// </summary>
    private Security _selectedSecurity = Security.BadSecurity;

    /// <summary>
    /// Gets the security associated with the current selection or panel content.
    /// </summary>
    public Security SelectedSecurity => _selectedSecurity;

    /// <summary>
    /// Occurs when the selected content changes.
    /// </summary>
    public event EventHandler<SecuritySelectionChangedEventArgs>? SecuritySelectionChanged;

    /// <summary>
    /// Initializes a new instance of the OptionMarketOverviewWidget class.
    /// </summary>
    public OptionMarketOverviewWidget()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // The "option-market-overview" key selects the page settings; the snapshot also says
        // whether an override is in place, which gates auto-opening the developer tools.
        GalvaRiaWebPageSourceSnapshot sourceSnapshot = GalvaRiaWebPageSourceSettings.GetSnapshot("option-market-overview");
        _pageSource = sourceSnapshot.ResolvedSource;
        if (string.IsNullOrWhiteSpace(_pageSource))
        {
            // Returning here leaves _browserView unset, which is why the later handlers check it
            // for null.
            Content = new GalvaRiaEmptyStatePanel("期权总览页面地址不可用");
            return;
        }

        _browserView = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            _pageSource,
            "期权总览",
            nameof(OptionMarketOverviewWidget),
            nameof(OptionMarketOverview),
            0,
            0,
            0,
            0,
            GalvaRiaBrowserSurfaceStyle.Default,
            GalvaRiaDiscoverySkinMode.FollowClientTheme,
            GalvaRiaWebBridgeMode.OptionMarketOverview,
            BridgeCallbacks: new GalvaRiaBrowserBridgeCallbacks(
                OnBrowserBridgeEvent,
                OnBrowserBridgeQuery),
            AutoOpenDevTools: sourceSnapshot.HasOverride && sourceSnapshot.AutoOpenDevTools));
        _browserView.HorizontalAlignment = HorizontalAlignment.Stretch;
        _browserView.VerticalAlignment = VerticalAlignment.Stretch;
        _browserView.ReattachedToVisualTree += OnBrowserReattachedToVisualTree;
        _browserView.DocumentReady += OnDocumentReady;
        // The subscription is kept so that Dispose can release it.
        _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ => OnRiseTypeChanged());

        Content = _browserView;
    }

    /// <summary>
    /// Starts the widget data feed using loaded widget services.
    /// </summary>
    public override void StartDataFeed()
    {
        // A disposed widget stays inactive even if it is started again. The new state is pushed to
        // the page at once when the page is ready.
        _isFeedActive = !_isDisposed;
        NotifyActivity();
    }

    /// <summary>
    /// Stops the widget data feed.
    /// </summary>
    public override void StopDataFeed()
    {
        _isFeedActive = false;
        NotifyActivity();
    }

    /// <summary>
    /// Releases resources owned by the widget.
    /// </summary>
    public override void Dispose()
    {
        // Repeated calls are ignored, so the subscription and event handlers are released only
        // once.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        _riseTypeSubscription?.Dispose();

        if (_browserView != null)
        {
            _browserView.ReattachedToVisualTree -= OnBrowserReattachedToVisualTree;
            _browserView.DocumentReady -= OnDocumentReady;
        }

        base.Dispose();
    }

    /// <summary>
    /// Answers only the activity request, returning true only while the feed is active and the
    /// widget is not disposed; any other query name gets null.
    /// </summary>
    private object? OnBrowserBridgeQuery(GalvaRiaBrowserBridgeEvent query)
    {
        return query.EventName == "OptionMarketOverview.ActivityRequested"
            ? _isFeedActive && !_isDisposed
            : null;
    }

    private void OnDocumentReady(object? sender, EventArgs e)
    {
        // Replays the current feed state, which covers StartDataFeed or StopDataFeed calls made
        // before the page finished loading.
        _documentReady = true;
        NotifyActivity();
    }

    private void OnRiseTypeChanged()
    {
        // The work is posted to the UI thread and the checks run there, so a refresh is requested
        // only if the feed is active and the page is ready at that moment.
        Dispatcher.UIThread.Post(() =>
        {
            if (_isDisposed || !_isFeedActive || !_documentReady || _browserView == null)
            {
                return;
            }

            _browserView.ExecuteScriptAsync("window.onGalvaRiaOptionMarketRefreshRequested?.();");
        });
    }

    private void NotifyActivity()
    {
        if (!_documentReady || _browserView == null || _isDisposed)
        {
            return;
        }

        // Each state change sends one of two fixed script calls. The optional-call operator means
        // a page without the handler simply ignores the call.
        _browserView.ExecuteScriptAsync(_isFeedActive
            ? "window.onGalvaRiaOptionMarketActiveChanged?.(true);"
            : "window.onGalvaRiaOptionMarketActiveChanged?.(false);");
    }

    private void OnBrowserBridgeEvent(GalvaRiaBrowserBridgeEvent bridgeEvent)
    {
        // Only OpenQuote events that carry a Security which is neither null nor bad update the
        // selection; all other events are dropped silently.
        if (_isDisposed
            || !string.Equals(bridgeEvent.EventName, "OptionMarketOverview.OpenQuote", StringComparison.Ordinal)
            || bridgeEvent.Payload is not Security security
            || Security.IsNullOrBad(security))
        {
            return;
        }

        _selectedSecurity = security;
        SecuritySelectionChanged?.Invoke(this, new SecuritySelectionChangedEventArgs(security));
    }

    private void OnBrowserReattachedToVisualTree(object? sender, EventArgs e)
    {
        if (!_isDisposed && _browserView != null && !string.IsNullOrWhiteSpace(_pageSource))
        {
            // Clearing the flag first keeps scripts from reaching the reloading page until its
            // next DocumentReady replays the feed state.
            _documentReady = false;
            _browserView.Navigate(_pageSource);
        }
    }
}
