/*
 * Hosts the sector heatmap web page in a browser view and pushes display settings to it whenever a
 * RiseTypeChangedEvent arrives. The page source comes from a settings snapshot, and dev tools open
 * only when that snapshot has an override that asks for them. Scripts run only after DocumentReady
 * and before disposal. Reattaching the view reloads the page and clears readiness, so settings
 * changed in between are not resent. The data-feed hooks do nothing.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.CompositeControl;
using GalvaRia.Model;
using GalvaRia.Model.Events.Quote;
using GalvaRia.ServiceBase.Events;

namespace GalvaRia.Widgets.SectorHeatmap;

internal sealed class SectorHeatmapWidget : Widget
{
    /// <summary>
    /// Passed to ExecuteScriptAsync together with the settings, alongside the script that calls
    /// this page function.
    /// </summary>
    private const string DisplaySettingsCallback = "window.onGalvaRiaSectorHeatmapDisplaySettingsChanged";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web);
    private readonly GalvaRiaBrowserView _browserView;
    private readonly string _pageSource;
    private readonly IDisposable _riseTypeSubscription;
    private bool _isDisposed;
    /// <summary>
    /// Cleared on each reload and set again by DocumentReady; scripts are skipped while it is
    /// false.
    /// </summary>
    private bool _documentReady;

    public SectorHeatmapWidget()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        var pageSourceSnapshot = GalvaRiaWebPageSourceSettings.GetSnapshot("sector-heatmap");
        _pageSource = pageSourceSnapshot.ResolvedSource;
        _browserView = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            _pageSource,
            Title: "热力图",
            Source: nameof(SectorHeatmapWidget),
            Scenario: "SectorHeatmap",
            SurfaceStyle: GalvaRiaBrowserSurfaceStyle.Default,
            BridgeMode: GalvaRiaWebBridgeMode.SectorHeatmap,
            AutoOpenDevTools: pageSourceSnapshot.HasOverride && pageSourceSnapshot.AutoOpenDevTools));
        _browserView.HorizontalAlignment = HorizontalAlignment.Stretch;
        _browserView.VerticalAlignment = VerticalAlignment.Stretch;
        _browserView.ReattachedToVisualTree += OnBrowserReattachedToVisualTree;
        _browserView.DocumentReady += OnDocumentReady;
        _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ =>
        {
            OnRiseTypeChanged();
        });
        Content = _browserView;
    }

    public override void StartDataFeed()
    {
    }

    public override void StopDataFeed()
    {
    }

    /// <summary>
    /// Repeated calls return early; the bus subscription and view events are released before base
    /// disposal.
    /// </summary>
    public override void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }
        _isDisposed = true;
        _riseTypeSubscription.Dispose();
        _browserView.ReattachedToVisualTree -= OnBrowserReattachedToVisualTree;
        _browserView.DocumentReady -= OnDocumentReady;
        base.Dispose();
    }

    private void OnDocumentReady(object? sender, EventArgs e) => _documentReady = true;

    /// <summary>
    /// Advance runs on the publishing thread, and its result is serialized once there. The optional
    /// call in the script avoids an error if the page has not defined the callback.
    /// </summary>
    private void OnRiseTypeChanged()
    {
        var settings = GalvaRiaSectorHeatmapDisplaySettingsProtocol.Advance();
        var payload = JsonSerializer.Serialize(settings, WebJsonOptions);
        Dispatcher.UIThread.Post(() =>
        {
            if (_isDisposed || !_documentReady)
            {
                return;
            }
            _browserView.ExecuteScriptAsync("window.onGalvaRiaSectorHeatmapDisplaySettingsChanged?.(" + payload + ");", DisplaySettingsCallback, settings);
        });
    }

    private void OnBrowserReattachedToVisualTree(object? sender, EventArgs e)
    {
        if (!_isDisposed && !string.IsNullOrWhiteSpace(_pageSource))
        {
            // Readiness must be reset before navigating, so no script runs against the page being
            // replaced.
            _documentReady = false;
            _browserView.Navigate(_pageSource);
        }
    }
}
