/*
 * Lazily walks an Avalonia control's logical tree depth-first, yielding each descendant Control
 * that is a T, a parent before its children.
 */
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace GalvaRia.Util
{
    /// <summary>
    /// 逻辑树帮助类
    /// </summary>
    public static class LogicTreeHelper
    {
        /// <summary>
        /// 从逻辑树中递归查找指定类型的子元素，仅遍历已加载的控件
        /// </summary>
        public static IEnumerable<T> FindLogicalChildren<T>(Control parent) where T : class
        {
            if (parent != null)
            {
                // An unloaded parent yields nothing, but an unloaded child is still yielded by its
                // parent's loop; only that child's own subtree is skipped.
                if (!parent.IsLoaded)
                    yield break;
                foreach (var item in parent.GetLogicalChildren())
                {
                    if (item is Control)
                    {
                        if (item is T result)
                            yield return result;
                        foreach (var child in FindLogicalChildren<T>((item as Control)!))
                            yield return child;
                    }
                }
            }
        }
    }
}
