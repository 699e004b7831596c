/*
 * Registers the overseas contract grid under its widget key, creating a new
 * OverseasContractGridWidget on each request.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Widgets.SecurityPaintGrid;

namespace GalvaRia.Widgets;

/// <summary>海外合约专属表格模块。</summary>
public sealed class OverseasContractGridModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.OverseasContractGrid;

    public override Widget CreateWidget() => new OverseasContractGridWidget();
}
