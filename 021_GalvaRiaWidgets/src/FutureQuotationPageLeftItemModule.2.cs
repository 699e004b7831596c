/*
 * Maps the future quotation page left item key to a FutureSecurityListWidget, the same widget type
 * that FutureSecurityListModule creates.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets
{
    public class FutureQuotationPageLeftItemModule : ViewableModule
    {
        public override string WidgetKey => WidgetKeys.FutureQuotationPageLeftItem;

        public override Widget CreateWidget()
        {
            return new FutureSecurityListWidget();
        }
    }
}
