/*
 * Keeps three registries of widgets that follow shared time, account or product-class changes, and
 * sends each change to the registered widgets in the same linkage group. Time changes also go only
 * to widgets in the same layout scope, found by walking up the visual tree to the enclosing
 * IDiyPage. The single instance is created on first use; the lists themselves are read and changed
 * without a lock.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using GalvaRia.Business.Managers;
using GalvaRia.Interface.DiyPage;
using System.Collections.Generic;

namespace GalvaRia.Business.Linkage;

/// <summary>
/// 时间/账户/产品类型联动管理器（单例）。
/// </summary>
public sealed class LinkageManager
{
    private static readonly object _lock = new();
    private static LinkageManager? _instance;

    public static LinkageManager Instance
    {
        get
        {
            // Double-checked creation: the lock is taken only while the instance is still null.
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= new LinkageManager();
                }
            }
            return _instance;
        }
    }

    private readonly List<ITimeLinkage>         _timeLinkList         = new();
    private readonly List<IAccountLinkage>      _accountLinkList      = new();
    private readonly List<IProductClassLinkage> _productClassLinkList = new();

    private LinkageManager() { }

    // ---- Time linkage ----

    public void RegisterTimeLink(ITimeLinkage widget)
    {
        // A time widget is added only if it is already attached to a TopLevel, so one registered
        // before attachment is not kept; each registry ignores duplicates.
        if (widget is not null && TopLevel.GetTopLevel(widget as Control) is not null && !_timeLinkList.Contains(widget))
            _timeLinkList.Add(widget);
    }

    public void RemoveTimeLink(ITimeLinkage widget) => _timeLinkList.Remove(widget);

    // ---- Account linkage ----

    public void RegisterAccountLink(IAccountLinkage widget)
    {
        if (widget is not null && !_accountLinkList.Contains(widget))
            _accountLinkList.Add(widget);
    }

    public void RemoveAccountLink(IAccountLinkage widget) => _accountLinkList.Remove(widget);

    // ---- Product class linkage ----

    public void RegisterProductClassLink(IProductClassLinkage widget)
    {
        if (widget is not null && !_productClassLinkList.Contains(widget))
            _productClassLinkList.Add(widget);
    }

    public void RemoveProductClassLink(IProductClassLinkage widget) => _productClassLinkList.Remove(widget);

    // ---- Broadcast ----

    public void BroadcastTimeChanged(TimeLinkageParam param)
    {
        if (param is null) return;
        // Handlers must not register or remove time links during this loop, since changing a List
        // while foreach walks it throws InvalidOperationException.
        foreach (var w in _timeLinkList)
        {
            var p = w.GetLinkageParam();
            if (p.IsSameGroup(param.DiyGroupId) && p.IsSameLayoutScope(param.LayoutScopeHashCode))
                w.OnTimeChanged(param);
        }
    }

    public void BroadcastAccountChanged(AccountLinkageParam param)
    {
        if (param is null) return;
        foreach (var w in _accountLinkList)
        {
            if (w.GetLinkageParam().IsSameGroup(param.DiyGroupId))
                w.OnAccountChanged(param);
        }
    }

    public void BroadcastProductClassChanged(ProductClassLinkageParam param)
    {
        if (param is null) return;
        foreach (var w in _productClassLinkList)
        {
            if (w.GetLinkageParam().IsSameGroup(param.DiyGroupId))
                w.OnProductClassChanged(param);
        }
    }

    // ---- Layout scope ----

    public static int GetLayoutScopeHashCode(Control? control)
    {
        // The search starts at the parent, not the control itself, and -1 comes back for a null
        // control or when no IDiyPage ancestor exists.
        if (control is null) return -1;
        var parent = control.GetVisualParent();
        while (parent is not null)
        {
            if (parent is IDiyPage diy)
                return diy.GetLayoutScopeHashCode();
            parent = parent.GetVisualParent();
        }
        return -1;
    }

    // ---- 清理 ----

    public void ClearAll()
    {
        _timeLinkList.Clear();
        _accountLinkList.Clear();
        _productClassLinkList.Clear();
    }
}
