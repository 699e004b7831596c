/*
 * Provides the templated popup surface of a context menu. It owns a vertical StackPanel for the
 * items and places it in the template's PART_ItemsPresenter once the template is applied.
 * ApplyTheme reads width, vertical padding, corner radius, border, background and a drop shadow
 * from the current variant's component tokens, falling back to fixed numbers or shared brush keys.
 * ApplyTheme runs at construction, on Variant changes and through the theme-token binding keyed by
 * ThemeDependencyKeys.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalvaRia.UI;

public class FxContextMenuSurface : TemplatedControl
{
    /// <summary>
    /// Holds the shadow that ApplyTheme computes: medium shadow keys for the submenu variant, large
    /// ones for the other variants.
    /// </summary>
    public static readonly StyledProperty<BoxShadows> BoxShadowProperty =
        AvaloniaProperty.Register<FxContextMenuSurface, BoxShadows>(nameof(BoxShadow));

    private const string PartItemsPresenter = "PART_ItemsPresenter";
    private FxContextMenuVariant _variant;

    public FxContextMenuSurface(FxContextMenuVariant variant = FxContextMenuVariant.Transparent)
    {
        // 菜单结构由固定 Surface 本体持有，避免外部再塞入第二层 Panel 或 Border。
        ItemsPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Tab cycling wraps focus from the last item back to the first instead of leaving the
        // menu.
        KeyboardNavigation.SetTabNavigation(ItemsPanel, KeyboardNavigationMode.Cycle);
        BorderThickness = new Thickness(0.5);
        Focusable = false;
        _variant = variant;
        FxComponentThemeBinder.Bind(this, FxContextMenuVariants.GetComponentKey(_variant));
        this.BindThemeTokens(ApplyTheme, ThemeDependencyKeys);
        ApplyTheme();
    }

    public BoxShadows BoxShadow
    {
        get => GetValue(BoxShadowProperty);
        set => SetValue(BoxShadowProperty, value);
    }

    public StackPanel ItemsPanel { get; }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // If the template has no ContentPresenter named PART_ItemsPresenter, the items panel is
        // never placed and the menu shows no items.
        if (e.NameScope.Find<ContentPresenter>(PartItemsPresenter) is { } itemsPresenter)
        {
            itemsPresenter.Content = ItemsPanel;
        }
    }

    public FxContextMenuVariant Variant
    {
        get => _variant;
        set
        {
            if (_variant == value)
            {
                return;
            }

            _variant = value;
            // A Variant change rebinds the component key and reapplies the theme at once, without
            // waiting for a token change.
            FxComponentThemeBinder.SetComponentKey(this, FxContextMenuVariants.GetComponentKey(_variant));
            ApplyTheme();
        }
    }

    private void ApplyTheme()
    {
        var componentKey = FxContextMenuVariants.GetComponentKey(_variant);
        var width = ResolveMetric(componentKey, "Width", 168d);
        // When the token evaluates to zero or less, submenus fall back to 2 of vertical padding
        // and top-level menus to 4.
        var paddingY = ResolveMetric(componentKey, "Padding.Y", _variant == FxContextMenuVariant.TransparentSubmenu ? 2d : 4d);
        var cornerRadius = ResolveMetric(componentKey, "Radius.Medium", 6d);
        _ = ResolveMetric(componentKey, "blurBackground", 48d);

        Width = width;
        // Width and MinWidth are set together, so the surface keeps the metric width (168 by
        // default) instead of shrinking to fit its items.
        MinWidth = width;
        Padding = new Thickness(0, paddingY);
        CornerRadius = new CornerRadius(cornerRadius);
        // Each brush tries the component token, then a shared theme key, then transparent; for
        // example, a missing border token resolves to Brush.Border12.
        BorderBrush = ResolveBrush(componentKey, "border", "Brush.Border12", Brushes.Transparent);
        Background = ResolveBrush(componentKey, "background", "Brush.Menu.Background", Brushes.Transparent);

        var isSubmenu = _variant == FxContextMenuVariant.TransparentSubmenu;
        var shadowColorKey = isSubmenu ? "ShadowMdColor" : "ShadowLgColor";
        var shadowOffsetKey = isSubmenu ? ComponentMetricKeys.ShadowMdOffsetY : ComponentMetricKeys.ShadowLgOffsetY;
        var shadowBlurKey = isSubmenu ? ComponentMetricKeys.ShadowMdBlur : ComponentMetricKeys.ShadowLgBlur;

        // A missing shadow colour yields a transparent shadow rather than an error.
        var shadowColor = ResourceMap.TryFindResourceQuiet<Color>(shadowColorKey, out var value)
            ? value
            : Colors.Transparent;
        // Offset and blur fall back to 6 and 16 for submenus, and to 12 and 32 for the other
        // variants.
        BoxShadow = new BoxShadows(new BoxShadow
        {
            OffsetY = ResolveMetricResource(shadowOffsetKey, isSubmenu ? 6d : 12d),
            Blur = ResolveMetricResource(shadowBlurKey, isSubmenu ? 16d : 32d),
            Color = shadowColor
        });
    }

    private static double ResolveMetric(string componentKey, string propertyName, double fallback)
    {
        var value = ThemeMetricExtension.EvaluateMetricExpression(
            FxComponentThemeTokens.MetricKey(componentKey, propertyName));
        return value > 0 ? value : fallback;
    }

    /// <summary>
    /// Unlike ResolveMetric, this evaluates the key exactly as given, without component scoping,
    /// which matches the shared shadow metric keys.
    /// </summary>
    private static double ResolveMetricResource(string resourceKey, double fallback)
    {
        var value = ThemeMetricExtension.EvaluateMetricExpression(resourceKey);
        return value > 0 ? value : fallback;
    }

    private static IBrush ResolveBrush(
        string componentKey,
        string propertyName,
        string fallbackBrushKey,
        IBrush fallback)
    {
        return ResourceMap.FindResourceAs<IBrush>(FxComponentThemeTokens.BrushKey(componentKey, propertyName))
               ?? ResourceMap.FindResourceAs<IBrush>(fallbackBrushKey)
               ?? fallback;
    }

    // Token 变更时会触发这里的 ApplyTheme；这些 key 覆盖菜单背景/边界/阴影/尺寸/blur 的可变 token。
    // 若 ApplyTheme 新增读取的 key，必须同步登记，否则主题变更时菜单不会刷新。
    private static readonly string[] ThemeDependencyKeys =
    {
        FxComponentThemeTokens.BrushKey("avalonia.popup.contextMenu.transparent", "background"),
        FxComponentThemeTokens.BrushKey("avalonia.popup.contextMenu.transparent", "border"),
        FxComponentThemeTokens.BrushKey("avalonia.popup.contextMenu.transparent.submenu", "background"),
        FxComponentThemeTokens.BrushKey("avalonia.popup.contextMenu.transparent.submenu", "border"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent", "Width"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent", "Padding.Y"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent", "Radius.Medium"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent", "blurBackground"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent.submenu", "Width"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent.submenu", "Padding.Y"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent.submenu", "Radius.Medium"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent.submenu", "blurBackground"),
        "ShadowMdColor",
        "ShadowLgColor",
        ComponentMetricKeys.ShadowMdOffsetY,
        ComponentMetricKeys.ShadowMdBlur,
        ComponentMetricKeys.ShadowLgOffsetY,
        ComponentMetricKeys.ShadowLgBlur
    };
}
