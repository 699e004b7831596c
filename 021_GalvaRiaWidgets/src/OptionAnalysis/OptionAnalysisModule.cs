using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.OptionAnalysis;

/// <summary>可停靠于布局的期权分析组件模块。</summary>
public sealed class OptionAnalysisModule : ViewableModule
{
    /// <summary>组件配置键。         </summary>
    public override string WidgetKey => WidgetKeys.OptionAnalysis;

    /// <summary>创建布局组件实例。     </summary>
    public override Widget CreateWidget() => new OptionAnalysisWidget();
}
