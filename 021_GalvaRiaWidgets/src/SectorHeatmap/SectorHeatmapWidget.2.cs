/*
 * Hosts the sector heatmap as a web page inside a browser view and forwards rise-type changes to
 * that page. The page address comes from the "sector-heatmap" source settings, and the page is
 * loaded again whenever the view is reattached to the visual tree. A document-ready flag gates
 * every script call: the view's DocumentReady event sets it and each reload clears it. As a
 * result, display settings are pushed only into a loaded page. SectorHeatmapModule creates this
 * widget for its widget key.
 */
namespace GalvaRia.Widgets.SectorHeatmap
{
    using Avalonia.Controls;
    using Avalonia.Layout;
    using Avalonia.Threading;
    using GalvaRia.Business;
    using GalvaRia.Business.Layout;
    using GalvaRia.CompositeControl;
    using GalvaRia.Model.Events.Quote;
    using GalvaRia.ServiceBase.Events;
    using System.Text.Json;

    internal sealed class SectorHeatmapWidget : Widget
    {
        private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web);
        private const string DisplaySettingsCallback = "window.onGalvaRiaSectorHeatmapDisplaySettingsChanged";

        private readonly GalvaRiaBrowserView _browserView;
        private readonly string _pageSource;
        private readonly IDisposable _riseTypeSubscription;
        private bool _isDisposed;
        private bool _documentReady;

        public SectorHeatmapWidget()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;

            // Developer tools open automatically only when the snapshot has an override that asks
            // for them.
            var snapshot = GalvaRiaWebPageSourceSettings.GetSnapshot("sector-heatmap");
            _pageSource = snapshot.ResolvedSource;
            _browserView = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
                Url: _pageSource,
                Title: "热力图",
                SerializerContextName: nameof(SectorHeatmapWidget),
                ContentHost: "SectorHeatmap",
                Padding: 0,
                BorderThickness: 0,
                CornerRadius: 0,
                SurfaceStyle: GalvaRiaBrowserSurfaceStyle.EmbeddedWidget,
                SkinMode: GalvaRiaDiscoverySkinMode.WpfPreferred,
                BridgeMode: GalvaRiaWebBridgeMode.None,
                EnableRuntimeDiagnostics: true,
                EnableWorkspaceMessageListener: true,
                AutoOpenDevTools: snapshot.HasOverride && snapshot.AutoOpenDevTools));
            _browserView.HorizontalAlignment = HorizontalAlignment.Stretch;
            _browserView.VerticalAlignment = VerticalAlignment.Stretch;
            _browserView.ReattachedToVisualTree += OnBrowserReattachedToVisualTree;
            _browserView.DocumentReady += OnDocumentReady;
            // The bus subscription is kept in a field so Dispose can end it.
            _riseTypeSubscription = GalvaRiaEventBus.Shared.Subscribe<RiseTypeChangedEvent>(_ => OnRiseTypeChanged());

            Content = _browserView;
        }

        public override void StartDataFeed()
        {
        }

        public override void StopDataFeed()
        {
        }

        /// <summary>
        /// Repeat calls return at once. The first call unsubscribes from the bus and from both view
        /// events before calling the base dispose.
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

        private void OnDocumentReady(object? sender, EventArgs e)
        {
            _documentReady = true;
        }

        private void OnRiseTypeChanged()
        {
            // The settings are advanced and serialized with web defaults (camelCase names) on the
            // thread that raised the event. Only the script call is posted to the UI thread, where
            // the disposed and ready flags are checked.
            var settings = GalvaRiaSectorHeatmapDisplaySettingsProtocol.Advance();
            var payload = JsonSerializer.Serialize(settings, WebJsonOptions);
            Dispatcher.UIThread.Post(() =>
            {
                if (_isDisposed || !_documentReady)
                {
                    return;
                }

                // The optional call ?.() makes the script do nothing if the page has not defined
                // the callback. The returned task is discarded, so a script failure is not
                // observed here.
                _ = _browserView.ExecuteScriptAsync(
                    $"{DisplaySettingsCallback}?.({payload});",
                    DisplaySettingsCallback,
                    settings);
            });
        }

        private void OnBrowserReattachedToVisualTree(object? sender, EventArgs e)
        {
            if (_isDisposed || string.IsNullOrWhiteSpace(_pageSource))
            {
                return;
            }

            // The flag is cleared before navigating, so a settings push that arrives during the
            // reload is dropped until DocumentReady fires again.
            _documentReady = false;
            _browserView.Navigate(_pageSource);
        }
    }

    public sealed class SectorHeatmapModule : ViewableModule
    {
        public override string WidgetKey => WidgetKeys.SectorHeatmap;

        public override Widget CreateWidget() => new SectorHeatmapWidget();
    }
}
