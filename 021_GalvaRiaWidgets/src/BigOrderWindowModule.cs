/*
 * Registers the big-order window widget key and creates a new BigOrderWindowWidget for each call.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets;

public sealed class BigOrderWindowModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.BigOrderWindow;

    public override Widget CreateWidget()
    {
        return new BigOrderWindowWidget();
    }
}
