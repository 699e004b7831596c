/*
 * Registers the related contract grid under its widget key, creating a new
 * RelatedContractGridWidget on each request.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Widgets.SecurityPaintGrid;

namespace GalvaRia.Widgets;

/// <summary>关联合约专属表格模块。</summary>
public sealed class RelatedContractGridModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.RelatedContractGrid;

    public override Widget CreateWidget() => new RelatedContractGridWidget();
}
