using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using System.Linq;

namespace GalvaRia.Widgets.Component;

/// <summary>
/// 单选合约场景下的右键菜单项基类（例如”下单”/”修改套利”）。
/// 重要规则：
/// - 菜单点击时不依赖于 SelectedSecurities，因为切换窗口时候之前非活动窗口的
///   KeyDown事件会传递给新的窗口
/// - 菜单作用对象读取优先级：
///   1) 其它菜单项共用的 PaintGrid 窗口菜单事件构造阶段写入 _sec
///   2) 快捷键直接入口 InvokeContextMenu(...) 优先写入 _sec
///   3) 菜单执行时如果 _sec 为空或 bad，再从 SelectedSecurities 最后一个合约做兜底
/// </summary>
public abstract class SingleSecurityMenuItem : BaseSecurityGridMenuItem
{
    private Security? _sec;

    /// <summary>只读属性：优先使用缓存目标，否则退回菜单快照中的最后一个合约。</summary>
    protected Security SelectedSecurity
    {
        get
        {
            // Falls back to the last selected security, or BadSecurity on an empty list, so
            // callers never see null.
            if (_sec == null || Security.IsNullOrBad(_sec))
                return SelectedSecurities.LastOrDefault() ?? Security.BadSecurity;
            return _sec;
        }
    }

    /// <summary>内部方法：供 ContextMenuHandler 
    /// 在构造窗口菜单事件后、触发菜单前注入当前窗口的缓存目标。</summary>
    internal void SetSecurity(Security? sec) => _sec = sec;

    protected SingleSecurityMenuItem(string headerTextKey, string inputGestureText = "") : base(headerTextKey, inputGestureText)
    {
    }

    protected override bool CanExecuteAction()
    {
        // Unlike the base, this checks the resolved single security, so a valid injected target
        // works even with an empty selection.
        return !Security.IsNullOrBad(SelectedSecurity);
    }
}
