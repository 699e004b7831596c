/*
 * Implements one clickable card in a theme picker. It shows a fixed-height preview supplied by the
 * caller above a centred label. Clicking only reports the card's ThemeChoiceDefinition to the
 * selectTheme callback. The owner is expected to set IsThemeSelected, which drives the outline
 * colour, label styling and accessibility help text through RefreshVisualState. The button's own
 * backgrounds and borders are transparent, so the overlaid outline border is the only selection or
 * hover indicator.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings.Sections.General;

internal sealed class ThemeChoiceCard : FxButton
{
    private const double PreviewHeight = 48;

    private readonly FxBorder _previewBorder;
    private readonly FxBorder _outlineBorder;
    private readonly FxTextBlock _labelBlock;
    private bool _isThemeSelected;

    public ThemeChoiceCard(
        ThemeChoiceDefinition definition,
        ThemePreviewPresentation preview,
        Action<ThemeChoiceDefinition> selectTheme)
    {
        Definition = definition;

        Variant = GalvaRiaButtonVariant.Secondary;
        MinWidth = 0;
        MinHeight = 0;
        Padding = default;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        // All three background and border states use the transparent brush so the button chrome
        // never competes with the outline drawn by _outlineBorder.
        Bind(NormalBackgroundProperty, new DynamicResourceExtension("Brush.Transparent"));
        Bind(HoverBackgroundProperty, new DynamicResourceExtension("Brush.Transparent"));
        Bind(PressedBackgroundProperty, new DynamicResourceExtension("Brush.Transparent"));
        Bind(NormalBorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));
        Bind(HoverBorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));
        Bind(PressedBorderBrushProperty, new DynamicResourceExtension("Brush.Transparent"));

        _previewBorder = new FxBorder
        {
            Height = PreviewHeight,
            Background = preview.Background,
            Child = preview.Content,
            ClipToBounds = true
        };
        _previewBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);

        // The outline sits over the preview in the same grid cell. It ignores hit testing so
        // pointer input still reaches the button.
        _outlineBorder = new FxBorder { IsHitTestVisible = false };
        _outlineBorder.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);

        var previewHost = new FxGrid { ClipToBounds = false };
        previewHost.Children.Add(_previewBorder);
        previewHost.Children.Add(_outlineBorder);
        // Makes the host taller than the preview by two border widths and insets the preview by
        // one width, so the outline is drawn around the preview rather than over it. For example,
        // a border width of 1 gives a host height of 50 and a preview margin of 1.
        previewHost.BindThemeTokens(() =>
        {
            var borderWidth = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.BorderSm);
            var radius = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm);
            previewHost.Height = PreviewHeight + borderWidth * 2;
            _previewBorder.Margin = new Thickness(borderWidth);
            _outlineBorder.Margin = new Thickness(0);
            _outlineBorder.CornerRadius = new CornerRadius(radius);
        });

        _labelBlock = new FxTextBlock
        {
            Text = definition.Label,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _labelBlock.SetFontSizeKey(FontKeys.Smaller);

        var content = new FxStackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        content.SetSpacingMetric(ComponentMetricKeys.GapXs);
        content.Children.Add(previewHost);
        content.Children.Add(_labelBlock);
        Content = content;
        AutomationProperties.SetName(this, definition.Label);
        AutomationProperties.SetHelpText(this, $"切换到{definition.Label}主题");

        // The card does not mark itself selected; selection only changes when the owner sets
        // IsThemeSelected.
        Click += (_, _) => selectTheme(Definition);
        PointerEntered += (_, _) => RefreshVisualState(isPointerOver: true);
        PointerExited += (_, _) => RefreshVisualState(isPointerOver: false);
        RefreshVisualState(isPointerOver: false);
    }

    internal ThemeChoiceDefinition Definition { get; }

    /// <summary>
    /// Setting the same value again returns early. A real change restyles using the control's
    /// current IsPointerOver, so hover state survives the change.
    /// </summary>
    internal bool IsThemeSelected
    {
        get => _isThemeSelected;
        set
        {
            if (_isThemeSelected == value)
            {
                return;
            }

            _isThemeSelected = value;
            RefreshVisualState(IsPointerOver);
        }
    }

    /// <summary>
    /// Selection takes priority over hover: a selected card always shows the brand outline, an
    /// unselected hovered card shows the lighter border, and otherwise the outline is transparent.
    /// The help text is rewritten here to match, replacing the one set in the constructor.
    /// </summary>
    private void RefreshVisualState(bool isPointerOver)
    {
        _outlineBorder.SetBorderBrushKey(
            IsThemeSelected
                ? "Brush.BorderBrand"
                : isPointerOver
                    ? "Brush.Border12"
                    : "Brush.Transparent");

        _labelBlock.SetForegroundKey(
            IsThemeSelected
                ? "Brush.TextPrimary"
                : "Brush.TextSecondary");
        _labelBlock.FontWeight = IsThemeSelected ? FontWeight.Medium : FontWeight.Normal;

        AutomationProperties.SetHelpText(
            this,
            IsThemeSelected
                ? $"当前主题：{_labelBlock.Text}"
                : $"切换到{_labelBlock.Text}主题");
    }
}
