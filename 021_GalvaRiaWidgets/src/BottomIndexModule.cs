using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets;

public sealed class BottomIndexModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.BottomIndex;

    /// <summary>
    /// Returns a new widget on every call.
    /// </summary>
    public override Widget CreateWidget()
    {
        return new BottomIndexWidget();
    }
}
