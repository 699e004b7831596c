/*
 * Module that ties the basis widget key to a fresh BasisWidget for each CreateWidget call.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.Basis;

public sealed class BasisModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.Basis;

    public override Widget CreateWidget() => new BasisWidget();
}
