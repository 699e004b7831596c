using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Widgets.News;

namespace GalvaRia.Widgets
{
/// <summary>
/// 个股研究资讯 Widget 的模块入口，复用通用 StockInformationList，
/// 启用定时加载，InfoType = 14342（个股研究）。
/// </summary>
public sealed class StockResearchModule : ViewableModule
{
    /// <summary>
    /// 获取 widget 标识，对应 WidgetKeys.StockResearch.
    /// </summary>
    public override string WidgetKey => WidgetKeys.StockResearch;

    /// <summary>
    /// 创建个股研究资讯 Widget（InfoType 14342）。
    /// </summary>
    public override Business.Layout.Widget CreateWidget() =>
        new StockInformationList((InfoType)14342, research: true);
}
}
