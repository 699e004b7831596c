/*
 * Registers the position profit widget under its widget key and builds a new instance each time
 * CreateWidget is called. Each build uses an ITrade resolved from the service locator.
 */
using GalvaRia.Business.Layout;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Interface.Trade;

namespace GalvaRia.Trade.Widgets.PositionProfitWidget;

public sealed class PositionProfitWidgetModule : ViewableModule
{
    public override string WidgetKey => GalvaRia.Business.WidgetKeys.PositionProfit;

    public override Widget CreateWidget()
    {
        var trade = ServiceLocator.GetService<ITrade>();
        return new PositionProfitWidget(trade);
    }
}
