/*
 * Registers the contract-parameter widget under its layout key and builds each instance with the
 * trade service taken from the service locator when the widget is created.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Trade.Widgets.ContractWidget;

public sealed class ContractParameterWidgetModule : ViewableModule
{
    public override string WidgetKey => TradeWidgetKeys.ContractControl;

    public override Widget CreateWidget()
    {
        return new ContractParameterWidget(ServiceLocator.GetService<ITrade>());
    }
}
