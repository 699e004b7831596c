/*
 * Lazily walks an Avalonia logical tree depth-first, yielding each matching Control before that
 * control's own descendants.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace GalvaRia.Util;

/// <summary>
/// Avalonia 逻辑树工具类
/// </summary>
public static class LogicTreeHelper
{
    /// <summary>
    /// 查找指定控件树中的所有子级控件
    /// </summary>
    /// <typeparam name="T">目标控件类型</typeparam>
    /// <param name="parent">父级控件</param>
    /// <returns>子级控件集合</returns>
    public static IEnumerable<T> FindLogicalChildren<T>(Control parent) where T : class
    {
        // Checked at enumeration time and at every recursive level. Unloaded subtrees, and
        // children that are not Controls, are skipped with all their descendants.
        if (parent == null || !parent.IsLoaded)
            yield break;

        foreach (ILogical child in parent.GetLogicalChildren())
        {
            if (child is Control c)
            {
                if (child is T match)
                    yield return match;

                foreach (var descendant in FindLogicalChildren<T>(c))
                    yield return descendant;
            }
        }
    }

}
