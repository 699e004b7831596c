/*
 * Registers the temporary option quote widget under its widget key. Each request creates a fresh
 * TemporaryOptionQuoteWidget.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.OptionT
{
    public sealed class TemporaryOptionQuoteModule : ViewableModule
    {
        public override string WidgetKey => WidgetKeys.TemporaryOptionQuote;

        public override Widget CreateWidget()
        {
            return new TemporaryOptionQuoteWidget();
        }
    }
}
