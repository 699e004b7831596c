using Avalonia.Controls;

namespace GalvaRia.Business.Layout;

/// <summary>
/// Concrete subclasses need a public parameterless constructor so the module scan can instantiate
/// them. An empty WidgetKey keeps a class out of the scan.
/// </summary>
public abstract class ViewableModule
{
    public abstract Widget CreateWidget();

    /// <summary>
    /// 模块注册时扫描到的真实标识。DiyPage 还原时优先使用这里，不要从类名推导 UI key。
    /// </summary>
    public virtual string WidgetKey => string.Empty;

    /// <summary>
    /// 带有布局中保存的 Widget 配置时会走这里；需要恢复配置的模块可以重写。
    /// 默认行为兼容旧模块：退回无参构造的实例。
    /// </summary>
    public virtual Widget CreateWidget(string? widgetConfigJson) => CreateWidget();

    /// <summary>
    /// 创建模块的数据层对象（非 UI 控件）。
    /// Component 模块可通过此方法暴露 P/Invoke 封装、数据获取器等非 Widget 实例。
    /// 默认返回 null，由需要的子模块重写。
    /// </summary>
    public virtual object? CreateObject() => null;
}
