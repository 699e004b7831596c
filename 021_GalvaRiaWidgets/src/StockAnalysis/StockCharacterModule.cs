/*
 * Binds the StockCharacter widget key to a factory that builds a new StockCharacterWidget on every
 * CreateWidget call.
 */
using GalvaRia.Business.Layout;
using GalvaRia.Business;

namespace GalvaRia.Widgets.StockAnalysis;

public sealed class StockCharacterModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.StockCharacter;

    public override Widget CreateWidget() => new StockCharacterWidget();
}
