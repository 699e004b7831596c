/*
 * Registers the trade-log widget under its widget key and builds it with the ITrade service from
 * the service locator.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Trade.Widgets.TradeLogWidget;

public sealed class TradeLogWidgetModule : ViewableModule
{
    public override string WidgetKey => TradeWidgetKeys.QryTradeLog;

    public override Widget CreateWidget()
    {
        return new TradeLogWidget(ServiceLocator.GetService<ITrade>());
    }
}
