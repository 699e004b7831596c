/*
 * Releases the resources of a control subtree when it is torn down, handling children before their
 * parent. A control that implements IControlLifecycleBoundary releases its own subtree, and the
 * walk does not go below it. A Widget has its feed stopped and is then disposed, and any other
 * IDisposable control is disposed. Each failure is logged, so the walk goes on to the remaining
 * controls.
 */
namespace GalvaRia.Business.Layout
{
    using Avalonia.Controls;
    using Avalonia.VisualTree;
    using GalvaRia.Interface;
    using GalvaRia.Logging;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 控件子树销毁时统一释放资源。
    /// </summary>
    public static class WidgetLifecycleDisposer
    {
        public static void DisposeTree(Control? root)
        {
            if (root is null)
            {
                return;
            }

            // Reference equality keeps distinct controls apart even if a control overrides Equals.
            DisposeTreeCore(root, new HashSet<Control>(ReferenceEqualityComparer.Instance));
        }

        private static void DisposeTreeCore(Control control, HashSet<Control> visited)
        {
            // A control already visited is skipped, so none is released twice in one call.
            if (!visited.Add(control))
            {
                return;
            }

            if (control is IControlLifecycleBoundary boundary)
            {
                try
                {
                    boundary.ReleaseControlTree();
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"WidgetLifecycleDisposer.ReleaseControlTree failed: control={control.GetType().Name}, ex={ex}");
                }

                // The boundary owns its subtree, so neither its children nor the control itself
                // are handled here.
                return;
            }

            // The children are copied first, so the loop works on a fixed list even if disposal
            // changes the visual tree.
            var children = control.GetVisualChildren().ToArray();
            foreach (var child in children)
            {
                if (child is Control childControl)
                {
                    DisposeTreeCore(childControl, visited);
                }
            }

            // Widget 先停止并释放自己的行情/事件资源。
            try
            {
                if (control is Widget widget)
                {
                    // An exception from either call is caught below and logged for this control
                    // only.
                    widget.StopDataFeed();
                    widget.Dispose();
                }
                else if (control is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"WidgetLifecycleDisposer.DisposeTree failed: control={control.GetType().Name}, ex={ex}");
            }
        }
    }
}
