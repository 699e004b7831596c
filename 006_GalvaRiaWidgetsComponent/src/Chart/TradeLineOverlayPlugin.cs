/*
 * Gives TradeLinePlugin a second plugin slot that draws on the Interaction layer of the main
 * panel. It keeps only a reference to its owner, ignores host events, and requests none. Its
 * Render call forwards straight to the owner's expanded-overlay drawing, so all drawing state
 * stays in the owner.
 */
using System.Collections.Generic;
using System;
using Avalonia.Media;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// High-z-order overlay child of <see cref="TradeLinePlugin"/>: expanded trade-line
/// shading rendered on the overlay layer. Drawing is delegated to the owner.
/// </summary>
public sealed class TradeLineOverlayPlugin : IChartPlugin
{
    private readonly TradeLinePlugin _owner;

    public TradeLineOverlayPlugin(TradeLinePlugin owner)
    {
        _owner = owner;
    }

    public ChartPluginType PluginType => ChartPluginType.TradeLineOverlay;

    public ChartRenderLayer RenderLayer => ChartRenderLayer.Interaction;

    public IChartDataProvider? DataProvider { get; set; }
    public IChartViewContext? ViewContext { get; set; }
    public IOverlayUIContainer? OverlayUIContainer { get; set; }

    public IReadOnlyList<ChartEventType> NeededEvents => Array.Empty<ChartEventType>();

    public ChartRenderScope RenderScope => ChartRenderScope.MainPanel;

    public event ChartNotifyHostHandler? NotifyHost;

    public void OnAttached()
    {
        _ = NotifyHost;
    }

    public void OnDetached()
    {
    }

    public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
    {
    }

    public void Render(DrawingContext dc, ChartRenderContext ctx)
    {
        // The owner receives this plugin's render context, so the overlay drawing follows the same
        // plot area and layer timing as this slot.
        _owner.RenderExpandedOverlay(dc, ctx);
    }
}
