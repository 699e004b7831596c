/*
 * Registers the futures stop-order widget under its widget key, and builds each new widget
 * instance with the trade service taken from the service locator.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Trade.Widgets.StopOrderWidget;

public sealed class FuturesStopOrderModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.FuturesStopOrder;

    public override Widget CreateWidget()
    {
        return new StopOrderWidget(ServiceLocator.GetService<GalvaRia.Interface.Trade.ITrade>());
    }
}
