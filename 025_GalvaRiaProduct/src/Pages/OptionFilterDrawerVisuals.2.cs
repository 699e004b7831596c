/*
 * Builds the styled Avalonia pieces of an option filter drawer: content cards, a four-column grid
 * of exchange check boxes, section titles, and a footer with reset, cancel and confirm buttons. A
 * caller creates the grid once, then creates each check box and places it by its index. All three
 * footer buttons go through CreateFooterButton, which sets the shared size and padding and then
 * hands off to ApplyFooterButtonVariantOverrides for variant-specific brushes. Colours, fonts and
 * line heights come from theme resource keys and DynamicResourceExtension bindings rather than
 * fixed values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

internal static class OptionFilterDrawerVisuals
{
    /// <summary>
    /// Shared row-spacing metric key for the exchange check-box grid.
    /// </summary>
    private static readonly string ExchangeRowGapMetric = ComponentMetricKeys.MarginLg;

    /// <summary>
    /// Must match the four star columns declared in CreateExchangeCheckBoxGrid, or
    /// PlaceExchangeCheckBox would compute columns the grid does not define.
    /// </summary>
    private const int ExchangeColumnCount = 4;
    /// <summary>
    /// Used for both Height and MinHeight so every footer button has the same fixed height.
    /// </summary>
    private const double FooterButtonHeight = 32;
    private const double FooterCancelMinWidth = 76;
    private const double FooterConfirmMinWidth = 96;

    /// <summary>
    /// Wraps the child in a borderless, rounded surface card; stretchVertically chooses between
    /// filling the parent's height and sitting at the top with its natural height.
    /// </summary>
    internal static Border CreateContentCard(Control child, bool stretchVertically = false)
    {
        Border container = new()
        {
            BorderThickness = new Thickness(0)
        };
        container.Child = child;
        container.HorizontalAlignment = HorizontalAlignment.Stretch;
        container.VerticalAlignment = stretchVertically ? VerticalAlignment.Stretch : VerticalAlignment.Top;
        container.SetBackgroundKey("Brush.SurfaceQuinary");
        container.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        // The first and third padding arguments use GapLg and the second and fourth use MarginLg.
        container.SetPaddingMetrics(
            ComponentMetricKeys.GapLg,
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.GapLg,
            ComponentMetricKeys.MarginLg);
        return container;
    }

    /// <summary>
    /// Four equal star columns and two Auto rows, so the declared rows hold eight check boxes,
    /// placed by PlaceExchangeCheckBox.
    /// </summary>
    internal static Grid CreateExchangeCheckBoxGrid()
    {
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };

        grid.SetRowSpacingMetric(ExchangeRowGapMetric);
        return grid;
    }

    /// <summary>
    /// Fills row by row: index 5 gives column 5 % 4 = 1 and row 5 / 4 = 1, the second box of the
    /// second row.
    /// </summary>
    internal static void PlaceExchangeCheckBox(Control checkBox, int index)
    {
        Grid.SetColumn(checkBox, index % ExchangeColumnCount);
        Grid.SetRow(checkBox, index / ExchangeColumnCount);
    }

    /// <summary>
    /// The label is a themed text block rather than a plain string, so its font size, colour and
    /// line height come from theme keys.
    /// </summary>
    internal static FxCheckBox CreateExchangeCheckBox(string text, bool isChecked)
    {
        FxCheckBox checkBox = new()
        {
            Content = CreateCheckBoxText(text),
            IsChecked = isChecked,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        return checkBox;
    }

    internal static FxTextBlock CreateSectionTitle(string text)
    {
        FxTextBlock textBlock = new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.SetFontSizeKey(FontKeys.Smaller);
        textBlock.SetForegroundKey("Brush.TextPrimary");
        // Line height is bound as a dynamic resource, so it follows changes to the resource it
        // names instead of being read once.
        textBlock.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height18));
        return textBlock;
    }

    /// <summary>
    /// Two Auto columns surround a star column that takes the remaining width; only the top margin
    /// is non-zero, which separates the footer from the content above.
    /// </summary>
    internal static Grid CreateFooterContainer()
    {
        Grid footer = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        footer.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
        return footer;
    }

    /// <summary>
    /// Horizontal panel pushed to the right edge, with GapMd spacing between the buttons added to
    /// it.
    /// </summary>
    internal static StackPanel CreateFooterActions()
    {
        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actions.SetSpacingMetric(ComponentMetricKeys.GapMd);
        return actions;
    }

    /// <summary>
    /// Text variant with leading alignment and no minWidth, so CreateFooterButton gives it zero
    /// padding and a MinWidth of 0.
    /// </summary>
    internal static FxButton CreateFooterResetButton()
    {
        return CreateFooterButton(
            "恢复默认",
            GalvaRiaButtonVariant.Text,
            alignLeading: true);
    }

    internal static FxButton CreateFooterCancelButton()
    {
        return CreateFooterButton(
            "取消",
            GalvaRiaButtonVariant.Secondary,
            alignLeading: false,
            minWidth: FooterCancelMinWidth);
    }

    internal static FxButton CreateFooterConfirmButton()
    {
        return CreateFooterButton(
            "确认筛选",
            GalvaRiaButtonVariant.Primary,
            alignLeading: false,
            minWidth: FooterConfirmMinWidth);
    }

    private static FxTextBlock CreateCheckBoxText(string text)
    {
        FxTextBlock textBlock = new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.SetFontSizeKey(FontKeys.Smallest);
        textBlock.SetForegroundKey("Brush.TextPrimary");
        textBlock.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height15));
        return textBlock;
    }

    /// <summary>
    /// Builds a footer button of fixed height with a hand cursor; alignLeading sets content
    /// alignment and, together with the variant, picks the padding branch below.
    /// </summary>
    private static FxButton CreateFooterButton(
        string text,
        GalvaRiaButtonVariant variant,
        bool alignLeading,
        double? minWidth = null)
    {
        FxButton button = new()
        {
            Content = text,
            Variant = variant,
            Size = GalvaRiaControlSize.Medium,
            Height = FooterButtonHeight,
            MinHeight = FooterButtonHeight,
            HorizontalContentAlignment = alignLeading ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        button.SetFontSizeKey(FontKeys.Normal);
        // The corner radius is set inside the callback passed to BindThemeTokens, where the
        // RadiusSm metric is evaluated, rather than being assigned once here.
        button.BindThemeTokens(() => button.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm)));

        // Only a Text button aligned leading gets flush padding and MinWidth 0; any other
        // combination, including a centred Text button, takes the else branch, and minWidth is
        // ignored in this branch.
        if (alignLeading && variant == GalvaRiaButtonVariant.Text)
        {
            button.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone);
            button.MinWidth = 0;
        }
        else
        {
            button.SetPaddingMetrics(
                ComponentMetricKeys.GapLg,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.GapLg,
                ComponentMetricKeys.PaddingNone);
            // A null minWidth leaves MinWidth at the control's default.
            if (minWidth.HasValue)
            {
                button.MinWidth = minWidth.Value;
            }
        }

        // Runs after the common setup, so the variant's brush bindings are set last.
        ApplyFooterButtonVariantOverrides(button, variant);
        return button;
    }

    private static void ApplyFooterButtonVariantOverrides(FxButton button, GalvaRiaButtonVariant variant)
    {
        // Primary and Secondary turn on the hover overlay and bind background and foreground
        // brushes, and only Primary also binds border brushes; Text binds just the normal and
        // hover foregrounds, and any other variant is left as CreateFooterButton built it.
        switch (variant)
        {
            case GalvaRiaButtonVariant.Primary:
                button.UseHoverOverlay = true;
                button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceButtonBrand"));
                button.Bind(FxButton.PressedBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceButtonBrandActive"));
                button.Bind(FxButton.HoverBackgroundProperty, new DynamicResourceExtension("Brush.Interactive.HoverSurface"));
                button.Bind(FxButton.NormalBorderBrushProperty, new DynamicResourceExtension("Brush.SurfaceButtonBrand"));
                button.Bind(FxButton.PressedBorderBrushProperty, new DynamicResourceExtension("Brush.SurfaceButtonBrandActive"));
                button.Bind(FxButton.NormalForegroundProperty, new DynamicResourceExtension("Brush.TextPrimary"));
                button.Bind(FxButton.HoverForegroundProperty, new DynamicResourceExtension("Brush.TextPrimary"));
                break;
            case GalvaRiaButtonVariant.Secondary:
                button.UseHoverOverlay = true;
                button.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension("Brush.SurfaceButtonBase"));
                button.Bind(FxButton.PressedBackgroundProperty, new DynamicResourceExtension("Brush.Interactive.PressedSurface"));
                button.Bind(FxButton.HoverBackgroundProperty, new DynamicResourceExtension("Brush.Interactive.HoverSurface"));
                button.Bind(FxButton.NormalForegroundProperty, new DynamicResourceExtension("Brush.TextPrimary"));
                button.Bind(FxButton.HoverForegroundProperty, new DynamicResourceExtension("Brush.TextPrimary"));
                break;
            case GalvaRiaButtonVariant.Text:
                button.Bind(FxButton.NormalForegroundProperty, new DynamicResourceExtension("Brush.TextSecondary"));
                button.Bind(FxButton.HoverForegroundProperty, new DynamicResourceExtension("Brush.TextHover"));
                break;
            default:
                break;
        }
    }
}
