/*
 * Defines theme-bound Avalonia controls for plain content and context menus, plus a fluent builder
 * for menus. Each menu control maps its variant to a component key through FxContextMenuVariants
 * and hands it to FxComponentThemeBinder: it calls Bind while the control lacks the "fx-control"
 * class and SetComponentKey once it has it. A context menu pushes its own variant to its
 * FxMenuItem children. Each menu item maps its variant to a submenu variant and pushes that
 * further down, but it skips any child whose Variant was set explicitly. For the transparent
 * submenu variant, a menu item styles the Border inside its popup from theme tokens with numeric
 * fallbacks. Each time the popup opens, the item flips the sign of the horizontal gap to match the
 * side the popup actually opened on.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace  GalvaRia.UI;

/// <summary>
/// 组件度量 token 定义 · 组件 Key + 属性名 → 资源 Key，附回退度量 Key 与回退值。
/// </summary>
public readonly record struct FxComponentMetricTokenDefinition(
    string ComponentKey,
    string PropertyName,
    string ResourceKey,
    string FallbackMetricKey,
    double FallbackValue);

/// <summary>
/// Maps a component key and property name to a resource key, with a fallback font family key;
/// unlike the metric definition it has no literal fallback value.
/// </summary>
public readonly record struct FxComponentFontFamilyTokenDefinition(
    string ComponentKey,
    string PropertyName,
    string ResourceKey,
    string FallbackFontFamilyKey);

/// <summary>
/// Content Control · 绑定组件主题 · 沿用 <see cref="ContentControl"/> 样式 Key。
/// </summary>
public class FxContentControl : ContentControl
{
    public FxContentControl()
    {
        // Binds under a fixed component key; there is no variant, so no rebinding happens later.
        FxComponentThemeBinder.Bind(this, "avalonia.content.contentControl");
    }

    /// <summary>
    /// Reusing the ContentControl style key lets this control pick up ContentControl's existing
    /// theme without a dedicated one.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ContentControl);
}

/// <summary>
/// 通用菜单项 · 继承 <see cref="MenuItem"/> · 用户可选 Variant 切换变体样式。
/// <para>
/// Variant = Default → 导航菜单样式
/// Variant = Transparent → 透明菜单
/// Variant = TransparentSubmenu → 透明子菜单
/// </para>
/// </summary>
public class FxMenuItem : MenuItem
{
    /// <summary>
    /// Any change goes through OnPropertyChanged, which records it as explicit unless
    /// ApplyInheritedVariant is the one setting it.
    /// </summary>
    public static readonly StyledProperty<FxContextMenuVariant> VariantProperty =
        AvaloniaProperty.Register<FxMenuItem, FxContextMenuVariant>(nameof(Variant));

    /// <summary>
    /// Added by CreatePanelHost so styles can target menu items that host arbitrary panels instead
    /// of text.
    /// </summary>
    public const string PanelHostClass = "fx-context-menu-panel-host";
    public const string SeparatorHostClass = "fx-context-menu-separator-host";

    // bind 期依赖清单：所有读 ThemeMetricExtension 的 popup 子菜单字面量 key。
    private static readonly string[] SubmenuSurfaceThemeDependencyKeys =
    {
        FxComponentThemeTokens.BrushKey("avalonia.popup.contextMenu.transparent.submenu", "background"),
        FxComponentThemeTokens.BrushKey("avalonia.popup.contextMenu.transparent.submenu", "border"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent.submenu", "Width"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent.submenu", "Padding.Y"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent.submenu", "Radius.Medium"),
        FxComponentThemeTokens.MetricKey("avalonia.popup.contextMenu.transparent.submenu", "Gap"),
        "ShadowMdColor",
        ComponentMetricKeys.ShadowMdOffsetY,
        ComponentMetricKeys.ShadowMdBlur
    };

    /// <summary>
    /// True only while ApplyInheritedVariant sets the value, so the resulting property change is
    /// not mistaken for a caller's choice.
    /// </summary>
    private bool _isApplyingInheritedVariant;
    /// <summary>
    /// Once true it never resets, and inherited variants from the parent are ignored from then on,
    /// including those set through an object initializer.
    /// </summary>
    private bool _hasExplicitVariant;
    /// <summary>
    /// The PART_Popup of the current template; its Opened handler is moved whenever the template is
    /// reapplied.
    /// </summary>
    private Popup? _submenuPopup;
    /// <summary>
    /// Gap resolved by the last surface pass; it is 0 for non-transparent submenus, which turns off
    /// the side adjustment.
    /// </summary>
    private double _submenuHorizontalGap;

    /// <summary>
    /// 内容驱动宽度 · 由调用方在构建子菜单前显式设置 · 子菜单 Popup 不再设置 token 宽度，改为内容驱动。
    /// </summary>
    public bool SubmenuContentDrivenWidth { get; set; }

    public FxMenuItem()
    {
        // Runs before any Variant is assigned, so every item starts bound to the key of the enum's
        // default value.
        ApplyVariant();
        this.BindThemeTokens(ApplySubmenuPopupSurface, SubmenuSurfaceThemeDependencyKeys);

        // Items added later, such as those from FxContextMenuBuilder.AddSubmenu, then receive the
        // inherited variant as soon as they arrive.
        if (Items is System.Collections.Specialized.INotifyCollectionChanged observableItems)
        {
            observableItems.CollectionChanged += (_, _) => ApplySubmenuItemVariants();
        }
    }

    public FxContextMenuVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(MenuItem);

    /// <summary>
    /// StaysOpenOnClick keeps the menu open while the user works with the hosted control, and
    /// zeroed padding and minimum sizes let the content set its own size.
    /// </summary>
    public static FxMenuItem CreatePanelHost(Control content)
    {
        var host = new FxMenuItem
        {
            Header = content,
            StaysOpenOnClick = true,
            Padding = new Thickness(0),
            MinHeight = 0,
            MinWidth = 0
        };
        host.Classes.Add(PanelHostClass);
        return host;
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Detaches from the previous template's popup first; otherwise a replaced popup would keep
        // calling back into this item.
        if (_submenuPopup is not null)
        {
            _submenuPopup.Opened -= OnSubmenuPopupOpened;
        }

        _submenuPopup = e.NameScope.Find<Popup>("PART_Popup");
        if (_submenuPopup is not null)
        {
            _submenuPopup.Opened += OnSubmenuPopupOpened;
        }

        // Applied right away because the Border may already exist, not only on the first Opened.
        ApplySubmenuPopupSurface();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == VariantProperty)
        {
            if (!_isApplyingInheritedVariant)
            {
                _hasExplicitVariant = true;
            }

            ApplyVariant();
        }
    }

    internal void ApplyInheritedVariant(FxContextMenuVariant variant)
    {
        if (_hasExplicitVariant)
        {
            return;
        }

        _isApplyingInheritedVariant = true;
        try
        {
            SetCurrentValue(VariantProperty, variant);
        }
        finally
        {
            _isApplyingInheritedVariant = false;
        }

        // Pushed here as well because SetCurrentValue with an unchanged value may raise no
        // property change, and the children must still be updated.
        ApplySubmenuItemVariants();
    }

    /// <summary>
    /// For example, Transparent resolves to "avalonia.popup.contextMenu.transparent". Before
    /// "fx-control" is present the item is only bound; afterwards the key is swapped and the
    /// children and popup are refreshed.
    /// </summary>
    private void ApplyVariant()
    {
        var componentKey = FxContextMenuVariants.GetComponentKey(Variant);
        if (!Classes.Contains("fx-control"))
        {
            FxComponentThemeBinder.Bind(this, componentKey);
            return;
        }

        FxComponentThemeBinder.SetComponentKey(this, componentKey);
        ApplySubmenuItemVariants();
        ApplySubmenuPopupSurface();
    }

    /// <summary>
    /// Children get the mapped variant: Transparent or TransparentSubmenu gives TransparentSubmenu,
    /// and anything else gives Default.
    /// </summary>
    private void ApplySubmenuItemVariants()
    {
        var inheritedVariant = FxContextMenuVariants.GetInheritedSubmenuVariant(Variant);
        foreach (var item in Items)
        {
            if (item is FxMenuItem menuItem)
            {
                menuItem.ApplyInheritedVariant(inheritedVariant);
            }
        }
    }

    private void OnSubmenuPopupOpened(object? sender, EventArgs e)
    {
        ApplySubmenuPopupSurface();
        // The surface pass runs first because it resets HorizontalOffset to the positive gap,
        // which the side check then corrects.
        AdjustSubmenuOffsetForActualSide();
    }

    /// <summary>
    /// Styles the popup that shows this item's children, so it uses the variant those children
    /// inherit rather than this item's own. Until the template provides a popup whose Child is a
    /// Border, it does nothing.
    /// </summary>
    private void ApplySubmenuPopupSurface()
    {
        if (_submenuPopup?.Child is not Border popupBorder)
        {
            return;
        }

        var variant = FxContextMenuVariants.GetInheritedSubmenuVariant(Variant);
        if (variant != FxContextMenuVariant.TransparentSubmenu)
        {
            _submenuHorizontalGap = 0;
            ClearSubmenuPopupSurface(popupBorder);
            return;
        }

        var componentKey = FxContextMenuVariants.GetComponentKey(variant);
        // A token that evaluates to 0 or below counts as missing, so the fallbacks are 168 wide, 2
        // vertical padding and 6 radius.
        var submenuWidth = ResolveContextMenuMetric(componentKey, "Width", 168);
        var submenuPadding = ResolveContextMenuMetric(componentKey, "Padding.Y", 2);
        var submenuRadius = ResolveContextMenuMetric(componentKey, "Radius.Medium", 6);
        // The gap falls back to the GapXs resource and then to 4.
        var gap = ResolveContextMenuMetric(
            componentKey,
            "Gap",
            ResolveMetricResource(ComponentMetricKeys.GapXs, 4));
        _submenuHorizontalGap = gap;

        // Clearing both values lets the popup measure its items; otherwise Width and MinWidth are
        // both set to the token width, which fixes the popup at that width.
        if (SubmenuContentDrivenWidth)
        {
            // 内容驱动宽度：不显式设置 Width / MinWidth · 让 MenuItem Popup 测量内部 items 后自然收缩
            popupBorder.ClearValue(Layoutable.WidthProperty);
            popupBorder.ClearValue(Layoutable.MinWidthProperty);
        }
        else
        {
            FxComponentThemeBinder.ApplyComponentDefault(popupBorder, Layoutable.WidthProperty, submenuWidth);
            FxComponentThemeBinder.ApplyComponentDefault(popupBorder, Layoutable.MinWidthProperty, submenuWidth);
        }

        // Padding is vertical only: Thickness(0, 2) with the fallback value.
        FxComponentThemeBinder.ApplyComponentDefault(
            popupBorder,
            Decorator.PaddingProperty,
            new Thickness(0, submenuPadding));
        FxComponentThemeBinder.ApplyComponentDefault(
            popupBorder,
            Border.CornerRadiusProperty,
            new CornerRadius(submenuRadius));
        FxComponentThemeBinder.ApplyComponentDefault(
            popupBorder,
            Border.BorderThicknessProperty,
            new Thickness(0.5));
        // Each brush is looked up as the component token, then a shared theme brush, then
        // Transparent.
        FxComponentThemeBinder.ApplyComponentDefault(
            popupBorder,
            Border.BackgroundProperty,
            ResolveContextMenuBrush(componentKey, "background", "Brush.Menu.Background", Brushes.Transparent));
        FxComponentThemeBinder.ApplyComponentDefault(
            popupBorder,
            Border.BorderBrushProperty,
            ResolveContextMenuBrush(componentKey, "border", "Brush.Border12", Brushes.Transparent));
        FxComponentThemeBinder.ApplyComponentDefault(
            popupBorder,
            Border.BoxShadowProperty,
            CreateSubmenuPopupShadow());
        // Assumes the popup opens to the right; AdjustSubmenuOffsetForActualSide flips this when
        // the popup is placed on the left.
        _submenuPopup.SetCurrentValue(Popup.HorizontalOffsetProperty, gap);
    }

    /// <summary>
    /// Compares the screen X of the popup's top level with this item's origin. For example, with a
    /// gap of 4, an item at X 500 and a popup at X 300, the offset becomes -4. The 0.001 tolerance
    /// avoids rewriting an unchanged value.
    /// </summary>
    private void AdjustSubmenuOffsetForActualSide()
    {
        if (_submenuPopup is null || _submenuHorizontalGap <= 0)
        {
            return;
        }

        var popupChild = _submenuPopup.Child;
        if (popupChild is null)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(popupChild);
        if (topLevel is null)
        {
            return;
        }

        var itemScreenPosition = this.PointToScreen(new Point(0, 0));
        var popupScreenPosition = topLevel.PointToScreen(new Point(0, 0));
        var actualOffset = popupScreenPosition.X < itemScreenPosition.X
            ? -_submenuHorizontalGap
            : _submenuHorizontalGap;

        if (Math.Abs(_submenuPopup.HorizontalOffset - actualOffset) > 0.001)
        {
            _submenuPopup.SetCurrentValue(Popup.HorizontalOffsetProperty, actualOffset);
        }
    }

    /// <summary>
    /// Clearing rather than zeroing hands each property back to the template and styles when the
    /// variant stops being TransparentSubmenu.
    /// </summary>
    private void ClearSubmenuPopupSurface(Border popupBorder)
    {
        if (_submenuPopup is not null)
        {
            _submenuPopup.ClearValue(Popup.HorizontalOffsetProperty);
        }

        popupBorder.ClearValue(Layoutable.WidthProperty);
        popupBorder.ClearValue(Layoutable.MinWidthProperty);
        popupBorder.ClearValue(Decorator.PaddingProperty);
        popupBorder.ClearValue(Border.CornerRadiusProperty);
        popupBorder.ClearValue(Border.BorderThicknessProperty);
        popupBorder.ClearValue(Border.BackgroundProperty);
        popupBorder.ClearValue(Border.BorderBrushProperty);
        popupBorder.ClearValue(Border.BoxShadowProperty);
    }

    /// <summary>
    /// Falls back to offset 6, blur 16 and a transparent color when the resources are missing.
    /// </summary>
    private static BoxShadows CreateSubmenuPopupShadow()
    {
        return new BoxShadows(new BoxShadow
        {
            OffsetY = ResolveMetricResource(ComponentMetricKeys.ShadowMdOffsetY, 6),
            Blur = ResolveMetricResource(ComponentMetricKeys.ShadowMdBlur, 16),
            Color = ResourceMap.TryFindResourceQuiet<global::Avalonia.Media.Color>("ShadowMdColor", out var shadowMdColor)
                ? shadowMdColor
                : global::Avalonia.Media.Colors.Transparent
        });
    }

    private static double ResolveContextMenuMetric(string componentKey, string propertyName, double fallback)
    {
        var value = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, propertyName));
        // A 0 or negative token is replaced by the fallback, so these tokens cannot set a value of
        // zero.
        return value > 0 ? value : fallback;
    }

    private static double ResolveMetricResource(string resourceKey, double fallback)
    {
        var value = ThemeMetricExtension.EvaluateMetricExpression(resourceKey);
        return value > 0 ? value : fallback;
    }

    private static IBrush ResolveContextMenuBrush(
        string componentKey,
        string propertyName,
        string fallbackBrushKey,
        IBrush fallback)
    {
        return ResourceMap.FindResourceAs<IBrush>(FxComponentThemeTokens.BrushKey(componentKey, propertyName))
            ?? ResourceMap.FindResourceAs<IBrush>(fallbackBrushKey)
            ?? fallback;
    }
}

/// <summary>
/// 上下文菜单 · 继承 <see cref="ContextMenu"/>。
/// <para>
/// Variant = Default → 导航菜单样式
/// Variant = Transparent → 透明菜单 · 子菜单项继承透明子菜单变体
/// </para>
/// </summary>
public class FxContextMenu : ContextMenu
{
    public static readonly StyledProperty<FxContextMenuVariant> VariantProperty =
        AvaloniaProperty.Register<FxContextMenu, FxContextMenuVariant>(nameof(Variant));

    public FxContextMenu()
    {
        ApplyVariant();
        // Re-pushed on every open to catch items whose state changed after they were added.
        Opened += (_, _) => ApplyItemVariants();

        if (Items is System.Collections.Specialized.INotifyCollectionChanged observableItems)
        {
            observableItems.CollectionChanged += (_, _) => ApplyItemVariants();
        }
    }

    public FxContextMenuVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(ContextMenu);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == VariantProperty)
        {
            ApplyVariant();
            // Items receive the menu's own variant unmapped: under a Transparent menu they become
            // Transparent, and their children become TransparentSubmenu.
            ApplyItemVariants();
        }
    }

    private void ApplyVariant()
    {
        var componentKey = FxContextMenuVariants.GetComponentKey(Variant);
        if (!Classes.Contains("fx-control"))
        {
            FxComponentThemeBinder.Bind(this, componentKey);
            return;
        }

        FxComponentThemeBinder.SetComponentKey(this, componentKey);
    }

    private void ApplyItemVariants()
    {
        foreach (var item in Items)
        {
            if (item is FxMenuItem menuItem)
            {
                // Items with an explicit Variant keep it, because ApplyInheritedVariant returns
                // early for them.
                menuItem.ApplyInheritedVariant(Variant);
            }
        }
    }
}

/// <summary>
/// 程序化菜单 Builder · 分隔符由 <see cref="FxContextMenuSeparator"/> 承载。
/// </summary>
public sealed class FxContextMenuBuilder
{
    /// <summary>
    /// Null for child builders, which is why Build fails on them.
    /// </summary>
    private readonly FxContextMenu? _menu;
    private readonly ItemCollection _items;
    /// <summary>
    /// The top-level builder wraps its own MenuClosed event. Child builders share this delegate, so
    /// a click at any depth raises the top-level event, including for subscribers added later.
    /// </summary>
    private readonly Action _raiseClosed;

    /// <summary>创建顶层菜单构建器。</summary>
    /// <param name="variant">顶层菜单变体 · 默认 <see cref="FxContextMenuVariant.Transparent"/>。</param>
    public FxContextMenuBuilder(FxContextMenuVariant variant = FxContextMenuVariant.Transparent)
    {
        _menu = new FxContextMenu { Variant = variant };
        _items = _menu.Items;
        // Only non-null menu fields are set here; child builders reuse an existing item collection
        // instead.
        _raiseClosed = () => MenuClosed?.Invoke();
    }

    private FxContextMenuBuilder(ItemCollection items, Action raiseClosed)
    {
        _items = items;
        _raiseClosed = raiseClosed;
    }

    public event Action? MenuClosed;

    public FxContextMenuBuilder AddItem(string text, Action onClick, bool isEnabled = true)
    {
        _items.Add(CreateItem(text, onClick, isEnabled));
        return this;
    }

    public FxContextMenuBuilder AddIconItem(string text, string iconKey, Action onClick, bool isEnabled = true)
    {
        var item = CreateItem(text, onClick, isEnabled);
        // The icon gets a secondary brush key and a primary brush key.
        item.Icon = new GalvaRiaIcon(
            iconKey,
            "Brush.IconSecondary",
            "Brush.IconPrimary");
        _items.Add(item);
        return this;
    }

    public FxContextMenuBuilder AddCheckItem(string text, bool isChecked, Action onClick)
    {
        return AddCheckItem(text, isChecked, onClick, out _);
    }

    /// <summary>
    /// Returns the created item so the caller can change IsChecked later.
    /// </summary>
    public FxContextMenuBuilder AddCheckItem(string text, bool isChecked, Action onClick, out FxMenuItem item)
    {
        item = CreateItem(text, onClick);
        item.ToggleType = MenuItemToggleType.CheckBox;
        item.IsChecked = isChecked;
        _items.Add(item);
        return this;
    }

    public FxContextMenuBuilder AddRadioItem(string text, string groupName, bool isChecked, Action onClick)
    {
        var item = CreateItem(text, onClick);
        item.ToggleType = MenuItemToggleType.Radio;
        // Items that share a groupName form one radio group.
        item.GroupName = groupName;
        item.IsChecked = isChecked;
        _items.Add(item);
        return this;
    }

    public FxContextMenuBuilder AddSeparator()
    {
        _items.Add(CreateSeparator());
        return this;
    }

    public FxContextMenuBuilder AddSubmenu(string text, Action<FxContextMenuBuilder> configure)
    {
        var submenu = new FxMenuItem
        {
            Header = text
        };

        // The child builder writes straight into the submenu's item collection. Its items only
        // inherit a variant once the submenu joins the parent collection and the change cascades
        // down.
        var childBuilder = new FxContextMenuBuilder(submenu.Items, _raiseClosed);
        configure(childBuilder);

        _items.Add(submenu);
        return this;
    }

    /// <summary>
    /// 追加自定义 FxMenuItem · 用于需完全自定义 Header 的场景。
    /// 业务方自行构造 FxMenuItem 并赋值 Header / Click / IsEnabled 等属性。
    /// </summary>
    public FxContextMenuBuilder AddCustomItem(FxMenuItem item)
    {
        // Click is not wired here, so this item never raises MenuClosed by itself.
        _items.Add(item);
        return this;
    }

    public FxContextMenu Build()
    {
        // Only the top-level builder has a menu; calling Build on a child builder throws.
        return _menu ?? throw new InvalidOperationException("仅顶层 FxContextMenuBuilder 可调用 Build。");
    }

    private FxMenuItem CreateItem(string text, Action onClick, bool isEnabled = true)
    {
        var item = new FxMenuItem
        {
            Header = text,
            IsEnabled = isEnabled
        };

        // onClick runs before the close notification, and if onClick throws, MenuClosed is not
        // raised.
        item.Click += (_, _) =>
        {
            onClick();
            _raiseClosed();
        };

        return item;
    }

    private static FxContextMenuSeparator CreateSeparator()
    {
        return new FxContextMenuSeparator();
    }
}

public static class FxContextMenuVariants
{
    public static string GetComponentKey(FxContextMenuVariant variant)
    {
        // Default and any unlisted value fall through to the navigation menu key.
        return variant switch
        {
            FxContextMenuVariant.Transparent => "avalonia.popup.contextMenu.transparent",
            FxContextMenuVariant.TransparentSubmenu => "avalonia.popup.contextMenu.transparent.submenu",
            _ => "avalonia.navigation.menu"
        };
    }

    internal static FxContextMenuVariant GetInheritedSubmenuVariant(FxContextMenuVariant variant)
    {
        // Transparent menus nest as TransparentSubmenu at every depth below the first; every other
        // variant nests as Default.
        return variant is FxContextMenuVariant.Transparent or FxContextMenuVariant.TransparentSubmenu
            ? FxContextMenuVariant.TransparentSubmenu
            : FxContextMenuVariant.Default;
    }
}
