/*
 * A toggle button that takes its theme component from Variant and paints its own state surface.
 * UpdateSurface picks background, border and foreground for the current checked, hover, pressed
 * and enabled state, trying explicit brushes before theme tokens. It reruns on every state, brush
 * or inset change, on theme-token changes and after the template is applied. Content is built
 * through FxIconContent by a content template, and icon keys and fills, which switch while
 * checked, are refreshed on each icon-related change. With a nonzero SurfaceInset the background
 * is drawn by Render inside the inset instead of by the template.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// 切换按钮封装：按 Variant 绑定切换按钮组件主题；选中时可换用选中图标、图标色，
/// 并按常态、悬停、按下、选中、选中悬停分别指定背景、前景与边框画刷。
/// </summary>
public class FxToggleButton : ToggleButton
{
    public static readonly StyledProperty<FxToggleButtonVariant> VariantProperty =
        AvaloniaProperty.Register<FxToggleButton, FxToggleButtonVariant>(nameof(Variant), FxToggleButtonVariant.Toggle);

    public static readonly StyledProperty<string?> IconKeyProperty =
        AvaloniaProperty.Register<FxToggleButton, string?>(nameof(IconKey));

    /// <summary>选中时显示的图标；为空时沿用 <see cref="IconKey"/>。</summary>
    public static readonly StyledProperty<string?> ActiveIconKeyProperty =
        AvaloniaProperty.Register<FxToggleButton, string?>(nameof(ActiveIconKey));

    public static readonly StyledProperty<string?> IconFillColorKeyProperty =
        AvaloniaProperty.Register<FxToggleButton, string?>(nameof(IconFillColorKey));

    /// <summary>选中时的图标着色资源键；为空时沿用 <see cref="IconFillColorKey"/>。</summary>
    public static readonly StyledProperty<string?> ActiveIconFillColorKeyProperty =
        AvaloniaProperty.Register<FxToggleButton, string?>(nameof(ActiveIconFillColorKey));

    /// <summary>
    /// IconSize and the normal, hover and pressed brushes are shared with FxButton through
    /// AddOwner, so the same property identities serve both controls. The active brushes exist only
    /// here.
    /// </summary>
    public static readonly StyledProperty<double> IconSizeProperty =
        FxButton.IconSizeProperty.AddOwner<FxToggleButton>();

    public static readonly StyledProperty<bool> IsIconHighlightEnabledProperty =
        FxButton.IsIconHighlightEnabledProperty.AddOwner<FxToggleButton>();

    public static readonly StyledProperty<IBrush?> NormalBackgroundProperty =
        FxButton.NormalBackgroundProperty.AddOwner<FxToggleButton>();

    public static readonly StyledProperty<IBrush?> HoverBackgroundProperty =
        FxButton.HoverBackgroundProperty.AddOwner<FxToggleButton>();

    public static readonly StyledProperty<IBrush?> PressedBackgroundProperty =
        FxButton.PressedBackgroundProperty.AddOwner<FxToggleButton>();

    public static readonly StyledProperty<IBrush?> ActiveBackgroundProperty =
        AvaloniaProperty.Register<FxToggleButton, IBrush?>(nameof(ActiveBackground));

    public static readonly StyledProperty<IBrush?> ActiveHoverBackgroundProperty =
        AvaloniaProperty.Register<FxToggleButton, IBrush?>(nameof(ActiveHoverBackground));

    public static readonly StyledProperty<IBrush?> NormalForegroundProperty =
        FxButton.NormalForegroundProperty.AddOwner<FxToggleButton>();

    public static readonly StyledProperty<IBrush?> HoverForegroundProperty =
        FxButton.HoverForegroundProperty.AddOwner<FxToggleButton>();

    public static readonly StyledProperty<IBrush?> ActiveForegroundProperty =
        AvaloniaProperty.Register<FxToggleButton, IBrush?>(nameof(ActiveForeground));

    public static readonly StyledProperty<IBrush?> NormalBorderBrushProperty =
        FxButton.NormalBorderBrushProperty.AddOwner<FxToggleButton>();

    public static readonly StyledProperty<IBrush?> HoverBorderBrushProperty =
        FxButton.HoverBorderBrushProperty.AddOwner<FxToggleButton>();

    public static readonly StyledProperty<IBrush?> PressedBorderBrushProperty =
        FxButton.PressedBorderBrushProperty.AddOwner<FxToggleButton>();

    public static readonly StyledProperty<IBrush?> ActiveBorderBrushProperty =
        AvaloniaProperty.Register<FxToggleButton, IBrush?>(nameof(ActiveBorderBrush));

    /// <summary>
    /// Insets the state surface (background and its rounded corners) from the button's edges, so a
    /// button keeps its full hit area while drawing a smaller chip. Zero draws the surface through
    /// the template as usual.
    /// </summary>
    public static readonly StyledProperty<Thickness> SurfaceInsetProperty =
        AvaloniaProperty.Register<FxToggleButton, Thickness>(nameof(SurfaceInset));

    /// <summary>
    /// Builds the displayed content from whatever Content is set and keeps its icon in line with
    /// the icon properties.
    /// </summary>
    private readonly FxIconContent _iconContent = new();
    /// <summary>
    /// Icon created for the Icon variant when no Content was given. RefreshIcons drives it directly
    /// only while it is still the Content.
    /// </summary>
    private GalvaRiaIcon? _variantIcon;
    /// <summary>
    /// Background chosen by the last UpdateSurface when SurfaceInset is nonzero, otherwise null.
    /// Render draws it.
    /// </summary>
    private IBrush? _insetSurface;
    /// <summary>
    /// Stops UpdateSurface from re-entering itself while it is writing brushes.
    /// </summary>
    private bool _isUpdatingSurface;

    static FxToggleButton()
    {
        VariantProperty.Changed.AddClassHandler<FxToggleButton>((button, _) =>
        {
            // The theme component is rebound before UpdateSurface, so the tokens it reads come
            // from the new variant's component.
            FxComponentThemeBinder.SetComponentKey(button, ResolveComponentKey(button.Variant));
            FxComponentThemeBinder.Refresh(button);
            button.UpdateSurface();
            // A side rail's item stacks its icon over its label, as its component's height allows.
            button._iconContent.Orientation = button.Variant == FxToggleButtonVariant.SidebarNav
                ? Avalonia.Layout.Orientation.Vertical
                : Avalonia.Layout.Orientation.Horizontal;
            // The Icon variant's callers read and size its icon as Content.
            if (button.Variant == FxToggleButtonVariant.Icon && button.Content is null)
            {
                button.Content = button._variantIcon = new GalvaRiaIcon();
                button.RefreshIcons();
            }
        });

        // IsCheckedProperty is in both lists, so checking the button both swaps icons and repaints
        // the surface.
        foreach (var property in new AvaloniaProperty[]
                 {
                     IconKeyProperty, ActiveIconKeyProperty, IconFillColorKeyProperty, ActiveIconFillColorKeyProperty,
                     IconSizeProperty, IsIconHighlightEnabledProperty, IsCheckedProperty,
                 })
        {
            property.Changed.AddClassHandler<FxToggleButton>((button, _) => button.RefreshIcons());
        }

        // Every input read by UpdateSurface is listed, so the surface follows pointer, press,
        // enabled and check state as well as any brush or inset change.
        foreach (var property in new AvaloniaProperty[]
                 {
                     IsPointerOverProperty, IsPressedProperty, IsEnabledProperty, IsCheckedProperty,
                     NormalBackgroundProperty, HoverBackgroundProperty, PressedBackgroundProperty,
                     ActiveBackgroundProperty, ActiveHoverBackgroundProperty,
                     NormalForegroundProperty, HoverForegroundProperty, ActiveForegroundProperty,
                     NormalBorderBrushProperty, HoverBorderBrushProperty, PressedBorderBrushProperty,
                     ActiveBorderBrushProperty, SurfaceInsetProperty,
                 })
        {
            property.Changed.AddClassHandler<FxToggleButton>((button, _) => button.UpdateSurface());
        }
    }

    public FxToggleButton()
    {
        FxComponentThemeBinder.Bind(this, ResolveComponentKey(Variant));
        // Marks the control for the styles that let the template follow its own state brushes.
        Classes.Add("fx-state-surface");
        // Each content value is wrapped through FxIconContent.Build and icons are refreshed right
        // after, so newly built content picks up the current icon key, fill and size.
        ContentTemplate = new FuncDataTemplate<object?>((content, _) =>
        {
            var built = _iconContent.Build(content);
            RefreshIcons();
            return built;
        });
        // Repaints on theme-token changes, because token fallbacks are looked up and written as
        // values at paint time.
        this.BindThemeTokens(UpdateSurface);
    }

    protected override Type StyleKeyOverride => typeof(ToggleButton);

    public FxToggleButtonVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public string? IconKey
    {
        get => GetValue(IconKeyProperty);
        set => SetValue(IconKeyProperty, value);
    }

    public string? ActiveIconKey
    {
        get => GetValue(ActiveIconKeyProperty);
        set => SetValue(ActiveIconKeyProperty, value);
    }

    public string? IconFillColorKey
    {
        get => GetValue(IconFillColorKeyProperty);
        set => SetValue(IconFillColorKeyProperty, value);
    }

    public string? ActiveIconFillColorKey
    {
        get => GetValue(ActiveIconFillColorKeyProperty);
        set => SetValue(ActiveIconFillColorKeyProperty, value);
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public bool IsIconHighlightEnabled
    {
        get => GetValue(IsIconHighlightEnabledProperty);
        set => SetValue(IsIconHighlightEnabledProperty, value);
    }

    public IBrush? NormalBackground
    {
        get => GetValue(NormalBackgroundProperty);
        set => SetValue(NormalBackgroundProperty, value);
    }

    public IBrush? HoverBackground
    {
        get => GetValue(HoverBackgroundProperty);
        set => SetValue(HoverBackgroundProperty, value);
    }

    public IBrush? PressedBackground
    {
        get => GetValue(PressedBackgroundProperty);
        set => SetValue(PressedBackgroundProperty, value);
    }

    public IBrush? ActiveBackground
    {
        get => GetValue(ActiveBackgroundProperty);
        set => SetValue(ActiveBackgroundProperty, value);
    }

    public IBrush? ActiveHoverBackground
    {
        get => GetValue(ActiveHoverBackgroundProperty);
        set => SetValue(ActiveHoverBackgroundProperty, value);
    }

    public IBrush? NormalForeground
    {
        get => GetValue(NormalForegroundProperty);
        set => SetValue(NormalForegroundProperty, value);
    }

    public IBrush? HoverForeground
    {
        get => GetValue(HoverForegroundProperty);
        set => SetValue(HoverForegroundProperty, value);
    }

    public IBrush? ActiveForeground
    {
        get => GetValue(ActiveForegroundProperty);
        set => SetValue(ActiveForegroundProperty, value);
    }

    public IBrush? NormalBorderBrush
    {
        get => GetValue(NormalBorderBrushProperty);
        set => SetValue(NormalBorderBrushProperty, value);
    }

    public IBrush? HoverBorderBrush
    {
        get => GetValue(HoverBorderBrushProperty);
        set => SetValue(HoverBorderBrushProperty, value);
    }

    public IBrush? PressedBorderBrush
    {
        get => GetValue(PressedBorderBrushProperty);
        set => SetValue(PressedBorderBrushProperty, value);
    }

    public IBrush? ActiveBorderBrush
    {
        get => GetValue(ActiveBorderBrushProperty);
        set => SetValue(ActiveBorderBrushProperty, value);
    }

    public Thickness SurfaceInset
    {
        get => GetValue(SurfaceInsetProperty);
        set => SetValue(SurfaceInsetProperty, value);
    }

    /// <summary>With an inset, the state background is drawn here, under the template's content.</summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Nothing extra is drawn without an inset or a background. Deflating can leave no area: a
        // 20-wide button with left and right insets of 12 gives a width of -4, which is skipped.
        if (_insetSurface is null || SurfaceInset == default) return;
        var bounds = new Rect(Bounds.Size).Deflate(SurfaceInset);
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        // Draws the state brush with the control's CornerRadius and no pen, while the border brush
        // still goes to the template.
        context.DrawRectangle(_insetSurface, null, new RoundedRect(bounds, CornerRadius));
    }

    /// <summary>
    /// The control theme sets its own background once the template is applied, so the state
    /// surface is painted again afterwards.
    /// </summary>
    protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        UpdateSurface();
    }

    private static string ResolveComponentKey(FxToggleButtonVariant variant)
    {
#pragma warning disable CS0618 // SidebarNavIcon shares its value with PureIconSelectedFill.
        // Toggle and any unlisted variant map to the plain selection toggle token.
        return variant switch
        {
            FxToggleButtonVariant.IconHighlight => FxComponentThemeTokens.SelectionIconHoverToggleButton,
            FxToggleButtonVariant.IconEmphasis => FxComponentThemeTokens.SelectionIconToggleButtonEmphasis,
            FxToggleButtonVariant.IconSmall => FxComponentThemeTokens.SelectionIconToggleButtonSmall,
            FxToggleButtonVariant.SidebarNav => FxComponentThemeTokens.SelectionSidebarNavToggleButton,
            FxToggleButtonVariant.PureIconSelectedFill => FxComponentThemeTokens.SelectionPureIconSelectedFillToggleButton,
            FxToggleButtonVariant.CheckToggle => FxComponentThemeTokens.SelectionCheckToggleButton,
            FxToggleButtonVariant.Icon => FxComponentThemeTokens.SelectionIconToggleButton,
            _ => FxComponentThemeTokens.SelectionToggleButton,
        };
#pragma warning restore CS0618
    }

    private void RefreshIcons()
    {
        // IsChecked is nullable and only true counts as checked, so the indeterminate state shows
        // the normal icon and fill.
        var isChecked = IsChecked == true;
        // The active key wins only while checked and non-blank. Checked with a blank ActiveIconKey
        // falls back to IconKey.
        var iconKey = isChecked && !string.IsNullOrWhiteSpace(ActiveIconKey) ? ActiveIconKey : IconKey;
        var fillKey = isChecked && !string.IsNullOrWhiteSpace(ActiveIconFillColorKey) ? ActiveIconFillColorKey : IconFillColorKey;
        var showsVariantIcon = _variantIcon is not null && ReferenceEquals(Content, _variantIcon);
        // While the variant icon is the Content, the content builder gets a null icon key and the
        // variant icon receives the key directly below.
        _iconContent.Refresh(showsVariantIcon ? null : iconKey, null, fillKey, IconSize, 4, IsIconHighlightEnabled);
        if (showsVariantIcon)
        {
            FxIconContent.Refresh(_variantIcon, iconKey, fillKey, IconSize, IsIconHighlightEnabled);
        }
    }

    /// <summary>
    /// Checked states use the active brushes, then the active tokens; unchecked states use the
    /// pressed, hover and normal brushes, then their tokens. Foreground is written only when a
    /// brush for the state was given, so the theme binder keeps the token foreground otherwise.
    /// </summary>
    private void UpdateSurface()
    {
        if (_isUpdatingSurface)
        {
            return;
        }

        _isUpdatingSurface = true;
        try
        {
            var key = FxComponentThemeBinder.GetComponentKey(this);
            // Hover and pressed count only while enabled, so a disabled button paints its resting
            // or checked surface.
            var isHovered = IsEnabled && IsPointerOver;
            var isPressed = IsEnabled && IsPressed;
            var isChecked = IsChecked == true;

            IBrush? background;
            IBrush? border;
            IBrush? foreground;
            if (isChecked)
            {
                // Checked background order is the hover brush or token (only while hovered), then
                // the active brush, active token, normal brush and normal token. Checked and
                // hovered, with only ActiveBackground set and no activeHoverBackground token,
                // gives ActiveBackground.
                background = (isHovered ? ActiveHoverBackground ?? FxStateSurface.FindToken(this, key, "activeHoverBackground") : null)
                    ?? ActiveBackground ?? FxStateSurface.FindToken(this, key, "activeBackground")
                    ?? NormalBackground ?? FxStateSurface.FindToken(this, key, "background");
                // Checked buttons ignore the hover and pressed borders.
                border = ActiveBorderBrush ?? FxStateSurface.FindToken(this, key, "activeBorder")
                    ?? NormalBorderBrush ?? FxStateSurface.FindToken(this, key, "border");
                // When ActiveForeground is null, no foreground is written below.
                foreground = ActiveForeground;
            }
            else
            {
                // A disabled button tries the disabledBackground token first and falls back to the
                // plain background token if the theme has none. NormalBackground overrides both.
                var normal = NormalBackground ?? FxStateSurface.FindToken(this, key, IsEnabled ? "background" : "disabledBackground")
                    ?? FxStateSurface.FindToken(this, key, "background");
                // Pressed beats hover: the pressed brush, then the pressed token, then
                // HoverBackground, but not the hover token. If no state brush is found, the
                // background falls back to normal.
                var state = isPressed
                    ? PressedBackground ?? FxStateSurface.FindToken(this, key, "pressedBackground") ?? HoverBackground
                    : isHovered ? HoverBackground ?? FxStateSurface.FindToken(this, key, "hoverBackground") : null;
                background = state ?? normal;
                // Border order is the pressed brush (only while pressed), the hover brush (while
                // hovered or pressed), the normal brush, then the hoverBorder or border token.
                // Pressed with the pointer moved off uses the border token, not hoverBorder.
                border = (isPressed ? PressedBorderBrush : null)
                    ?? (isHovered || isPressed ? HoverBorderBrush : null)
                    ?? NormalBorderBrush
                    ?? FxStateSurface.FindToken(this, key, isHovered ? "hoverBorder" : "border")
                    ?? FxStateSurface.FindToken(this, key, "border");
                // The hover foreground also applies while pressed, and there is no separate
                // pressed foreground.
                foreground = (isHovered || isPressed ? HoverForeground : null) ?? NormalForeground;
            }

            // An inset surface is painted by Render, so the template's own background stays clear.
            _insetSurface = SurfaceInset == default ? null : background;
            // Without an inset the template gets the chosen brush, or Transparent when nothing
            // resolved. With an inset it gets Transparent and InvalidateVisual makes Render draw
            // _insetSurface.
            SetCurrentValue(BackgroundProperty, _insetSurface is null ? background ?? Brushes.Transparent : Brushes.Transparent);
            InvalidateVisual();
            SetCurrentValue(BorderBrushProperty, border ?? Brushes.Transparent);
            // A disabled button never has a state foreground written.
            if (foreground is not null && IsEnabled)
            {
                SetCurrentValue(ForegroundProperty, foreground);
            }
        }
        finally
        {
            // Reset in finally so a throwing lookup cannot leave the guard set and block every
            // later repaint.
            _isUpdatingSurface = false;
        }
    }
}
