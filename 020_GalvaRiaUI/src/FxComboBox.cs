/*
 * Extends the framework combo box, keeping its stock control theme and template, and adds a
 * component theme key chosen from Variant. Item templates are built from ItemVariant or
 * ItemConfig, and per-item background brushes are bound when containers are prepared. After the
 * template is applied, the code looks up its selection presenter, drop-down glyph, popup and popup
 * border, and inserts a leading icon beside the presenter. Property changes re-run
 * ApplyTemplateParts for layout and popup placement, ApplyItemConfig for items, or the
 * pseudo-class update. The drop-down surface setters store their resource keys so they can be
 * called before the template exists and are applied once it does.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace GalvaRia.UI;

/// <summary>
/// 下拉框控件封装：按 Variant 绑定下拉框组件主题，下拉项按 ItemVariant / ItemConfig 生成，
/// 可显示前置图标，并可调整下拉层的画刷、尺寸与位置。
/// </summary>
public class FxComboBox : ComboBox
{
    /// <summary>
    /// This fixed component key supplies the item brush tokens for every variant.
    /// PrepareContainerForItemOverride and the item template factory both use it.
    /// </summary>
    private const string ItemComponentKey = "avalonia.datetime.comboBox.item";

    public static readonly StyledProperty<FxComboBoxVariant> VariantProperty =
        AvaloniaProperty.Register<FxComboBox, FxComboBoxVariant>(nameof(Variant), FxComboBoxVariant.PrimaryMedium);

    public static readonly StyledProperty<GalvaRiaControlSize> SizeProperty =
        AvaloniaProperty.Register<FxComboBox, GalvaRiaControlSize>(nameof(Size), GalvaRiaControlSize.Medium);

    public static readonly StyledProperty<FxItemVariant> ItemVariantProperty =
        AvaloniaProperty.Register<FxComboBox, FxItemVariant>(nameof(ItemVariant), FxItemVariant.Default);

    public static readonly StyledProperty<FxItemConfig?> ItemConfigProperty =
        AvaloniaProperty.Register<FxComboBox, FxItemConfig?>(nameof(ItemConfig));

    /// <summary>显示文本取自项的这个属性；为空时用项的 ToString()。</summary>
    public static readonly StyledProperty<string?> DisplayMemberPathProperty =
        AvaloniaProperty.Register<FxComboBox, string?>(nameof(DisplayMemberPath));

    public static readonly StyledProperty<string?> LeadingIconKeyProperty =
        AvaloniaProperty.Register<FxComboBox, string?>(nameof(LeadingIconKey));

    public static readonly StyledProperty<string?> IconFillColorKeyProperty =
        AvaloniaProperty.Register<FxComboBox, string?>(nameof(IconFillColorKey));

    public static readonly StyledProperty<bool> IsDropDownGlyphVisibleProperty =
        AvaloniaProperty.Register<FxComboBox, bool>(nameof(IsDropDownGlyphVisible), true);

    /// <summary>下拉箭头隐藏时，选中内容占用箭头所在的列。</summary>
    public static readonly StyledProperty<bool> ExpandSelectionContentIntoGlyphColumnProperty =
        AvaloniaProperty.Register<FxComboBox, bool>(nameof(ExpandSelectionContentIntoGlyphColumn));

    /// <summary>选中内容右侧留出的宽度。</summary>
    public static readonly StyledProperty<double> SelectionContentRightReserveProperty =
        AvaloniaProperty.Register<FxComboBox, double>(nameof(SelectionContentRightReserve));

    /// <summary>下拉层比下拉框宽时，左边缘与下拉框左边缘对齐。</summary>
    public static readonly StyledProperty<bool> AlignWiderDropDownToLeftEdgeProperty =
        AvaloniaProperty.Register<FxComboBox, bool>(nameof(AlignWiderDropDownToLeftEdge));

    public static readonly StyledProperty<double> DropDownVerticalOffsetProperty =
        AvaloniaProperty.Register<FxComboBox, double>(nameof(DropDownVerticalOffset));

    public static readonly StyledProperty<bool> DropDownUsesOverlayLayerProperty =
        AvaloniaProperty.Register<FxComboBox, bool>(nameof(DropDownUsesOverlayLayer));

    /// <summary>下拉层宽度；NaN 时与下拉框同宽。</summary>
    public static readonly StyledProperty<double> DropDownWidthProperty =
        AvaloniaProperty.Register<FxComboBox, double>(nameof(DropDownWidth), double.NaN);

    public static readonly StyledProperty<double> MaxDropDownWidthProperty =
        AvaloniaProperty.Register<FxComboBox, double>(nameof(MaxDropDownWidth), double.PositiveInfinity);

    /// <summary>嵌在表单字段卡片里时不画自己的边框。</summary>
    public static readonly StyledProperty<bool> IsEmbeddedInFieldCardProperty =
        AvaloniaProperty.Register<FxComboBox, bool>(nameof(IsEmbeddedInFieldCard));

    /// <summary>作为分段选择器的一段处于选中状态（:segmented-active 伪类）。</summary>
    public static readonly StyledProperty<bool> IsSegmentedActiveProperty =
        AvaloniaProperty.Register<FxComboBox, bool>(nameof(IsSegmentedActive));

    /// <summary>
    /// The icon is created once and moved into each newly applied template. It is not hit-testable,
    /// so clicks on it reach the combo box, and it stays hidden until a non-blank LeadingIconKey is
    /// set.
    /// </summary>
    private readonly GalvaRiaIcon _leadingIcon = new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
        IsVisible = false,
    };

    /// <summary>
    /// Holds the item config resolved by ApplyItemConfig. It is null when items use stock
    /// rendering, and in that case containers get no bound item backgrounds.
    /// </summary>
    private FxItemConfig? _resolvedConfig;
    private Control? _selectionContent;
    private Control? _dropDownGlyph;
    private Popup? _popup;
    private Border? _popupBorder;
    /// <summary>
    /// These keys are kept so that SetDropDown* calls made before the template exists still take
    /// effect when OnApplyTemplate calls ApplyDropDownSurface.
    /// </summary>
    private string? _dropDownBackgroundKey;
    private string? _dropDownBorderBrushKey;
    private string? _dropDownBorderThicknessKey;
    private string? _dropDownCornerRadiusKey;
    private string? _dropDownBoxShadowKey;

    static FxComboBox()
    {
        VariantProperty.Changed.AddClassHandler<FxComboBox>((comboBox, _) =>
        {
            // Only Variant feeds the component key. The item config is re-applied because the
            // "WithCheck" variants change which item variant is used.
            FxComponentThemeBinder.SetComponentKey(comboBox, ResolveComponentKey(comboBox.Variant));
            FxComponentThemeBinder.Refresh(comboBox);
            comboBox.ApplyItemConfig();
        });
        // Size only affects pseudo classes here; it does not change the component key.
        SizeProperty.Changed.AddClassHandler<FxComboBox>((comboBox, _) => comboBox.UpdatePseudoClasses());
        ItemVariantProperty.Changed.AddClassHandler<FxComboBox>((comboBox, _) => comboBox.ApplyItemConfig());
        ItemConfigProperty.Changed.AddClassHandler<FxComboBox>((comboBox, _) => comboBox.ApplyItemConfig());
        DisplayMemberPathProperty.Changed.AddClassHandler<FxComboBox>((comboBox, _) => comboBox.ApplyItemConfig());
        LeadingIconKeyProperty.Changed.AddClassHandler<FxComboBox>((comboBox, _) => comboBox.ApplyTemplateParts());
        IconFillColorKeyProperty.Changed.AddClassHandler<FxComboBox>((comboBox, _) => comboBox.ApplyTemplateParts());
        IsEmbeddedInFieldCardProperty.Changed.AddClassHandler<FxComboBox>((comboBox, _) => comboBox.UpdatePseudoClasses());
        IsSegmentedActiveProperty.Changed.AddClassHandler<FxComboBox>((comboBox, _) => comboBox.UpdatePseudoClasses());

        foreach (var property in new AvaloniaProperty[]
                 {
                     IsDropDownGlyphVisibleProperty, ExpandSelectionContentIntoGlyphColumnProperty,
                     SelectionContentRightReserveProperty, AlignWiderDropDownToLeftEdgeProperty,
                     DropDownVerticalOffsetProperty, DropDownUsesOverlayLayerProperty,
                     DropDownWidthProperty, MaxDropDownWidthProperty, PaddingProperty,
                 })
        {
            // Padding is included because the selection margin and icon offset are computed from
            // it.
            property.Changed.AddClassHandler<FxComboBox>((comboBox, _) => comboBox.ApplyTemplateParts());
        }
    }

    public FxComboBox()
    {
        FxComponentThemeBinder.Bind(this, ResolveComponentKey(Variant));
        // The items are configured up front so the right template or display binding is in place
        // before any container is prepared.
        ApplyItemConfig();
        UpdatePseudoClasses();
    }

    /// <summary>
    /// Styles and the control theme that target ComboBox apply to this control. The part names
    /// looked up in OnApplyTemplate come from that stock template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ComboBox);

    public FxComboBoxVariant Variant
    {
        get => GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public GalvaRiaControlSize Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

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

    public string? DisplayMemberPath
    {
        get => GetValue(DisplayMemberPathProperty);
        set => SetValue(DisplayMemberPathProperty, value);
    }

    public string? LeadingIconKey
    {
        get => GetValue(LeadingIconKeyProperty);
        set => SetValue(LeadingIconKeyProperty, value);
    }

    public string? IconFillColorKey
    {
        get => GetValue(IconFillColorKeyProperty);
        set => SetValue(IconFillColorKeyProperty, value);
    }

    public bool IsDropDownGlyphVisible
    {
        get => GetValue(IsDropDownGlyphVisibleProperty);
        set => SetValue(IsDropDownGlyphVisibleProperty, value);
    }

    public bool ExpandSelectionContentIntoGlyphColumn
    {
        get => GetValue(ExpandSelectionContentIntoGlyphColumnProperty);
        set => SetValue(ExpandSelectionContentIntoGlyphColumnProperty, value);
    }

    public double SelectionContentRightReserve
    {
        get => GetValue(SelectionContentRightReserveProperty);
        set => SetValue(SelectionContentRightReserveProperty, value);
    }

    public bool AlignWiderDropDownToLeftEdge
    {
        get => GetValue(AlignWiderDropDownToLeftEdgeProperty);
        set => SetValue(AlignWiderDropDownToLeftEdgeProperty, value);
    }

    public double DropDownVerticalOffset
    {
        get => GetValue(DropDownVerticalOffsetProperty);
        set => SetValue(DropDownVerticalOffsetProperty, value);
    }

    public bool DropDownUsesOverlayLayer
    {
        get => GetValue(DropDownUsesOverlayLayerProperty);
        set => SetValue(DropDownUsesOverlayLayerProperty, value);
    }

    public double DropDownWidth
    {
        get => GetValue(DropDownWidthProperty);
        set => SetValue(DropDownWidthProperty, value);
    }

    public double MaxDropDownWidth
    {
        get => GetValue(MaxDropDownWidthProperty);
        set => SetValue(MaxDropDownWidthProperty, value);
    }

    public bool IsEmbeddedInFieldCard
    {
        get => GetValue(IsEmbeddedInFieldCardProperty);
        set => SetValue(IsEmbeddedInFieldCardProperty, value);
    }

    public bool IsSegmentedActive
    {
        get => GetValue(IsSegmentedActiveProperty);
        set => SetValue(IsSegmentedActiveProperty, value);
    }

    public void SetDropDownBackgroundKey(string brushKey)
    {
        _dropDownBackgroundKey = brushKey;
        ApplyDropDownSurface();
    }

    public void SetDropDownBorderBrushKey(string brushKey)
    {
        _dropDownBorderBrushKey = brushKey;
        ApplyDropDownSurface();
    }

    public void SetDropDownBorderThicknessMetric(string metricKey)
    {
        _dropDownBorderThicknessKey = metricKey;
        ApplyDropDownSurface();
    }

    public void SetDropDownCornerRadiusMetric(string metricKey)
    {
        _dropDownCornerRadiusKey = metricKey;
        ApplyDropDownSurface();
    }

    /// <summary>
    /// The key names a BoxShadows resource for the drop-down surface.
    /// </summary>
    public void SetDropDownBoxShadowKey(string shadowKey)
    {
        _dropDownBoxShadowKey = shadowKey;
        ApplyDropDownSurface();
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // A template can be applied more than once, and a control has only one parent, so the icon
        // is detached from the previous template's panel before it is reused.
        if (_leadingIcon.Parent is Panel oldHost)
        {
            oldHost.Children.Remove(_leadingIcon);
        }

        _selectionContent = e.NameScope.Find<Control>("ContentPresenter");
        _dropDownGlyph = e.NameScope.Find<Control>("DropDownGlyph");
        _popup = e.NameScope.Find<Popup>("PART_Popup");
        // If the popup's child is not a Border, this stays null, and the width and surface
        // settings are not applied.
        _popupBorder = _popup?.Child as Border;
        // The icon becomes a sibling of the selection presenter, inside the same panel, and
        // ApplyTemplateParts then positions both.
        if (_selectionContent?.Parent is Panel host)
        {
            host.Children.Add(_leadingIcon);
        }

        // Property values set before the template existed had no parts to write to, so they are
        // applied now.
        ApplyTemplateParts();
        ApplyDropDownSurface();
    }

    protected override void PrepareContainerForItemOverride(Control container, object? item, int index)
    {
        base.PrepareContainerForItemOverride(container, item, index);
        // Item backgrounds are bound only when a resolved config exists. Stock-rendered items keep
        // the theme's own container look.
        if (_resolvedConfig is not null && container is ComboBoxItem comboBoxItem)
        {
            FxItemState.BindBackgrounds(comboBoxItem, _resolvedConfig,
                FxComponentThemeTokens.BrushKey(ItemComponentKey, "background"),
                FxComponentThemeTokens.BrushKey(ItemComponentKey, "hoverBackground"),
                FxComponentThemeTokens.BrushKey(ItemComponentKey, "pressedBackground"),
                FxComponentThemeTokens.BrushKey(ItemComponentKey, "activeBackground"),
                FxComponentThemeTokens.BrushKey(ItemComponentKey, "activeHoverBackground"));
        }
    }

    protected override void ClearContainerForItemOverride(Control container)
    {
        base.ClearContainerForItemOverride(container);
        // The backgrounds are cleared whatever the config is, so a recycled container does not
        // keep bindings from an earlier config.
        if (container is ComboBoxItem comboBoxItem)
        {
            FxItemState.ClearBackgrounds(comboBoxItem);
        }
    }

    private static string ResolveComponentKey(FxComboBoxVariant variant)
    {
        // PrimaryMediumWithCheck and any unlisted variant fall to the default arm and share the
        // primary-medium key.
        return variant switch
        {
            FxComboBoxVariant.PrimaryLarge => FxComponentThemeTokens.PickerComboBoxPrimaryLarge,
            FxComboBoxVariant.SecondaryMedium => FxComponentThemeTokens.PickerComboBoxSecondaryMedium,
            FxComboBoxVariant.SecondaryLarge or FxComboBoxVariant.SecondaryLargeWithCheck => FxComponentThemeTokens.PickerComboBoxSecondaryLarge,
            FxComboBoxVariant.TextMedium => FxComponentThemeTokens.PickerComboBoxTextMedium,
            FxComboBoxVariant.TextLarge or FxComboBoxVariant.TextLargeWithCheck => FxComponentThemeTokens.PickerComboBoxTextLarge,
            FxComboBoxVariant.FilledMedium => FxComponentThemeTokens.PickerComboBoxFilledMedium,
            _ => FxComponentThemeTokens.PickerComboBoxPrimaryMedium,
        };
    }

    /// <summary>
    /// The "WithCheck" variants mark the selected item with a trailing check unless an item
    /// variant was chosen. The plain default with no display path keeps stock item rendering.
    /// </summary>
    private void ApplyItemConfig()
    {
        // For example, SecondaryLargeWithCheck with ItemVariant Default resolves to TrailingCheck,
        // while the same variant with an explicit item variant keeps that item variant.
        var itemVariant = ItemVariant == FxItemVariant.Default
            && Variant is FxComboBoxVariant.PrimaryMediumWithCheck or FxComboBoxVariant.SecondaryLargeWithCheck or FxComboBoxVariant.TextLargeWithCheck
                ? FxItemVariant.TrailingCheck
                : ItemVariant;

        if (itemVariant == FxItemVariant.Default && ItemConfig is null)
        {
            _resolvedConfig = null;
            // The item template is cleared before the display binding is set, and in the other
            // branch the display binding is cleared before the template is set, so the two are
            // never set at the same time.
            ClearValue(ItemTemplateProperty);
            if (string.IsNullOrWhiteSpace(DisplayMemberPath))
            {
                ClearValue(DisplayMemberBindingProperty);
            }
            else
            {
                // A display path with stock rendering is applied as a display-member binding on
                // each item.
                DisplayMemberBinding = new Binding(DisplayMemberPath);
            }

            return;
        }

        _resolvedConfig = FxItemTemplateFactory.ResolveConfig(itemVariant, ItemConfig);
        ClearValue(DisplayMemberBindingProperty);
        ItemTemplate = FxItemTemplateFactory.Create(
            _resolvedConfig,
            ItemComponentKey,
            DisplayMemberPath ?? string.Empty,
            typeof(ComboBoxItem));
    }

    private void ApplyTemplateParts()
    {
        var hasIcon = !string.IsNullOrWhiteSpace(LeadingIconKey);
        _leadingIcon.IsVisible = hasIcon;
        _leadingIcon.IconKey = LeadingIconKey ?? string.Empty;
        // A blank fill key leaves any earlier fill color on the icon unchanged.
        if (!string.IsNullOrWhiteSpace(IconFillColorKey))
        {
            _leadingIcon.FillColorKey = IconFillColorKey;
        }

        _leadingIcon.Margin = new Thickness(Padding.Left, 0, 0, 0);
        _leadingIcon.Width = 16;
        _leadingIcon.Height = 16;

        if (_selectionContent is not null)
        {
            // The template lays the selection inside the padding; the icon sits in the padding on
            // the left, so the text moves right by its width and a gap.
            _selectionContent.Margin = new Thickness(
                Padding.Left + (hasIcon ? _leadingIcon.Width + 4 : 0), Padding.Top,
                Padding.Right + SelectionContentRightReserve, Padding.Bottom);
            // The selection spans the glyph's column only when the glyph is hidden and expansion
            // is requested; otherwise it stays in one column.
            Grid.SetColumnSpan(_selectionContent, !IsDropDownGlyphVisible && ExpandSelectionContentIntoGlyphColumn ? 2 : 1);
        }

        if (_dropDownGlyph is not null)
        {
            _dropDownGlyph.IsVisible = IsDropDownGlyphVisible;
        }

        if (_popup is not null)
        {
            _popup.VerticalOffset = DropDownVerticalOffset;
            _popup.ShouldUseOverlayLayer = DropDownUsesOverlayLayer;
            // Placement is only ever set to left-aligned here. Turning the option back off leaves
            // whatever placement is already on the popup.
            if (AlignWiderDropDownToLeftEdge)
            {
                _popup.Placement = PlacementMode.BottomEdgeAlignedLeft;
            }
        }

        if (_popupBorder is not null)
        {
            // A NaN width leaves the border auto-sized; the maximum width defaults to no limit.
            _popupBorder.Width = DropDownWidth;
            _popupBorder.MaxWidth = MaxDropDownWidth;
        }
    }

    private void ApplyDropDownSurface()
    {
        // There is nothing to style until the template supplies a border. The stored keys are
        // applied by the call in OnApplyTemplate.
        if (_popupBorder is not { } border)
        {
            return;
        }

        // Each key is applied only if it has been set. A key that has not been set leaves the
        // template's own value in place.
        if (_dropDownBackgroundKey is not null)
        {
            border.BindBackgroundBrush(_dropDownBackgroundKey);
        }

        if (_dropDownBorderBrushKey is not null)
        {
            border.BindBorderBrush(_dropDownBorderBrushKey);
        }

        if (_dropDownBorderThicknessKey is not null)
        {
            border.SetBorderThicknessMetric(_dropDownBorderThicknessKey);
        }

        if (_dropDownCornerRadiusKey is not null)
        {
            border.SetCornerRadiusMetric(_dropDownCornerRadiusKey);
        }

        if (_dropDownBoxShadowKey is not null)
        {
            var shadowKey = _dropDownBoxShadowKey;
            // The shadow is looked up again on each theme-token refresh. If no BoxShadows resource
            // exists under the key, the current shadow is kept.
            border.BindThemeTokens(() =>
            {
                if (ResourceMap.TryFindResourceQuiet<BoxShadows>(shadowKey, out var shadows))
                {
                    border.BoxShadow = shadows;
                }
            });
        }
    }

    private void UpdatePseudoClasses()
    {
        PseudoClasses.Set(":size-sm", Size == GalvaRiaControlSize.Small);
        PseudoClasses.Set(":size-md", Size == GalvaRiaControlSize.Medium);
        // ExtraLarge has no pseudo class of its own here and is styled as large.
        PseudoClasses.Set(":size-lg", Size is GalvaRiaControlSize.Large or GalvaRiaControlSize.ExtraLarge);
        PseudoClasses.Set(":embedded", IsEmbeddedInFieldCard);
        PseudoClasses.Set(":segmented-active", IsSegmentedActive);
    }
}
