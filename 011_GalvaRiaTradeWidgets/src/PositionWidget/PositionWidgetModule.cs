/*
 * Registers the position widget under `TradeWidgetKeys.QryPositionInfo` and builds each instance
 * with the `ITrade` service taken from the service locator.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Trade.Widgets.PositionWidget;

public class PositionWidgetModule : ViewableModule
{
    public override string WidgetKey => TradeWidgetKeys.QryPositionInfo;

    public override Widget CreateWidget()
    {
        return new PositionWidget(ServiceLocator.GetService<ITrade>());
    }
}
