using Avalonia;
using GalvaRia.Model.CloudWarn;
using GalvaRia.Model;
using GalvaRia.Model.Source;

namespace GalvaRia.Interface.DiyPage;

/// <summary>
/// 板块类型枚举
/// </summary>
public enum WidgetGroupType
{
    /// <summary>普通股票</summary>
    DefaultType = 0,

    /// <summary>内盘品种</summary>
    InnerGroup = 1,
}

/// <summary>
/// 账户联动接口
/// 实现此接口的面板组件可响应账户切换事件
/// </summary>
public interface IAccountLinkage
{
    /// <summary>
    /// 当关联账户切换时调用
    /// </summary>
    void OnAccountChanged(AccountLinkageParam param);

    /// <summary>
    /// 获取当前组件的联动参数
    /// </summary>
    DiyGroupLinkageParam GetLinkageParam();
}

/// <summary>
/// 品种分类联动接口
/// 实现此接口的面板组件可响应板块切换事件
/// </summary>
public interface IProductClassLinkage
{
    /// <summary>
    /// 当当前品种分类/板块切换时调用
    /// </summary>
    void OnProductClassChanged(ProductClassLinkageParam param);

    /// <summary>
    /// 获取当前组件的联动参数
    /// </summary>
    DiyGroupLinkageParam GetLinkageParam();
}

/// <summary>
/// 时间联动接口
/// 与 IProductClassLinkage 平行
/// </summary>
public interface ITimeLinkage
{
    /// <summary>
    /// 当时间区间切换时调用
    /// </summary>
    void OnTimeChanged(TimeLinkageParam param);

    /// <summary>
    /// 获取当前组件的时间联动参数
    /// </summary>
    DiyGroupLinkageParam GetLinkageParam();
}
