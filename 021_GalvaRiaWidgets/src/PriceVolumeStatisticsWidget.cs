/*
 * Shows a chart inside a rounded panel and hands the current security to a controller. The
 * controller raises SnapshotChanged, and the widget writes each snapshot into the chart. Start and
 * stop calls go straight to the controller. Setting a different security, or receiving a matching
 * market initial, restarts the feed. Dispose detaches the handler before disposing the controller.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

/// <summary>
/// 多空分析 Widget。
/// </summary>
public sealed class PriceVolumeStatisticsWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver
{
    /// <summary>
    /// Thickness(horizontal, vertical) gives 8 on the left and right and 4 on the top and bottom.
    /// </summary>
    private const double PanelVerticalPadding = 4;
    private const double PanelHorizontalPadding = 8;
    private readonly PriceVolumeStatisticsController _controller = new();
    private readonly PriceVolumeStatisticsChart _chart = new();
    /// <summary>
    /// Starts as BadSecurity, the same security the constructor uses for its empty snapshot.
    /// </summary>
    private Security _security = Security.BadSecurity;

    /// <summary>
    /// 是否允许关联联动配置显示。
    /// </summary>
    public bool IsDiyWidget { get; set; }

    /// <summary>
    /// 当前关联品种。
    /// </summary>
    public Security security
    {
        get { return _security; }
        set
        {
            // Assigning the current security again returns early, so the feed is not restarted.
            if (value == _security)
            {
                return;
            }

            _security = value;
            // The controller receives the new security before the restart, so the restarted feed
            // already has it.
            _controller.Security = value;
            RestartDataFeed();
        }
    }

    /// <summary>
    /// 构建多空分析 Widget。
    /// </summary>
    public PriceVolumeStatisticsWidget()
    {
        MinWidth = 280;
        MinHeight = 170;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        Content = BuildLayout();

        // The handler is subscribed first, then an empty snapshot is applied, so the chart has
        // content before any data arrives.
        _controller.SnapshotChanged += ApplySnapshot;
        ApplySnapshot(PriceVolumeStatisticsSnapshot.Empty(Security.BadSecurity));
    }

    /// <inheritdoc/>
    public override void StartDataFeed()
    {
        _controller.Start();
    }

    /// <inheritdoc/>
    public override void StopDataFeed()
    {
        _controller.Stop();
    }

    /// <inheritdoc/>
    public override void MarketInitial(string market)
    {
        // Market initials that do not match are ignored and leave the feed running.
        if (IsMatchedMarketInitial(market))
        {
            RestartDataFeed();
        }
    }

    /// <inheritdoc/>
    public override void Dispose()
    {
        // Detaches the handler first, then disposes the controller, then the base widget.
        _controller.SnapshotChanged -= ApplySnapshot;
        _controller.Dispose();
        base.Dispose();
    }

    private Control BuildLayout()
    {
        FxBorder panel = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Padding = new Avalonia.Thickness(PanelHorizontalPadding, PanelVerticalPadding)
        };
        panel.SetBackgroundKey("Brush.SurfaceSecondary");
        panel.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        panel.Child = _chart;
        return panel;
    }

    private void ApplySnapshot(PriceVolumeStatisticsSnapshot snapshot)
    {
        // This assignment is the only path from controller snapshots to the chart.
        _chart.Snapshot = snapshot;
    }
}
