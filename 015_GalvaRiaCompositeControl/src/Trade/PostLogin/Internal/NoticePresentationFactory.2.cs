/*
 * Builds the shared pieces of the notice dialogs: a header string for an account, themed text
 * blocks for page and content text, and link-style navigation buttons whose look switches between
 * primary and base. Colours, font sizes and spacing come from theme keys rather than fixed values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

internal static class NoticePresentationFactory
{
    /// <summary>
    /// Returns the display name, a space, then AccountID. The name comes from CompanyCollection,
    /// falling back to CompanyID and then "--". A blank AccountID becomes "--", and a null account
    /// gives "-- --".
    /// </summary>
    internal static string BuildHeader(BrokerAccount account)
    {
        if(account == null)
        {
            return "-- --";
        }

        string company = string.IsNullOrWhiteSpace(account.AccountID)
            ? "--"
            : account.AccountID;

        string display = CompanyCollection.GetCompany(account)?.CompanyName;
        if(string.IsNullOrWhiteSpace(display))
        {
            display = string.IsNullOrWhiteSpace(account.CompanyID)
                ? "--"
                : account.CompanyID;
        }

        string head = display + " " + company;
        return head;
    }

    internal static FxTextBlock CreatePageText()
    {
        // Page text is vertically centred, with 12 units of right margin, the secondary text brush
        // and the small font size.
        FxTextBlock textBlock = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        TextBlockExtension.SetForegroundKey(textBlock, "Brush.TextSecondary");
        TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Small);
        return textBlock;
    }

    internal static FxTextBlock CreateContentText()
    {
        // Content text wraps, so long notice bodies stay within the available width.
        FxTextBlock textBlock = new()
        {
            TextWrapping = TextWrapping.Wrap
        };
        TextBlockExtension.SetForegroundKey(textBlock, "Brush.TextPrimary");
        TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Normal);
        return textBlock;
    }

    internal static FxButton CreateNavigationButton(string text)
    {
        // Height is pinned at 32 and width is at least 96. The padding set below uses GapLg
        // horizontally and no vertical padding.
        FxButton button = new()
        {
            Content = text,
            Variant = GalvaRiaButtonVariant.Link,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 96,
            FontWeight = FontWeight.Normal,
            Height=32,
            MinHeight = 32,
        };
        button.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm));
        ThemeMetricExtension.SetPaddingMetrics(button, ComponentMetricKeys.GapLg, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.GapLg, ComponentMetricKeys.PaddingNone);
        ControlExtension.SetFontSizeKey(button, FontKeys.Normal);
        // New buttons start in the base style; passing true later marks one as primary.
        ApplyNavigationButtonStyle(button, false);

        return button;
    }

    /// <summary>
    /// Both branches assign the same seven properties, so calling this again fully replaces the
    /// previous look. Only the normal and pressed background and border brushes differ. The hover
    /// background and both foregrounds are the same in either case.
    /// </summary>
    internal static void ApplyNavigationButtonStyle(FxButton button, bool isPrimary)
    {
        button.UseHoverOverlay = true;
        if(isPrimary)
        {
            button.NormalBackground = Themes.Brushes["Brush.SurfaceButtonBrand"];
            button.PressedBackground = Themes.Brushes["Brush.SurfaceButtonBrandActive"];
            button.HoverBackground = Themes.Brushes["Brush.Interactive.HoverSurface"];
            button.NormalBorderBrush = Themes.Brushes["Brush.SurfaceButtonBrand"];
            button.PressedBorderBrush = Themes.Brushes["Brush.SurfaceButtonBrandActive"];
            button.NormalForeground = Themes.Brushes["Brush.TextPrimary"];
            button.HoverForeground = Themes.Brushes["Brush.TextPrimary"];
        }
        else
        {
            button.NormalBackground = Themes.Brushes["Brush.SurfaceButtonBase"];
            button.PressedBackground = Themes.Brushes["Brush.Interactive.PressedSurface"];
            button.HoverBackground = Themes.Brushes["Brush.Interactive.HoverSurface"];
            button.NormalBorderBrush = Themes.Brushes["Brush.SurfaceButtonBase"];
            button.PressedBorderBrush = Themes.Brushes["Brush.Interactive.PressedSurface"];
            button.NormalForeground = Themes.Brushes["Brush.TextPrimary"];
            button.HoverForeground = Themes.Brushes["Brush.TextPrimary"];
        }
    }

}
