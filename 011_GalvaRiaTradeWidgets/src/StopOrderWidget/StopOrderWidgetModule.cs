/*
 * Registers the stop order query widget under its widget key, and builds a StopOrderWidget from
 * the ITrade service taken from the service locator.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Trade.Widgets.StopOrderWidget
{
    public sealed class StopOrderWidgetModule : ViewableModule
    {
        public override string WidgetKey => TradeWidgetKeys.QryStopOrder;

        public override Widget CreateWidget() => new StopOrderWidget(ServiceLocator.GetService<ITrade>());
    }
}
