/*
 * Registers the option scan widget key and creates a new OptionScanWidget, passing null.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.OptionScan;

public sealed class OptionScanModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.OptionScan;

    public override Widget CreateWidget()
    {
        return new OptionScanWidget(null);
    }
}
