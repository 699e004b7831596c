/*
 * Supplies the stop-order widget for its widget key: each CreateWidget call resolves the trade
 * service from the service locator and passes it to a new StopOrderWidget.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Trade.Widgets.StopOrderWidget;

/// <summary>止损单独立组件模块。</summary>
public sealed class FuturesStopOrderModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.FuturesStopOrder;

    public override Widget CreateWidget()
    {
        var trade = ServiceLocator.GetService<ITrade>();
        return new StopOrderWidget(trade);
    }
}
