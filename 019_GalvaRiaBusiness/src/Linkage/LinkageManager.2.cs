/*
 * Keeps process-wide lists of widgets taking part in time, account and product-class linkage, and
 * forwards each change to the registered widgets in the same group. Time changes must also match
 * the layout scope, which GetLayoutScopeHashCode finds by walking up to the enclosing IDiyPage.
 * Widgets stay registered until removed or ClearAll runs; leaving the visual tree does not drop
 * them.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using GalvaRia.Interface.DiyPage;
using System;
using System.Collections.Generic;

namespace GalvaRia.Business.Linkage
{
    /// <summary>
    /// 联动管理器（单例）
    /// 负责注册/注销联动控件，将事件广播给所有符合条件的控件
    /// </summary>
    public sealed class LinkageManager
    {
        private static readonly object _lock = new();

        private static LinkageManager? _instance;
        public static LinkageManager Instance
        {
            get
            {
                // Double-checked creation: the lock is taken only while no instance exists, and
                // ??= inside it stops two threads from each creating one.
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

        private readonly List<ITimeLinkage> _timeLinkList = new();
        private readonly List<IAccountLinkage> _accountLinkList = new();
        private readonly List<IProductClassLinkage> _productClassLinkList = new();

        private LinkageManager() { }

        #region 时间联动

        public void RegisterTimeLink(ITimeLinkage widget)
        {
            // A time widget is accepted only if it is a Control already attached to a TopLevel.
            // One registered before it is attached is silently ignored and gets no changes;
            // duplicates are skipped.
            if (widget != null && widget is Control control && TopLevel.GetTopLevel(control) != null)
            {
                if (!_timeLinkList.Contains(widget))
                {
                    _timeLinkList.Add(widget);
                }
            }
        }

        public void RemoveTimeLink(ITimeLinkage widget)
        {
            _timeLinkList.Remove(widget);
        }

        #endregion

        #region 账户联动

        public void RegisterAccountLink(IAccountLinkage widget)
        {
            // Account and product-class widgets get no visual-tree check, only null and duplicate
            // filtering.
            if (widget != null && !_accountLinkList.Contains(widget))
            {
                _accountLinkList.Add(widget);
            }
        }

        public void RemoveAccountLink(IAccountLinkage widget)
        {
            _accountLinkList.Remove(widget);
        }

        #endregion

        #region 产品大类联动

        public void RegisterProductClassLink(IProductClassLinkage widget)
        {
            if (widget != null && !_productClassLinkList.Contains(widget))
            {
                _productClassLinkList.Add(widget);
            }
        }

        public void RemoveProductClassLink(IProductClassLinkage widget)
        {
            _productClassLinkList.Remove(widget);
        }

        #endregion

        #region 广播

        /// <summary>
        /// 广播时间变化事件（DiyGroupId + LayoutId 双重匹配）
        /// </summary>
        public void BroadcastTimeChanged(TimeLinkageParam param)
        {
            if (param == null) return;

            // Handlers must not register or remove time links during this loop, since changing a
            // List while foreach enumerates it throws InvalidOperationException.
            foreach (var item in _timeLinkList)
            {
                var linkParam = item.GetLinkageParam();
                // Both the DiyGroupId and the layout scope must match, so the same group on a
                // different page is not updated.
                if (linkParam.IsSameGroup(param.DiyGroupId) &&
                    linkParam.IsSameLayoutScope(param.LayoutScopeHashCode))
                {
                    item.OnTimeChanged(param);
                }
            }
        }

        /// <summary>
        /// 广播账户变化事件（按 DiyGroupId 匹配）
        /// </summary>
        public void BroadcastAccountChanged(AccountLinkageParam param)
        {
            if (param == null) return;

            foreach (var item in _accountLinkList)
            {
                if (item.GetLinkageParam().IsSameGroup(param.DiyGroupId))
                {
                    item.OnAccountChanged(param);
                }
            }
        }

        /// <summary>
        /// 广播产品大类变化事件（按 DiyGroupId 匹配）
        /// </summary>
        public void BroadcastProductClassChanged(ProductClassLinkageParam param)
        {
            if (param == null) return;

            foreach (var item in _productClassLinkList)
            {
                if (item.GetLinkageParam().IsSameGroup(param.DiyGroupId))
                {
                    item.OnProductClassChanged(param);
                }
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 从控件的 VisualTree 向上查找所在 DiyPage 的 LayoutId
        /// </summary>
        public static int GetLayoutScopeHashCode(Control control)
        {
            if (control == null) return -1;
            // The search starts at the parent, so the control itself is not checked. -1 means a
            // null control or no IDiyPage ancestor.
            Avalonia.Visual? parent = control.GetVisualParent();
            while (parent != null)
            {
                if (parent is IDiyPage diyPage)
                    return diyPage.GetLayoutScopeHashCode();
                parent = parent.GetVisualParent();
            }
            return -1;
        }

        public void ClearAll()
        {
            _timeLinkList.Clear();
            _accountLinkList.Clear();
            _productClassLinkList.Clear();
        }

        #endregion
    }
}
