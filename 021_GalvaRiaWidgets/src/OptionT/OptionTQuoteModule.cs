using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.OptionT
{
    /// <summary>
    /// Maps the option T-quote widget key to a new widget.
    /// </summary>
    public sealed class OptionTQuoteModule : ViewableModule
    {
        public override string WidgetKey => WidgetKeys.OptionTQuote;

        public override Widget CreateWidget()
        {
            return new OptionTQuoteWidget();
        }
    }
}
