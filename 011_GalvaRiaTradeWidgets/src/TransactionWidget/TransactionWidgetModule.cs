/*
 * Registers the transaction widget under its widget key and builds it with the ITrade service from
 * the service locator.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Trade.Widgets.TransactionWidget;

public class TransactionWidgetModule : ViewableModule
{
    public override string WidgetKey => TradeWidgetKeys.QryTradeInfo;

    public override Widget CreateWidget()
    {
        return new TransactionWidget(ServiceLocator.GetService<ITrade>());
    }
}
