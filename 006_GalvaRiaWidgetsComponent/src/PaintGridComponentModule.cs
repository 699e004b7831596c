using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface;
// The paint grid control lives in GalvaRia.Widgets, above this part; the attributes name it by the interface it implements.
using PaintGrid = GalvaRia.Interface.SecurityPaintGrid.ISecurityGrid;

namespace GalvaRia.Widgets.Component;

/// <summary>
/// Registers PaintGrid against this module under both the primary and secondary grid module names
/// for viewing, quote responses and block security requests.
/// </summary>
[OutsideViewable(typeof(PaintGrid), typeof(PaintGridComponentModule), "PrimaryGridModule", "SeconsaryGridModule")]
[OutsideQuoteResponseHandle(typeof(PaintGrid), typeof(PaintGridComponentModule), "PrimaryGridModule", "SeconsaryGridModule")]
[OutsideBlockSecurityRequest(typeof(PaintGrid), typeof(PaintGridComponentModule), "PrimaryGridModule", "SeconsaryGridModule")]
[OutsideViewMetaData(typeof(PaintGrid))]
public sealed class PaintGridComponentModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.PaintGridComponent;

    public override Widget CreateWidget() => new PlaceholderWidget(WidgetKey);

    /// <summary>
    /// Each call returns a new agent, so agents are never shared between grids.
    /// </summary>
    public override object CreateObject() => new PaintGridComponentAgent();
}
