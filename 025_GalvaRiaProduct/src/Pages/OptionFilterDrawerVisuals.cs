/*
 * Builds the controls of an option filter drawer: padded content cards, a grid of exchange check
 * boxes, section titles, and a footer with reset, cancel and confirm buttons. To fill the grid,
 * callers create it with CreateExchangeCheckBoxGrid, then position each box from
 * CreateExchangeCheckBox with PlaceExchangeCheckBox, passing the same column count to both. All
 * three footer buttons come from CreateFooterButton and then get variant-specific brushes from
 * ApplyFooterButtonVariantOverrides. The class holds no mutable state, and each call returns a new
 * control whose spacing and colours come mostly from theme metric and resource keys.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

internal static class OptionFilterDrawerVisuals
{
    /// <summary>
    /// Default column count shared by the grid factory and the placement helper, so both agree when
    /// callers omit the argument.
    /// </summary>
    private const int ExchangeColumnCount = 4;
    private static readonly string ExchangeRowGapMetric = ComponentMetricKeys.MarginLg;
    /// <summary>
    /// Fixed pixel sizes for footer buttons; these are the only sizes here not taken from theme
    /// metrics.
    /// </summary>
    private const double FooterButtonHeight = 32;
    private const double FooterCancelMinWidth = 76;
    private const double FooterConfirmMinWidth = 96;

    /// <summary>
    /// With plain set, the background becomes transparent but the corner radius and padding stay,
    /// so plain and filled cards line up. With stretchVertically unset, the card hugs the top of
    /// its slot instead of filling its height.
    /// </summary>
    internal static Border CreateContentCard(Control child, bool stretchVertically = false, bool plain = false)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(0),
            Child = child,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = stretchVertically ? VerticalAlignment.Stretch : VerticalAlignment.Top
        };
        card.SetBackgroundKey(plain ? "Brush.Transparent" : "Brush.SurfaceQuinary");
        card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        card.SetPaddingMetrics(
            ComponentMetricKeys.GapLg,
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.GapLg,
            ComponentMetricKeys.MarginLg);
        return card;
    }

    /// <summary>
    /// Makes rows for eight check boxes, using integer ceiling division: with 4 columns, (8 + 3) /
    /// 4 = 2 rows; with 3 columns, 10 / 3 = 3 rows. columns must be at least 1, since zero divides
    /// by zero.
    /// </summary>
    internal static Grid CreateExchangeCheckBoxGrid(int columns = ExchangeColumnCount)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("*", columns))),
            RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", (8 + columns - 1) / columns)))
        };
        // Only row spacing is set; columns share the width equally through the star sizing.
        grid.SetRowSpacingMetric(ExchangeRowGapMetric);
        return grid;
    }

    /// <summary>
    /// Maps a zero-based index to row-major cells. Index 5 with 4 columns goes to column 1, row 1.
    /// The columns value must match the one given to CreateExchangeCheckBoxGrid, or boxes land in
    /// the wrong cells.
    /// </summary>
    internal static void PlaceExchangeCheckBox(Control checkBox, int index, int columns = ExchangeColumnCount)
    {
        Grid.SetColumn(checkBox, index % columns);
        Grid.SetRow(checkBox, index / columns);
    }

    /// <summary>
    /// Uses a separate text block as content, so the label gets the smallest font and its own line
    /// height instead of the check box defaults.
    /// </summary>
    internal static global::GalvaRia.UI.FxCheckBox CreateExchangeCheckBox(string text, bool isChecked)
    {
        return new global::GalvaRia.UI.FxCheckBox
        {
            Content = CreateCheckBoxText(text),
            IsChecked = isChecked,
            Size = global::GalvaRia.UI.GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    internal static FxTextBlock CreateSectionTitle(string text)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.SetFontSizeKey(FontKeys.Smaller);
        textBlock.SetForegroundKey("Brush.TextPrimary");
        // A dynamic resource binding, so the line height follows changes to the resource instead
        // of being fixed when the block is built.
        textBlock.Bind(TextBlock.LineHeightProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(LineHeightKeys.Height18));
        return textBlock;
    }

    /// <summary>
    /// Three columns, auto, star, auto, let content sit at both outer edges with the middle column
    /// taking the slack. The top margin is always MarginLg. The right inset falls back to the left
    /// inset, so passing only horizontalInsetMetric gives equal side margins. A null left or bottom
    /// inset falls back to MarginNone.
    /// </summary>
    internal static Grid CreateFooterContainer(string? horizontalInsetMetric = null, string? bottomInsetMetric = null, string? rightInsetMetric = null)
    {
        var footerHost = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        var leftInset = horizontalInsetMetric ?? ComponentMetricKeys.MarginNone;
        footerHost.SetMarginMetrics(
            leftInset,
            ComponentMetricKeys.MarginLg,
            rightInsetMetric ?? leftInset,
            bottomInsetMetric ?? ComponentMetricKeys.MarginNone);
        return footerHost;
    }

    /// <summary>
    /// Right-aligned horizontal row meant for the cancel and confirm buttons, spaced by GapMd.
    /// </summary>
    internal static StackPanel CreateFooterActions()
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        actions.SetSpacingMetric(ComponentMetricKeys.GapMd);
        return actions;
    }

    /// <summary>
    /// The only footer button created with alignLeading, which in CreateFooterButton removes all
    /// padding and the minimum width.
    /// </summary>
    internal static global::GalvaRia.UI.FxButton CreateFooterResetButton()
    {
        return CreateFooterButton("恢复默认", global::GalvaRia.UI.GalvaRiaButtonVariant.TextPrimary, alignLeading: true);
    }

    internal static global::GalvaRia.UI.FxButton CreateFooterCancelButton()
    {
        return CreateFooterButton("取消", global::GalvaRia.UI.GalvaRiaButtonVariant.Secondary, alignLeading: false, minWidth: FooterCancelMinWidth);
    }

    internal static global::GalvaRia.UI.FxButton CreateFooterConfirmButton()
    {
        return CreateFooterButton("确认筛选", global::GalvaRia.UI.GalvaRiaButtonVariant.Primary, alignLeading: false, minWidth: FooterConfirmMinWidth);
    }

    private static FxTextBlock CreateCheckBoxText(string text)
    {
        var textBlock = new FxTextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        textBlock.SetFontSizeKey(FontKeys.Smallest);
        textBlock.SetForegroundKey("Brush.TextPrimary");
        textBlock.Bind(TextBlock.LineHeightProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(LineHeightKeys.Height15));
        return textBlock;
    }

    /// <summary>
    /// Height and MinHeight are both set to the same constant, so every footer button is exactly 32
    /// tall regardless of variant. minWidth is applied only on the padded, non-leading path.
    /// </summary>
    private static global::GalvaRia.UI.FxButton CreateFooterButton(
        string text,
        global::GalvaRia.UI.GalvaRiaButtonVariant variant,
        bool alignLeading,
        double? minWidth = null)
    {
        var button = new global::GalvaRia.UI.FxButton
        {
            Content = text,
            Variant = variant,
            Size = global::GalvaRia.UI.GalvaRiaControlSize.Medium,
            Height = FooterButtonHeight,
            MinHeight = FooterButtonHeight,
            HorizontalContentAlignment = alignLeading ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand)
        };
        button.SetFontSizeKey(FontKeys.Normal);
        // The corner radius is computed inside the callback given to BindThemeTokens instead of
        // once here, so it is recalculated from the RadiusSm metric each time that callback runs.
        button.BindThemeTokens(() =>
        {
            button.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
        });

        // A leading text button loses its padding and minimum width so its label sits flush with
        // the footer edge. Every other button gets GapLg horizontal padding and, when given, a
        // minimum width.
        if (alignLeading && variant == global::GalvaRia.UI.GalvaRiaButtonVariant.TextPrimary)
        {
            button.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);
            button.MinWidth = 0;
        }
        else
        {
            button.SetPaddingMetrics(ComponentMetricKeys.GapLg, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.GapLg, ComponentMetricKeys.PaddingNone);
            if (minWidth.HasValue)
            {
                button.MinWidth = minWidth.Value;
            }
        }

        ApplyFooterButtonVariantOverrides(button, variant);
        return button;
    }

    /// <summary>
    /// Primary uses brand surface brushes with on-colour text. Secondary uses the base surface with
    /// interactive hover and pressed surfaces. TextPrimary only changes the text colour for normal
    /// and hover. Any other variant keeps the control's own styling. All brushes are dynamic
    /// resources, so they follow theme changes.
    /// </summary>
    private static void ApplyFooterButtonVariantOverrides(FxButton button, GalvaRiaButtonVariant variant)
    {
        switch (variant)
        {
            case GalvaRiaButtonVariant.Primary:
                button.UseHoverOverlay = true;
                button.Bind(FxButton.NormalBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceButtonBrand"));
                button.Bind(FxButton.PressedBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceButtonBrandActive"));
                button.Bind(FxButton.HoverBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceButtonBrandActive"));
                button.Bind(FxButton.NormalBorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceButtonBrand"));
                button.Bind(FxButton.PressedBorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceButtonBrandActive"));
                button.Bind(FxButton.NormalForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextOnColor"));
                button.Bind(FxButton.HoverForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextOnColor"));
                break;
            case GalvaRiaButtonVariant.Secondary:
                button.UseHoverOverlay = true;
                button.Bind(FxButton.NormalBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.SurfaceButtonBase"));
                button.Bind(FxButton.PressedBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Interactive.PressedSurface"));
                button.Bind(FxButton.HoverBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Interactive.HoverSurface"));
                button.Bind(FxButton.NormalForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextPrimary"));
                button.Bind(FxButton.HoverForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextPrimary"));
                break;
            case GalvaRiaButtonVariant.TextPrimary:
                button.Bind(FxButton.NormalForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextSecondary"));
                button.Bind(FxButton.HoverForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextHover"));
                break;
        }
    }
}
