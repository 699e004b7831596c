/*
 * Wraps the framework button so that its look comes from a component theme key chosen from Variant
 * and Size, with pseudo classes for size, loading and icon-only states. Changes to the icon
 * properties flow through RefreshIcons into a shared icon-content builder, which the content
 * template also uses. Changes to pointer, press, enabled or brush properties flow into
 * UpdateSurface, which picks the background, border and foreground for the current state from
 * explicit brushes and component tokens. Applying the template or changing the variant re-runs the
 * token refresh and then UpdateSurface, because the template and the key both change what the
 * surface should show.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// 按钮控件封装：按 Variant 与 Size 绑定组件主题，支持前置/后置/纯图标、加载状态，
/// 以及按常态、悬停、按下分别指定的背景、前景与边框画刷。
/// </summary>
public class FxButton : Button
{
    /// <summary>
    /// Exactly one of the four size pseudo classes is set at a time, matching Size.
    /// </summary>
    private const string PseudoSizeSmall = ":size-sm";
    private const string PseudoSizeMedium = ":size-md";
    private const string PseudoSizeLarge = ":size-lg";
    private const string PseudoSizeExtraLarge = ":size-xl";
    private const string PseudoLoading = ":loading";
    private const string PseudoIconOnly = ":icon-only";

    public static readonly StyledProperty<GalvaRiaButtonVariant> VariantProperty =
        AvaloniaProperty.Register<FxButton, GalvaRiaButtonVariant>(nameof(Variant), GalvaRiaButtonVariant.Default);

    public static readonly StyledProperty<GalvaRiaControlSize> SizeProperty =
        AvaloniaProperty.Register<FxButton, GalvaRiaControlSize>(nameof(Size), GalvaRiaControlSize.Medium);

    /// <summary>纯图标按钮的图标；与文字内容同时设置时画在文字前面。</summary>
    public static readonly StyledProperty<string?> IconKeyProperty =
        AvaloniaProperty.Register<FxButton, string?>(nameof(IconKey));

    public static readonly StyledProperty<string?> LeadingIconKeyProperty =
        AvaloniaProperty.Register<FxButton, string?>(nameof(LeadingIconKey));

    public static readonly StyledProperty<string?> TrailingIconKeyProperty =
        AvaloniaProperty.Register<FxButton, string?>(nameof(TrailingIconKey));

    public static readonly StyledProperty<string?> LoadingIconKeyProperty =
        AvaloniaProperty.Register<FxButton, string?>(nameof(LoadingIconKey));

    /// <summary>图标着色画刷的资源键；为空时用 GalvaRiaIcon 的默认色。</summary>
    public static readonly StyledProperty<string?> IconFillColorKeyProperty =
        AvaloniaProperty.Register<FxButton, string?>(nameof(IconFillColorKey));

    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<FxButton, double>(nameof(IconSize), 16d);

    public static readonly StyledProperty<double> IconGapProperty =
        AvaloniaProperty.Register<FxButton, double>(nameof(IconGap), 4d);

    public static readonly StyledProperty<bool> IsLoadingProperty =
        AvaloniaProperty.Register<FxButton, bool>(nameof(IsLoading));

    /// <summary>为 true 时，指针停在图标上图标改用高亮色。</summary>
    public static readonly StyledProperty<bool> IsIconHighlightEnabledProperty =
        AvaloniaProperty.Register<FxButton, bool>(nameof(IsIconHighlightEnabled), true);

    /// <summary>为 true 时，悬停/按下画刷作为半透明蒙层叠在常态背景上，而不是替换它。</summary>
    public static readonly StyledProperty<bool> UseHoverOverlayProperty =
        AvaloniaProperty.Register<FxButton, bool>(nameof(UseHoverOverlay));

    public static readonly StyledProperty<IBrush?> NormalBackgroundProperty =
        AvaloniaProperty.Register<FxButton, IBrush?>(nameof(NormalBackground));

    public static readonly StyledProperty<IBrush?> HoverBackgroundProperty =
        AvaloniaProperty.Register<FxButton, IBrush?>(nameof(HoverBackground));

    public static readonly StyledProperty<IBrush?> PressedBackgroundProperty =
        AvaloniaProperty.Register<FxButton, IBrush?>(nameof(PressedBackground));

    public static readonly StyledProperty<IBrush?> NormalForegroundProperty =
        AvaloniaProperty.Register<FxButton, IBrush?>(nameof(NormalForeground));

    public static readonly StyledProperty<IBrush?> HoverForegroundProperty =
        AvaloniaProperty.Register<FxButton, IBrush?>(nameof(HoverForeground));

    public static readonly StyledProperty<IBrush?> PressedForegroundProperty =
        AvaloniaProperty.Register<FxButton, IBrush?>(nameof(PressedForeground));

    public static readonly StyledProperty<IBrush?> NormalBorderBrushProperty =
        AvaloniaProperty.Register<FxButton, IBrush?>(nameof(NormalBorderBrush));

    public static readonly StyledProperty<IBrush?> HoverBorderBrushProperty =
        AvaloniaProperty.Register<FxButton, IBrush?>(nameof(HoverBorderBrush));

    public static readonly StyledProperty<IBrush?> PressedBorderBrushProperty =
        AvaloniaProperty.Register<FxButton, IBrush?>(nameof(PressedBorderBrush));

    private bool _isUpdatingSurface;
    /// <summary>
    /// This single builder produces the content for every template call and receives icon updates
    /// from RefreshIcons, so icon changes reach content that has already been built.
    /// </summary>
    private readonly FxIconContent _iconContent = new();

    static FxButton()
    {
        // The variant picks the component key, so a change re-resolves the key and repaints.
        VariantProperty.Changed.AddClassHandler<FxButton>((button, _) => button.UpdateComponentKey());
        // Size affects both the size pseudo classes and, for the Primary, Secondary, Danger and
        // default variants, the component key, so both are updated.
        SizeProperty.Changed.AddClassHandler<FxButton>((button, _) =>
        {
            button.UpdatePseudoClasses();
            button.UpdateComponentKey();
        });
        IsLoadingProperty.Changed.AddClassHandler<FxButton>((button, _) => button.UpdatePseudoClasses());
        IconKeyProperty.Changed.AddClassHandler<FxButton>((button, _) => button.UpdatePseudoClasses());
        // Content and IconKey together decide the :icon-only pseudo class.
        ContentProperty.Changed.AddClassHandler<FxButton>((button, _) => button.UpdatePseudoClasses());

        foreach (var property in new AvaloniaProperty[]
                 {
                     IconKeyProperty, LeadingIconKeyProperty, TrailingIconKeyProperty, LoadingIconKeyProperty,
                     IsLoadingProperty, IconFillColorKeyProperty, IconSizeProperty, IconGapProperty,
                     IsIconHighlightEnabledProperty,
                 })
        {
            // Every icon-related change rebuilds the leading and trailing icon state, including
            // IsLoading, which can swap the leading icon for the loading icon.
            property.Changed.AddClassHandler<FxButton>((button, _) => button.RefreshIcons());
        }

        foreach (var property in new AvaloniaProperty[]
                 {
                     IsPointerOverProperty, IsPressedProperty, IsEnabledProperty, UseHoverOverlayProperty,
                     NormalBackgroundProperty, HoverBackgroundProperty, PressedBackgroundProperty,
                     NormalForegroundProperty, HoverForegroundProperty, PressedForegroundProperty,
                     NormalBorderBrushProperty, HoverBorderBrushProperty, PressedBorderBrushProperty,
                 })
        {
            // The pointer, press and enabled states are listed with the brushes because the
            // surface depends on all of them. IsPointerOver and IsPressed only count while the
            // button is enabled.
            property.Changed.AddClassHandler<FxButton>((button, _) => button.UpdateSurface());
        }
    }

    public FxButton()
    {
        // Registers the button with the key for its initial Variant and Size; later changes go
        // through UpdateComponentKey.
        FxComponentThemeBinder.Bind(this, ResolveComponentKey());
        // Marks the control for the styles that let the template follow its own state brushes.
        Classes.Add("fx-state-surface");
        // Text content, or a control set as Content, is laid out between the leading and
        // trailing icons.
        ContentTemplate = new FuncDataTemplate<object?>((content, _) =>
        {
            var built = _iconContent.Build(content);
            // Icons are refreshed right after the content is built, so new content picks up the
            // current icon keys and sizes.
            RefreshIcons();
            return built;
        });
        // UpdateSurface is passed as the callback for the theme-token binding, so the resolved
        // brushes are computed again whenever it fires.
        this.BindThemeTokens(UpdateSurface);
        UpdatePseudoClasses();
    }

    public GalvaRiaButtonVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public GalvaRiaControlSize Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public string? IconKey
    {
        get => GetValue(IconKeyProperty);
        set => SetValue(IconKeyProperty, value);
    }

    public string? LeadingIconKey
    {
        get => GetValue(LeadingIconKeyProperty);
        set => SetValue(LeadingIconKeyProperty, value);
    }

    public string? TrailingIconKey
    {
        get => GetValue(TrailingIconKeyProperty);
        set => SetValue(TrailingIconKeyProperty, value);
    }

    public string? LoadingIconKey
    {
        get => GetValue(LoadingIconKeyProperty);
        set => SetValue(LoadingIconKeyProperty, value);
    }

    public string? IconFillColorKey
    {
        get => GetValue(IconFillColorKeyProperty);
        set => SetValue(IconFillColorKeyProperty, value);
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public double IconGap
    {
        get => GetValue(IconGapProperty);
        set => SetValue(IconGapProperty, value);
    }

    public bool IsLoading
    {
        get => GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public bool IsIconHighlightEnabled
    {
        get => GetValue(IsIconHighlightEnabledProperty);
        set => SetValue(IsIconHighlightEnabledProperty, value);
    }

    public bool UseHoverOverlay
    {
        get => GetValue(UseHoverOverlayProperty);
        set => SetValue(UseHoverOverlayProperty, value);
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

    public IBrush? PressedForeground
    {
        get => GetValue(PressedForegroundProperty);
        set => SetValue(PressedForegroundProperty, value);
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

    /// <summary>
    /// The control theme sets its own background and padding once the template is applied, so the
    /// component's tokens and the state surface are applied again afterwards, as a theme change
    /// does.
    /// </summary>
    protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        FxComponentThemeBinder.Refresh(this);
        UpdateSurface();
    }

    protected override void OnClick()
    {
        // A loading button keeps its look but does not run its action again.
        if (IsLoading)
        {
            // Clicks are swallowed while loading, so the base Click event and command do not run.
            // The pointer and press visuals still update.
            return;
        }

        base.OnClick();
    }

    /// <summary>
    /// Primary and the secondary family follow Size; the text and icon variants have one key each.
    /// </summary>
    private string ResolveComponentKey()
    {
        // For example, Primary at Large gives "button.primary.large", Danger at Small gives
        // "button.secondary.small", Ghost gives "button.icon" at any size, and the default variant
        // at ExtraLarge gives "button.extra-large".
        return Variant switch
        {
            GalvaRiaButtonVariant.Primary => SizedKey("button.primary"),
            GalvaRiaButtonVariant.Secondary or GalvaRiaButtonVariant.Danger => SizedKey("button.secondary"),
            GalvaRiaButtonVariant.TextPrimary => "button.text.primary",
            GalvaRiaButtonVariant.TextSecondary => "button.text.secondary",
            GalvaRiaButtonVariant.TextTrailingIcon => "button.text.trailingIcon",
            GalvaRiaButtonVariant.TextLeadingIcon => "button.text.leadingIcon",
            GalvaRiaButtonVariant.Icon or GalvaRiaButtonVariant.Ghost => "button.icon",
            _ => Size switch
            {
                GalvaRiaControlSize.Small => "button.small",
                GalvaRiaControlSize.Large => "button.large",
                GalvaRiaControlSize.ExtraLarge => "button.extra-large",
                _ => "button.medium",
            },
        };
    }

    private string SizedKey(string mediumKey)
    {
        // Medium, and any size not listed, keeps the base key unchanged, so "button.primary" is
        // the medium key.
        return Size switch
        {
            GalvaRiaControlSize.Small => mediumKey + ".small",
            GalvaRiaControlSize.Large => mediumKey + ".large",
            GalvaRiaControlSize.ExtraLarge => mediumKey + ".extra-large",
            _ => mediumKey,
        };
    }

    private void UpdateComponentKey()
    {
        // The key must be set before UpdateSurface runs, because UpdateSurface reads the key back
        // through GetComponentKey to look up its tokens.
        FxComponentThemeBinder.SetComponentKey(this, ResolveComponentKey());
        FxComponentThemeBinder.Refresh(this);
        UpdateSurface();
    }

    private void UpdatePseudoClasses()
    {
        PseudoClasses.Set(PseudoSizeSmall, Size == GalvaRiaControlSize.Small);
        PseudoClasses.Set(PseudoSizeMedium, Size == GalvaRiaControlSize.Medium);
        PseudoClasses.Set(PseudoSizeLarge, Size == GalvaRiaControlSize.Large);
        PseudoClasses.Set(PseudoSizeExtraLarge, Size == GalvaRiaControlSize.ExtraLarge);
        PseudoClasses.Set(PseudoLoading, IsLoading);
        // A button counts as icon-only when it has no content and a non-blank IconKey. Leading and
        // trailing icon keys do not count.
        PseudoClasses.Set(PseudoIconOnly, Content is null && !string.IsNullOrWhiteSpace(IconKey));
    }

    /// <summary>
    /// The button paints its own surface for the current state: an explicit state brush wins,
    /// then the component token of that state, then the normal brush. Foreground is written only
    /// when a state foreground was given, so the theme binder keeps the token foreground otherwise.
    /// </summary>
    private void UpdateSurface()
    {
        // This guard stops a nested call, raised while this one is writing brushes, from starting
        // again. The flag is cleared in finally, so an exception does not leave the surface
        // frozen.
        if (_isUpdatingSurface)
        {
            return;
        }

        _isUpdatingSurface = true;
        try
        {
            var componentKey = FxComponentThemeBinder.GetComponentKey(this);
            // Hover and press are ignored while disabled, so a disabled button always shows its
            // normal or disabled surface.
            var isHovered = IsEnabled && IsPointerOver;
            var isPressed = IsEnabled && IsPressed;

            // An explicit NormalBackground wins even when the button is disabled. Otherwise the
            // disabledBackground token is used while disabled, and the background token when that
            // is missing or the button is enabled.
            var normalBackground = NormalBackground ?? FindToken(componentKey, IsEnabled ? "background" : "disabledBackground")
                ?? FindToken(componentKey, "background");
            // While pressed, the lookup order is the explicit pressed brush, then the
            // pressedBackground token, then the explicit hover brush. While only hovered, it is
            // the explicit hover brush and then the hoverBackground token. At rest there is no
            // state brush.
            var stateBackground = isPressed
                ? PressedBackground ?? FindToken(componentKey, "pressedBackground") ?? HoverBackground
                : isHovered
                    ? HoverBackground ?? FindToken(componentKey, "hoverBackground")
                    : null;
            // With UseHoverOverlay set, the state brush is laid over the normal background instead
            // of replacing it. The state brush is used alone when it has no base to combine with.
            var background = stateBackground is null
                ? normalBackground
                : UseHoverOverlay ? Overlay(normalBackground, stateBackground) : stateBackground;
            // A missing brush is written as transparent rather than left unset, so a brush from an
            // earlier state does not stay painted.
            SetCurrentValue(BackgroundProperty, background ?? Brushes.Transparent);

            // Explicit brushes are checked before tokens: pressed, then hover, which also covers
            // pressed, then normal. Only after those is the hoverBorder or border token used.
            var border = (isPressed ? PressedBorderBrush : null)
                ?? (isHovered || isPressed ? HoverBorderBrush : null)
                ?? NormalBorderBrush
                ?? FindToken(componentKey, isHovered ? "hoverBorder" : "border")
                ?? FindToken(componentKey, "border");
            SetCurrentValue(BorderBrushProperty, border ?? Brushes.Transparent);

            var foreground = (isPressed ? PressedForeground : null)
                ?? (isHovered || isPressed ? HoverForeground : null)
                ?? NormalForeground;
            // The foreground is written only when an explicit brush exists and the button is
            // enabled. Otherwise this method leaves Foreground alone.
            if (foreground is not null && IsEnabled)
            {
                SetCurrentValue(ForegroundProperty, foreground);
            }
        }
        finally
        {
            _isUpdatingSurface = false;
        }
    }

    private IBrush? FindToken(string componentKey, string propertyName)
        => FxStateSurface.FindToken(this, componentKey, propertyName);

    private static IBrush Overlay(IBrush? baseBrush, IBrush overlay)
        => FxStateSurface.Overlay(baseBrush, overlay);

    private void RefreshIcons()
    {
        // The leading slot is filled in this order: the loading icon while loading, if one is set;
        // otherwise LeadingIconKey if non-blank; otherwise IconKey. For example, with IsLoading
        // true, a blank LoadingIconKey and LeadingIconKey "a", the leading slot shows "a".
        var leadingKey = IsLoading && !string.IsNullOrWhiteSpace(LoadingIconKey)
            ? LoadingIconKey
            : !string.IsNullOrWhiteSpace(LeadingIconKey) ? LeadingIconKey : IconKey;
        _iconContent.Refresh(leadingKey, TrailingIconKey, IconFillColorKey, IconSize, IconGap, IsIconHighlightEnabled);
    }
}
