/*
 * List box whose items are drawn from an FxItemVariant plus an optional FxItemConfig.
 * ApplyItemConfig resolves the pair. Unless both are at their defaults, it installs a template
 * from FxItemTemplateFactory and a container theme based on the FxListBoxItemTheme resource. As
 * each container is prepared, it gets background bindings, typography and size values from the
 * resolved config. It loses them again when cleared, so recycled containers start clean.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Styling;

namespace GalvaRia.UI;

public class FxListBox : ListBox
{
    public static readonly StyledProperty<FxItemVariant> ItemVariantProperty =
        AvaloniaProperty.Register<FxListBox, FxItemVariant>(
            nameof(ItemVariant), FxItemVariant.Default);

    public static readonly StyledProperty<FxItemConfig?> ItemConfigProperty =
        AvaloniaProperty.Register<FxListBox, FxItemConfig?>(
            nameof(ItemConfig));

    /// <summary>
    /// Assigned before the default-case early return in ApplyItemConfig, so containers are still
    /// configured from the variant defaults when the stock template is kept.
    /// </summary>
    private FxItemConfig? _resolvedConfig;

    /// <summary>
    /// A change to either property re-runs the full resolution.
    /// </summary>
    static FxListBox()
    {
        ItemVariantProperty.Changed.AddClassHandler<FxListBox>((lb, _) => lb.ApplyItemConfig());
        ItemConfigProperty.Changed.AddClassHandler<FxListBox>((lb, _) => lb.ApplyItemConfig());
    }

    public FxListBox()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.items.list");
        // Called directly because class handlers fire only on changes, not for the initial default
        // values.
        ApplyItemConfig();
    }

    protected override Type StyleKeyOverride => typeof(ListBox);

    public FxItemVariant ItemVariant
    {
        get => GetValue(ItemVariantProperty);
        set => SetValue(ItemVariantProperty, value);
    }

    public FxItemConfig? ItemConfig
    {
        get => GetValue(ItemConfigProperty);
        set => SetValue(ItemConfigProperty, value);
    }

    private void ApplyItemConfig()
    {
        var resolved = FxItemTemplateFactory.ResolveConfig(ItemVariant, ItemConfig);
        _resolvedConfig = resolved;

        // The plain Default variant with no config keeps the stock ListBox item template and
        // container theme.
        if (ItemVariant == FxItemVariant.Default && ItemConfig == null)
        {
            ItemTemplate = null;
            ClearValue(ItemContainerThemeProperty);
            return;
        }

        // The selection binding inside the template looks for an FxListBoxItem ancestor, and the
        // text takes its typography from the container.
        ItemTemplate = FxItemTemplateFactory.Create(
            resolved,
            "avalonia.items.list.item",
            containerType: typeof(FxListBoxItem));

        var baseTheme = ResourceMap.FindResourceAs<ControlTheme>("FxListBoxItemTheme");
        // A new theme is created on each call; it targets ListBoxItem and is based on the
        // looked-up resource.
        ItemContainerTheme = new ControlTheme(typeof(ListBoxItem))
        {
            BasedOn = baseTheme
        };
    }

    protected override void PrepareContainerForItemOverride(Control container, object? item, int index)
    {
        // Base preparation runs first; the config values are then set locally on the container.
        base.PrepareContainerForItemOverride(container, item, index);
        if (_resolvedConfig != null && container is ListBoxItem lbi)
            ApplyConfigToItemContainer(lbi, _resolvedConfig);
    }

    protected override void ClearContainerForItemOverride(Control container)
    {
        base.ClearContainerForItemOverride(container);
        // Every value that ApplyConfigToItemContainer may set is cleared here, so a recycled
        // container does not keep an earlier config.
        if (container is ListBoxItem lbi)
            ClearConfigFromItemContainer(lbi);
    }

    /// <summary>
    /// 将 FxItemConfig 应用到 ListBoxItem 容器：
    /// 背景色绑定（保留悬停/按下动画）+ 尺寸直接赋值。
    /// </summary>
    private static void ApplyConfigToItemContainer(ListBoxItem container, FxItemConfig config)
    {
        // Passes the config and the five component token keys for the background states to
        // FxItemState.BindBackgrounds.
        FxItemState.BindBackgrounds(container, config,
            FxComponentThemeTokens.BrushKey("avalonia.items.list.item", "background"),
            FxComponentThemeTokens.BrushKey("avalonia.items.list.item", "hoverBackground"),
            FxComponentThemeTokens.BrushKey("avalonia.items.list.item", "pressedBackground"),
            FxComponentThemeTokens.BrushKey("avalonia.items.list.item", "activeBackground"),
            FxComponentThemeTokens.BrushKey("avalonia.items.list.item", "activeHoverBackground"));

        // Each optional key either sets the container value or clears it back to theme and style
        // values, so a container reused with another config never keeps a stale override.
        if (config.FontSizeKey != null)
            container.SetFontSizeKey(config.FontSizeKey);
        else
            container.ClearValue(TemplatedControl.FontSizeProperty);

        // Uses the same rounding and 1 to 1000 clamp as the content view's weight conversion; for
        // example 1200 gives 1000.
        if (config.FontWeightKey != null)
            container.FontWeight = (Avalonia.Media.FontWeight)Math.Clamp(
                (int)Math.Round(ThemeMetricExtension.EvaluateMetricExpression(config.FontWeightKey)), 1, 1000);
        else
            container.ClearValue(TemplatedControl.FontWeightProperty);

        // X sets the left and right padding and Y the top and bottom; either key alone is enough
        // to set both.
        if (config.PaddingXKey != null || config.PaddingYKey != null)
            container.Padding = new Avalonia.Thickness(
                ThemeMetricExtension.EvaluateMetricExpression(config.PaddingXKey ?? ""),
                ThemeMetricExtension.EvaluateMetricExpression(config.PaddingYKey ?? ""));
        else
            container.ClearValue(TemplatedControl.PaddingProperty);

        if (config.CornerRadiusKey != null)
            container.CornerRadius = new Avalonia.CornerRadius(
                ThemeMetricExtension.EvaluateMetricExpression(config.CornerRadiusKey));
        else
            container.ClearValue(TemplatedControl.CornerRadiusProperty);

        // The height key sets a minimum, so taller content can still make the row grow.
        if (config.HeightKey != null)
            container.MinHeight = ThemeMetricExtension.EvaluateMetricExpression(config.HeightKey);
        else
            container.ClearValue(Layoutable.MinHeightProperty);
    }

    private static void ClearConfigFromItemContainer(ListBoxItem container)
    {
        FxItemState.ClearBackgrounds(container);
        container.ClearValue(TemplatedControl.FontSizeProperty);
        container.ClearValue(TemplatedControl.FontWeightProperty);
        container.ClearValue(TemplatedControl.PaddingProperty);
        container.ClearValue(TemplatedControl.CornerRadiusProperty);
        container.ClearValue(Layoutable.MinHeightProperty);
    }
}
