/*
 * Maps the futures product chains widget key to a factory that returns a new
 * FuturesProductChainsWidget on each call.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.ContractWeb;

public sealed class FuturesProductChainsModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.FuturesProductChains;

    public override Widget CreateWidget() => new FuturesProductChainsWidget();
}
