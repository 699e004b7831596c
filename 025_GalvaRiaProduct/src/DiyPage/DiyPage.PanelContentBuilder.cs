/*
 * Wraps a layout node's widget in a WidgetContainer and prepares the widget before it is shown. A
 * missing widget shows an error placeholder, and a node without a widget key resets transient
 * state instead.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.ServiceBase;
using GalvaRia.UI;

namespace GalvaRia.Product.DiyPage;

internal static class DiyPanelContentBuilder {
    // 构建组件容器（WidgetContainer + Widget 生命周期管理）
    public static Control CreateWidgetContainer(
        DiyLayoutNode node,
        Func<Control?> ensurePanelWidget,
        Action<Control> syncLinkage,
        Action<Control> bindKeyboardElf,
        Action resetTransientState) {
        var widgetKey = node.WidgetKey;
        var container = new WidgetContainer { WidgetKey = widgetKey };

        // An empty key leaves the container without content and calls resetTransientState instead
        // of loading anything.
        if (!string.IsNullOrEmpty(widgetKey)) {
            var widget = ensurePanelWidget();
            if (widget != null) {
                // Linkage and keyboard binding run before the widget is placed into the container.
                ApplyWidgetDefaults(widgetKey, widget);
                syncLinkage(widget);
                bindKeyboardElf(widget);
                container.SetWidgetContent(widget);
            } else {
                // 组件加载失败，显示占位提示
                container.SetWidgetContent(BuildLoadFailedView(widgetKey));
            }
        } else {
            resetTransientState();
        }

        return container;
    }

    private static void ApplyWidgetDefaults(string widgetKey, Control widget) {
    }

    /// <summary>
    /// A centred error-coloured text fills the content row in place of the widget.
    /// </summary>
    private static Control BuildLoadFailedView(string widgetKey) => new FxTextBlock {
        Text = "组件加载失败，Key: " + widgetKey,
        Foreground = Themes.Brushes["Brush.StatusError100"],
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
}
