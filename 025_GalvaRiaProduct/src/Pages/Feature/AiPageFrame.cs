/*
 * Lays out a feature page as a header row, holding a title and optional tools, above a body that
 * fills the remaining height, all inside fixed outer padding. The body is wrapped in a
 * vertical-only ScrollViewer unless scrollBody is false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages.Feature;

public sealed class AiPageFrame : UserControl
{
    public const double HorizontalPadding = 28;
    public const double VerticalPadding = 24;
    public const double TitleFontSize = 26;
    public const double TitleLineHeight = 36;
    public const double HeaderSpacing = 32;

    public AiPageFrame(string title, Control body, Control? headerTools = null, bool scrollBody = true)
    {
        var titleBlock = new FxTextBlock
        {
            Text = title,
            FontSize = TitleFontSize,
            FontWeight = Avalonia.Media.FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        titleBlock.SetForegroundKey("Brush.TextPrimary");
        // Line height comes from a dynamic resource, while TitleLineHeight only sets the header's
        // minimum height.
        titleBlock.Bind(TextBlock.LineHeightProperty, new DynamicResourceExtension(LineHeightKeys.Height36));
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            MinHeight = TitleLineHeight,
            Margin = new Thickness(0, 0, 0, HeaderSpacing),
        };
        header.Children.Add(titleBlock);
        // Tools go in the Auto column, so they take their own width and the title gets the rest.
        if (headerTools is not null)
        {
            headerTools.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(headerTools, 1);
            header.Children.Add(headerTools);
        }

        // With the horizontal bar disabled, the viewer measures the body at the viewport width, so
        // the body scrolls only vertically.
        Control content = scrollBody
            ? new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }
            : body;

        // Row 0 sizes to the header and row 1 takes the rest. Thickness(28, 24) gives 28 pixels
        // left and right and 24 top and bottom.
        var shell = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(HorizontalPadding, VerticalPadding),
        };
        shell.Children.Add(header);
        Grid.SetRow(content, 1);
        shell.Children.Add(content);

        Content = shell;
    }
}
