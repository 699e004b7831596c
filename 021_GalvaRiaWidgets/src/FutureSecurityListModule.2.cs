/*
 * Maps the future security list widget key to a new FutureSecurityListWidget each time it is
 * created.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets
{
    public class FutureSecurityListModule : ViewableModule
    {
        public override string WidgetKey => WidgetKeys.FutureSecurityList;

        public override Widget CreateWidget()
        {
            return new FutureSecurityListWidget();
        }
    }
}
