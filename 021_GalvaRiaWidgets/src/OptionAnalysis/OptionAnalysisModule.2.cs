/*
 * Registers the option analysis widget under its key; each CreateWidget call returns a new widget
 * built with null.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.OptionAnalysis;

public sealed class OptionAnalysisModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.OptionAnalysis;

    public override Widget CreateWidget()
    {
        return new OptionAnalysisWidget(null);
    }
}
