/*
 * Registers the FutureQuotationPageLeftItem widget key, which produces a plain
 * FutureSecurityListWidget with no extra setup.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets;

public class FutureQuotationPageLeftItemModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.FutureQuotationPageLeftItem;

    public override Widget CreateWidget()
    {
        return new FutureSecurityListWidget();
    }
}
