/*
 * Builds the inner layout of a list or menu item as a three-column grid: an optional check mark or
 * icon on the left, the label or a custom control in the middle, and a check mark or submenu arrow
 * on the right. ApplyAll is the full refresh. It recomputes the icon size first, then the
 * typography and foreground, then all three slots. It runs in the constructor, is handed to
 * BindThemeTokens, and runs again when the config or OwnerManagesTypography changes. Property
 * change handlers refresh only the parts that depend on their property. Foreground is bound by
 * resource key so it follows resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// 通用列表项内容视图。
/// 结构：[ 左侧槽(宽+间距) | 主内容区（文本） | 右侧槽(宽+间距) ]
/// 主内容区占据中间所有可用宽度，所有 item variant 文字起始位置天然对齐。
/// </summary>
internal sealed class FxItemContentView : Border
{
    /// <summary>
    /// Fallback sizes, used when a resolved theme metric is zero or below.
    /// </summary>
    private const double DefaultIconSize = 12;
    private const double DefaultFontSize = 12;
    private const double DefaultLineHeight = 18;
    /// <summary>
    /// Also the gap placed before the submenu arrow.
    /// </summary>
    private const double IconGap = 4; // 图标与文字间距
    private const double TrailingGap = 8; // 勾选与文本间距

    /// <summary>
    /// Icon size computed by ApplyAll and reused by the slot updates, so selection changes redraw
    /// the check without resolving theme metrics again; it never holds a non-positive value.
    /// </summary>
    private double _cachedIconSize = DefaultIconSize;

    public static readonly StyledProperty<bool> IsItemSelectedProperty =
        AvaloniaProperty.Register<FxItemContentView, bool>(nameof(IsItemSelected));

    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<FxItemContentView, string>(nameof(Text), string.Empty);

    public static readonly StyledProperty<bool> HasSubmenuProperty =
        AvaloniaProperty.Register<FxItemContentView, bool>(nameof(HasSubmenu));

    public static readonly StyledProperty<Control> CustomContentProperty =
        AvaloniaProperty.Register<FxItemContentView, Control>(nameof(CustomContent));

    /// <summary>
    /// _baseComponentKey is the prefix for component theme tokens; UpdateVisualContext can replace
    /// both it and _config.
    /// </summary>
    private string _baseComponentKey;
    private FxItemConfig _config;
    private readonly Grid _contentGrid;
    private readonly Border _leadingHost;
    private readonly Border _mainContentHost;
    private readonly TextBlock _label;
    private readonly Border _trailingHost;
    /// <summary>
    /// When true, this view clears font size, weight, line height and foreground so inherited
    /// values show, unless the config names explicit keys for them.
    /// </summary>
    private bool _ownerManagesTypography;

    /// <summary>
    /// Each handler refreshes only what depends on its property: selection touches both slots and
    /// the label foreground, HasSubmenu only the right slot, CustomContent only the middle slot,
    /// and Text only the label text.
    /// </summary>
    static FxItemContentView()
    {
        IsItemSelectedProperty.Changed.AddClassHandler<FxItemContentView>(
            (v, _) => v.OnSelectionChanged());
        TextProperty.Changed.AddClassHandler<FxItemContentView>(
            (v, _) => v._label.Text = v.Text);
        HasSubmenuProperty.Changed.AddClassHandler<FxItemContentView>(
            (v, _) => v.UpdateTrailingContent());
        CustomContentProperty.Changed.AddClassHandler<FxItemContentView>(
            (v, _) => v.UpdateMainContent());
    }

    public FxItemContentView(string baseComponentKey, FxItemConfig config)
    {
        _baseComponentKey = baseComponentKey;
        _config = config;

        _leadingHost = new Border { VerticalAlignment = VerticalAlignment.Center };

        _label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        _mainContentHost = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };

        _trailingHost = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The layout is Auto, star, Auto: the side slots size to the fixed Width set by
        // SetHostContent, so a zero-width slot collapses and the middle column takes all remaining
        // width.
        _contentGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            // 横向 Stretch：整个根元素填满上游给出的宽度，但内部内容起始对齐
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };

        Grid.SetColumn(_leadingHost, 0);
        Grid.SetColumn(_mainContentHost, 1);
        Grid.SetColumn(_trailingHost, 2);

        _contentGrid.Children.Add(_leadingHost);
        _contentGrid.Children.Add(_mainContentHost);
        _contentGrid.Children.Add(_trailingHost);

        Child = _contentGrid;

        // Stretch 保证 ListBoxItem（ContentPresenter）给这张表尽可能大的宽度，
        // 而不是因为内容只有 50px 就把自己压成 50px 坐在中间
        HorizontalAlignment = HorizontalAlignment.Stretch;

        // ApplyAll is also called directly, so the view is complete on construction without
        // waiting for the callback given to BindThemeTokens.
        this.BindThemeTokens(ApplyAll);
        ApplyAll();
    }

    internal bool OwnerManagesTypography
    {
        get => _ownerManagesTypography;
        // Re-applies everything only on a real change, because the mode decides whether typography
        // is set here or cleared.
        set
        {
            if (_ownerManagesTypography == value)
                return;
            _ownerManagesTypography = value;
            ApplyAll();
        }
    }

    public bool IsItemSelected
    {
        get => GetValue(IsItemSelectedProperty);
        set => SetValue(IsItemSelectedProperty, value);
    }

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool HasSubmenu
    {
        get => GetValue(HasSubmenuProperty);
        set => SetValue(HasSubmenuProperty, value);
    }

    public Control? CustomContent
    {
        get => GetValue(CustomContentProperty);
        set => SetValue(CustomContentProperty, value);
    }

    /// <summary>
    /// Icon size is not resolved again here; the slots reuse _cachedIconSize. The foreground is
    /// rebound because its key differs between the selected and unselected states, and it is
    /// cleared when this state has nothing to manage.
    /// </summary>
    private void OnSelectionChanged()
    {
        UpdateLeadingContent();
        UpdateTrailingContent();

        if (ShouldManageForegroundForCurrentSelectionState())
            BindForeground();
        else
            _label.ClearValue(TextBlock.ForegroundProperty);
    }

    private void ApplyAll()
    {
        // Guarded again so the cache keeps its positive invariant.
        var iconSize = ResolveIconSize();
        _cachedIconSize = iconSize > 0 ? iconSize : DefaultIconSize;

        // Keeps the label in sync on every full refresh, including the first one in the
        // constructor, where the Text handler has not fired.
        _label.Text = Text;

        // In self-managed mode, values are computed once per refresh. An explicit FontSizeKey is
        // evaluated as a metric expression; otherwise the component token is used. Any
        // non-positive size ends up as 12.
        if (!OwnerManagesTypography)
        {
            var fontSize = _config.FontSizeKey != null
                ? ThemeMetricExtension.EvaluateMetricExpression(_config.FontSizeKey)
                : ResolveMetric("FontSize", DefaultFontSize);
            var lineHeight = ResolveMetric("LineHeight", DefaultLineHeight);
            var fontWeight = _config.FontWeightKey != null
                ? ThemeMetricExtension.EvaluateMetricExpression(_config.FontWeightKey)
                : ResolveMetric("FontWeight", 400);

            _label.FontSize = fontSize > 0 ? fontSize : DefaultFontSize;
            if (lineHeight > 0)
                _label.LineHeight = lineHeight;
            _label.FontWeight = ToFontWeight(fontWeight);
            // In this mode the foreground is always managed, whatever the selection state.
            BindForeground();
        }
        else
        {
            // In owner-managed mode a given font size key is bound as a dynamic resource, so it
            // follows resource changes. Without one the value is cleared and inherited from the
            // container.
            if (_config.FontSizeKey != null)
                _label.Bind(TextBlock.FontSizeProperty,
                    new DynamicResourceExtension(_config.FontSizeKey));
            else
                _label.ClearValue(TextBlock.FontSizeProperty);

            // Cleared so that a line height set earlier in self-managed mode does not remain after
            // switching modes.
            _label.ClearValue(TextBlock.LineHeightProperty);

            // Unlike the font size, the weight is evaluated once here instead of bound.
            if (_config.FontWeightKey != null)
                _label.FontWeight = ToFontWeight(ThemeMetricExtension.EvaluateMetricExpression(_config.FontWeightKey));
            else
                _label.ClearValue(TextBlock.FontWeightProperty);

            if (ShouldManageForegroundForCurrentSelectionState())
                BindForeground();
            else
                _label.ClearValue(TextBlock.ForegroundProperty);
        }

        // Slots are rebuilt last, after _cachedIconSize has been refreshed above, so their widths
        // use the new size.
        UpdateLeadingContent();
        UpdateMainContent();
        UpdateTrailingContent();
    }

    private void BindForeground()
    {
        // Bound by key rather than by brush, so a theme change updates the label without another
        // refresh.
        var key = ResolveForegroundKey(IsItemSelected);
        _label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(key));
    }

    /// <summary>
    /// Example in owner-managed mode with only SelectedForegroundKey set: when unselected this
    /// returns false and the container's foreground shows; when selected it returns true and the
    /// label binds that key. When ForegroundKey is set, selected items are managed too, but they
    /// use the selected key chain, not ForegroundKey.
    /// </summary>
    private bool ShouldManageForegroundForCurrentSelectionState()
    {
        return !OwnerManagesTypography ||
               _config.ForegroundKey != null ||
               (IsItemSelected && _config.SelectedForegroundKey != null);
    }

    /// <summary>
    /// Lets an existing view switch its component key and config; everything derived from either is
    /// rebuilt by ApplyAll.
    /// </summary>
    internal void UpdateVisualContext(string baseComponentKey, FxItemConfig config)
    {
        _baseComponentKey = baseComponentKey;
        _config = config;
        ApplyAll();
    }

    private void UpdateLeadingContent()
    {
        var iconSize = _cachedIconSize;

        // 左槽：Leading 勾选（带间距）或 LeadingIcon
        if (_config.CheckPlacement == FxItemCheckPlacement.Leading)
        {
            var iconBrushKey = ResolveActiveCheckIconBrushKey();
            SetHostContent(_leadingHost,
                iconSize + IconGap, iconSize,
                new Thickness(), new Thickness(0, 0, IconGap, 0),
                IsItemSelected ? CreateIcon(FigmaIconKeys.CommonChecked24, iconBrushKey, iconSize) : null);
            return;
        }

        if (!string.IsNullOrWhiteSpace(_config.LeadingIconKey))
        {
            // Unlike the check branch, the gap here is a margin outside the slot width, so for
            // size 12 the column takes 20.
            var iconBrushKey = ResolveBrushKey("iconForeground", "Brush.IconSecondary");
            SetHostContent(_leadingHost,
                iconSize + IconGap, iconSize,
                new Thickness(0, 0, IconGap, 0), new Thickness(),
                CreateIcon(_config.LeadingIconKey, iconBrushKey, iconSize));
            return;
        }

        // With no check and no icon the slot has zero width, so the text starts at the left edge.
        SetHostContent(_leadingHost, 0, 0, new Thickness(), new Thickness(), null);
    }

    private void UpdateMainContent()
    {
        // When set, custom content replaces the label in the middle slot; clearing it puts the
        // label back.
        if (CustomContent is { } customContent)
        {
            // Made non-hit-testable so pointer input lands on the item rather than on the hosted
            // control.
            customContent.IsHitTestVisible = false;
            _mainContentHost.Child = customContent;
            return;
        }

        _mainContentHost.Child = _label;
    }

    private void UpdateTrailingContent()
    {
        var iconSize = _cachedIconSize;

        // 右槽：Trailing 勾选（带间距）或 Submenu 箭头（固定 24px，不随 IconSize 变化）
        if (_config.CheckPlacement == FxItemCheckPlacement.Trailing)
        {
            var iconBrushKey = ResolveActiveCheckIconBrushKey();
            SetHostContent(_trailingHost,
                iconSize + TrailingGap, iconSize,
                new Thickness(TrailingGap, 0, 0, 0), new Thickness(),
                IsItemSelected ? CreateIcon(FigmaIconKeys.CommonChecked24, iconBrushKey, iconSize) : null);
            return;
        }

        if (HasSubmenu)
        {
            var brushKey = ResolveBrushKey("iconForeground", "Brush.IconSecondary");
            SetHostContent(_trailingHost,
                24, 24,
                new Thickness(IconGap, 0, 0, 0), new Thickness(),
                CreateIcon(FigmaIconKeys.CommonArrowRight24, brushKey, 24));
            return;
        }

        // With neither a trailing check nor a submenu, the right column collapses to zero width.
        SetHostContent(_trailingHost, 0, 0, new Thickness(), new Thickness(), null);
    }

    private string ResolveActiveCheckIconBrushKey()
    {
        // An explicit active icon key in the config takes priority over the component token and
        // the primary icon fallback.
        if (!string.IsNullOrWhiteSpace(_config.ActiveIconForegroundKey))
            return _config.ActiveIconForegroundKey;
        return ResolveBrushKey("activeIconForeground", "Brush.IconPrimary");
    }

    /// <summary>
    /// 解析文本前景色 key。优先使用配置中的显式 key，其次读取组件级主题 token，
    /// 最后 fallback 到通用 semantic token。
    /// </summary>
    private string ResolveForegroundKey(bool isSelected)
    {
        // Example: a selected item with no SelectedForegroundKey and no component activeForeground
        // brush resolves to Brush.TextHover.
        if (isSelected)
        {
            if (_config.SelectedForegroundKey != null)
                return _config.SelectedForegroundKey;
            return ResolveBrushKey("activeForeground", "Brush.TextHover");
        }
        else
        {
            if (_config.ForegroundKey != null)
                return _config.ForegroundKey;
            return ResolveBrushKey("foreground", "Brush.TextPrimary");
        }
    }

    /// <summary>
    /// 解析组件级画刷 token，不存在时使用 fallback。
    /// </summary>
    private string ResolveBrushKey(string tokenProperty, string fallback)
    {
        var key = FxComponentThemeTokens.BrushKey(_baseComponentKey, tokenProperty);
        // The component key is returned only if an IBrush resource exists under it now; callers
        // then bind that key dynamically.
        return ResourceMap.FindResourceAs<IBrush>(key) != null
            ? key
            : fallback;
    }

    /// <summary>
    /// 解析组件级尺寸 token，不存在时使用 fallback。
    /// </summary>
    private double ResolveMetric(string tokenProperty, double fallback)
    {
        var key = FxComponentThemeTokens.MetricKey(_baseComponentKey, tokenProperty);
        var value = ThemeMetricExtension.EvaluateMetricExpression(key);
        // A result of zero or below counts as missing.
        return value > 0 ? value : fallback;
    }

    /// <summary>
    /// 解析图标尺寸：IconSizePattern 优先，缺失回退到组件级 IconSize token。
    /// </summary>
    private double ResolveIconSize()
    {
        // A pattern that is absent from SizePatternDictionary, or that maps to NaN or a
        // non-positive size, falls through to the IconSize token.
        if (_config.IconSizePattern is { } pattern &&
            GalvaRiaIcon.SizePatternDictionary.TryGetValue(pattern, out var size) &&
            !double.IsNaN(size) && size > 0)
        {
            return size;
        }

        return ResolveMetric("IconSize", DefaultIconSize);
    }

    /// <summary>
    /// 设置槽位大小和内容，同时控制可见性。
    /// </summary>
    private static void SetHostContent(Border host, double width, double height, Thickness margin, Thickness padding, Control? child)
    {
        // All five values are written on every call, so nothing from an earlier branch, such as a
        // leftover margin, survives.
        host.Width = width;
        host.Height = height;
        host.Margin = margin;
        host.Padding = padding;
        host.Child = child;
    }

    /// <summary>
    /// Icons ignore hit testing so clicks reach the item, and each icon is sized to the requested
    /// square.
    /// </summary>
    private static GalvaRiaIcon CreateIcon(string iconKey, string brushKey, double size) => new(iconKey, brushKey, brushKey)
    {
        Width = size,
        Height = size,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false
    };

    private static FontWeight ToFontWeight(double value)
    {
        // Rounds and then clamps to 1 through 1000; for example 650.4 becomes 650, 1200 becomes
        // 1000 and 0 becomes 1.
        var rounded = (int)Math.Round(value);
        return (FontWeight)Math.Clamp(rounded, 1, 1000);
    }
}
