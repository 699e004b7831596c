using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.ForexOverview;

/// <summary>
/// 外汇概览模块，负责向 Host 注册对应的 Widget。
/// </summary>
public sealed class ForexOverviewModule : ViewableModule
{
    /// <summary>
    /// The host matches this key to the widget the module creates.
    /// </summary>
    public override string WidgetKey => WidgetKeys.ForexOverview;

    /// <summary>
    /// 创建独立的外汇概览 Widget。
    /// </summary>
    public override Widget CreateWidget()
    {
        // Every call returns a new instance; widgets are not shared.
        return new ForexOverviewWidget();
    }
}
