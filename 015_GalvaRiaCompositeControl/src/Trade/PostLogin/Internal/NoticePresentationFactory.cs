/*
 * Builds the shared text blocks and buttons used by notice dialogs. Colors and sizes come from
 * theme keys and metric keys rather than fixed values. BuildHeader forms a "company account"
 * caption. CreatePageText and CreateContentText make secondary and primary text blocks.
 * CreateNavigationButton makes a fixed-height button that ApplyNavigationButtonStyle can later
 * switch between brand and base colors.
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
    /// Each part falls back step by step. The company name comes from CompanyCollection, then from
    /// CompanyID, then "--". For example, with no company entry, CompanyID "X" and AccountID "123",
    /// the result is "X 123". A null account gives "-- --".
    /// </summary>
    internal static string BuildHeader(BrokerAccount account)
    {
        if (account == null)
        {
            return "-- --";
        }

        string accountID = string.IsNullOrWhiteSpace(account.AccountID) ? "--" : account.AccountID;
        string? companyName = CompanyCollection.GetCompany(account)?.CompanyName;
        if (string.IsNullOrWhiteSpace(companyName))
        {
            companyName = string.IsNullOrWhiteSpace(account.CompanyID) ? "--" : account.CompanyID;
        }

        return companyName + " " + accountID;
    }

    /// <summary>
    /// The right margin of 12 keeps space between this text and whatever is placed after it in a
    /// row.
    /// </summary>
    internal static FxTextBlock CreatePageText()
    {
        var text = new FxTextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        text.SetForegroundKey("Brush.TextSecondary");
        text.SetFontSizeKey(FontKeys.Small);
        return text;
    }

    /// <summary>
    /// Wrapping lets long notice content flow onto several lines within the available width.
    /// </summary>
    internal static FxTextBlock CreateContentText()
    {
        var text = new FxTextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        text.SetForegroundKey("Brush.TextPrimary");
        text.SetFontSizeKey(FontKeys.Normal);
        return text;
    }

    /// <summary>
    /// Height and MinHeight are both 32, so every navigation button has the same height. The corner
    /// radius is evaluated once here and stored as a plain value.
    /// </summary>
    internal static FxButton CreateNavigationButton(string text)
    {
        var button = new FxButton
        {
            Content = text,
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Medium,
            MinWidth = 96,
            FontWeight = FontWeight.Normal,
            Height = 32,
            MinHeight = 32,
            CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm))
        };
        // Horizontal padding is GapLg on both sides and vertical padding is none, because the
        // fixed height sets the vertical size.
        button.SetPaddingMetrics(
            ComponentMetricKeys.GapLg,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.GapLg,
            ComponentMetricKeys.PaddingNone);
        button.SetFontSizeKey(FontKeys.Normal);
        // New buttons start in the non-primary style. Callers pass true to
        // ApplyNavigationButtonStyle to highlight one.
        ApplyNavigationButtonStyle(button, false);
        return button;
    }

    /// <summary>
    /// Both branches set the same seven properties, so switching styles fully overwrites the
    /// previous one. Only the normal and pressed backgrounds and borders differ; hover background
    /// and foregrounds are the same in both.
    /// </summary>
    internal static void ApplyNavigationButtonStyle(FxButton button, bool isPrimary)
    {
        button.UseHoverOverlay = true;
        if (isPrimary)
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
