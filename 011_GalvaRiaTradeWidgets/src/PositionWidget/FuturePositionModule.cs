/*
 * Registers a position widget under the future position widget key, and builds a PositionWidget
 * from the ITrade service taken from the service locator.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    public sealed class FuturePositionModule : ViewableModule
    {
        public override string WidgetKey => GalvaRia.Business.WidgetKeys.FuturePosition;

        public override Widget CreateWidget() => new PositionWidget(ServiceLocator.GetService<ITrade>());
    }
}
