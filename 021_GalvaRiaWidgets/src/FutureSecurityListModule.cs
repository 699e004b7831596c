/*
 * Registers the FutureSecurityList key, which creates a plain FutureSecurityListWidget without
 * configuration.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets;

public class FutureSecurityListModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.FutureSecurityList;

    public override Widget CreateWidget()
    {
        return new FutureSecurityListWidget();
    }
}
