/*
 * Builds one clickable context-menu row as a Border around an item content view, styled from a
 * variant's component key plus an item config. The Variant, LeadingIconKey and CheckPlacement
 * setters rebuild a config through ResolveItemConfig and push it to the content view.
 * ApplyHoverBackground repaints from a single hover flag that both pointer and focus events write.
 * Left-button presses and Enter or Space raise Clicked and mark the event handled.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace GalvaRia.UI;

public class FxContextMenuItem : Border
{
    private FxContextMenuVariant _variant;
    /// <summary>
    /// Pointer hover and keyboard focus share this one flag, so whichever enter, exit or focus
    /// event fired last decides the highlight.
    /// </summary>
    private bool _isHovered;
    private readonly FxItemVariant _itemVariant;
    private readonly FxItemConfig _itemConfig;
    private FxContextMenuCheckPlacement _checkPlacement;
    /// <summary>
    /// Stays null until the CheckPlacement setter runs; from then on it overrides the placement
    /// that ResolveItemConfig would otherwise take from the resolved config.
    /// </summary>
    private FxItemCheckPlacement? _checkPlacementOverride;
    private string? _leadingIconKey;
    private readonly FxItemContentView _contentView;

    public FxContextMenuItem(FxContextMenuVariant variant = FxContextMenuVariant.Transparent)
        : this(variant, new FxItemConfig(), FxItemVariant.Default)
    {
    }

    public FxContextMenuItem(FxContextMenuVariant variant, FxItemConfig config, FxItemVariant itemVariant = FxItemVariant.Default)
    {
        _variant = variant;
        _itemVariant = itemVariant;
        _itemConfig = config;
        var componentKey = FxContextMenuVariants.GetComponentKey(_variant);
        // Resolved once and reused, so the content view and the initial check placement come from
        // the same config.
        var itemConfig = ResolveItemConfig();

        _contentView = FxItemTemplateFactory.CreateContentView(componentKey, itemConfig);
        // This only mirrors the config; the override field stays null, so later config resolution
        // is not pinned to this placement, and a null placement maps to None.
        _checkPlacement = ToContextMenuCheckPlacement(itemConfig.CheckPlacement);

        Child = _contentView;
        MinWidth = 120;
        // 全宽铺满菜单内容区，hover 高亮与点击范围让出菜单 Padding。
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;

        FxComponentThemeBinder.Bind(this, componentKey);
        this.BindThemeTokens(ApplyHoverBackground);

        PointerEntered += (_, _) =>
        {
            _isHovered = true;
            ApplyHoverBackground();
        };
        PointerExited += (_, _) =>
        {
            _isHovered = false;
            ApplyHoverBackground();
        };
        // Focus reuses the hover flag, so keyboard navigation shows the same highlight as the
        // pointer.
        GotFocus += (_, _) =>
        {
            _isHovered = true;
            ApplyHoverBackground();
        };
        LostFocus += (_, _) =>
        {
            _isHovered = false;
            ApplyHoverBackground();
        };
        PointerPressed += OnPointerPressed;
        KeyDown += OnMenuItemKeyDown;
        ApplyHoverBackground();
    }

    public event EventHandler? Clicked;

    public FxContextMenuVariant Variant
    {
        get => _variant;
        set
        {
            // Returning on an unchanged value avoids rebinding the component key and rebuilding
            // the content view.
            if (_variant == value)
            {
                return;
            }

            _variant = value;
            var componentKey = FxContextMenuVariants.GetComponentKey(_variant);
            FxComponentThemeBinder.SetComponentKey(this, componentKey);
            _contentView.UpdateVisualContext(componentKey, ResolveItemConfig());
            ApplyHoverBackground();
        }
    }

    public string Text
    {
        get => _contentView.Text;
        set => _contentView.Text = value;
    }

    public string? LeadingIconKey
    {
        get => _leadingIconKey;
        set
        {
            // Compared ordinally; a whitespace-only key is stored here, but ResolveItemConfig
            // ignores it, so the config's own icon key stays in effect.
            if (string.Equals(_leadingIconKey, value, StringComparison.Ordinal))
            {
                return;
            }

            _leadingIconKey = value;
            _contentView.UpdateVisualContext(FxContextMenuVariants.GetComponentKey(_variant), ResolveItemConfig());
        }
    }

    public bool HasSubmenu
    {
        get => _contentView.HasSubmenu;
        set => _contentView.HasSubmenu = value;
    }

    public bool IsSelected
    {
        get => _contentView.IsItemSelected;
        set
        {
            if (_contentView.IsItemSelected == value)
            {
                return;
            }

            _contentView.IsItemSelected = value;
            ApplyHoverBackground();
        }
    }

    public FxContextMenuCheckPlacement CheckPlacement
    {
        get => _checkPlacement;
        set
        {
            if (_checkPlacement == value)
            {
                return;
            }

            _checkPlacement = value;
            // Also records an override, so every later ResolveItemConfig call, including those
            // from Variant and LeadingIconKey, keeps this placement.
            _checkPlacementOverride = ToItemCheckPlacement(value);
            _contentView.UpdateVisualContext(FxContextMenuVariants.GetComponentKey(_variant), ResolveItemConfig());
        }
    }

    private void ApplyHoverBackground()
    {
        // Padding and minimum height are recomputed on every call, so they follow the current
        // variant's metrics along with the background.
        var componentKey = FxContextMenuVariants.GetComponentKey(_variant);
        // 当前主题数据没有独立的 menu item token，优先沿用菜单项本体现有的轻量交互背景，
        // 这样 Transparent 菜单和 Transparent Menu 选择框都会共享同一套高亮反馈。
        var horizontalPadding = ResolveMenuItemMetric(componentKey, "Padding.X", 12d);
        var verticalPadding = ResolveMenuItemMetric(componentKey, "Padding.Y", 8d);
        Padding = new Thickness(horizontalPadding, verticalPadding);
        MinHeight = 34;
        var itemConfig = ResolveItemConfig();
        var defaultBackgroundKey = itemConfig.BackgroundKey ?? "Brush.Transparent";
        var hoverBackgroundKey = itemConfig.HoverBackgroundKey ?? FxComponentThemeTokens.BrushKey(componentKey, "hoverBackground");
        var selectedBackgroundKey = itemConfig.SelectedBackgroundKey ?? defaultBackgroundKey;
        var selectedHoverBackgroundKey = itemConfig.SelectedHoverBackgroundKey ?? hoverBackgroundKey;
        // This is a four-way choice on selection and hover. Example: a selected, hovered item with
        // no SelectedHoverBackgroundKey falls back to hoverBackgroundKey. That key in turn falls
        // back to the component's hoverBackground brush key when the config leaves it null.
        var backgroundKey = IsSelected
            ? _isHovered
                ? selectedHoverBackgroundKey
                : selectedBackgroundKey
            : _isHovered
                ? hoverBackgroundKey
                : defaultBackgroundKey;
        // A key that finds no brush falls back to Brush.SurfaceHover and then to transparent, so
        // Background is never null.
        Background = ResourceMap.FindResourceAs<Avalonia.Media.IBrush>(backgroundKey)
                     ?? ResourceMap.FindResourceAs<Avalonia.Media.IBrush>("Brush.SurfaceHover")
                     ?? Avalonia.Media.Brushes.Transparent;
    }

    private FxItemConfig ResolveItemConfig()
    {
        var config = _itemConfig;
        // The leading icon is merged before ResolveConfig runs, while the check-placement override
        // is applied after it, so the override wins over anything ResolveConfig produces.
        if (!string.IsNullOrWhiteSpace(_leadingIconKey))
        {
            config = config with { LeadingIconKey = _leadingIconKey };
        }

        var resolved = FxItemTemplateFactory.ResolveConfig(_itemVariant, config);
        return _checkPlacementOverride.HasValue
            ? resolved with { CheckPlacement = _checkPlacementOverride.Value }
            : resolved;
    }

    private static FxContextMenuCheckPlacement ToContextMenuCheckPlacement(FxItemCheckPlacement? placement)
    {
        return placement switch
        {
            FxItemCheckPlacement.Leading => FxContextMenuCheckPlacement.Leading,
            FxItemCheckPlacement.Trailing => FxContextMenuCheckPlacement.Trailing,
            _ => FxContextMenuCheckPlacement.None
        };
    }

    private static FxItemCheckPlacement ToItemCheckPlacement(FxContextMenuCheckPlacement placement)
    {
        return placement switch
        {
            FxContextMenuCheckPlacement.Leading => FxItemCheckPlacement.Leading,
            FxContextMenuCheckPlacement.Trailing => FxItemCheckPlacement.Trailing,
            _ => FxItemCheckPlacement.None
        };
    }

    private static double ResolveMenuItemMetric(string componentKey, string propertyName, double fallback)
    {
        var value = ThemeMetricExtension.EvaluateMetricExpression(
            FxComponentThemeTokens.MetricKey(componentKey, propertyName));
        // Zero, negative or missing metrics take the fallback; for example, a Padding.X that
        // evaluates to 0 yields 12.
        return value > 0 ? value : fallback;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Right and middle presses return without raising Clicked and stay unhandled, so the event
        // keeps routing to other handlers.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        Clicked?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void OnMenuItemKeyDown(object? sender, KeyEventArgs e)
    {
        // Keyboard activation mirrors a left click, so a focused item can be triggered without the
        // pointer.
        if (e.Key is Key.Enter or Key.Space)
        {
            Clicked?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
