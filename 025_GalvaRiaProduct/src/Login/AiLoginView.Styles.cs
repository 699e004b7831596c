/*
 * Supplies brushes and a style set for the login view's account-history menu. Theme-keyed brushes
 * come from CreateColorBrush, which binds a new brush's color to a dynamic resource so it follows
 * resource changes, while three brushes use fixed colors. CreateAccountHistoryStyles returns a new
 * Styles collection whose selectors match only controls tagged with the two class constants. It
 * styles the menu, its items, and the template parts of selected and pressed items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using GalvaRia.Business;
using GalvaRia.Util;
using GalvaRia.Logging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
namespace GalvaRia.Product.Login;
public sealed partial class AiLoginView : UserControl
{
    /// <summary>
    /// Selectors in CreateAccountHistoryStyles match a ContextMenu only when it carries this class,
    /// so the menu must be given it for the styles to apply.
    /// </summary>
    private const string HistoryMenuClass = "ai-login-account-history";
    /// <summary>
    /// Likewise, each MenuItem must carry this class for the item, selected and pressed styles to
    /// reach it.
    /// </summary>
    private const string HistoryItemClass = "ai-login-history-item";

    /// <summary>
    /// Expression-bodied, so each read builds a new brush with its own binding rather than
    /// returning a shared instance.
    /// </summary>
    internal static IBrush Black3Brush => CreateColorBrush("Color.Black3");

    internal static IBrush Red1Brush => CreateColorBrush("Color.Red1");

    /// <summary>
    /// Fixed ARGB value, so unlike the resource-keyed brushes it does not change with the theme.
    /// </summary>
    internal static IBrush GreenBrush => new ImmutableSolidColorBrush(0xFF00BE67);

    internal static IBrush BlueBrush => new ImmutableSolidColorBrush(0xFF04AEEF);

    internal static IBrush RedBrush => new ImmutableSolidColorBrush(0xFFE33B24);

    internal static IBrush White1Brush => CreateColorBrush("Color.White1");

    internal static IBrush Black6Brush => CreateColorBrush("Color.Black6");

    internal static IBrush Black8Brush => CreateColorBrush("Color.Black8");

    internal static IBrush Black7Brush => CreateColorBrush("Color.Black7");

    internal static IBrush HyperlinkBrush => CreateColorBrush("Component.avalonia.text.hyperlink.foreground.Color");

    private static SolidColorBrush CreateColorBrush(string colorKey)
    {
        var brush = new SolidColorBrush();
        // The dynamic resource resolves the key against resources in scope and updates Color when
        // that resource changes, while the brush object stays the same.
        brush.Bind(SolidColorBrush.ColorProperty, new DynamicResourceExtension(colorKey));
        return brush;
    }

    /// <summary>
    /// Builds a new collection on every call, and it takes effect only once added to a control's or
    /// the application's Styles.
    /// </summary>
    internal static Styles CreateAccountHistoryStyles()
    {
        // The state styles reach into the MenuItem template by part name and type (Border
        // PART_LayoutRoot, ContentPresenter PART_HeaderPresenter), so a template lacking those
        // parts leaves them unstyled. In the pressed background style, :pointerover is tested on
        // the Border part, so that background shows only while the item is pressed and the pointer
        // is over its layout root.
        return new Styles
        {
            new Style(x => x.OfType<ContextMenu>().Class(HistoryMenuClass))
            {
                // Dynamic resource setters let the open menu follow theme resource changes without
                // rebuilding these styles.
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.White1")),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Brush.Black2")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Brush.Black6")),
                    new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("FontSize.Smaller")),
                }
            },
            new Style(x => x.OfType<MenuItem>().Class(HistoryItemClass))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Brush.Black2")),
                    new Setter(TemplatedControl.FontSizeProperty, new DynamicResourceExtension("FontSize.Smaller")),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 8)),
                }
            },
            new Style(x => x.OfType<MenuItem>().Class(HistoryItemClass).Class(":selected")
                .Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Black8")),
                }
            },
            new Style(x => x.OfType<MenuItem>().Class(HistoryItemClass).Class(":selected")
                .Template().OfType<ContentPresenter>().Name("PART_HeaderPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("Brush.Black2")),
                }
            },
            new Style(x => x.OfType<MenuItem>().Class(HistoryItemClass).Class(":pressed")
                .Template().OfType<Border>().Name("PART_LayoutRoot").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Black7")),
                }
            },
            new Style(x => x.OfType<MenuItem>().Class(HistoryItemClass).Class(":pressed")
                .Template().OfType<ContentPresenter>().Name("PART_HeaderPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.ForegroundProperty, new DynamicResourceExtension("Brush.Black2")),
                }
            },
        };
    }
}
