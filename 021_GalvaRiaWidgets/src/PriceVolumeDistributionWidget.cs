/*
 * Shows a price-volume distribution for one security: a summary control docked above a bars
 * control, inside a padded, rounded border. The controller owns the data feed and raises
 * SnapshotChanged, and each snapshot goes to both child controls together so they always show the
 * same data. Changing the security hands it to the controller and restarts the feed; a market
 * initial restarts it only when the market matches. Hovering the bars drives the bars' tooltip.
 * Dispose detaches both handlers before disposing the controller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

/// <summary>
/// 分价表 Widget: the summary of the price-volume distribution above its per-price bars.
/// </summary>
public sealed class PriceVolumeDistributionWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver
{
    private const double PanelVerticalPadding = 4;
    private const double PanelHorizontalPadding = 8;
    private readonly PriceVolumeDistributionController _controller = new();
    private readonly PriceVolumeSummaryControl _summary = new();
    private readonly PriceVolumeBarsControl _bars = new();
    /// <summary>
    /// Starts as BadSecurity; the constructor pairs this with an empty snapshot for the same
    /// security.
    /// </summary>
    private Security _security = Security.BadSecurity;

    public bool IsDiyWidget { get; set; }

    public Security security
    {
        get { return _security; }
        set
        {
            // Assigning the current security again returns early, so rebinding the same security
            // does not restart the feed.
            if (value == _security)
            {
                return;
            }

            _security = value;
            // The controller gets the new security before the feed restarts, so the restart acts
            // on it.
            _controller.Security = value;
            RestartDataFeed();
        }
    }

    public PriceVolumeDistributionWidget()
    {
        MinWidth = 200;
        MinHeight = 170;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        Content = BuildLayout();

        _bars.HoverChanged += OnBarsHoverChanged;
        _controller.SnapshotChanged += ApplySnapshot;
        // Both child controls get an empty snapshot at once, so they have something to draw before
        // the controller raises its first SnapshotChanged.
        ApplySnapshot(PriceVolumeDistributionSnapshot.Empty(Security.BadSecurity));
    }

    public override void StartDataFeed()
    {
        _controller.Start();
    }

    public override void StopDataFeed()
    {
        _controller.Stop();
    }

    public override void MarketInitial(string market)
    {
        if (IsMatchedMarketInitial(market))
        {
            RestartDataFeed();
        }
    }

    public override void Dispose()
    {
        // Both handlers are removed before the controller is disposed, so no later snapshot or
        // hover event reaches this widget's children.
        _controller.SnapshotChanged -= ApplySnapshot;
        _bars.HoverChanged -= OnBarsHoverChanged;
        _controller.Dispose();
        base.Dispose();
    }

    private Control BuildLayout()
    {
        var root = new DockPanel { LastChildFill = true };
        // The summary must be added before the bars: with LastChildFill the last child, the bars,
        // takes all the height left under the docked summary.
        DockPanel.SetDock(_summary, Dock.Top);
        root.Children.Add(_summary);
        root.Children.Add(_bars);

        FxBorder panel = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(PanelHorizontalPadding, PanelVerticalPadding)
        };
        panel.SetBackgroundKey("Brush.SurfaceSecondary");
        panel.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        panel.Child = root;
        return panel;
    }

    private void ApplySnapshot(PriceVolumeDistributionSnapshot snapshot)
    {
        _summary.Snapshot = snapshot;
        _bars.Snapshot = snapshot;
    }

    // The row under the pointer is shown in the bars' tooltip; no row closes it.
    private void OnBarsHoverChanged(PriceVolumeRow row, Point point)
    {
        if (row is null)
        {
            ToolTip.SetIsOpen(_bars, false);
            ToolTip.SetTip(_bars, null);
            return;
        }

        // The tip content is rebuilt from the new row before the tooltip is opened, so it always
        // shows the row now under the pointer.
        ToolTip.SetTip(_bars, _bars.BuildTooltipContent(row));
        ToolTip.SetIsOpen(_bars, true);
    }
}
