/*
 * Binds a tree view and its items to the same advanced tree component key. Each class overrides
 * the style key so Avalonia still applies the base TreeView or TreeViewItem styles.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>组件主题绑定的树视图控件</summary>
public class FxTreeView : TreeView
{
    public FxTreeView()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.advanced.tree");
    }

    protected override System.Type StyleKeyOverride => typeof(TreeView);
}

/// <summary>组件主题绑定的树视图项控件</summary>
public class FxTreeViewItem : TreeViewItem
{
    public FxTreeViewItem()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.advanced.tree");
    }

    protected override System.Type StyleKeyOverride => typeof(TreeViewItem);
}
